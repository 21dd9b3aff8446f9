using SkiaSharp;

namespace Northwoods.Go.Avalonia
{
  /// <summary>
  /// Conversions from the library's values to SkiaSharp's.
  /// </summary>
  internal static class PlatformConverters
  {
    /// <summary>
    /// Converts a color string to an <see cref="SKColor"/>.
    /// </summary>
    /// <remarks>
    /// Accepts every color string that <see cref="Colors.IsValidColor"/> accepts; colors outside the sRGB gamut are clamped.
    /// A string that is not a color gives black, the default fill and stroke color of the drawing context.
    /// </remarks>
    /// <param name="color">a color name, a hex color, or a functional color notation</param>
    public static SKColor StringToColor(string color)
    {
      return Colors.TryParseSKColor(color, out var result) ? result : SKColors.Black;
    }
  }
}
