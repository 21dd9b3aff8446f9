// Stand-in replacement for the unavailable SkiaSharp.Extended.Svg package. It offers only the
// members this library calls, and hands the actual SVG parsing and rendering on to Svg.Skia's
// SKSvg.

using System.IO;
using SkiaSharp;

namespace SkiaSharp.Extended.Svg
{
    /// <summary>
    /// Loads an SVG document into an <see cref="SKPicture"/> that can be drawn on a canvas.
    /// </summary>
    public class SKSvg
    {
        private readonly global::Svg.Skia.SKSvg _Svg = new global::Svg.Skia.SKSvg();

        /// <summary>
        /// The picture of the last loaded document, or null when nothing has loaded.
        /// </summary>
        public SKPicture? Picture => _Svg.Picture;

        /// <summary>
        /// Loads an SVG document from a stream.
        /// </summary>
        /// <returns>the picture of the document, or null if it could not be read</returns>
        public SKPicture? Load(Stream stream)
        {
            return _Svg.Load(stream);
        }

        /// <summary>
        /// Loads an SVG document from a file.
        /// </summary>
        /// <returns>the picture of the document, or null if it could not be read</returns>
        public SKPicture? Load(string filename)
        {
            return _Svg.Load(filename);
        }
    }
}
