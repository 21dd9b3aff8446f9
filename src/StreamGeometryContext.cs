/*
 * Builds a path Geometry from a sequence of figures and segments, such as arrowheads and custom
 * shapes. A caller gets a context from TempStreamGeometryContext, calls BeginFigure, then adds
 * segments with MoveTo, LineTo, BezierTo, QuadraticBezierTo, ArcTo or SvgArcTo, and reads Geom
 * when done. Every segment method appends to the figure held in _Fig, so BeginFigure must come
 * first after construction or Reset. FreeStreamGeometryContext hands the context back to a single
 * static slot for reuse by the next TempStreamGeometryContext call.
 */
using Avalonia;

namespace Northwoods.Go
{
    // StreamGeometryContext
    // control building geometry
    // keeps same API as StreamGeometryContext class did
    // but does not actually use StreamGeometryContext

    // used for making arrowhead and other custom shapes
    internal class StreamGeometryContext
    {
        public Geometry Geom;
        /// <summary>
        /// The figure that segment and flag methods act on; it is null until BeginFigure runs and
        /// is set back to null by Reset.
        /// </summary>
        public PathFigure _Fig;

        /// <summary>
        /// Single-slot cache: it holds at most one spare context, and freeing a second one
        /// overwrites the first.
        /// </summary>
        public static StreamGeometryContext _CachedStreamGeometryContext = null;

        public StreamGeometryContext()
        {
            Geom = new Geometry(GeometryType.Path);
            _Fig = null;
        }
        public void Reset(Geometry geo)
        {
            if (geo != null)
            {
                // The passed geometry is thawed before its figures are cleared and it is refilled,
                // so an existing Geometry can be reused in place.
                geo.Thaw();

                Geom = geo;
                geo.Figures.Clear();
            }
            else
            {
                Geom = new Geometry(GeometryType.Path);
            }
            _Fig = null;
        }
        // start new Figure with some start point
        public void BeginFigure(double sx, double sy, bool isFilled, bool isSubPath = false, bool isShadowed = true)
        {
            // A subpath does not start a new PathFigure. It appends a Move segment to the current
            // one, so _Fig must already exist from an earlier non-subpath call.
            if (isSubPath)
            {
                PathSegment seg = new PathSegment(SegmentType.Move, 0, 0, 0, 0, 0, 0, false);
                seg.EndX = sx;
                seg.EndY = sy;
                _Fig.Segments.Add(seg);
            }
            else
            {
                _Fig = new PathFigure(0, 0, true, true);
                _Fig.StartX = sx;
                _Fig.StartY = sy;
                _Fig.IsFilled = isFilled;
                Geom.Figures.Add(_Fig);
            }
            // This runs for both branches, so a subpath call also changes the shadow flag of the
            // whole enclosing figure.
            _Fig.IsShadowed = isShadowed;
        }

        // close the last figure added
        public void CloseLast()
        {
            int len = _Fig.Segments.Count;
            if (len > 0)
            {
                // Closing marks only the final segment, so a later LineTo continues from that
                // closed segment within the same figure.
                _Fig.Segments[len - 1].Close();
            }
        }

        // fill the last figure added
        public void FillLast()
        {
            int len = _Fig.Segments.Count;
            // A figure with no segments is left unfilled. For example, calling BeginFigure and
            // then FillLast straight away does not change IsFilled.
            if (len > 0)
            {
                _Fig.IsFilled = true;
            }
        }

        // toggle shadow of last figure
        public void SetShadow(bool shadow)
        {
            _Fig.IsShadowed = shadow;
        }

        // starting point of next segment/figure
        public void MoveTo(double px, double py, bool close = false)
        {
            PathSegment seg = new PathSegment(SegmentType.Move, 0, 0, 0, 0, 0, 0, false);
            seg.EndX = px;
            seg.EndY = py;
            if (close) seg.Close();
            _Fig.Segments.Add(seg);
        }

        // add a Line segment
        public void LineTo(double px, double py, bool close = false)
        {
            PathSegment seg = new PathSegment(SegmentType.Line, 0, 0, 0, 0, 0, 0, false);
            seg.EndX = px;
            seg.EndY = py;
            if (close) seg.Close();
            _Fig.Segments.Add(seg);
        }

        // add a Bezier segment
        public void BezierTo(double p1x, double p1y, double p2x, double p2y, double ex, double ey, bool close = false)
        {
            PathSegment seg = new PathSegment(SegmentType.Bezier, 0, 0, 0, 0, 0, 0, false);
            seg.Point1X = p1x;
            seg.Point1Y = p1y;
            seg.Point2X = p2x;
            seg.Point2Y = p2y;
            seg.EndX = ex;
            seg.EndY = ey;
            if (close) seg.Close();
            _Fig.Segments.Add(seg);
        }

        // add a quadratic Bezier segment
        public void QuadraticBezierTo(double px, double py, double ex, double ey, bool close = false)
        {
            PathSegment seg = new PathSegment(SegmentType.QuadraticBezier, 0, 0, 0, 0, 0, 0, false);
            seg.Point1X = px;
            seg.Point1Y = py;
            seg.EndX = ex;
            seg.EndY = ey;
            if (close) seg.Close();
            _Fig.Segments.Add(seg);
        }

        // add an Arc to the figure
        public void ArcTo(double startAngle, double sweepAngle, double centerX, double centerY, double radiusX, double radiusY = 0, bool close = false)
        {
            PathSegment seg = new PathSegment(SegmentType.Arc, 0, 0, 0, 0, 0, 0, false);
            seg.StartAngle = startAngle;
            seg.SweepAngle = sweepAngle;
            seg.CenterX = centerX;
            seg.CenterY = centerY;
            seg.RadiusX = radiusX;
            // A radiusY of zero means a circular arc. For example, ArcTo(0, 90, 10, 10, 5) sets
            // both radii to 5.
            if (radiusY != 0) { seg.RadiusY = radiusY; } else { seg.RadiusY = radiusX; }
            if (close) seg.Close();
            _Fig.Segments.Add(seg);
        }

        public void SvgArcTo(double rx, double ry, double xAxisRotation, bool largeArcFlag, bool sweepFlag, double cpx, double cpy, bool close = false)
        {
            // Unlike the other segment methods, all values go through the constructor: endpoint
            // (cpx, cpy), radii, rotation, largeArcFlag encoded as 1 or 0, and sweepFlag.
            PathSegment seg = new PathSegment(SegmentType.SvgArc,cpx,cpy,rx,ry,xAxisRotation, largeArcFlag ? 1 : 0, sweepFlag);
            if (close) seg.Close();
            _Fig.Segments.Add(seg);
        }

        // returns a StreamGeometryContext
        public static StreamGeometryContext TempStreamGeometryContext(Geometry geo)
        {
            var temp = _CachedStreamGeometryContext;
            if (temp != null)
            {
                // Intentionally not relying on memory model here; at
                // worst we will allocate an extra geo and discard it.
                _CachedStreamGeometryContext = null;
                temp.Reset(geo);
                return temp;
            }
            else
            {
                var sg = new StreamGeometryContext();
                sg.Reset(geo);
                return sg;
            }
        }

        public static void FreeStreamGeometryContext(StreamGeometryContext temp)
        {
            // The context is not reset here; the next TempStreamGeometryContext call resets it. A
            // caller must stop using Geom through this context once it has been freed.
            _CachedStreamGeometryContext = temp;
        }
    }
}
