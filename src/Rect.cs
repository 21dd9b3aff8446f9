using System;
using System.Text.Json.Serialization;

namespace Northwoods.Go
{
    /// <summary>
    /// An axis-aligned rectangle given by its top-left X and Y plus Width and Height. The
    /// constructor and setters range-check the size. Because this is a struct, setters change only
    /// the copy they are called on.
    /// </summary>
    public struct Rect
    {
        /// <summary>
        /// Backing fields let the Width and Height setters run their range check.
        /// </summary>
        private double _Width;
        private double _Height;

        /// <summary>
        /// Construct a Rect, providing optional arguments.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        public Rect(double x = 0, double y = 0, double w = 0, double h = 0) {
            // NaN is not less than zero, so NaN sizes such as NoRect pass these checks.
            if (w < 0) Trace.RangeError(w, ">= zero", "Rect.Width");
            if (h < 0) Trace.RangeError(h, ">= zero", "Rect.Height");
            X = x;
            Y = y;
            _Width = w;
            _Height = h;
        }

        /// <summary>
        /// Create a Rect through two Points.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        public Rect(Point a, Point b) {
            // The corners may come in any order; Min and Abs normalize them, so width and height
            // are never negative. Example: (10,5) and (4,8) give Rect(4,5,6,3).
            X = Math.Min(a.X, b.X);
            Y = Math.Min(a.Y, b.Y);
            _Width = Math.Abs(a.X - b.X);
            _Height = Math.Abs(a.Y - b.Y);
        }

        /// <summary>
        /// Create a Rect using a Point and a Size.
        /// </summary>
        /// <param name="pt"></param>
        /// <param name="sz"></param>
        public Rect(Point pt, Size sz) {
            // No range check here; the Size's width and height are stored as they are.
            X = pt.X;
            Y = pt.Y;
            _Width = sz.Width;
            _Height = sz.Height;
        }

        /// <summary>
        /// Gets or sets the x-coordinate of the left edge.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the y-coordinate of the top edge.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the width. All operations assume the width is non-negative.
        /// Value must be greater or equal to zero.
        /// </summary>
        public double Width {
            get { return _Width; }
            set {
                if (value < 0) Trace.RangeError(value, ">= zero", typeof(Rect), "Width");
                if (_Width != value) _Width = value;
            }
        }

        /// <summary>
        /// Gets or sets the height. All operations assume the height is non-negative.
        /// Value must be greater or equal to zero.
        /// </summary>
        public double Height {
            get { return _Height; }
            set {
                if (value < 0) Trace.RangeError(value, ">= zero", typeof(Rect), "Height");
                if (_Height != value) _Height = value;
            }
        }

        /// <summary>
        /// Return a new Rect whose values are each parsed from a space-separated string.
        /// All additional tokens are ignored.
        /// </summary>
        /// <param name="str">"X Y Width Height", space-separated invariant-culture numbers.</param>
        /// <returns></returns>
        public static Rect Parse(string str) {
            if (string.IsNullOrWhiteSpace(str)) return default(Rect);
            var seps = new char[] { ' ' };
            var strs = str.Split(seps);
            var k = 0;
            var x = 0.0;
            var y = 0.0;
            var w = 0.0;
            var h = 0.0;

            // Tokens fill X, Y, Width and Height in order. Missing ones stay 0, and anything after
            // the fourth is ignored. A negative width or height reaches the constructor's range
            // check.
            foreach (var tok in strs) {
                if (tok != "") {
                    if (k == 0) { x = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); k++; }
                    else if (k == 1) { y = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); k++; }
                    else if (k == 2) { w = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); k++; }
                    else { h = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); break; }
                }
            }

            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Return a new Rect whose values are each parsed from a space-separated string.
        /// All additional tokens are ignored.</summary>
        /// <param name="str">"X Y Width Height", space-separated invariant-culture numbers.</param>
        /// <returns></returns>
        public static object Parse(object str) {
            return Rect.Parse((string)str);
        }

        /// <summary>
        /// Creates a string representation of this Rect using the standard
        /// invariant culture conversions of its X, Y, Width, and Height values as numbers, separated by a space.
        /// </summary>
        /// <param name="val">Rect</param>
        /// <returns></returns>
        public static string Stringify(Rect val) {
            return val.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Create a string representation of a Rect.
        /// </summary>
        /// <param name="rect">Rect</param>
        /// <returns></returns>
        public static object Stringify(object rect) {
            return Rect.Stringify((Rect)rect);
        }

        /// <summary>
        /// Create a string representation of a Rect, rounding values
        /// to a given number of digits after the decimal point.
        /// </summary>
        /// <param name="val">Rect</param>
        /// <param name="digits">number of digits to round to after the decimal point</param>
        /// <returns>string</returns>
        public static string StringifyFixed(Rect val, int digits) {
            // A negative digit count falls back to 2. Example: Rect(1.5,2,3,4) with 1 digit gives
            // "1.5 2.0 3.0 4.0".
            if (digits < 0) digits = System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalDigits;
            return val.X.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Y.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Width.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Height.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Create a string representation of a Rect.
        /// </summary>
        /// <param name="rect">Rect, rounded to 2 digits after the decimal point</param>
        /// <returns>string</returns>
        public static object StringifyFixed(object rect)
        {
            return Rect.StringifyFixed((Rect)rect, 2);
        }

        /// <summary>
        /// Returns a string that represents the current Rect.
        /// </summary>
        public override string ToString() {
            // For display only. It uses the current culture and commas, so Parse does not accept
            // its output.
            return "Rect(" + X.ToString() + "," + Y.ToString() + "," + Width.ToString() + "," + Height.ToString() + ")";
        }

        /// <summary>
        /// Return whether the X, Y, Width, and Height values of two Rects are identical.
        /// </summary>
        /// <param name="left">first Rect</param>
        /// <param name="right">second Rect</param>
        /// <returns></returns>
        public static bool operator ==(Rect left, Rect right) {
            // Comparison is exact. NoRect is never == to itself; use IsReal to detect it.
            return left.X == right.X && left.Y == right.Y && left.Width == right.Width && left.Height == right.Height;
        }

        /// <summary>
        /// Return whether the X, Y, Width, and Height values of two Rects are not identical.
        /// </summary>
        /// <param name="left">first Rect</param>
        /// <param name="right">second Rect</param>
        /// <returns></returns>
        public static bool operator !=(Rect left, Rect right) {
            return !(left == right);
        }

        /// <summary>
        /// Returns a value indicating whether the X, Y, Width, and Height values of this Rect equal those of the rect passed in, exactly.
        /// </summary>
        /// <param name="obj">The Rect to check with for equality.</param>
        /// <returns></returns>
        public override bool Equals(object obj) {
            if (obj is Rect) {
                var value = (Rect)obj;
                return this == value;
            }
            return false;
        }

        /// <summary>
        /// Check whether two rectangles are exactly the same.
        /// </summary>
        /// <param name="x">number X-coordinate of top-left corner</param>
        /// <param name="y">number Y-coordinate of top-left corner</param>
        /// <param name="w">number Width</param>
        /// <param name="h">number Height</param>
        /// <returns></returns>
        public bool Equals(double x, double y, double w, double h) {
            return X == x && Y == y && Width == w && Height == h;
        }

        /// <summary>
        /// Compares two Rects approximately.
        /// </summary>
        /// <param name="r">Rect</param>
        /// <returns>bool</returns>
        public bool EqualsApprox(Rect r) {
            return Geo.IsApprox(X, r.X) && Geo.IsApprox(Y, r.Y) && Geo.IsApprox(Width, r.Width) && Geo.IsApprox(Height, r.Height);
        }

        internal bool EqualsApproxClose(Rect r) {
            // Uses Geo.IsApproxEqual per field, not the Geo.IsApprox used by EqualsApprox.
            return Geo.IsApproxEqual(X, r.X) && Geo.IsApproxEqual(Y, r.Y) && Geo.IsApproxEqual(Width, r.Width) && Geo.IsApproxEqual(Height, r.Height);
        }

        /// <summary>
        /// Check whether this Rect contains the given Point or another rectangle.
        /// </summary>
        /// <param name="p">Point</param>
        /// <returns></returns>
        public bool Contains(Point p) {
            // Edges are inclusive. A point on the right or bottom edge is contained, and a
            // zero-size Rect contains its own position.
            return X <= p.X && X + Width >= p.X && Y <= p.Y && Y + Height >= p.Y;
        }

        /// <summary>
        /// Check whether this Rect contains the given Point or another rectangle.
        /// </summary>
        /// <param name="r">Rect</param>
        /// <returns></returns>
        public bool Contains(Rect r) {
            // Containment is inclusive, so a Rect contains any equal Rect, including itself.
            return X <= r.X && r.X + r.Width <= X + Width && Y <= r.Y && r.Y + r.Height <= Y + Height;
        }

        /// <summary>
        /// Check whether this Rect contains the given Point or another rectangle.
        /// </summary>
        /// <param name="x">number X-coordinate</param>
        /// <param name="y">number Y-coordinate</param>
        /// <param name="w">number Width</param>
        /// <param name="h">number Height</param>
        /// <returns></returns>
        public bool Contains(double x, double y, double w = 0, double h = 0) {
            return X <= x && x + w <= X + Width && Y <= y && y + h <= Y + Height;
        }

        /// <summary>
        /// Offset the X and Y values of this Rect by the dx and dy values. Return a new Rect.
        /// </summary>
        /// <param name="dx">Amount to offset X by.</param>
        /// <param name="dy"> Amount to offset Y by.</param>
        /// <returns></returns>
        public Rect Offset(double dx, double dy) {
            return new Rect(X + dx, Y + dy, Width, Height);
        }

        /// <summary>
        /// Grow the X, Y, Width, and Height values of this Rect by some width for left and right
        /// and by a height for top and bottom. Return a new Rect.
        /// </summary>
        /// <param name="w">Value to grow width by (left and right).</param>
        /// <param name="h">Value to grow height by (top and bottom).</param>
        /// <returns></returns>
        public Rect Inflate(double w, double h) {
            // Grow2 takes top, right, bottom, left. So h goes to top and bottom and w to left and
            // right, and the total width grows by 2*w.
            return Grow2(h, w, h, w);
        }

        /// <summary>
        /// Shrink the X, Y, Width, and Height values of this Rect by some width for left and right
        /// and by a height for top and bottom. Return a new Rect.
        /// </summary>
        /// <param name="w">Value to shrink width by (left and right).</param>
        /// <param name="h">Value to shrink height by (top and bottom).</param>
        /// <returns></returns>
        public Rect Deflate(double w, double h) {
            return Grow2(-h, -w, -h, -w);
        }

        /// <summary>
        /// Inflate this Rect by a Margin. Return a new Rect.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public Rect Inflate(Margin m) {
            return Grow2(m.Top, m.Right, m.Bottom, m.Left);
        }

        /// <summary>
        /// Deflate this Rect by a Margin. Return a new Rect.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public Rect Deflate(Margin m) {
            return Grow2(-m.Top, -m.Right, -m.Bottom, -m.Left);
        }

        /// <summary>
        /// Inflate this Rect by a top, right, bottom, and left value. Return a new Rect.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="r"></param>
        /// <param name="b"></param>
        /// <param name="l"></param>
        /// <returns></returns>
        public Rect Inflate(double t, double r, double b, double l) {
            return Grow2(t, r, b, l);
        }

        /// <summary>
        /// Deflate this Rect by a top, right, bottom, and left value. Return a new Rect.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="r"></param>
        /// <param name="b"></param>
        /// <param name="l"></param>
        /// <returns></returns>
        public Rect Deflate(double t, double r, double b, double l) {
            return Grow2(-t, -r, -b, -l);
        }

        /// <summary>
        /// Positive amounts push each side outward. If a horizontal shrink would reach or pass zero
        /// width, the width collapses to 0 at the old horizontal center instead of going negative.
        /// The vertical axis works the same way.
        /// </summary>
        private Rect Grow2(double t, double r, double b, double l) {
            var x = X;
            var y = Y;
            var w = Width;
            var h = Height;
            // Example: Rect(0,0,10,10).Deflate(6,0) has r+l = -12 <= -10, giving X=5 and Width 0.
            if (r + l <= -w) {
                x += w / 2;
                w = 0;
            }
            else {
                // Example: Rect(0,0,10,10).Inflate(2,3) gives Rect(-2,-3,14,16).
                x -= l;
                w += r + l;
            }
            if (t + b <= -h) {
                y += h / 2;
                h = 0;
            }
            else {
                y -= t;
                h += t + b;
            }
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Return a new Rect that is the intersection of this Rect with another.
        /// The resulting rectangle never has negative width or height.
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public Rect Intersect(Rect r) {
            return Intersect2(r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Return a new Rect that is the intersection of this Rect with another.
        /// The resulting rectangle never has negative width or height.
        /// </summary>
        /// <param name="x">The x-coordinate of the top-left corner of the intersecting rectangle.</param>
        /// <param name="y">The y-coordinate of the top-left corner of the intersecting rectangle.</param>
        /// <param name="w">The width of the intersecting rectangle.</param>
        /// <param name="h">The height of the intersecting rectangle.</param>
        /// <returns></returns>
        public Rect Intersect(double x, double y, double w, double h) {
            return Intersect2(x, y, w, h);
        }

        private Rect Intersect2(double x, double y, double w, double h) {
            // Example: Rect(0,0,10,10) with (5,5,10,10) gives Rect(5,5,5,5). Disjoint
            // Rect(0,0,1,1) with (5,5,1,1) gives Rect(5,5,0,0), a zero-size result rather than an
            // error.
            var x0 = Math.Max(X, x);
            var y0 = Math.Max(Y, y);
            var xx1 = Math.Min(X + Width, x + w);
            var yy1 = Math.Min(Y + Height, y + h);
            // Clamping at 0 keeps the constructor from seeing a negative size when the rectangles
            // do not overlap.
            return new Rect(x0, y0, Math.Max(0, xx1 - x0), Math.Max(0, yy1 - y0));
        }

        /// <summary>
        /// Return whether this Rect intersects with another.
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public bool Intersects(Rect r) {
            return this.Intersects(r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Return whether this Rect intersects with another.
        /// </summary>
        /// <param name="x">number X-coordinate of top-left point of rectangle</param>
        /// <param name="y">number Y-coordinate of top-left point of rectangle</param>
        /// <param name="w">number Width of rectangle</param>
        /// <param name="h">number Height of rectangle</param>
        /// <returns></returns>
        public bool Intersects(double x, double y, double w, double h) {
            var my_w = this.Width;
            var my_x = this.X;
            if (my_w != double.PositiveInfinity && w != double.PositiveInfinity) {  // try to avoid Infinity - Infinity => NaN < 0 or NaN > 0 => false
                                                        // this property is often set to Infinity values,
                                                        // so that when performing an intersection with test(Pt),
                                                        // there are no limits in one or both dimensions
                my_w += my_x;
                w += x;
                // Only strict > separates, so rectangles sharing just an edge intersect. A NaN
                // coordinate turns a sum into NaN, which reports no intersection.
                if (double.IsNaN(w) || double.IsNaN(my_w) || my_x > w || x > my_w) return false;
            }
            var my_h = this.Height;
            var my_y = this.Y;
            // The same Infinity guard for the vertical axis. An infinite height skips the vertical
            // test entirely.
            if (my_h != double.PositiveInfinity && h != double.PositiveInfinity) {
                my_h += my_y;
                h += y;
                if (double.IsNaN(h) || double.IsNaN(my_h) || my_y > h || y > my_h) return false;
            }
            return true;
        }

        /// <summary>
        /// Treats r as grown by expansion on every side. Example: r=(10,10,5,5) with expansion 2 is
        /// tested as (8,8,9,9).
        /// </summary>
        internal bool IntersectsRectPlus(Rect r, double expansion) {
            var thisw = this.Width;
            var rw = r.Width + expansion + expansion;
            var thisx = this.X;
            var rx = r.X - expansion;
            thisw += thisx;
            rw += rx;
            if (thisx > rw || rx > thisw) return false;
            var thish = this.Height;
            var rh = r.Height + expansion + expansion;
            var thisy = this.Y;
            var ry = r.Y - expansion;
            thish += thisy;
            rh += ry;
            if (thisy > rh || ry > thish) return false;
            return true;
        }

        /// <summary>
        /// Return a new Rect that is the union of this Rect with a Point.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public Rect Union(Point p) {
            // A Point is treated as a zero-size Rect, so the result stretches just enough to
            // include it.
            return UnionNoCheck(p.X, p.Y, 0, 0);
        }

        /// <summary>
        /// Return a new Rect that is the union of another with this Rect.
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public Rect Union(Rect r) {
            return UnionNoCheck(r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Return a new Rect that is the union of another with this Rect.
        /// </summary>
        /// <param name="x">number X-coordinate of top-left point of rectangle</param>
        /// <param name="y">number Y-coordinate of top-left point of rectangle</param>
        /// <param name="w">number Width of rectangle</param>
        /// <param name="h">number Height of rectangle</param>
        /// <returns></returns>
        public Rect Union(double x, double y, double w = 0, double h = 0) {
            return UnionNoCheck(x, y, w, h);
        }

        /// <summary>
        /// Arguments are not validated. Because this Rect's own width and height are non-negative,
        /// xx1 - x0 and yy1 - y0 are never negative. Example: Rect(0,0,10,10) with point (20,-5)
        /// gives Rect(0,-5,20,15).
        /// </summary>
        internal Rect UnionNoCheck(double x, double y, double w, double h) {
            var x0 = Math.Min(X, x);
            var y0 = Math.Min(Y, y);
            var xx1 = Math.Max(X + Width, x + w);
            var yy1 = Math.Max(Y + Height, y + h);
            return new Rect(x0, y0, xx1 - x0, yy1 - y0);
        }

        // does not modify this Rect
        /// <summary>
        /// This method determines what X and Y coordinate to place at,
        /// when you want to align a point (`x`, `y`) with some `spot` on a Part.
        ///
        /// This <em>assumes</em> the position of the Part is at this Rect,
        /// but the Rect is not modified.
        /// </summary>
        /// <param name="x">number X-coordinate of point to be aligned with the spot</param>
        /// <param name="y">number Y-coordinate of point to be aligned with the spot</param>
        /// <param name="spot">Spot</param>
        /// <returns></returns>
        public Rect SetSpot(double x, double y, Spot spot) {
            // The inverse of Point.SetSpot: places this Rect so that its spot lands on (x,y),
            // keeping the size. Example: size 100x50, spot (0.5,0.5) and point (200,100) give
            // X=150, Y=75.
            var newX = x - spot.OffsetX - spot.X * Width;
            var newY = y - spot.OffsetY - spot.Y * Height;
            return new Rect(newX, newY, Width, Height);
        }

        /// <summary>
        /// Check whether one rectangle contains either another rectangle or a point.
        /// </summary>
        /// <param name="rx">number X-coordinate of containing rectangle's top-left point</param>
        /// <param name="ry">number Y-coordinate of containing rectangle's top-left point</param>
        /// <param name="rw">number Width of rectangle</param>
        /// <param name="rh">number Height of rectangle</param>
        /// <param name="x">number X-coordinate of contained rectangle or point</param>
        /// <param name="y">number Y-coordinate of contained rectangle or point</param>
        /// <param name="w">number Width of rectangle</param>
        /// <param name="h">number Height of rectangle</param>
        /// <returns></returns>
        public static bool Contains(double rx, double ry, double rw, double rh, double x, double y, double w = 0, double h = 0) {
            // Inclusive on every edge, like the instance Contains. Omit w and h to test a point.
            return rx <= x && x + w <= rx + rw && ry <= y && y + h <= ry + rh;
        }

        /// <summary>
        /// Determine whether this rectangle and a given rectangle overlap each other.
        /// </summary>
        /// <param name="rx"></param>
        /// <param name="ry"></param>
        /// <param name="rw"></param>
        /// <param name="rh"></param>
        /// <param name="x">number X-coordinate of containing rectangle's top-left point</param>
        /// <param name="y">number Y-coordinate of containing rectangle's top-left point</param>
        /// <param name="w">number Width of rectangle</param>
        /// <param name="h">number Height of rectangle</param>
        /// <returns></returns>
        public static bool Intersects(double rx, double ry, double rw, double rh, double x, double y, double w, double h) {
            // Touching edges count as overlapping, as in the instance Intersects.
            var my_w = rw;
            var my_x = rx;
            my_w += my_x;
            w += x;
            if (my_x > w || x > my_w) return false;
            var my_h = rh;
            var my_y = ry;
            my_h += my_y;
            h += y;
            if (my_y > h || y > my_h) return false;
            return true;
        }

        /// <summary>
        /// Test whether a given line segment intersects with this rectangle (does not check for intersecting Beziers, arcs, or other shapes).
        /// </summary>
        /// <param name="x">number X-coordinate of top-left point of rectangle</param>
        /// <param name="y">number Y-coordinate of ttop-left point of rectangle</param>
        /// <param name="w">number Width of rectangle</param>
        /// <param name="h">number Height of rectangle</param>
        /// <param name="p1x">number X-coordinate of first point of line segment</param>
        /// <param name="p1y">number Y-coordinate of first point of line segment</param>
        /// <param name="p2x">number X-coordinate of second point of line segment</param>
        /// <param name="p2y">number Y-coordinate of second point of line segment</param>
        /// <returns></returns>
        public static bool IntersectsLineSegment(double x, double y, double w, double h, double p1x, double p1y, double p2x, double p2y) {
            // Debug-only validation, which also rejects a negative width or height.
            if (Diagram.Debug) {
                if (!Util.IsFinite(x)) Trace.NumberError(x, "Rect.IntersectsLineSegment:x");
                if (!Util.IsFinite(y)) Trace.NumberError(y, "Rect.IntersectsLineSegment:y");
                if (!Util.IsFinite(w)) Trace.NumberError(w, "Rect.IntersectsLineSegment:w");
                if (!Util.IsFinite(h)) Trace.NumberError(h, "Rect.IntersectsLineSegment:h");
                if (!Util.IsFinite(p1x)) Trace.NumberError(p1x, "Rect.IntersectsLineSegment:p1x");
                if (!Util.IsFinite(p1y)) Trace.NumberError(p1y, "Rect.IntersectsLineSegment:p1y");
                if (!Util.IsFinite(p2x)) Trace.NumberError(p2x, "Rect.IntersectsLineSegment:p2x");
                if (!Util.IsFinite(p2y)) Trace.NumberError(p2y, "Rect.IntersectsLineSegment:p2y");
                if (w < 0 || h < 0) Trace.Error("Rect.IntersectsLineSegment: Width or Height cannot be negative");
            }
            return Geo.IntersectsLineSegment(x, y, w, h, p1x, p1y, p2x, p2y);
        }

        /// <summary>
        /// Gets or sets the x-coordinate of the left edge of this Rect.
        /// </summary>
        [JsonIgnore]
        public double Left {
            get { return X; }
            set { X = value; }
        }

        /// <summary>
        /// Gets or sets the y-coordinate of the top edge of this Rect.
        /// </summary>
        [JsonIgnore]
        public double Top {
            get { return Y; }
            set { Y = value; }
        }

        /// <summary>
        /// Gets or sets the x-coordinate of the right edge of this Rect.
        /// </summary>
        [JsonIgnore]
        public double Right {
            get { return X + Width; }
            // Moves the Rect so that its right edge lands on the value, keeping Width. Example:
            // X=10 and Width=30 with Right set to 50 give X=20.
            set { X += value - (X + Width); }
        }

        /// <summary>
        /// Gets or sets the y-coordinate of the bottom edge of this Rect.
        /// </summary>
        [JsonIgnore]
        public double Bottom {
            get { return Y + Height; }
            // Moves the Rect so that its bottom edge lands on the value, keeping Height.
            set { Y += value - (Y + Height); }
        }

        /// <summary>
        /// Gets or sets the Point representing this Rect's X and Y properties.
        /// </summary>
        [JsonIgnore]
        public Point Position {
            get { return new Point(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        /// <summary>
        /// Gets or sets the point representing this Rect's Width and Height as a Size.
        /// </summary>
        [JsonIgnore]
        public Size Size {
            get { return new Size(Width, Height); }
            // Goes through the Width and Height setters, so the values are range-checked again.
            set { Width = value.Width; Height = value.Height; }
        }

        /// <summary>
        /// Gets or sets the position of the center of this Rect, accounting for its Width and Height.
        /// </summary>
        [JsonIgnore]
        public Point Center {
            get { return new Point(X + (Width / 2), Y + (Height / 2)); }
            // Keeps the size and moves X and Y so the center lands on the value.
            set { X = value.X - (Width / 2); Y = value.Y - (Height / 2); }
        }

        /// <summary>
        /// Gets or sets the x-coordinate of the center of this Rect, accounting for its Width.
        /// </summary>
        [JsonIgnore]
        public double CenterX {
            get { return X + Width / 2; }
            set { X = value - Width / 2; }
        }

        /// <summary>
        /// Gets or sets the y-coordinate of the center of this Rect, accounting for its Height.
        /// </summary>
        [JsonIgnore]
        public double CenterY {
            get { return Y + Height / 2; }
            set { Y = value - Height / 2; }
        }

        /// <summary>
        /// Test whether all four properties of this Rect are real numbers: not NaN and not +/-Infinity.
        /// </summary>
        /// <returns></returns>
        public bool IsReal() {
            return Util.IsFinite(X) && Util.IsFinite(Y) && Util.IsFinite(Width) && Util.IsFinite(Height);
        }

        /// <summary>
        /// Check whether the Width and Height properties are both zero.
        /// </summary>
        public bool IsEmpty()
        {
            // Only both zero counts. A 0x5 line is not empty, and NoRect's NaN sizes are not empty
            // either.
            return Width == 0 && Height == 0;
        }

        public override int GetHashCode() {
            // Mixes all four field hashes. The int products wrap in the default unchecked context.
            var hashCode = 1025108887;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            hashCode = hashCode * -1521134295 + Width.GetHashCode();
            hashCode = hashCode * -1521134295 + Height.GetHashCode();
            return hashCode;
        }

        // constants

        internal static readonly Rect ZeroRect = new Rect(0, 0, 0, 0);
        /// <summary>
        /// NaN in every field, so it is never == to anything, itself included; test for it with
        /// IsReal. NaN also passes the constructor's negative-size checks.
        /// </summary>
        internal static readonly Rect NoRect = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
    }
}
