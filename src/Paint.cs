using System.Collections.Generic;

namespace Northwoods.Go
{
  /// <summary>Abstract base class of <see cref="SolidPaint"/>, <see cref="LinearGradientPaint"/>, and <see cref="RadialGradientPaint"/>.</summary>
  /// <remarks>
  /// <para>
  /// Please read the <a href="../../intro/paintsAndBrushes.html">Introduction page on Paints and Brushes</a> for more discussion.
  /// Also click on the links to associated samples in the sidebar to the left.
  /// </para>
  /// </remarks>
  public abstract class Paint : System.ICloneable
  {
    protected Paint() { }
    public abstract Paint Lighten(double fraction, ColorSpace mode);
    public abstract Paint Darken(double fraction, ColorSpace mode);

    public virtual object Clone()
    {
      // MemberwiseClone copies fields shallowly, and CloneProtected then lets a subclass adjust
      // the copy.
      var copy = (Paint)MemberwiseClone();
      CloneProtected(copy);
      return copy;
    }

    /// <summary>
    /// Hook for subclasses to fix up the fields of a clone; the base does nothing.
    /// </summary>
    public virtual void CloneProtected(Paint p) { }

    public override string ToString()
    {
      return "Paint";
    }
  }

  /// <summary>
  /// This class describes painting with a single color.
  /// </summary>
  public sealed class SolidPaint : Paint
  {
    private SolidPaint(string? color)
    {
      Color = color;
    }

    /// <summary>
    /// Returns null for a null color. The constructor is private and called only here, so every
    /// SolidPaint built gets a non-null Color.
    /// </summary>
    internal static SolidPaint? Create(string? color)
    {
      if (color == null) { return null; } // avoid creating a usless Paint with a null color
      return new SolidPaint(color);
    }

    public string? Color { get; }

    // return the color in this paint as a lighter shade
    public override Paint Lighten(double fraction, ColorSpace mode)
    {
      // Color! holds because Create never builds a SolidPaint from null. The result is a new paint
      // and this one is unchanged.
      return Create(Colors.Lighten(Color!, fraction, mode))!;
    }

    // return the color in this paint as a darker shade
    public override Paint Darken(double fraction, ColorSpace mode)
    {
      return Create(Colors.Darken(Color!, fraction, mode))!;
    }

    public override void CloneProtected(Paint copy)
    {
      base.CloneProtected(copy);
    }

    public override string ToString()
    {
      return "SolidPaint(" + Color + ")";
    }

    public override bool Equals(object? obj)
    {
      // Compares color strings ordinally, so different spellings of one color are unequal.
      if (obj is SolidPaint && Color == (obj as SolidPaint)!.Color)
      {
        return true;
      }
      return false;
    }

    public override int GetHashCode()
    {
      // Hashes only Color, matching what Equals compares.
      var hashCode = -1200350280;
      hashCode = hashCode * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Color);
      return hashCode;
    }

  }

  /// <summary>
  /// This subclass of <see cref="GradientPaint"/> describes a linear gradient, which varies colors by interpolating along a line.
  /// The line is drawn from <see cref="GradientPaint.Start"/> to <see cref="GradientPaint.End"/>; in 2D this forms a vector, and
  /// the gradient interpolates colors in the direction of that vector.
  /// The <see cref="GradientPaint.ColorStops"/> may specify gradations along the gradient; a color can be specified at any point along the gradient.
  /// </summary>
  public sealed class LinearGradientPaint : GradientPaint
  {
    /// <summary>
    /// Construct a linear gradient given an association mapping locations to color values; the endpoints of the gradient are specified by
    /// <see cref="Spot.Top"/> and <see cref="Spot.Bottom"/>, so by default it will use the vertical height of the viewing area.
    /// </summary>
    /// <param name="stops">An association that maps numbers between 0 and 1 to colors.</param>
    public LinearGradientPaint(IDictionary<float, string> stops) : base(stops) { }

    /// <summary>
    /// Construct a linear gradient given an association mapping locations to color values, vectorized from the <paramref name="start"/> to <paramref name="end"/> spot.
    /// </summary>
    /// <param name="stops">An association that maps numbers between 0 and 1 to colors.</param>
    /// <param name="start"></param>
    /// <param name="end"></param>
    public LinearGradientPaint(IDictionary<float, string> stops, Spot start, Spot end) : base(stops, start, end) { }

    /// <summary>
    /// Construct a linear gradient given an array of arrays, where the first element is a relative location to draw the first color and the second element is the color to use for
    /// that location, that defines a vectorization from top-to-bottom of a shape or protoshape.
    /// <para>
    /// For both horizontal and vertical gradations, using a single element in your array will cause the two endpoints of a linear gradient brush to be treated as if they are
    /// opposite corners of a bounding rectangle. Although the direction of the color stops will be along the diagonal of this bounding rectangle, the visible gradation of color
    /// will occur along the full length of the diagonal, even if the color change stops at the specified location.
    /// </para>
    /// </summary>
    /// <param name="stops"></param>
    public LinearGradientPaint((float frac, string color)[] stops) : base(stops) { }

    /// <summary>
    /// Construct a linear gradient given an array of arrays, where the first element is a relative location to draw the first color and the second element is the color to use for
    /// that location, vectorized from the <paramref name="start"/> to <paramref name="end"/> spot.
    /// </summary>
    /// <param name="stops"></param>
    /// <param name="start"></param>
    /// <param name="end"></param>
    public LinearGradientPaint((float frac, string color)[] stops, Spot start, Spot end) : base(stops, start, end) { }

    public LinearGradientPaint(LinearGradientPaint p) : base(p) { }

    // methods

    public override Paint Lighten(double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      // Returns a new paint that keeps Start and End; this paint is unchanged.
      return new LinearGradientPaint(LightenedStops(fraction, mode), Start, End);
    }

    public override Paint Darken(double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      return new LinearGradientPaint(DarkenedStops(fraction, mode), Start, End);
    }

    public override string ToString()
    {
      var s = "LinearGradientPaint(";
      s += "Start: " + Start.ToString() + ", End: " + End.ToString();
      if (ColorStops != null)
      {
        s += ", ColorStops: [";
        foreach (var kvp in ColorStops)
        {
          // Keys use the current culture, so this text is for display only.
          s += " " + kvp.Key.ToString() + ":" + kvp.Value;
        }
        s += " ]";
      }
      s += ")";
      return s;
    }
  }

  /// <summary>
  /// This subclass of <see cref="GradientPaint"/> describes a radial gradient, which varies colors by interpolating in all
  /// directions from a circle to another circle.
  /// There are two circles, each of which can have a different center and radius; they are specified by
  /// the <see cref="GradientPaint.Start"/> and <see cref="GradientPaint.End"/> Spots and by the <see cref="StartRadius"/> and
  /// <see cref="EndRadius"/> values.
  /// The <see cref="GradientPaint.ColorStops" /> may specify gradations that form circular gradations; a color can be specified for any
  /// number of circles, each of which will have one color throughout.
  /// </summary>
  public class RadialGradientPaint : GradientPaint
  {
    /// <summary>
    /// Both circles default to the center spot.
    /// </summary>
    public RadialGradientPaint(IDictionary<float, string> stops) : this(stops, Spot.Center, Spot.Center) { }

    public RadialGradientPaint(IDictionary<float, string> stops, Spot start) : this(stops, start, Spot.Center) { }

    /// <summary>
    /// StartRadius 0 and EndRadius NaN are the unset values; the JSON writer omits them and the
    /// reader restores them.
    /// </summary>
    public RadialGradientPaint(IDictionary<float, string> stops, Spot start, Spot end) : base(stops, start, end)
    {
      StartRadius = 0;
      EndRadius = double.NaN;
    }

    public RadialGradientPaint(IDictionary<float, string> stops, double startRadius) : this(stops, Spot.Center, Spot.Center, startRadius, double.NaN) { }

    public RadialGradientPaint(IDictionary<float, string> stops, double startRadius, double endRadius) : this(stops, Spot.Center, Spot.Center, startRadius, endRadius) { }

    public RadialGradientPaint(IDictionary<float, string> stops, Spot start, double startRadius) : this(stops, start, Spot.Center, startRadius, double.NaN) { }

    public RadialGradientPaint(IDictionary<float, string> stops, Spot start, Spot end, double startRadius, double endRadius) : base(stops, start, end)
    {
      // StartRadius must be finite and non-negative. EndRadius may be NaN, meaning unset, because
      // NaN fails both tests, but it may not be infinite or negative.
      if (!Util.IsFinite(startRadius) || startRadius < 0) Trace.RangeError(startRadius, ">= zero", "RadialGradientPaint.StartRadius");
      if (double.IsInfinity(endRadius) || endRadius < 0) Trace.RangeError(endRadius, ">= zero", "RadialGradientPaint.EndRadius");
      StartRadius = startRadius;
      EndRadius = endRadius;
    }

    public RadialGradientPaint((float frac, string color)[] stops) : this(stops, Spot.Center, Spot.Center) { }

    public RadialGradientPaint((float frac, string color)[] stops, Spot start) : this(stops, start, Spot.Center) { }

    public RadialGradientPaint((float frac, string color)[] stops, Spot start, Spot end) : base(stops, start, end)
    {
      StartRadius = 0;
      EndRadius = double.NaN;
    }

    public RadialGradientPaint((float frac, string color)[] stops, double startRadius) : this(stops, Spot.Center, Spot.Center, startRadius, double.NaN) { }

    public RadialGradientPaint((float frac, string color)[] stops, double startRadius, double endRadius) : this(stops, Spot.Center, Spot.Center, startRadius, endRadius) { }

    public RadialGradientPaint((float frac, string color)[] stops, Spot start, double startRadius) : this(stops, start, Spot.Center, startRadius, double.NaN) { }

    public RadialGradientPaint((float frac, string color)[] stops, Spot start, Spot end, double startRadius, double endRadius) : base(stops, start, end)
    {
      if (!Util.IsFinite(startRadius) || startRadius < 0) Trace.RangeError(startRadius, ">= zero", "RadialGradientPaint.StartRadius");
      if (double.IsInfinity(endRadius) || endRadius < 0) Trace.RangeError(endRadius, ">= zero", "RadialGradientPaint.EndRadius");
      StartRadius = startRadius;
      EndRadius = endRadius;
    }

    /// <summary>
    /// Copies the radii here, since base(p) is GradientPaint's copy constructor.
    /// </summary>
    public RadialGradientPaint(RadialGradientPaint p) : base(p)
    {
      StartRadius = p.StartRadius; // attributes of RadialGradientPaint:
      EndRadius = p.EndRadius;
    }

    // properties:
    public double StartRadius { get; }
    public double EndRadius { get; }
    // methods
    public override Paint Lighten(double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      // Start, End and both radii carry over, and the stops come from LightenedStops; this paint
      // is unchanged.
      return new RadialGradientPaint(LightenedStops(fraction, mode), Start, End, StartRadius, EndRadius);
    }

    public override Paint Darken(double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      return new RadialGradientPaint(DarkenedStops(fraction, mode), Start, End, StartRadius, EndRadius);
    }

    public override string ToString()
    {
      var s = "RadialGradientPaint(";
      // An unset EndRadius prints as NaN.
      s += "Start: " + Start.ToString() + ", End: " + End.ToString() + ", StartRadius: " + StartRadius.ToString() + ", EndRadius: " + EndRadius.ToString();
      if (ColorStops != null)
      {
        s += ", ColorStops: [";
        foreach (var kvp in ColorStops)
        {
          s += " " + kvp.Key.ToString() + ":" + kvp.Value;
        }
        s += " ]";
      }
      s += ")";
      return s;
    }

  }
}
