using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Northwoods.Go
{
    /// <summary>
    /// The shape of a <see cref="Shape"/> or of a link route: a line, a rectangle, an ellipse, or a
    /// path of <see cref="PathFigure"/>s.
    /// </summary>
    /// <remarks>
    /// Line, Rectangle and Ellipse geometries are described by <see cref="StartX"/>,
    /// <see cref="StartY"/>, <see cref="EndX"/> and <see cref="EndY"/>; Path geometries by their
    /// <see cref="Figures"/>.
    /// <see cref="Spot1"/> and <see cref="Spot2"/> mark the area inside the geometry where an Auto
    /// panel puts its other elements.
    /// Once frozen, the setters report an error.
    /// </remarks>
    [JsonConverter(typeof(GeometryJsonConverter))]
    public class Geometry
    {
        #region Fields
        private GeometryType _Type;
        private bool _IsFrozen;
        private double _StartX;
        private double _StartY;
        private double _EndX;
        private double _EndY;
        private List<PathFigure> _Figures;
        private Spot _Spot1 = Spot.TopLeft;
        private Spot _Spot2 = Spot.BottomRight;
        private GeometryStretch _DefaultStretch = GeometryStretch.Fill;

        // Cached bounds and flattened path. They are rebuilt when _InvalidBounds is set, or when the
        // figures list or any figure has changed since the last validation.
        private bool _InvalidBounds = true;
        private PathFigure[] _ValidatedFigures = Array.Empty<PathFigure>();
        private Rect _Bounds;
        private List<List<double>>? _FlattenedSegments;
        private List<List<double>>? _FlattenedLengths;
        private double _FlattenedTotalLength = double.NaN;

        /// <summary>
        /// The width and height a figure generator was asked for when it made this geometry.
        /// Shape compares them with its available size to decide whether to regenerate.
        /// </summary>
        internal double _InputWidth = double.NaN;
        internal double _InputHeight = double.NaN;

        /// <summary>
        /// Set once the built-in figure generators have been registered.
        /// </summary>
        internal static bool _FiguresInit = false;

        /// <summary>
        /// Set once the built-in arrowheads have been registered.
        /// </summary>
        internal static bool _ArrowheadsInit = false;

        // The flatness tolerance used when curves are turned into line segments.
        private const double _FlattenEpsilon = 0.5;
        private const double _PreciseEpsilon = 0.05;
        #endregion

        /// <summary>
        /// Construct an empty Geometry of the given type. A Line, Rectangle or Ellipse starts with
        /// all four coordinates at zero; a Path starts with no figures.
        /// </summary>
        /// <param name="type">the kind of geometry, Path by default</param>
        public Geometry(GeometryType type = GeometryType.Path)
        {
            _Type = type;
            _Figures = new List<PathFigure>();
        }

        #region Properties
        /// <summary>
        /// Gets or sets the kind of geometry.
        /// </summary>
        public GeometryType Type
        {
            get { return _Type; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                if (_Type != value)
                {
                    _Type = value;
                    _InvalidBounds = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the starting X of a Line, or one corner of a Rectangle or Ellipse.
        /// </summary>
        public double StartX
        {
            get { return _StartX; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _StartX = value;
                _InvalidBounds = true;
            }
        }

        /// <summary>
        /// Gets or sets the starting Y of a Line, or one corner of a Rectangle or Ellipse.
        /// </summary>
        public double StartY
        {
            get { return _StartY; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _StartY = value;
                _InvalidBounds = true;
            }
        }

        /// <summary>
        /// Gets or sets the ending X of a Line, or the opposite corner of a Rectangle or Ellipse.
        /// </summary>
        public double EndX
        {
            get { return _EndX; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _EndX = value;
                _InvalidBounds = true;
            }
        }

        /// <summary>
        /// Gets or sets the ending Y of a Line, or the opposite corner of a Rectangle or Ellipse.
        /// </summary>
        public double EndY
        {
            get { return _EndY; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _EndY = value;
                _InvalidBounds = true;
            }
        }

        /// <summary>
        /// Gets the list of figures of a Path geometry. Changes to the list or to the figures are
        /// noticed the next time the bounds or the flattened path are read.
        /// </summary>
        public List<PathFigure> Figures
        {
            get { return _Figures; }
        }

        /// <summary>
        /// Gets or sets the top-left spot of the area inside the geometry where an Auto panel
        /// places its other elements. The default is <see cref="Spot.TopLeft"/>.
        /// </summary>
        public Spot Spot1
        {
            get { return _Spot1; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _Spot1 = value;
            }
        }

        /// <summary>
        /// Gets or sets the bottom-right spot of the area inside the geometry where an Auto panel
        /// places its other elements. The default is <see cref="Spot.BottomRight"/>.
        /// </summary>
        public Spot Spot2
        {
            get { return _Spot2; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _Spot2 = value;
            }
        }

        /// <summary>
        /// Gets or sets how a Shape using this geometry stretches it when the Shape's own
        /// GeometryStretch is Default. The default is <see cref="GeometryStretch.Fill"/>.
        /// </summary>
        public GeometryStretch DefaultStretch
        {
            get { return _DefaultStretch; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _DefaultStretch = value;
            }
        }

        /// <summary>
        /// Gets the rectangle that tightly holds the geometry, curves included (control points that
        /// lie off the curve are not included). An empty Path has the bounds (0,0,0,0).
        /// </summary>
        public Rect Bounds
        {
            get
            {
                _Validate();
                return _Bounds;
            }
        }

        /// <summary>
        /// The path as polylines: one list per connected run of the outline, holding the points as
        /// x, y pairs. Curves and arcs are flattened into short lines, a closed segment adds the
        /// line back to its sub-path start, and a Move starts a new list.
        /// </summary>
        internal List<List<double>> FlattenedSegments
        {
            get
            {
                _Validate();
                if (_FlattenedSegments == null) _BuildFlattened();
                return _FlattenedSegments!;
            }
        }

        /// <summary>
        /// The lengths of the lines of <see cref="FlattenedSegments"/>: for each list of n points, a
        /// list of n-1 lengths.
        /// </summary>
        internal List<List<double>> FlattenedLengths
        {
            get
            {
                _Validate();
                if (_FlattenedLengths == null) _BuildFlattened();
                return _FlattenedLengths!;
            }
        }

        /// <summary>
        /// The sum of all <see cref="FlattenedLengths"/>: the length of the whole outline.
        /// </summary>
        internal double FlattenedTotalLength
        {
            get
            {
                _Validate();
                if (_FlattenedLengths == null) _BuildFlattened();
                return _FlattenedTotalLength;
            }
        }
        #endregion

        #region Building
        /// <summary>
        /// Add a figure to a Path geometry.
        /// </summary>
        /// <param name="figure">the figure to append</param>
        /// <returns>this geometry</returns>
        public Geometry Add(PathFigure figure)
        {
            if (_IsFrozen) Trace.FrozenError(this, figure);
            _Figures.Add(figure);
            _InvalidBounds = true;
            return this;
        }

        /// <summary>
        /// Set <see cref="Spot1"/> and <see cref="Spot2"/> from fractional coordinates, with no
        /// offsets.
        /// </summary>
        /// <returns>this geometry</returns>
        public Geometry SetSpots(double x1, double y1, double x2, double y2)
        {
            Spot1 = new Spot(x1, y1);
            Spot2 = new Spot(x2, y2);
            return this;
        }

        /// <summary>
        /// Freezing also freezes every figure and segment, so that changes report errors.
        /// </summary>
        internal Geometry Freeze()
        {
            _IsFrozen = true;
            foreach (var fig in _Figures) fig.Freeze();
            return this;
        }

        internal Geometry Thaw()
        {
            _IsFrozen = false;
            foreach (var fig in _Figures) fig.Thaw();
            return this;
        }

        /// <summary>
        /// A deep copy, unfrozen, with its own figures and segments.
        /// </summary>
        internal Geometry Copy()
        {
            var copy = new Geometry(_Type)
            {
                _StartX = _StartX,
                _StartY = _StartY,
                _EndX = _EndX,
                _EndY = _EndY,
                _Spot1 = _Spot1,
                _Spot2 = _Spot2,
                _DefaultStretch = _DefaultStretch
            };
            foreach (var fig in _Figures) copy._Figures.Add(fig.Copy());
            return copy;
        }
        #endregion

        #region Bounds and flattening
        private bool _IsInvalid()
        {
            if (_InvalidBounds) return true;
            if (_Type != GeometryType.Path) return false;
            var figs = _Figures;
            var valid = _ValidatedFigures;
            if (figs.Count != valid.Length) return true;
            for (int i = 0; i < figs.Count; i++)
            {
                var fig = figs[i];
                if (!ReferenceEquals(fig, valid[i])) return true;
                if (fig.IsInvalidBounds()) return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputes the bounds when anything changed, and drops the flattened path so it is
        /// rebuilt on demand.
        /// </summary>
        private void _Validate()
        {
            if (!_IsInvalid()) return;
            if (_Type == GeometryType.Path)
            {
                // Validating the figures first drops the segments' cached arc curves, so the
                // bounds below are computed from current data.
                foreach (var fig in _Figures) fig.ValidateBounds();
                _ValidatedFigures = _Figures.ToArray();
            }
            else
            {
                _ValidatedFigures = Array.Empty<PathFigure>();
            }
            _Bounds = _ComputeBounds();
            _FlattenedSegments = null;
            _FlattenedLengths = null;
            _FlattenedTotalLength = double.NaN;
            _InvalidBounds = false;
        }

        private Rect _ComputeBounds()
        {
            if (_Type != GeometryType.Path)
            {
                return new Rect(Math.Min(_StartX, _EndX), Math.Min(_StartY, _EndY), Math.Abs(_EndX - _StartX), Math.Abs(_EndY - _StartY));
            }
            var box = new _Box();
            foreach (var fig in _Figures)
            {
                box.Add(fig.StartX, fig.StartY);
                double penx = fig.StartX, peny = fig.StartY;
                double subx = penx, suby = peny;
                foreach (var seg in fig.Segments)
                {
                    switch (seg.Type)
                    {
                        case SegmentType.Move:
                            box.Add(seg.EndX, seg.EndY);
                            penx = subx = seg.EndX;
                            peny = suby = seg.EndY;
                            break;
                        case SegmentType.Line:
                            box.Add(seg.EndX, seg.EndY);
                            penx = seg.EndX;
                            peny = seg.EndY;
                            break;
                        case SegmentType.Bezier:
                            box.AddCubic(penx, peny, seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, seg.EndX, seg.EndY);
                            penx = seg.EndX;
                            peny = seg.EndY;
                            break;
                        case SegmentType.QuadraticBezier:
                            box.AddQuadratic(penx, peny, seg.Point1X, seg.Point1Y, seg.EndX, seg.EndY);
                            penx = seg.EndX;
                            peny = seg.EndY;
                            break;
                        case SegmentType.Arc:
                        case SegmentType.SvgArc:
                            {
                                var bzs = seg.Type == SegmentType.Arc ? seg.BuildBeziers(fig) : seg.BuildSvgBeziers(fig, penx, peny);
                                if (bzs.Count == 0)
                                {
                                    // Drawn as a line to the center (Arc) or to the end point (SvgArc).
                                    penx = seg.Type == SegmentType.Arc ? seg.CenterX : seg.EndX;
                                    peny = seg.Type == SegmentType.Arc ? seg.CenterY : seg.EndY;
                                    box.Add(penx, peny);
                                }
                                else
                                {
                                    foreach (var b in bzs)
                                    {
                                        box.AddCubic(b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7]);
                                    }
                                    var last = bzs[bzs.Count - 1];
                                    penx = last[6];
                                    peny = last[7];
                                }
                                break;
                            }
                    }
                    if (seg.IsClosed)
                    {
                        penx = subx;
                        peny = suby;
                    }
                }
            }
            if (box.Empty) return new Rect(0, 0, 0, 0);
            return new Rect(box.MinX, box.MinY, box.MaxX - box.MinX, box.MaxY - box.MinY);
        }

        /// <summary>
        /// A growing axis-aligned box, with exact extrema for Bezier curves.
        /// </summary>
        private struct _Box
        {
            public bool Empty;
            public double MinX, MinY, MaxX, MaxY;

            public _Box()
            {
                Empty = true;
                MinX = MinY = MaxX = MaxY = 0;
            }

            public void Add(double x, double y)
            {
                if (Empty)
                {
                    MinX = MaxX = x;
                    MinY = MaxY = y;
                    Empty = false;
                    return;
                }
                if (x < MinX) MinX = x;
                if (x > MaxX) MaxX = x;
                if (y < MinY) MinY = y;
                if (y > MaxY) MaxY = y;
            }

            public void AddCubic(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
            {
                Add(x0, y0);
                Add(x3, y3);
                // The derivative of each coordinate is a quadratic a*t^2 + b*t + c (up to a factor
                // of 3); its roots inside (0,1) are where the curve turns.
                Span<double> ts = stackalloc double[4];
                int n = _CubicExtrema(x0, x1, x2, x3, ts, 0);
                n = _CubicExtrema(y0, y1, y2, y3, ts, n);
                for (int i = 0; i < n; i++)
                {
                    double t = ts[i];
                    double mt = 1 - t;
                    double a = mt * mt * mt, b = 3 * mt * mt * t, c = 3 * mt * t * t, d = t * t * t;
                    Add(a * x0 + b * x1 + c * x2 + d * x3, a * y0 + b * y1 + c * y2 + d * y3);
                }
            }

            public void AddQuadratic(double x0, double y0, double x1, double y1, double x2, double y2)
            {
                Add(x0, y0);
                Add(x2, y2);
                // The derivative is linear: the extremum is at t = (p0 - p1) / (p0 - 2 p1 + p2).
                double dx = x0 - 2 * x1 + x2;
                double dy = y0 - 2 * y1 + y2;
                if (dx != 0) _AddQuadraticAt((x0 - x1) / dx, x0, y0, x1, y1, x2, y2);
                if (dy != 0) _AddQuadraticAt((y0 - y1) / dy, x0, y0, x1, y1, x2, y2);
            }

            private void _AddQuadraticAt(double t, double x0, double y0, double x1, double y1, double x2, double y2)
            {
                if (!(t > 0 && t < 1)) return;
                double mt = 1 - t;
                Add(mt * mt * x0 + 2 * mt * t * x1 + t * t * x2, mt * mt * y0 + 2 * mt * t * y1 + t * t * y2);
            }

            private static int _CubicExtrema(double p0, double p1, double p2, double p3, Span<double> ts, int n)
            {
                double a = -p0 + 3 * p1 - 3 * p2 + p3;
                double b = 2 * (p0 - 2 * p1 + p2);
                double c = p1 - p0;
                if (Math.Abs(a) < 1e-12)
                {
                    if (Math.Abs(b) > 1e-12)
                    {
                        double t = -c / b;
                        if (t > 0 && t < 1) ts[n++] = t;
                    }
                    return n;
                }
                double disc = b * b - 4 * a * c;
                if (disc < 0) return n;
                double sq = Math.Sqrt(disc);
                double t1 = (-b + sq) / (2 * a);
                double t2 = (-b - sq) / (2 * a);
                if (t1 > 0 && t1 < 1) ts[n++] = t1;
                if (t2 > 0 && t2 < 1) ts[n++] = t2;
                return n;
            }
        }

        /// <summary>
        /// Turns one figure into polylines, one per connected run of its outline.
        /// </summary>
        /// <param name="fig">the figure</param>
        /// <param name="eps">how far a curve may stray from its lines</param>
        /// <param name="result">receives the polylines, as lists of x, y pairs</param>
        /// <param name="keepSingles">whether runs of a single point are kept</param>
        private static void _FlattenFigure(PathFigure fig, double eps, List<List<double>> result, bool keepSingles)
        {
            double subx = fig.StartX, suby = fig.StartY;
            var cur = new List<double> { subx, suby };
            double penx = subx, peny = suby;

            void LineTo(double x, double y)
            {
                cur.Add(x);
                cur.Add(y);
                penx = x;
                peny = y;
            }
            void Finish()
            {
                if (cur.Count >= 4 || (keepSingles && cur.Count >= 2)) result.Add(cur);
            }

            foreach (var seg in fig.Segments)
            {
                // After a close, the pen is back at the sub-path start and a new run begins there.
                if (cur.Count == 0)
                {
                    cur.Add(penx);
                    cur.Add(peny);
                }
                switch (seg.Type)
                {
                    case SegmentType.Move:
                        Finish();
                        cur = new List<double> { seg.EndX, seg.EndY };
                        penx = subx = seg.EndX;
                        peny = suby = seg.EndY;
                        break;
                    case SegmentType.Line:
                        LineTo(seg.EndX, seg.EndY);
                        break;
                    case SegmentType.Bezier:
                        Geo.BezierLines(penx, peny, seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, seg.EndX, seg.EndY, eps, ref cur);
                        penx = seg.EndX;
                        peny = seg.EndY;
                        break;
                    case SegmentType.QuadraticBezier:
                        Geo.QuadraticBezierLines(penx, peny, seg.Point1X, seg.Point1Y, seg.EndX, seg.EndY, eps, ref cur);
                        penx = seg.EndX;
                        peny = seg.EndY;
                        break;
                    case SegmentType.Arc:
                    case SegmentType.SvgArc:
                        {
                            var bzs = seg.Type == SegmentType.Arc ? seg.BuildBeziers(fig) : seg.BuildSvgBeziers(fig, penx, peny);
                            if (bzs.Count == 0)
                            {
                                if (seg.Type == SegmentType.Arc) LineTo(seg.CenterX, seg.CenterY);
                                else LineTo(seg.EndX, seg.EndY);
                            }
                            else
                            {
                                for (int k = 0; k < bzs.Count; k++)
                                {
                                    var b = bzs[k];
                                    // An arc need not start at the pen, so a line joins them.
                                    if (k == 0 && (b[0] != penx || b[1] != peny)) LineTo(b[0], b[1]);
                                    Geo.BezierLines(b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], eps, ref cur);
                                    penx = b[6];
                                    peny = b[7];
                                }
                            }
                            break;
                        }
                }
                if (seg.IsClosed)
                {
                    if (penx != subx || peny != suby) LineTo(subx, suby);
                    Finish();
                    cur = new List<double>();
                    penx = subx;
                    peny = suby;
                }
            }
            Finish();
        }

        /// <summary>
        /// The geometry as polylines, whatever its type.
        /// </summary>
        private List<List<double>> _Flatten(double eps, bool keepSingles)
        {
            var result = new List<List<double>>();
            switch (_Type)
            {
                case GeometryType.Line:
                    result.Add(new List<double> { _StartX, _StartY, _EndX, _EndY });
                    break;
                case GeometryType.Rectangle:
                    result.Add(new List<double> { _StartX, _StartY, _EndX, _StartY, _EndX, _EndY, _StartX, _EndY, _StartX, _StartY });
                    break;
                case GeometryType.Ellipse:
                    {
                        // The same four quarter curves that Shape draws, clockwise from the top.
                        double w = Math.Abs(_EndX - _StartX) / 2;
                        double h = Math.Abs(_EndY - _StartY) / 2;
                        double cx = Math.Min(_StartX, _EndX) + w;
                        double cy = Math.Min(_StartY, _EndY) + h;
                        double k = Geo.KAPPA;
                        var pts = new List<double>();
                        Geo.BezierLines(cx, cy - h, cx + k * w, cy - h, cx + w, cy - k * h, cx + w, cy, eps, ref pts);
                        Geo.BezierLines(cx + w, cy, cx + w, cy + k * h, cx + k * w, cy + h, cx, cy + h, eps, ref pts);
                        Geo.BezierLines(cx, cy + h, cx - k * w, cy + h, cx - w, cy + k * h, cx - w, cy, eps, ref pts);
                        Geo.BezierLines(cx - w, cy, cx - w, cy - k * h, cx - k * w, cy - h, cx, cy - h, eps, ref pts);
                        result.Add(pts);
                        break;
                    }
                case GeometryType.Path:
                    foreach (var fig in _Figures) _FlattenFigure(fig, eps, result, keepSingles);
                    break;
            }
            return result;
        }

        private void _BuildFlattened()
        {
            // The tolerance shrinks for tiny geometries, so their curves still get several lines.
            var b = _Bounds;
            double extent = Math.Max(b.Width, b.Height);
            double eps = Math.Max(Math.Min(_FlattenEpsilon, extent / 200), 1e-6);
            var segs = _Flatten(eps, false);
            var lens = new List<List<double>>(segs.Count);
            double total = 0;
            foreach (var pts in segs)
            {
                var l = new List<double>(pts.Count / 2);
                for (int i = 2; i + 1 < pts.Count; i += 2)
                {
                    double dx = pts[i] - pts[i - 2];
                    double dy = pts[i + 1] - pts[i - 1];
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    l.Add(d);
                    total += d;
                }
                lens.Add(l);
            }
            _FlattenedSegments = segs;
            _FlattenedLengths = lens;
            _FlattenedTotalLength = total;
        }

        /// <summary>
        /// The first point of the geometry, used when the path has no length.
        /// </summary>
        private Point _FirstPoint()
        {
            if (_Type != GeometryType.Path) return new Point(_StartX, _StartY);
            if (_Figures.Count == 0) return new Point(0, 0);
            return new Point(_Figures[0].StartX, _Figures[0].StartY);
        }
        #endregion

        #region Queries along the path
        /// <summary>
        /// Returns the point at a fraction of the total length along the outline.
        /// </summary>
        /// <param name="fraction">0 is the start of the path, 1 its end; values outside are clamped</param>
        public Point GetPointAlongPath(double fraction)
        {
            return GetPointAndAngleAlongPath(fraction).Item1;
        }

        /// <summary>
        /// Returns the direction, in degrees from 0 up to 360, of the outline at a fraction of its
        /// total length.
        /// </summary>
        /// <param name="fraction">0 is the start of the path, 1 its end; values outside are clamped</param>
        public double GetAngleAlongPath(double fraction)
        {
            return GetPointAndAngleAlongPath(fraction).Item2;
        }

        /// <summary>
        /// Returns both the point and the direction (in degrees) at a fraction of the total length
        /// along the outline. A path with no length gives its first point and angle 0.
        /// </summary>
        /// <param name="fraction">0 is the start of the path, 1 its end; values outside are clamped</param>
        public (Point, double) GetPointAndAngleAlongPath(double fraction)
        {
            if (double.IsNaN(fraction) || fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            var segs = FlattenedSegments;
            var lens = FlattenedLengths;
            double total = _FlattenedTotalLength;
            if (segs.Count == 0 || !(total > 0)) return (_FirstPoint(), 0);
            double target = fraction * total;
            double sum = 0;
            // The last line with a length, in case rounding leaves the target past the end.
            int lastList = -1, lastIdx = -1;
            for (int i = 0; i < lens.Count; i++)
            {
                var l = lens[i];
                var pts = segs[i];
                for (int j = 0; j < l.Count; j++)
                {
                    double len = l[j];
                    if (len <= 0) continue;
                    lastList = i;
                    lastIdx = j;
                    if (sum + len >= target)
                    {
                        double t = (target - sum) / len;
                        double x0 = pts[j * 2], y0 = pts[j * 2 + 1];
                        double x1 = pts[j * 2 + 2], y1 = pts[j * 2 + 3];
                        double ang = Point.Direction(x0, y0, x1, y1);
                        // Exactly at a joint of a flattened curve, the direction is the mean of
                        // the lines on both sides, so a symmetric curve gives its true tangent.
                        if (t >= 1 - 1e-9 && j + 1 < l.Count && l[j + 1] > 0)
                        {
                            double next = Point.Direction(x1, y1, pts[j * 2 + 4], pts[j * 2 + 5]);
                            double diff = next - ang;
                            if (diff > 180) diff -= 360;
                            else if (diff < -180) diff += 360;
                            // A sharp corner of the path itself keeps the incoming direction.
                            if (Math.Abs(diff) < 30) ang += diff / 2;
                            if (ang < 0) ang += 360;
                            else if (ang >= 360) ang -= 360;
                        }
                        return (new Point(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t), ang);
                    }
                    sum += len;
                }
            }
            var lp = segs[lastList];
            return (new Point(lp[lastIdx * 2 + 2], lp[lastIdx * 2 + 3]),
                    Point.Direction(lp[lastIdx * 2], lp[lastIdx * 2 + 1], lp[lastIdx * 2 + 2], lp[lastIdx * 2 + 3]));
        }

        /// <summary>
        /// Returns the fraction of the total length along the outline at which the outline comes
        /// closest to the given point: 0 at the start, 1 at the end.
        /// </summary>
        /// <param name="pt">a point in the geometry's coordinates</param>
        public double GetFractionForPoint(Point pt)
        {
            var segs = FlattenedSegments;
            var lens = FlattenedLengths;
            double total = _FlattenedTotalLength;
            if (segs.Count == 0 || !(total > 0)) return 0;
            double best = double.PositiveInfinity;
            double bestLen = 0;
            double sum = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                var pts = segs[i];
                var l = lens[i];
                for (int j = 0; j < l.Count; j++)
                {
                    double len = l[j];
                    double x0 = pts[j * 2], y0 = pts[j * 2 + 1];
                    double x1 = pts[j * 2 + 2], y1 = pts[j * 2 + 3];
                    double t = 0;
                    if (len > 0)
                    {
                        t = ((pt.X - x0) * (x1 - x0) + (pt.Y - y0) * (y1 - y0)) / (len * len);
                        if (t < 0) t = 0;
                        else if (t > 1) t = 1;
                    }
                    double px = x0 + (x1 - x0) * t;
                    double py = y0 + (y1 - y0) * t;
                    double d = (pt.X - px) * (pt.X - px) + (pt.Y - py) * (pt.Y - py);
                    if (d < best)
                    {
                        best = d;
                        bestLen = sum + t * len;
                    }
                    sum += len;
                }
            }
            return Math.Min(1, Math.Max(0, bestLen / total));
        }
        #endregion

        #region Hit testing
        /// <summary>
        /// Whether the point lies within sw of the outline of any figure, filled or not.
        /// </summary>
        /// <param name="x">X in the geometry's coordinates</param>
        /// <param name="y">Y in the geometry's coordinates</param>
        /// <param name="sw">how far from the outline still counts, usually half the stroke width</param>
        public bool PathContainsPoint(double x, double y, double sw)
        {
            _Validate();
            if (_Type == GeometryType.Path)
            {
                foreach (var fig in _Figures)
                {
                    if (fig.ContainsPoint(x, y, sw)) return true;
                }
                return false;
            }
            return _OutlineContains(_Flatten(_FlattenEpsilon, true), x, y, sw);
        }

        /// <summary>
        /// Whether the point lies inside the filled area of the geometry (nonzero winding, each
        /// figure on its own), or near an outline.
        /// Outlines of unfilled figures always count within sw; outlines of filled figures count
        /// only when <paramref name="stroke"/> is true.
        /// </summary>
        /// <param name="p">a point in the geometry's coordinates</param>
        /// <param name="sw">how far from an outline still counts, usually half the stroke width</param>
        /// <param name="stroke">whether the stroke band around filled areas counts too</param>
        /// <param name="precise">whether curves are followed more closely</param>
        public bool ContainsPoint(Point p, double sw, bool stroke, bool precise)
        {
            _Validate();
            double eps = precise ? _PreciseEpsilon : _FlattenEpsilon;
            switch (_Type)
            {
                case GeometryType.Line:
                    return Geo.LineContainsPoint(_StartX, _StartY, _EndX, _EndY, sw, p.X, p.Y);
                case GeometryType.Rectangle:
                case GeometryType.Ellipse:
                    {
                        var polys = _Flatten(eps, true);
                        if (_Winding(polys, p.X, p.Y) != 0) return true;
                        return stroke && _OutlineContains(polys, p.X, p.Y, sw);
                    }
                default:
                    foreach (var fig in _Figures)
                    {
                        var polys = new List<List<double>>();
                        _FlattenFigure(fig, eps, polys, true);
                        if (fig.IsFilled)
                        {
                            if (_Winding(polys, p.X, p.Y) != 0) return true;
                            if (stroke && _OutlineContains(polys, p.X, p.Y, sw)) return true;
                        }
                        else if (_OutlineContains(polys, p.X, p.Y, sw))
                        {
                            return true;
                        }
                    }
                    return false;
            }
        }

        private static bool _OutlineContains(List<List<double>> polys, double x, double y, double sw)
        {
            foreach (var pts in polys)
            {
                if (pts.Count == 2)
                {
                    if (Point.DistanceSquared(pts[0], pts[1], x, y) <= sw * sw) return true;
                    continue;
                }
                for (int i = 2; i + 1 < pts.Count; i += 2)
                {
                    if (Geo.LineContainsPoint(pts[i - 2], pts[i - 1], pts[i], pts[i + 1], sw, x, y)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The winding number of the polylines around the point, each polyline taken as closed.
        /// </summary>
        private static int _Winding(List<List<double>> polys, double x, double y)
        {
            int wn = 0;
            foreach (var pts in polys)
            {
                int n = pts.Count / 2;
                if (n < 3) continue;
                for (int i = 0; i < n; i++)
                {
                    double x0 = pts[i * 2], y0 = pts[i * 2 + 1];
                    int k = (i + 1) % n;
                    double x1 = pts[k * 2], y1 = pts[k * 2 + 1];
                    if (y0 <= y)
                    {
                        if (y1 > y && _IsLeft(x0, y0, x1, y1, x, y) > 0) wn++;
                    }
                    else
                    {
                        if (y1 <= y && _IsLeft(x0, y0, x1, y1, x, y) < 0) wn--;
                    }
                }
            }
            return wn;
        }

        private static double _IsLeft(double x0, double y0, double x1, double y1, double x, double y)
        {
            return (x1 - x0) * (y - y0) - (x - x0) * (y1 - y0);
        }
        #endregion

        #region Scaling and moving
        /// <summary>
        /// Returns a geometry whose bounds have the given width and height, scaling all
        /// coordinates about the origin. Returns this geometry itself when it already has that
        /// size. A dimension with zero extent is left unscaled.
        /// </summary>
        /// <param name="newWidth">the desired width of the bounds</param>
        /// <param name="newHeight">the desired height of the bounds</param>
        public Geometry ComputeScaledGeometry(double newWidth, double newHeight)
        {
            var b = Bounds;
            double sx = b.Width > 0 ? newWidth / b.Width : 1;
            double sy = b.Height > 0 ? newHeight / b.Height : 1;
            if (!Util.IsFinite(sx)) sx = 1;
            if (!Util.IsFinite(sy)) sy = 1;
            if (sx == 1 && sy == 1) return this;
            var geo = new Geometry(_Type)
            {
                _StartX = _StartX * sx,
                _StartY = _StartY * sy,
                _EndX = _EndX * sx,
                _EndY = _EndY * sy,
                _Spot1 = _Spot1,
                _Spot2 = _Spot2,
                _DefaultStretch = _DefaultStretch
            };
            foreach (var fig in _Figures) geo._Figures.Add(_ScaleFigure(fig, sx, sy));
            return geo;
        }

        private static PathFigure _ScaleFigure(PathFigure fig, double sx, double sy)
        {
            var nf = new PathFigure(fig.StartX * sx, fig.StartY * sy, fig.IsFilled, fig.IsShadowed);
            double penx = fig.StartX, peny = fig.StartY;
            double subx = penx, suby = peny;
            foreach (var seg in fig.Segments)
            {
                switch (seg.Type)
                {
                    case SegmentType.Move:
                        nf.Add(new PathSegment(SegmentType.Move, seg.EndX * sx, seg.EndY * sy) { IsClosed = seg.IsClosed });
                        penx = subx = seg.EndX;
                        peny = suby = seg.EndY;
                        break;
                    case SegmentType.Line:
                        nf.Add(new PathSegment(SegmentType.Line, seg.EndX * sx, seg.EndY * sy) { IsClosed = seg.IsClosed });
                        penx = seg.EndX;
                        peny = seg.EndY;
                        break;
                    case SegmentType.Bezier:
                        nf.Add(new PathSegment(SegmentType.Bezier, seg.EndX * sx, seg.EndY * sy, seg.Point1X * sx, seg.Point1Y * sy, seg.Point2X * sx, seg.Point2Y * sy) { IsClosed = seg.IsClosed });
                        penx = seg.EndX;
                        peny = seg.EndY;
                        break;
                    case SegmentType.QuadraticBezier:
                        nf.Add(new PathSegment(SegmentType.QuadraticBezier, seg.EndX * sx, seg.EndY * sy, seg.Point1X * sx, seg.Point1Y * sy) { IsClosed = seg.IsClosed });
                        penx = seg.EndX;
                        peny = seg.EndY;
                        break;
                    case SegmentType.Arc:
                        {
                            // The arc's angles are parameters of a circle stretched to the radii,
                            // so scaling the center and the radii scales the arc exactly.
                            var ns = new PathSegment(SegmentType.Arc, 0, 0, seg.CenterX * sx, seg.CenterY * sy, seg.RadiusX * sx, seg.RadiusY * sy);
                            ns.StartAngle = seg.StartAngle;
                            ns.SweepAngle = seg.SweepAngle;
                            ns.IsClosed = seg.IsClosed;
                            nf.Add(ns);
                            var bzs = seg.BuildBeziers(fig);
                            if (bzs.Count == 0) { penx = seg.CenterX; peny = seg.CenterY; }
                            else { var last = bzs[bzs.Count - 1]; penx = last[6]; peny = last[7]; }
                            break;
                        }
                    case SegmentType.SvgArc:
                        {
                            double rot = seg.XAxisRotation;
                            if (sx == sy || rot == 0 || rot == 180 || rot == 90 || rot == 270)
                            {
                                bool swap = rot == 90 || rot == 270;
                                double rx = seg.RadiusX * (swap ? sy : sx);
                                double ry = seg.RadiusY * (swap ? sx : sy);
                                nf.Add(new PathSegment(SegmentType.SvgArc, seg.EndX * sx, seg.EndY * sy, rx, ry, rot, seg.IsLargeArc ? 1 : 0, seg.IsClockwiseArc) { IsClosed = seg.IsClosed });
                            }
                            else
                            {
                                // A tilted ellipse stretched along the axes is no longer an ellipse
                                // with those parameters, so the arc is replaced by its curves.
                                var bzs = seg.BuildSvgBeziers(fig, penx, peny);
                                if (bzs.Count == 0)
                                {
                                    nf.Add(new PathSegment(SegmentType.Line, seg.EndX * sx, seg.EndY * sy) { IsClosed = seg.IsClosed });
                                }
                                else
                                {
                                    for (int k = 0; k < bzs.Count; k++)
                                    {
                                        var c = bzs[k];
                                        var ns = new PathSegment(SegmentType.Bezier, c[6] * sx, c[7] * sy, c[2] * sx, c[3] * sy, c[4] * sx, c[5] * sy);
                                        if (k == bzs.Count - 1) ns.IsClosed = seg.IsClosed;
                                        nf.Add(ns);
                                    }
                                }
                            }
                            penx = seg.EndX;
                            peny = seg.EndY;
                            break;
                        }
                }
                if (seg.IsClosed)
                {
                    penx = subx;
                    peny = suby;
                }
            }
            return nf;
        }

        /// <summary>
        /// Moves the geometry so that the top-left of its bounds is at (0,0).
        /// </summary>
        /// <returns>the offset that was added to every coordinate, the negated old top-left</returns>
        public Point Normalize()
        {
            if (_IsFrozen) Trace.FrozenError(this);
            var b = Bounds;
            double dx = -b.X;
            double dy = -b.Y;
            if (dx == 0 && dy == 0) return new Point(0, 0);
            _StartX += dx;
            _StartY += dy;
            _EndX += dx;
            _EndY += dy;
            foreach (var fig in _Figures)
            {
                fig.StartX += dx;
                fig.StartY += dy;
                foreach (var seg in fig.Segments)
                {
                    switch (seg.Type)
                    {
                        case SegmentType.Bezier:
                            seg.Point1X += dx;
                            seg.Point1Y += dy;
                            seg.Point2X += dx;
                            seg.Point2Y += dy;
                            seg.EndX += dx;
                            seg.EndY += dy;
                            break;
                        case SegmentType.QuadraticBezier:
                            seg.Point1X += dx;
                            seg.Point1Y += dy;
                            seg.EndX += dx;
                            seg.EndY += dy;
                            break;
                        case SegmentType.Arc:
                            // EndX and EndY hold the angles of an Arc; only its center moves.
                            seg.CenterX += dx;
                            seg.CenterY += dy;
                            break;
                        default:
                            seg.EndX += dx;
                            seg.EndY += dy;
                            break;
                    }
                }
            }
            _InvalidBounds = true;
            return new Point(dx, dy);
        }

        /// <summary>
        /// Transforms, in place, every point of a list of curves, each held as x, y pairs (for
        /// example the eight numbers of a cubic Bezier).
        /// </summary>
        internal static void TransformCurves(List<List<double>> curves, Transform t)
        {
            foreach (var c in curves)
            {
                for (int i = 0; i + 1 < c.Count; i += 2)
                {
                    double x = c[i];
                    double y = c[i + 1];
                    c[i] = x * t.M11 + y * t.M21 + t.Dx;
                    c[i + 1] = x * t.M12 + y * t.M22 + t.Dy;
                }
            }
        }
        #endregion

        #region Strings
        /// <summary>
        /// Returns the path string of this geometry, which <see cref="Parse"/> reads back.
        /// </summary>
        public override string ToString()
        {
            return ToString(-1);
        }

        /// <summary>
        /// Returns the path string of this geometry, which <see cref="Parse"/> reads back.
        /// Each figure is written as "M x y" followed by its segments; a filled figure is preceded
        /// by "F" and one without shadow by "U"; "X" separates figures that have neither.
        /// A Line, Rectangle or Ellipse is written as the equivalent path.
        /// </summary>
        /// <param name="precision">the number of decimals to round to, or -1 for full values</param>
        public string ToString(int precision)
        {
            string N(double v)
            {
                if (precision >= 0) v = Math.Round(v, precision);
                return v.ToString(CultureInfo.InvariantCulture);
            }
            switch (_Type)
            {
                case GeometryType.Line:
                    return "M" + N(_StartX) + " " + N(_StartY) + " L" + N(_EndX) + " " + N(_EndY);
                case GeometryType.Rectangle:
                    return "F M" + N(_StartX) + " " + N(_StartY) + " L" + N(_EndX) + " " + N(_StartY) +
                           " L" + N(_EndX) + " " + N(_EndY) + " L" + N(_StartX) + " " + N(_EndY) + "z";
                case GeometryType.Ellipse:
                    {
                        double rx = Math.Abs(_EndX - _StartX) / 2;
                        double ry = Math.Abs(_EndY - _StartY) / 2;
                        double cx = Math.Min(_StartX, _EndX) + rx;
                        double cy = Math.Min(_StartY, _EndY) + ry;
                        return "F M" + N(cx + rx) + " " + N(cy) + " B0 360 " + N(cx) + " " + N(cy) + " " + N(rx) + " " + N(ry) + "z";
                    }
            }
            var sb = new StringBuilder();
            for (int i = 0; i < _Figures.Count; i++)
            {
                var fig = _Figures[i];
                if (sb.Length > 0) sb.Append(' ');
                if (fig.IsFilled) sb.Append("F ");
                if (!fig.IsShadowed) sb.Append("U ");
                if (i > 0 && !fig.IsFilled && fig.IsShadowed) sb.Append("X ");
                sb.Append(fig.ToString(precision));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the path string of a geometry, as <see cref="ToString(int)"/> with full values.
        /// </summary>
        public static string Stringify(Geometry geo)
        {
            if (geo == null) return "";
            return geo.ToString(-1);
        }

        /// <summary>
        /// Makes a Path geometry from a path string.
        /// </summary>
        /// <remarks>
        /// The syntax is that of SVG path data: M, L, H, V, C, S, Q, T, A and Z, uppercase for
        /// absolute and lowercase for relative coordinates, numbers separated by spaces or commas,
        /// and a command letter may be left out when it repeats (after M it means L).
        /// These are added:
        /// "B startAngle sweepAngle centerX centerY radiusX radiusY" is an <see cref="SegmentType.Arc"/>
        /// (with "b" the center is relative to the current point);
        /// "F" makes the next figure filled (an optional 0 or 1 after it is ignored);
        /// "U" makes the next figure unshadowed;
        /// "X" ends the current figure.
        /// The first M starts a figure; a later M in the same figure starts a sub-path, unless F,
        /// U or X came before it, which makes it start a new figure.
        /// </remarks>
        /// <param name="str">the path string</param>
        /// <param name="filled">whether every figure is filled, even without "F"</param>
        /// <returns>a new Path geometry</returns>
        public static Geometry Parse(string str, bool filled = false)
        {
            if (str == null) Trace.Error("Geometry.Parse: null string");
            return new _PathParser(str!, filled).Run();
        }

        /// <summary>
        /// Reads SVG-like path data into a Path geometry.
        /// </summary>
        private sealed class _PathParser
        {
            private readonly string _Str;
            private readonly bool _Filled;
            private int _Pos;
            private readonly Geometry _Geo = new Geometry(GeometryType.Path);
            private PathFigure? _Fig;
            private bool _NextFilled;
            private bool _NextUnshadowed;
            private bool _FigureEnded = true;
            private double _PenX, _PenY;
            private double _SubX, _SubY;
            // The last control point of a cubic or quadratic curve, for S and T.
            private double _CtlX, _CtlY;
            private char _PrevCmd = ' ';

            public _PathParser(string str, bool filled)
            {
                _Str = str;
                _Filled = filled;
            }

            public Geometry Run()
            {
                char cmd = ' ';
                while (true)
                {
                    _SkipSeparators();
                    if (_Pos >= _Str.Length) break;
                    char c = _Str[_Pos];
                    if (char.IsLetter(c) && c != 'e' && c != 'E')
                    {
                        _Pos++;
                        cmd = c;
                        switch (c)
                        {
                            case 'F':
                            case 'f':
                                // An optional fill-rule digit is accepted and ignored.
                                _SkipSeparators();
                                if (_Pos < _Str.Length && (_Str[_Pos] == '0' || _Str[_Pos] == '1') &&
                                    (_Pos + 1 >= _Str.Length || !char.IsDigit(_Str[_Pos + 1]) && _Str[_Pos + 1] != '.'))
                                    _Pos++;
                                _FigureEnded = true;
                                _NextFilled = true;
                                cmd = ' ';
                                continue;
                            case 'U':
                            case 'u':
                                _FigureEnded = true;
                                _NextUnshadowed = true;
                                cmd = ' ';
                                continue;
                            case 'X':
                            case 'x':
                                _FigureEnded = true;
                                cmd = ' ';
                                continue;
                            case 'Z':
                            case 'z':
                                _Close();
                                _PrevCmd = 'Z';
                                cmd = ' ';
                                continue;
                        }
                    }
                    else if (cmd == ' ')
                    {
                        Trace.Error("Geometry.Parse: expected a command at position " + _Pos + " in: " + _Str);
                    }
                    _Command(cmd);
                    // Coordinates that follow an M without a new letter are lines.
                    if (cmd == 'M') cmd = 'L';
                    else if (cmd == 'm') cmd = 'l';
                }
                return _Geo;
            }

            private void _Command(char cmd)
            {
                bool rel = char.IsLower(cmd);
                double ox = rel ? _PenX : 0;
                double oy = rel ? _PenY : 0;
                switch (char.ToUpperInvariant(cmd))
                {
                    case 'M':
                        {
                            double x = _Number() + ox, y = _Number() + oy;
                            if (_Fig == null || _FigureEnded) _StartFigure(x, y);
                            else _Fig.Add(new PathSegment(SegmentType.Move, x, y));
                            _PenX = _SubX = x;
                            _PenY = _SubY = y;
                            break;
                        }
                    case 'L':
                        {
                            double x = _Number() + ox, y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.Line, x, y), x, y);
                            break;
                        }
                    case 'H':
                        {
                            double x = _Number() + ox;
                            _Segment(new PathSegment(SegmentType.Line, x, _PenY), x, _PenY);
                            break;
                        }
                    case 'V':
                        {
                            double y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.Line, _PenX, y), _PenX, y);
                            break;
                        }
                    case 'C':
                        {
                            double x1 = _Number() + ox, y1 = _Number() + oy;
                            double x2 = _Number() + ox, y2 = _Number() + oy;
                            double x = _Number() + ox, y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.Bezier, x, y, x1, y1, x2, y2), x, y);
                            _CtlX = x2;
                            _CtlY = y2;
                            break;
                        }
                    case 'S':
                        {
                            // The first control point reflects the previous curve's last one.
                            double x1 = _PenX, y1 = _PenY;
                            if ("CcSs".IndexOf(_PrevCmd) >= 0) { x1 = 2 * _PenX - _CtlX; y1 = 2 * _PenY - _CtlY; }
                            double x2 = _Number() + ox, y2 = _Number() + oy;
                            double x = _Number() + ox, y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.Bezier, x, y, x1, y1, x2, y2), x, y);
                            _CtlX = x2;
                            _CtlY = y2;
                            break;
                        }
                    case 'Q':
                        {
                            double x1 = _Number() + ox, y1 = _Number() + oy;
                            double x = _Number() + ox, y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.QuadraticBezier, x, y, x1, y1), x, y);
                            _CtlX = x1;
                            _CtlY = y1;
                            break;
                        }
                    case 'T':
                        {
                            double x1 = _PenX, y1 = _PenY;
                            if ("QqTt".IndexOf(_PrevCmd) >= 0) { x1 = 2 * _PenX - _CtlX; y1 = 2 * _PenY - _CtlY; }
                            double x = _Number() + ox, y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.QuadraticBezier, x, y, x1, y1), x, y);
                            _CtlX = x1;
                            _CtlY = y1;
                            break;
                        }
                    case 'A':
                        {
                            double rx = _Number(), ry = _Number(), rot = _Number();
                            bool large = _Flag();
                            bool sweep = _Flag();
                            double x = _Number() + ox, y = _Number() + oy;
                            _Segment(new PathSegment(SegmentType.SvgArc, x, y, rx, ry, rot, large ? 1 : 0, sweep), x, y);
                            break;
                        }
                    case 'B':
                        {
                            double start = _Number(), sweep = _Number();
                            double cx = _Number() + ox, cy = _Number() + oy;
                            double rx = _Number(), ry = _Number();
                            var seg = new PathSegment(SegmentType.Arc, 0, 0, cx, cy, rx, ry);
                            seg.StartAngle = start;
                            seg.SweepAngle = sweep;
                            // The pen ends where the arc ends, on the stretched circle.
                            double a = (start + sweep) * Math.PI / 180;
                            _Segment(seg, cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
                            break;
                        }
                    default:
                        Trace.Error("Geometry.Parse: unknown command '" + cmd + "' in: " + _Str);
                        break;
                }
                _PrevCmd = cmd;
            }

            private void _StartFigure(double x, double y)
            {
                _Fig = new PathFigure(x, y, _Filled || _NextFilled, !_NextUnshadowed);
                _Geo._Figures.Add(_Fig);
                _NextFilled = false;
                _NextUnshadowed = false;
                _FigureEnded = false;
            }

            private void _Segment(PathSegment seg, double endx, double endy)
            {
                // Drawing without a preceding M starts a figure at the current point.
                if (_Fig == null || _FigureEnded) _StartFigure(_PenX, _PenY);
                _Fig!.Add(seg);
                _PenX = endx;
                _PenY = endy;
            }

            private void _Close()
            {
                if (_Fig == null || _FigureEnded) return;
                var segs = _Fig.Segments;
                if (segs.Count > 0) segs[segs.Count - 1].Close();
                _PenX = _SubX;
                _PenY = _SubY;
            }

            private void _SkipSeparators()
            {
                while (_Pos < _Str.Length && (char.IsWhiteSpace(_Str[_Pos]) || _Str[_Pos] == ',')) _Pos++;
            }

            private bool _Flag()
            {
                _SkipSeparators();
                if (_Pos < _Str.Length && (_Str[_Pos] == '0' || _Str[_Pos] == '1'))
                {
                    return _Str[_Pos++] == '1';
                }
                Trace.Error("Geometry.Parse: expected an arc flag 0 or 1 at position " + _Pos + " in: " + _Str);
                return false;
            }

            private double _Number()
            {
                _SkipSeparators();
                int start = _Pos;
                var s = _Str;
                if (_Pos < s.Length && (s[_Pos] == '+' || s[_Pos] == '-')) _Pos++;
                bool digits = false;
                while (_Pos < s.Length && char.IsDigit(s[_Pos])) { _Pos++; digits = true; }
                if (_Pos < s.Length && s[_Pos] == '.')
                {
                    _Pos++;
                    while (_Pos < s.Length && char.IsDigit(s[_Pos])) { _Pos++; digits = true; }
                }
                if (digits && _Pos < s.Length && (s[_Pos] == 'e' || s[_Pos] == 'E'))
                {
                    int save = _Pos;
                    _Pos++;
                    if (_Pos < s.Length && (s[_Pos] == '+' || s[_Pos] == '-')) _Pos++;
                    if (_Pos < s.Length && char.IsDigit(s[_Pos]))
                    {
                        while (_Pos < s.Length && char.IsDigit(s[_Pos])) _Pos++;
                    }
                    else
                    {
                        _Pos = save;
                    }
                }
                if (!digits)
                {
                    Trace.Error("Geometry.Parse: expected a number at position " + start + " in: " + _Str);
                }
                return double.Parse(s.AsSpan(start, _Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
        #endregion
    }
}
