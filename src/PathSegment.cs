/*
 * Holds one segment of a path figure (a move, a line, a cubic or quadratic Bezier, a center-based
 * elliptical arc, or an SVG endpoint arc) in six shared numbers and two flags whose meaning
 * depends on Type. Setters consult the frozen flag that Freeze and Thaw toggle, and they mark
 * bounds invalid. ToString writes the segment as a command letter followed by invariant-culture
 * numbers. For the two arc kinds, BuildBeziers and BuildSvgBeziers turn the segment into lists of
 * Bezier point coordinates. The result is cached in _Beziers and reused while the owning figure's
 * bounds are valid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Northwoods.Go {

  public class PathSegment {

    /// <summary>
    /// When true, the property setters below call Trace.FrozenError before assigning; Freeze and
    /// Thaw switch it.
    /// </summary>
    private bool _IsFrozen = false;
    private bool _LargeArcFlag;
    private bool _ClockwiseFlag;

    public PathSegment(SegmentType type = SegmentType.Line, double ex = 0, double ey = 0, double x1 = 0, double y1 = 0, double x2 = 0, double y2 = 0, bool clockwise = false) {
      _Type = type;
      _EndX = ex;
      _EndY= ey;
      // SvgArc arguments map differently from the other kinds: x1 and y1 are the radii, x2 is the
      // rotation in degrees, and any nonzero y2 means a large arc.
      if (type == SegmentType.SvgArc) {  // x-axis-rotation is in degrees
        double a = x2;  // stored as degrees in X axis of Point1
        a %= 360.0;
        // The C# % operator keeps the sign of the dividend, so negative results are shifted up;
        // for example -30 gives -30, then 330.
        if (a < 0) { a += 360.0; }
        _Point1X = a;   
        _Point1Y = 0;  // stored as unused in Y axis of Point1
        // Negative radii are clamped to zero; for example x1 = -4 stores rx = 0.
        _Point2X = Math.Max(x1,0);  // rx
        _Point2Y = Math.Max(y1,0);  // ry
       _LargeArcFlag = (y2 != 0);
        _ClockwiseFlag = clockwise;
      } else {
        _Point1X = x1;
        _Point1Y = y1;
        // For Arc, Point1 is the center and Point2 holds the radii, so only the radii are clamped
        // at zero.
        if (type == SegmentType.Arc) { x2 = Math.Max(x2,0); }  // RadiusX
        _Point2X = x2;
        if (type == SegmentType.Arc) { y2 = Math.Max(y2,0); }  // RadiusY
        _Point2Y = y2;
        _LargeArcFlag = false;
        _ClockwiseFlag = false;
      }
      _IsClosed = false;
      _InvalidBounds = true;
      _Beziers = null;
    }

    /// <summary>
    /// The copy starts unfrozen, because _IsFrozen keeps its default, and it has no cached Beziers,
    /// so it rebuilds them on first use.
    /// </summary>
    public PathSegment Copy() {
      return new PathSegment() {
        _Type = _Type, _EndX = _EndX, _EndY= _EndY, _Point1X = _Point1X, _Point1Y = _Point1Y,
        _Point2X = _Point2X, _Point2Y = _Point2Y, _LargeArcFlag = _LargeArcFlag,
        _ClockwiseFlag = _ClockwiseFlag,
        _IsClosed = _IsClosed,
        _InvalidBounds = _InvalidBounds
      };
    }

    [Undocumented]
    public bool EqualsApprox(PathSegment s) {
      if (s == null) return false;
      if (Type != s.Type) return false;
      if (IsClosed != s.IsClosed) return false;
      switch (Type) {
        case SegmentType.Move: case SegmentType.Line:
          return Geo.IsApprox(EndX, s.EndX) && Geo.IsApprox(EndY, s.EndY);
        case SegmentType.Bezier:
          return Geo.IsApprox(EndX, s.EndX) && Geo.IsApprox(EndY, s.EndY) &&
                 Geo.IsApprox(Point1X, s.Point1X) && Geo.IsApprox(Point1Y, s.Point1Y) &&
                 Geo.IsApprox(Point2X, s.Point2X) && Geo.IsApprox(Point2Y, s.Point2Y);
        case SegmentType.QuadraticBezier:
          return Geo.IsApprox(EndX, s.EndX) && Geo.IsApprox(EndY, s.EndY) &&
                 Geo.IsApprox(Point1X, s.Point1X) && Geo.IsApprox(Point1Y, s.Point1Y);
        case SegmentType.Arc:
          // Arc stores its start and sweep angles in EndX and EndY, so those are compared through
          // the angle properties rather than as end coordinates.
          return Geo.IsApprox(StartAngle, s.StartAngle) && Geo.IsApprox(SweepAngle, s.SweepAngle) &&
                 Geo.IsApprox(CenterX, s.CenterX) && Geo.IsApprox(CenterY, s.CenterY) &&
                 Geo.IsApprox(RadiusX, s.RadiusX) && Geo.IsApprox(RadiusY, s.RadiusY);
        case SegmentType.SvgArc:
          return IsClockwiseArc == s.IsClockwiseArc && IsLargeArc == s.IsLargeArc &&
                 Geo.IsApprox(XAxisRotation, s.XAxisRotation) &&
                 Geo.IsApprox(EndX, s.EndX) && Geo.IsApprox(EndY, s.EndY) &&
                 Geo.IsApprox(RadiusX, s.RadiusX) && Geo.IsApprox(RadiusY, s.RadiusY);
        default:
          return false;
      }
    }

    private bool _IsClosed;
    public bool IsClosed {
      get { return _IsClosed; }
      set {
        if (_IsClosed != value) {
          _IsClosed = value;
          _InvalidBounds = true;
        }
      }
    }

    private SegmentType _Type;
    public SegmentType Type {
      get { return _Type; }
      set {
        // The frozen check comes before the assignment, and every setter like this one sets
        // _InvalidBounds so that cached geometry is recomputed.
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Type = value;
        _InvalidBounds = true;
      }
    }
    private double _EndX;
    public double EndX {
      get { return _EndX; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _EndX = value;
        _InvalidBounds = true;
      }
    }
    private double _EndY;
    public double EndY {
      get { return _EndY; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _EndY = value;
        _InvalidBounds = true;
      }
    }
    private double _Point1X;
    public double Point1X {
      get { return _Point1X; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point1X = value;
        _InvalidBounds = true;
      }
    }
    private double _Point1Y;
    public double Point1Y {
      get { return _Point1Y; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point1Y = value;
        _InvalidBounds = true;
      }
    }
    private double _Point2X;
    public double Point2X {
      get { return _Point2X; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point2X = value;
        _InvalidBounds = true;
      }
    }
    private double _Point2Y;
    public double Point2Y {
      get { return _Point2Y; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point2Y = value;
        _InvalidBounds = true;
      }
    }

    /// <summary>
    /// CenterX and CenterY are Arc names for Point1X and Point1Y; they read and write the same
    /// storage.
    /// </summary>
    public double CenterX {
      get { return _Point1X; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point1X = value;
        _InvalidBounds = true;
      }
    }
    public double CenterY {
      get { return _Point1Y; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point1Y = value;
        _InvalidBounds = true;
      }
    }
    /// <summary>
    /// RadiusX and RadiusY alias Point2X and Point2Y. Unlike the constructor, these setters do not
    /// clamp: a negative value is reported through Trace.RangeError.
    /// </summary>
    public double RadiusX {
      get { return _Point2X; }
      set {
        if (value < 0) Trace.RangeError(value, ">= zero", typeof(PathSegment), "RadiusX");
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point2X = value;
        _InvalidBounds = true;
      }
    }
    public double RadiusY {
      get { return _Point2Y; }
      set {
        if (value < 0) Trace.RangeError(value, ">= zero", typeof(PathSegment), "RadiusY");
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point2Y = value;
        _InvalidBounds = true;
      }
    }
    /// <summary>
    /// StartAngle is stored in EndX. The value is normalized to the range 0 to less than 360, so
    /// -90 becomes 270 and 725 becomes 5.
    /// </summary>
    public double StartAngle {
      get { return _EndX; }
      set {
        // The comparison uses the value before normalizing, so only an identical raw value skips
        // the update.
        if (_EndX != value) {
          if (_IsFrozen) Trace.FrozenError(this, value);
          value %= 360.0;
          if (value < 0) { value += 360.0; }
          _EndX = value;
          _InvalidBounds = true;
        }
      }
    }
    /// <summary>
    /// SweepAngle is stored in EndY and clamped to -360..360 without wrapping, so 400 becomes 360;
    /// its sign gives the direction of the sweep.
    /// </summary>
    public double SweepAngle {
      get { return _EndY; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        if (value > 360) { value = 360; }
        if (value < -360) { value = -360; }
        _EndY = value;
        _InvalidBounds = true;
      }
    }

    // used by SegmentType.SvgArc
    public bool IsClockwiseArc {
      get { return _ClockwiseFlag; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _ClockwiseFlag = value;
        _InvalidBounds = true;
      }
    }

    // used by SegmentType.SvgArc
    public bool IsLargeArc {
      get { return _LargeArcFlag; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _LargeArcFlag = value;
        _InvalidBounds = true;
      }
    }
    /// <summary>
    /// XAxisRotation shares Point1X with CenterX and is normalized into 0 to less than 360 degrees,
    /// the same way the constructor does it.
    /// </summary>
    public double XAxisRotation {
      get { return _Point1X; }
      set {
        value %= 360.0;
        if (value < 0) { value += 360.0; }
        if (_IsFrozen) Trace.FrozenError(this, value);
        _Point1X = value;
        _InvalidBounds = true;
      }
    }

    /// <summary>
    /// A negative precision writes values unrounded; otherwise Math.Round is applied first. For
    /// example, a Line to (10.456, 3) with precision 1 gives "L10.5 3". InvariantCulture keeps '.'
    /// as the decimal separator.
    /// </summary>
    internal string ToString(int precision = -1) {
      string s = "";
      switch (Type) {
        case SegmentType.Move:
          if (precision < 0)
            s =     "M" + EndX.ToString(CultureInfo.InvariantCulture) + " "
                        + EndY.ToString(CultureInfo.InvariantCulture);
          else
            s =     "M" + Math.Round(EndX,precision).ToString(CultureInfo.InvariantCulture) + " "
                        + Math.Round(EndY,precision).ToString(CultureInfo.InvariantCulture);
          break;
        case SegmentType.Line:
          if (precision < 0)
            s =     "L" + EndX.ToString(CultureInfo.InvariantCulture) + " "
                        + EndY.ToString(CultureInfo.InvariantCulture);
          else
            s =     "L" + Math.Round(EndX,precision).ToString(CultureInfo.InvariantCulture) + " "
                        + Math.Round(EndY,precision).ToString(CultureInfo.InvariantCulture);
          break;
        case SegmentType.Bezier:
          if (precision < 0)
            s =     "C" + Point1X.ToString(CultureInfo.InvariantCulture) + " "
                     + Point1Y.ToString(CultureInfo.InvariantCulture) + " "
                     + Point2X.ToString(CultureInfo.InvariantCulture) + " "
                     + Point2Y.ToString(CultureInfo.InvariantCulture) + " "
                     + EndX.ToString(CultureInfo.InvariantCulture) + " "
                     + EndY.ToString(CultureInfo.InvariantCulture);
          else
            s =     "C" + Math.Round(Point1X,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(Point1Y,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(Point2X,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(Point2Y,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(EndX,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(EndY,precision).ToString(CultureInfo.InvariantCulture);
          break;
        case SegmentType.QuadraticBezier:
          if (precision < 0)
            s =     "Q" + Point1X.ToString(CultureInfo.InvariantCulture) + " "
                     + Point1Y.ToString(CultureInfo.InvariantCulture) + " "
                     + EndX.ToString(CultureInfo.InvariantCulture) + " "
                     + EndY.ToString(CultureInfo.InvariantCulture);
          else
            s =     "Q" + Math.Round(Point1X,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(Point1Y,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(EndX,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(EndY,precision).ToString(CultureInfo.InvariantCulture);
          break;
        // Arc uses the letter B, followed by the start angle, sweep, center and radii, in that
        // order.
        case SegmentType.Arc:
          if (precision < 0)
            s =     "B" + StartAngle.ToString(CultureInfo.InvariantCulture) + " "
                     + SweepAngle.ToString(CultureInfo.InvariantCulture) + " "
                     + CenterX.ToString(CultureInfo.InvariantCulture) + " "
                     + CenterY.ToString(CultureInfo.InvariantCulture) + " "
                     + RadiusX.ToString(CultureInfo.InvariantCulture) + " "
                     + RadiusY.ToString(CultureInfo.InvariantCulture);
          else
            s =     "B" + Math.Round(StartAngle,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(SweepAngle,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(CenterX,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(CenterY,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(RadiusX,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(RadiusY,precision).ToString(CultureInfo.InvariantCulture);
          break;
        // The SvgArc field order follows the SVG arc command: radii, rotation, large-arc flag,
        // sweep flag, then the end point.
        case SegmentType.SvgArc:
          if (precision < 0)
            s =     "A" + RadiusX.ToString(CultureInfo.InvariantCulture) + " "
                     + RadiusY.ToString(CultureInfo.InvariantCulture) + " "
                     + XAxisRotation.ToString(CultureInfo.InvariantCulture) + " "
                     + (IsLargeArc ? "1" : "0") + " "
                     + (IsClockwiseArc ? "1" : "0") + " "
                     + EndX.ToString(CultureInfo.InvariantCulture) + " "
                     + EndY.ToString(CultureInfo.InvariantCulture);
          else
            s =     "A" + Math.Round(RadiusX,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(RadiusY,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(XAxisRotation,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + (IsLargeArc ? "1" : "0") + " "
                     + (IsClockwiseArc ? "1" : "0") + " "
                     + Math.Round(EndX,precision).ToString(CultureInfo.InvariantCulture) + " "
                     + Math.Round(EndY,precision).ToString(CultureInfo.InvariantCulture);
          break;
        default:
          s = Type.ToString();
          break;
      }
      // A trailing "z" marks a closed segment, appended after whichever command was written.
      return s + (_IsClosed ? "z" : "");
    }

    /// <summary>
    /// Freeze and Thaw return this so that the calls can be chained.
    /// </summary>
    internal PathSegment Freeze() {
      _IsFrozen = true;
      return this;
    }

    internal PathSegment Thaw() {
      _IsFrozen = false;
      return this;
    }

    /// <summary>
    /// Close sets the field directly, bypassing the IsClosed setter.
    /// </summary>
    public PathSegment Close() {
      _IsClosed = true;
      return this;
    }

    /// <summary>
    /// Cache shared by BuildBeziers and BuildSvgBeziers; each inner list holds x,y pairs, and the
    /// code offsets or transforms eight entries of each.
    /// </summary>
    internal List<List<double>> _Beziers;

    internal List<List<double>> BuildBeziers(PathFigure fig) {
      // Staleness is judged by the owning figure's _InvalidBounds, not by this segment's own flag.
      if (_Beziers != null && !fig._InvalidBounds) return _Beziers;
      double rx = RadiusX;
      double ry = RadiusY;
      // A zero radius produces, and caches, an empty list, so the arc adds no curves.
      if (rx == 0 || ry == 0) {
        _Beziers = new List<List<double>>();
        return _Beziers;
      }
      double x0 = _Point1X;
      double y0 = _Point1Y;
      // Builds a circular arc of the smaller radius around the origin, with angles in degrees,
      // then stretches it along one axis. For example, with rx = 10 and ry = 20 the circle has
      // radius 10 and is scaled by (1, 2).
      List<List<double>> bs = Geo.CreateArc(0, 0, (rx < ry) ? rx : ry, StartAngle, StartAngle + SweepAngle, false);
      if (rx != ry) {
        Transform t = new Transform();
        t.Reset();
        if (rx < ry) t.Scale(1, ry/rx);
        else if (rx > ry) t.Scale(rx/ry, 1);
        Geometry.TransformCurves(bs, t);
      }
      int len = bs.Count;
      // Shifts every coordinate by the center stored in Point1: even indices by x0, odd indices by
      // y0.
      for (int i = 0; i < len; i++) {
        List<double> lst = bs[i];
        lst[0] += x0;  lst[1] += y0;  lst[2] += x0;  lst[3] += y0;
        lst[4] += x0;  lst[5] += y0;  lst[6] += x0;  lst[7] += y0;
      }
      _Beziers = bs;
      return _Beziers;
    }

    internal bool _InvalidBounds;

    /// <summary>
    /// lpx and lpy are the start point of the arc, which is the previous segment's end, because an
    /// SVG arc stores only its end point.
    /// </summary>
    internal List<List<double>> BuildSvgBeziers(PathFigure fig, double lpx, double lpy) {
      // M is a vector length, R is the cosine of the angle between two vectors, and A is that
      // signed angle, negative when the 2D cross product ux*vy - uy*vx is negative.
      Func<double,double,double> M = (cx, cy) => Math.Sqrt(cx*cx+cy*cy);
      Func<double,double,double,double,double> R = (ux, uy, vx, vy) => (ux*vx+uy*vy) / (M(ux,uy)*M(vx,vy));
      Func<double,double,double,double,double> A = (ux, uy, vx, vy) => ((ux*vy) < (uy*vx) ? -1 : 1) * Math.Acos(R(ux,uy,vx,vy));

      if (_Beziers != null && !fig._InvalidBounds) return _Beziers;
      // from https://www.w3.org/TR/SVG/implnote.html#ArcConversionEndpointToCenter
      if (RadiusX == 0 || RadiusY == 0) {
        _Beziers = new List<List<double>>();
        return _Beziers;
      }
      double x1 = lpx;
      double y1 = lpy;
      double rx = (_Point2X == 0) ? 0.0001 : _Point2X;
      double ry = (_Point2Y == 0) ? 0.0001 : _Point2Y;
      // Converts degrees to radians; for example 90 gives pi/2.
      double phi = _Point1X*2*Math.PI/360;  // convert deg to rad
      bool fa = _LargeArcFlag;
      bool fs = _ClockwiseFlag;
      double x2 = _EndX;
      double y2 = _EndY;
      double cosphi = Math.Cos(phi), sinphi = Math.Sin(phi);
      
      /*
      Compute (x1′, y1′)
      */
      double x1p = cosphi * (x1 - x2) / 2.0 + sinphi * (y1 - y2) / 2.0;
      double y1p = -sinphi * (x1 - x2) / 2.0 + cosphi * (y1 - y2) / 2.0;
      /*
      Ensure radii are large enough
      */
      double T = x1p * x1p/(rx*rx) + y1p * y1p/(ry*ry);
      // If the end points cannot both lie on the ellipse, both radii are scaled up uniformly. For
      // example, x1p = 10, y1p = 0 and rx = ry = 5 give T = 4, so each radius doubles to 10.
      if (T > 1.0) { rx *= Math.Sqrt(T); ry *= Math.Sqrt(T); }
      /*
      Compute (cx′, cy′)
      */
      double f = ((fa == fs) ? -1 : 1 ) * Math.Sqrt( (rx*rx*ry*ry - rx*rx*y1p*y1p - ry*ry*x1p*x1p) / (rx*rx*y1p*y1p + ry*ry*x1p*x1p) );
      // The square root yields NaN when rounding makes its argument slightly negative, or when the
      // start and end coincide, where x1p = y1p = 0 gives 0/0. Zero puts the center at the
      // midpoint.
      if (double.IsNaN(f)) f = 0;
      double cxp = f * rx * y1p / ry;
      double cyp =  f * -ry * x1p / rx;
      if (double.IsNaN(cxp)) cxp = 0;
      if (double.IsNaN(cyp)) cyp = 0;
      /*
      Compute (cx, cy) from (cx′, cy′)
      */
      double cx = (x1 + x2) / 2.0 + cosphi * cxp - sinphi * cyp;
      double cy = (y1 + y2) / 2.0 + sinphi * cxp + cosphi * cyp;
      /*
      Compute θ1 and Δθ
      */
      double theta = A(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
      double dtheta = A((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
      // Math.Acos returns NaN when rounding pushes the cosine outside -1..1, so the limits are
      // replaced with pi and 0 directly.
      if (R((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry) <= -1) dtheta = Math.PI;
      if ( R((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry) >= 1) dtheta = 0;
      // The sweep flag fixes the direction: with fs false a sweep of pi/2 becomes pi/2 - 2pi =
      // -3pi/2, and with fs true a negative sweep gains 2pi.
      if (fs == false && dtheta > 0) dtheta = dtheta - 2*Math.PI;
      if (fs == true && dtheta < 0) dtheta = dtheta + 2*Math.PI;

      // The arc is built on a circle of the larger radius, and the other axis is shrunk by the
      // ratio; for example rx = 20 and ry = 10 give scales (1, 0.5).
      double rmax = (rx > ry) ? rx : ry;
      double xscale = (rx > ry) ? 1 : rx/ry;
      double yscale = (rx > ry) ? ry/rx : 1;
      // Unlike BuildBeziers, theta and dtheta here are radians, and the last argument is true.
      List<List<double>> bs = Geo.CreateArc(0, 0, rmax, theta, theta+dtheta, true);
      /*
      Transform ellipse to ellipse with center at origin
      */
      Transform t = new Transform();
      t.Reset();
      t.Translate(cx, cy);
      t.Rotate(_Point1X, 0, 0);
      t.Scale(xscale, yscale);
      Geometry.TransformCurves(bs, t);
      _Beziers = bs;
      return _Beziers;
    }
  }
}
