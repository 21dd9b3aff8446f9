/*
 * Renders drawing calls into an in-memory SVG document. BeginDraw opens a SkiaSharp SVG canvas
 * sized to Width and Height over a new MemoryStream and fills it with the background colour.
 * EndDraw closes that canvas, reads the stream back as text and parses it into _XDocument, so
 * BeginDraw must come first.
 */
using System;
using System.IO;
using System.Xml;
using Avalonia.Media;
using Avalonia.Skia;
using SkiaSharp;
using XDocument = System.Xml.Linq.XDocument;
using XElement = System.Xml.Linq.XElement;
using XName = System.Xml.Linq.XName;
using XNamespace = System.Xml.Linq.XNamespace;
using XText = System.Xml.Linq.XText;

namespace Northwoods.Go.Avalonia
{
    internal class ContextSkiaSharpSvg : ContextSkiaSharpBase
    {
        #region Constructors

        public ContextSkiaSharpSvg(IBrush bgColor)
        {
            // Any solid colour brush, including immutable ones such as Brushes.Transparent, gives the
            // background colour. White is kept when the brush is not a solid colour or is null.
            _BackColor = SKColors.White;
            if (bgColor is ISolidColorBrush scb)
            {
                _BackColor = scb.Color.ToSKColor();
            }
        }

        #endregion

        #region Properties

        internal Stream _Stream;
        /// <summary>
        /// Holds the parsed SVG only after EndDraw has run.
        /// </summary>
        internal XDocument _XDocument;

        #endregion

        #region Methods

        public override void BeginDraw()
        {
            _Stream = new MemoryStream();
            Canvas = SKSvgCanvas.Create(new SKRect(0, 0, (float)Width, (float)Height), _Stream);
            Canvas.Clear(_BackColor);
        }

        public override void EndDraw()
        {
            // The SVG canvas writes its closing markup when disposed, so it must be disposed
            // before the stream is read.
            Canvas.Dispose();

            // Rewinds the stream so reading starts at the beginning; disposing the reader also
            // closes _Stream.
            _Stream.Position = 0;
            using (var sr = new StreamReader(_Stream))
            {
                string str = sr.ReadToEnd();
                // Every font-weight of 600 in the text becomes 700 before parsing.
                str = str.Replace("font-weight=\"600\"", "font-weight=\"700\""); // fix svg string! :(
                _XDocument = XDocument.Parse(str);
            }
        }

        #endregion
    }
}
