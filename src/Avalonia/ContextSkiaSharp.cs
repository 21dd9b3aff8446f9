using Avalonia.Media.TextFormatting;
using Avalonia.Skia;
using SkiaSharp;

namespace Northwoods.Go.Avalonia
{
    /// <summary>
    /// Records each frame into an SKPicture sized to the current Width and Height.
    /// </summary>
    internal class ContextSkiaSharp : ContextSkiaSharpBase
    {
        internal SKPicture _Picture;
        internal SKPictureRecorder _Recorder = new SKPictureRecorder();

        public ContextSkiaSharp(global::Avalonia.Media.IBrush bgColor)
        {
            // Any solid colour brush, including immutable ones such as Brushes.Transparent, gives the
            // background colour. Any other brush type, or null, gives a white background.
            _BackColor = SKColors.White;
            if (bgColor is global::Avalonia.Media.ISolidColorBrush br)
                _BackColor = br.Color.ToSKColor();
        }

        public override void BeginDraw()
        {
            Canvas = _Recorder.BeginRecording(new SKRect(0, 0, Width, Height));
            // Each recording starts filled with the background colour.
            Canvas.Clear(_BackColor);
        }
        public override void EndDraw()
        {
            _Picture = _Recorder.EndRecording();
        }
    }
}
