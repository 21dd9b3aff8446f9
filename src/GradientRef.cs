namespace Northwoods.Go
{
    /// <summary>
    /// Replacement for GradientPaint macro and GradientRef SkiaCache key
    /// </summary>
    internal readonly struct GradientRef
    {
        /// <summary>
        /// Together with the size this identifies one gradient for a given area, so the same UID at
        /// two sizes gives two distinct keys.
        /// </summary>
        public int UID { get; }
        public double Width { get; }
        public double Height { get; }

        public GradientRef(int uid, double width, double height)
        {
            UID = uid;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Only the UID appears in the text, so two refs differing only in size print the same.
        /// </summary>
        public override string ToString() => $"GradientRef({UID})";
    }
}
