using System.Collections.Generic;
using System.Collections.Immutable;

namespace Northwoods.Go
{
  /// <summary>
  /// Abstract base class of <see cref="LinearGradientPaint"/> and <see cref="RadialGradientPaint"/>:
  /// a gradient between the <see cref="Start"/> and <see cref="End"/> spots of the painted area,
  /// with colors given by <see cref="ColorStops"/>.
  /// </summary>
  /// <remarks>
  /// Gradient paints are immutable: Lighten and Darken return new paints.
  /// </remarks>
  public abstract class GradientPaint : Paint
  {
    /// <summary>
    /// Construct a gradient from an association of locations (0 to 1) to colors, from <see cref="Spot.Top"/> to <see cref="Spot.Bottom"/>.
    /// </summary>
    /// <param name="stops">An association that maps numbers between 0 and 1 to colors.</param>
    protected GradientPaint(IDictionary<float, string> stops) : this(stops, Spot.Top, Spot.Bottom) { }

    /// <summary>
    /// Construct a gradient from an association of locations (0 to 1) to colors, from the <paramref name="start"/> to the <paramref name="end"/> spot.
    /// </summary>
    /// <param name="stops">An association that maps numbers between 0 and 1 to colors.</param>
    /// <param name="start">the start spot of the gradient in the painted area</param>
    /// <param name="end">the end spot of the gradient in the painted area</param>
    protected GradientPaint(IDictionary<float, string> stops, Spot start, Spot end)
    {
      Start = start;
      End = end;
      if (stops != null)
      {
        var builder = ImmutableDictionary.CreateBuilder<float, string>();
        foreach (var kvp in stops) builder[_CheckStop(kvp.Key, kvp.Value)] = kvp.Value;
        ColorStops = builder.ToImmutable();
      }
    }

    /// <summary>
    /// Construct a gradient from (location, color) pairs, from <see cref="Spot.Top"/> to <see cref="Spot.Bottom"/>.
    /// A location given more than once takes the last color.
    /// </summary>
    /// <param name="stops">pairs of a location between 0 and 1 and a color</param>
    protected GradientPaint((float frac, string color)[] stops) : this(stops, Spot.Top, Spot.Bottom) { }

    /// <summary>
    /// Construct a gradient from (location, color) pairs, from the <paramref name="start"/> to the <paramref name="end"/> spot.
    /// A location given more than once takes the last color.
    /// </summary>
    /// <param name="stops">pairs of a location between 0 and 1 and a color</param>
    /// <param name="start">the start spot of the gradient in the painted area</param>
    /// <param name="end">the end spot of the gradient in the painted area</param>
    protected GradientPaint((float frac, string color)[] stops, Spot start, Spot end)
    {
      Start = start;
      End = end;
      if (stops != null)
      {
        var builder = ImmutableDictionary.CreateBuilder<float, string>();
        foreach (var (frac, color) in stops) builder[_CheckStop(frac, color)] = color;
        ColorStops = builder.ToImmutable();
      }
    }

    /// <summary>
    /// Copy a gradient: its spots and color stops. The copy has not been built by any drawing context yet.
    /// </summary>
    /// <param name="copy">the gradient to copy</param>
    protected GradientPaint(GradientPaint copy)
    {
      Start = copy.Start;
      End = copy.End;
      ColorStops = copy.ColorStops;
    }

    // In debug mode, reports stop locations outside 0..1 and strings that are not colors.
    private static float _CheckStop(float frac, string color)
    {
      if (Diagram.Debug)
      {
        if (!(frac >= 0 && frac <= 1)) Trace.RangeError(frac, "0 <= location <= 1", "GradientPaint.ColorStops");
        if (color != null && !Colors.IsValidColor(color))
          Trace.Error("Color \"" + color + "\" is not a valid color string for a gradient color stop");
      }
      return frac;
    }

    /// <summary>
    /// Gets the spot of the painted area where the gradient starts.
    /// </summary>
    public Spot Start { get; }

    /// <summary>
    /// Gets the spot of the painted area where the gradient ends.
    /// </summary>
    public Spot End { get; }

    /// <summary>
    /// Gets the association of locations (0 to 1) along the gradient to colors, or null if none were given.
    /// </summary>
    public ImmutableDictionary<float, string>? ColorStops { get; }

    /// <summary>
    /// Whether a drawing context has already built this gradient, so that its cached gradient may be looked up.
    /// </summary>
    internal bool Constructed { get; set; }

    /// <summary>
    /// A clone has not been built by any drawing context yet.
    /// </summary>
    public override void CloneProtected(Paint p)
    {
      base.CloneProtected(p);
      ((GradientPaint)p).Constructed = false;
    }

    /// <summary>
    /// Returns the color stops with each color lightened.
    /// </summary>
    /// <param name="fraction">how much to lighten each color; see <see cref="Colors.Lighten"/></param>
    /// <param name="mode">the color space in which to lighten</param>
    /// <returns>a new association of the same locations to the lightened colors</returns>
    public IDictionary<float, string> LightenedStops(double fraction, ColorSpace mode)
    {
      var result = new Dictionary<float, string>();
      if (ColorStops != null)
      {
        foreach (var kvp in ColorStops) result[kvp.Key] = Colors.Lighten(kvp.Value, fraction, mode) ?? kvp.Value;
      }
      return result;
    }

    /// <summary>
    /// Returns the color stops with each color darkened.
    /// </summary>
    /// <param name="fraction">how much to darken each color; see <see cref="Colors.Darken"/></param>
    /// <param name="mode">the color space in which to darken</param>
    /// <returns>a new association of the same locations to the darkened colors</returns>
    public IDictionary<float, string> DarkenedStops(double fraction, ColorSpace mode)
    {
      var result = new Dictionary<float, string>();
      if (ColorStops != null)
      {
        foreach (var kvp in ColorStops) result[kvp.Key] = Colors.Darken(kvp.Value, fraction, mode) ?? kvp.Value;
      }
      return result;
    }
  }
}
