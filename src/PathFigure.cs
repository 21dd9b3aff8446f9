/*
 * Describes one figure of a path: a start point, an ordered list of PathSegments, and fill and
 * shadow flags. Two dirty signals track when cached bounds are stale: _InvalidBounds is set when
 * the start point or the whole segment list changes, and _SegmentsChanged is set by the
 * collection's change event whenever segments are added, removed or replaced. IsInvalidBounds also
 * checks each segment's own flag, and ValidateBounds clears all of them and discards each
 * segment's _Beziers, so callers are expected to recompute bounds between the two calls. Freeze
 * and Thaw set a flag that the setters check and pass it on to every segment. ContainsPoint
 * hit-tests the stroked outline by walking the segments with a current point.
 */
namespace Northwoods.Go
{
    using System.Collections.Generic;
    using System.Text;

    public class PathFigure
    {
        /// <summary>
        /// Checked by the setters, which report a change made while frozen through
        /// Trace.FrozenError.
        /// </summary>
        private bool _IsFrozen;
        private bool _IsFilled;
        private bool _IsShadowed;    // whether this figure is drawn with shadow
        private double _StartX;
        private double _StartY;
        private System.Collections.ObjectModel.ObservableCollection<PathSegment> _Segments;   // list of segments
        /// <summary>
        /// Set by the collection handler on any change to the list; cleared by ValidateBounds and
        /// when the list is replaced.
        /// </summary>
        private bool _SegmentsChanged;

        /// <summary>
        /// Raised by the constructor and the start coordinate and segment list setters; cleared
        /// only by ValidateBounds.
        /// </summary>
        internal bool _InvalidBounds;

        // A constructor for the starting points of a figure
        public PathFigure(double sx = 0, double sy = 0, bool filled = true, bool shadowed = true)
        {
            _IsFrozen = false;
            _IsFilled = filled;
            _IsShadowed = shadowed;
            _StartX = sx;
            _StartY = sy;
            _Segments = new System.Collections.ObjectModel.ObservableCollection<PathSegment>();
            _SegmentsChanged = false;
            // Subscribing makes every add, remove or replace in the list raise _SegmentsChanged.
            _Segments.CollectionChanged += this.OnSegmentsChanged;
            // A new figure has no computed bounds yet, so the first check reports them stale.
            _InvalidBounds = true;
        }

        private void OnSegmentsChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { _SegmentsChanged = true; }

        // create a copy
        public PathFigure Copy()
        {
            // The copy starts unfrozen whatever this figure's state, because the constructor
            // clears _IsFrozen.
            var copy = new PathFigure() { _IsFilled = this._IsFilled, _IsShadowed = this._IsShadowed, _StartX = this._StartX, _StartY = this._StartY };
            var oldsegs = this._Segments;
            var n = oldsegs.Count;
            var newsegs = copy._Segments;
            for (int i = 0; i < n; i++)
            {
                var oldtype = oldsegs[i];
                // Each segment is copied through its own Copy, so editing the copy's segments
                // leaves this figure's segments unchanged.
                var seg = oldtype.Copy();
                newsegs.Add(seg);
            }
            // The Add calls above raised the copy's change flag, so it is overwritten here with
            // this figure's flag.
            copy._SegmentsChanged = this._SegmentsChanged;
            copy._InvalidBounds = this._InvalidBounds;
            return copy;
        }

        /// <summary>
        /// Compares start points and then segments pair by pair in order, each within tolerance;
        /// IsFilled and IsShadowed are not compared.
        /// </summary>
        [Undocumented]
        public bool EqualsApprox(PathFigure? f)
        {
            if (f == null) return false;
            if (!Geo.IsApprox(this.StartX, f.StartX)) return false;
            if (!Geo.IsApprox(this.StartY, f.StartY)) return false;
            var ss = this.Segments;
            var ms = f.Segments;
            var n = ss.Count;
            if (n != ms.Count) return false;
            for (var i = 0; i < n; i++)
            {
                var s = ss[i];
                var m = ms[i];
                if (!s.EqualsApprox(m)) return false;
            }
            return true;
        }

        // Stringify a collection of segments, starting with "M startX startY"
        internal string ToString(int precision = -1)
        {
            var sb = new StringBuilder();
            // A negative precision writes the full invariant-culture values; otherwise each start
            // coordinate is rounded first, so StartX 1.23456 with precision 2 writes "M1.23".
            if (precision < 0)
                sb.Append("M" + this.StartX.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + this.StartY.ToString(System.Globalization.CultureInfo.InvariantCulture));
            else
                sb.Append("M" + System.Math.Round(StartX, precision).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + System.Math.Round(StartY, precision).ToString(System.Globalization.CultureInfo.InvariantCulture));
            var segs = this.Segments;
            var n = segs.Count;
            for (var i = 0; i < n; i++)
            {
                var seg = segs[i];
                // Each segment writes its own text with the same precision, separated from the
                // previous text by one space.
                sb.Append(" " + seg.ToString(precision));
            }
            return sb.ToString();
        }

        internal PathFigure Freeze()
        {
            // Returns this so the call can be chained; every segment is frozen too.
            _IsFrozen = true;
            foreach (var seg in this.Segments)
                seg.Freeze();
            return this;
        }

        internal PathFigure Thaw()
        {
            _IsFrozen = false;
            foreach (var seg in this.Segments)
                seg.Thaw();
            return this;
        }

        /// <summary>
        /// Bounds are stale if the figure's own flag is set, the list changed, or any single
        /// segment is flagged.
        /// </summary>
        internal bool IsInvalidBounds()
        {
            if (this._InvalidBounds)
                return true;
            var segs = this.Segments;
            if (this._SegmentsChanged)
                return true;
            var n = segs.Count;
            for (var i = 0; i < n; i++)
            {
                var seg = segs[i];
                if (seg._InvalidBounds)
                    return true;
            }
            return false;
        }

        internal void ValidateBounds()
        {
            // Clears the figure's flags and those of every segment, marking the current bounds as
            // up to date.
            this._InvalidBounds = false;
            var segs = this.Segments;
            this._SegmentsChanged = false;
            int n = segs.Count;
            for (var i = 0; i < n; i++)
            {
                var seg = segs[i];
                seg._InvalidBounds = false;
                // Drops each segment's cached _Beziers along with its flag.
                seg._Beziers = null;
            }
        }

        public bool IsFilled
        {
            get { return _IsFilled; }
            set
            {
                // The frozen check runs before the assignment below.
                if (_IsFrozen) Trace.FrozenError(this, value);
                _IsFilled = value;
            }
        }

        public bool IsShadowed
        {
            get { return _IsShadowed; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _IsShadowed = value;
            }
        }

        // The starting x-coordinate.
        public double StartX
        {
            get { return _StartX; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                _StartX = value;
                // Moving the start point moves the whole outline, so the bounds are marked stale.
                _InvalidBounds = true;
            }
        }

        // The starting y-coordinate.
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

        // The collection of PathSegments in this PathFigure.
        public IList<PathSegment> Segments
        {
            get { return _Segments; }
            set
            {
                if (_IsFrozen) Trace.FrozenError(this, value);
                // The value must be an ObservableCollection of PathSegment; any other IList fails
                // this cast.
                _Segments = (System.Collections.ObjectModel.ObservableCollection<PathSegment>)value;
                // Replacing the list counts as a bounds change through _InvalidBounds, so the new
                // list's change flag starts cleared.
                _SegmentsChanged = false;
                _Segments.CollectionChanged += this.OnSegmentsChanged;
                _InvalidBounds = true;
            }
        }

        /// <summary>
        /// Returns this for chaining; the added segment raises _SegmentsChanged through the
        /// collection event.
        /// </summary>
        public PathFigure Add(PathSegment segment)
        {
            _Segments.Add(segment);
            return this;
        }

        /// <summary>
        /// Tests only the stroke, not the filled interior, and returns true at the first part whose
        /// stroke of width strokeWidth holds the point. startx and starty follow the current pen
        /// position, while prevx and prevy hold the start of the current subpath for closing.
        /// </summary>
        internal bool ContainsPoint(double px, double py, double strokeWidth)
        {
            var f = this;
            var startx = f.StartX;
            var starty = f.StartY;
            var prevx = startx;
            var prevy = starty;
            var segs = f.Segments;
            var n = segs.Count;
            for (var i = 0; i < n; i++)
            {
                var seg = segs[i];
                switch (seg.Type)
                {
                    case SegmentType.Move:
                        // A move starts a new subpath, so both the pen and the subpath start jump
                        // to its end point and nothing is tested.
                        prevx = seg.EndX;
                        prevy = seg.EndY;
                        startx = seg.EndX;
                        starty = seg.EndY;
                        break;
                    case SegmentType.Line:
                        if (Geo.LineContainsPoint(startx, starty, seg.EndX, seg.EndY, strokeWidth, px, py)) return true;
                        startx = seg.EndX;
                        starty = seg.EndY;
                        break;
                    case SegmentType.Bezier:
                        if (Geo.BezierContainsPoint(startx, starty, seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, seg.EndX, seg.EndY, 0.5, px, py, strokeWidth)) return true;
                        startx = seg.EndX;
                        starty = seg.EndY;
                        break;
                    case SegmentType.QuadraticBezier:
                        if (Geo.QuadraticBezierContainsPoint(startx, starty, seg.Point1X, seg.Point1Y, seg.EndX, seg.EndY, 0.5, px, py, strokeWidth)) return true;
                        startx = seg.EndX;
                        starty = seg.EndY;
                        break;
                    case SegmentType.Arc:
                    case SegmentType.SvgArc:
                        // Arcs are tested as Bezier curves; an SVG arc needs the current pen
                        // position to build them, a plain arc is built from the segment and this
                        // figure.
                        var beziers = seg.Type == SegmentType.Arc ? seg.BuildBeziers(f) : seg.BuildSvgBeziers(f, startx, starty);
                        var m = beziers.Count;
                        var lx = seg.Type == SegmentType.Arc ? seg.CenterX : seg.EndX;    // if no beziers, we can just go to this point
                        var ly = seg.Type == SegmentType.Arc ? seg.CenterY : seg.EndY;
                        // With no curves, the test falls back to a straight line from the pen to
                        // the arc's center for Arc, or to its end point for SvgArc.
                        if (m == 0)
                        {
                            if (Geo.LineContainsPoint(startx, starty, lx, ly, strokeWidth, px, py)) return true;
                            startx = lx;
                            starty = ly;
                        }
                        else
                        {
                            List<double>? bez = null;
                            for (var k = 0; k < m; k++)
                            {
                                bez = beziers[k];
                                // Each curve holds eight numbers: start, two control points and
                                // end. Only before the first curve is the gap from the pen to the
                                // arc's start tested as a line.
                                if (k == 0 && Geo.LineContainsPoint(startx, starty, bez[0], bez[1], strokeWidth, px, py)) return true;
                                if (Geo.BezierContainsPoint(bez[0], bez[1], bez[2], bez[3], bez[4], bez[5], bez[6], bez[7], 0.5, px, py, strokeWidth)) return true;
                            }
                            if (bez is not null)
                            {
                                // The pen moves to the end of the last curve, not to the segment's
                                // stored end point.
                                startx = bez[6];
                                starty = bez[7];
                            }
                        }
                        break;
                    // For an unknown segment type the pen stays where it was.
                    default: Trace.Error("Unknown Segment type: " + seg.Type.ToString()); break;
                }
                // A closed segment adds a line back to the subpath start. For a figure from (0,0)
                // with lines to (10,0) and then (10,10) closed, the line from (10,10) to (0,0) is
                // tested, so (5,5) hits.
                if (seg.IsClosed)
                {
                    // When the pen already sits on the subpath start, there is no closing line to
                    // test.
                    if (startx != prevx || starty != prevy)
                    {
                        if (Geo.LineContainsPoint(startx, starty, prevx, prevy, strokeWidth, px, py)) return true;
                    }
                }
            }
            return false;
        }
    }
}
