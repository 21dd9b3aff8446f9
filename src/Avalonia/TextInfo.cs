namespace Northwoods.Go.Avalonia
{
    /// <summary>
    /// The text measurer that TextBlocks reach through Diagram._TextInfo. It keeps the font last
    /// given to <see cref="SetFont"/> and measures strings in it with SkiaSharp.
    /// </summary>
    internal class TextInfo : ITextInfo
    {
        /// <summary>
        /// Null until SetFont is first called; measuring then uses the default font.
        /// </summary>
        private Font? _Font;

        /// <summary>
        /// Sets the font used by <see cref="MeasureText"/>.
        /// </summary>
        public void SetFont(Font font)
        {
            _Font = font;
        }

        /// <summary>
        /// Measures a single line of text in the current font.
        /// </summary>
        /// <returns>the advance width of the whole string, and the line height of the font</returns>
        public Size MeasureText(string str)
        {
            _Font ??= new Font();
            return ContextSkiaSharpBase.MeasureText(str ?? "", _Font);
        }
    }
}
