using System;
using System.Text.Json.Serialization;

namespace Northwoods.Go
{
    /// <summary>
    /// Serialized as one JSON string in Stringify's "X Y" form, not as an object with X and Y
    /// members; PointJsonConverter does the conversion.
    /// </summary>
    [JsonConverter(typeof(PointJsonConverter))]
    public struct Point
    {
        /// <summary>
        /// Construct a Point from two numbers representing its X and Y values.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        public Point(double x = 0, double y = 0)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Gets or sets the x-axis value of the Point.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the y-axis value of the Point.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Return a new Point whose X and Y values are each parsed from a space-separated string.
        /// All additional tokens are ignored.
        /// </summary>
        /// <param name="str">"X Y", invariant-culture numbers separated by a space.</param>
        /// <returns></returns>
        public static Point Parse(string str) {
            // Null, empty or all-whitespace input gives (0,0) instead of an exception.
            if (string.IsNullOrWhiteSpace(str)) return default(Point);
            var seps = new char[] { ' ' };
            // Only ' ' separates tokens. Runs of spaces leave empty tokens, which the loop skips.
            // Tabs and commas are not separators.
            var strs = str.Split(seps);
            var k = 0;
            var x = 0.0;
            var y = 0.0;
            // k counts the numbers read so far. A single token leaves Y at 0, and nothing after
            // the second number is parsed. A token that is not an invariant-culture number makes
            // double.Parse throw FormatException.
            foreach (var tok in strs) {
                if (tok != "") {
                    if (k == 0) { x = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); k++; }
                    else { y = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); break; }
                }
            }
            return new Point(x, y);
        }

        /// <summary>
        /// Return a new Point whose X and Y values are each parsed from a space-separated string.
        /// All additional tokens are ignored.
        /// </summary>
        /// <param name="str">"X Y", invariant-culture numbers separated by a space.</param>
        /// <returns></returns>
        public static object Parse(object str)
        {
            // A null argument casts to a null string and gives (0,0). Any non-string argument
            // throws InvalidCastException.
            return Point.Parse((string)str);
        }

        /// <summary>
        /// Creates a string representation of this Point using the standard
        /// invariant culture conversions of its X and Y values as numbers, separated by a space.
        /// </summary>
        /// <param name="val">Point</param>
        /// <returns></returns>
        public static string Stringify(Point val) {
            // This is the format Parse reads back. The invariant culture keeps '.' as the decimal
            // separator whatever the current culture is.
            return val.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Create a string representation of a Point.
        /// </summary>
        /// <param name="pt">Point</param>
        /// <returns>string</returns>
        public static object Stringify(object pt)
        {
            return Point.Stringify((Point)pt);
        }

        /// <summary>
        /// Create a string representation of a point, rounding coordinates
        /// to a given number of digits after the decimal point.
        /// </summary>
        /// <param name="val">Point</param>
        /// <param name="digits">number of digits to round to after the decimal point</param>
        /// <returns>string</returns>
        public static string StringifyFixed(Point val, int digits)
        {
            // A negative digit count falls back to the invariant NumberDecimalDigits, which is 2.
            // Example: (3, 4.567) with 2 digits gives "3.00 4.57".
            if (digits < 0) digits = System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalDigits;
            return val.X.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Y.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Create a string representation of a point.
        /// </summary>
        /// <param name="pt">Point, rounded to 2 digits after the decimal point</param>
        /// <returns>string</returns>
        public static object StringifyFixed(object pt)
        {
            return Point.StringifyFixed((Point)pt, 2);
        }

        /// <summary>
        /// Returns a string that represents the current Point.
        /// </summary>
        public override string ToString() {
            // For display only. It uses the current culture and a comma, so Parse does not accept
            // its output.
            return "Point(" + X.ToString() + "," + Y.ToString() + ")";
        }

        /// <summary>
        /// Return whether the X and Y values of two Points are identical.
        /// </summary>
        /// <param name="left">first Point</param>
        /// <param name="right">second Point</param>
        /// <returns></returns>
        public static bool operator ==(Point left, Point right) {
            // Comparison is exact. A Point with a NaN coordinate is never == to itself, and Equals
            // follows the same rule.
            return left.X == right.X && left.Y == right.Y;
        }

        /// <summary>
        /// Return whether the X or Y values of two Points are not identical.
        /// </summary>
        /// <param name="left">first Point</param>
        /// <param name="right">second Point</param>
        /// <returns></returns>
        public static bool operator !=(Point left, Point right) {
            return !(left == right);
        }

        /// <summary>
        /// Returns a value indicating whether the X and Y values of this Point equal those of the point passed in.
        /// </summary>
        /// <param name="obj">The Point to check with for equality.</param>
        /// <returns></returns>
        public override bool Equals(object obj) {
            // Only boxed Points can match. Any other type, or null, is unequal.
            if (obj is Point) {
                var value = (Point)obj;
                return this == value;
            }
            return false;
        }

        /// <summary>
        /// Check whether two points are exactly the same.
        /// </summary>
        /// <param name="x">number X coordinate</param>
        /// <param name="y">number Y coordinate</param>
        /// <returns></returns>
        public bool Equals(double x, double y) {
            return X == x && Y == y;
        }

        /// <summary>
        /// Compares two Points. Note: due to possible floating point computation artifacts,
        /// using a tolerance might be wiser than using equality testing.
        /// </summary>
        /// <param name="p">Point</param>
        /// <returns></returns>
        public bool EqualsApprox(Point p) {
            // Each coordinate is compared with Geo.IsApprox. Prefer this after arithmetic that may
            // leave rounding residue.
            return Geo.IsApprox(X, p.X) && Geo.IsApprox(Y, p.Y);
        }

        /// <summary>
        /// Add the X and Y values of two Points together, returning a new Point.
        /// </summary>
        /// <param name="p">Second Point to add.</param>
        /// <returns></returns>
        public Point Add(Point p) {
            return new Point(X + p.X, Y + p.Y);
        }

        /// <summary>
        /// Subtract the X and Y values of one Point from another Point, returning a new Point.
        /// </summary>
        /// <param name="p">Point to subtract.</param>
        /// <returns></returns>
        public Point Subtract(Point p) {
            return new Point(X - p.X, Y - p.Y);
        }

        /// <summary>
        /// Return a new Point that is this Point offset by dx and dy.
        /// </summary>
        /// <param name="dx">Double X coordinate to offset by.</param>
        /// <param name="dy">Double Y coordinate to offset by.</param>
        /// <returns></returns>
        public Point Offset(double dx, double dy) {
            return new Point(X + dx, Y + dy);
        }

        /// <summary>
        /// Construct a new Point by rotating this point by an angle around (0,0).
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public Point Rotate(double angle) {
            // A zero angle, or the origin, returns this Point unchanged and skips the
            // trigonometry.
            if (angle == 0) return this;
            var x = X;
            var y = Y;
            if (x == 0 && y == 0) return this;
            var s = 0.0;
            var c = 0.0;
            // Only one 360-degree step is folded. So only inputs in [-360, 720) can reach the
            // exact quarter-turn cases below; other angles still rotate through Cos and Sin.
            if (angle >= 360) { angle -= 360; } else if (angle < 0) { angle += 360; }
            // Exact sine and cosine for quarter turns avoid residue such as Math.Cos(PI/2) being
            // about 6e-17. So rotating (1,0) by 90 gives exactly (0,1).
            if (angle == 90) { s = 1; c = 0; }
            else if (angle == 180) { s = 0; c = -1; }
            else if (angle == 270) { s = -1; c = 0; }
            else {
                var angleInRadians = angle * Math.PI / 180;
                c = Math.Cos(angleInRadians);
                s = Math.Sin(angleInRadians);
            }
            // Rotation matrix for positive angles turning from +X toward +Y. Example: (2,0)
            // rotated by 180 gives (-2,0).
            return new Point(c * x - s * y, s * x + c * y);
        }

        /// <summary>
        /// Construct a new Point by multiplying this point by a scaling factor in X and Y.
        /// </summary>
        /// <param name="sx">number scaling factor for X</param>
        /// <param name="sy">number scaling factor for Y</param>
        /// <returns></returns>
        public Point Scale(double sx, double sy) {
            return new Point(X * sx, Y * sy);
        }

        /// <summary>
        /// Gets the square of the distance between two Points without doing an Math.Sqrt() operation.
        /// This can be useful for testing whether the distance is more than any specified value.
        /// </summary>
        /// <param name="p">Point to get the square of the distance from.</param>
        /// <returns></returns>
        public double DistanceSquared(Point p) {
            // The order of subtraction does not matter once squared. Compare the result against a
            // squared threshold rather than taking a root.
            var dx = p.X - X;
            var dy = p.Y - Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Gets the square of the distance between two Points without doing an Math.Sqrt() operation.
        /// This can be useful for testing whether the distance is more than any specified value.
        /// </summary>
        /// <param name="px">x-coordinate of other point.</param>
        /// <param name="py">y-coordinate of other point.</param>
        /// <returns></returns>
        public double DistanceSquared(double px, double py) {
            var dx = px - X;
            var dy = py - Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Returns a new Point that is a normalized version of this Point: the two coordinates
        /// are divided by a number so that the new coordinates can be interpreted as a unit direction vector,
        /// except when the original vector has zero length.
        /// </summary>
        /// <returns></returns>
        public Point Normalize() {
            var x = X;
            var y = Y;
            // Example: (3,4) has length 5 and becomes (0.6,0.8).
            var len = Math.Sqrt(x * x + y * y);
            // A zero vector stays (0,0) instead of dividing by zero into NaN.
            if (len > 0) {
                x /= len;
                y /= len;
            }
            return new Point(x, y);
        }

        /// <summary>
        /// Gets the angle between two Points.
        /// </summary>
        /// <param name="p">Second Point.</param>
        /// <returns></returns>
        public double Direction(Point p) {
            // This is the heading in degrees from this Point toward p, not an angle between two
            // vectors.
            return AngleOf(p.X - X, p.Y - Y);
        }

        /// <summary>
        /// Gets the angle between two Points.
        /// </summary>
        /// <param name="px">x-coordinate of second point.</param>
        /// <param name="py">y-coordinate of second point.</param>
        /// <returns></returns>
        public double Direction(double px, double py) {
            return AngleOf(px - X, py - Y);
        }

        /// <summary>
        /// Returns degrees from 0 up to 360, measured from +X toward +Y. Axis-aligned vectors are
        /// answered exactly before any division, and (0,0) gives 0.
        /// </summary>
        private static double AngleOf(double x, double y) {
            if (x == 0) {
                if (y > 0) return 90;
                if (y < 0) return 270;
                return 0;
            }
            if (y == 0) {
                if (x > 0) return 0;
                return 180;
            }
            // This check runs after the axis cases, so it guards only the Atan path.
            if (Double.IsNaN(x) || Double.IsNaN(y)) return 0.0;
            // Atan of |y|/|x| gives the reference angle in [0,90], and the branches below move it
            // into the right quadrant. Example: (-1,-1) gives 45, then 180 + 45 = 225.
            var ang = Math.Atan((y < 0 ? -y : y) / (x < 0 ? -x : x)) * 180 / Math.PI;
            if (x < 0) {
                if (y < 0) {
                    ang = 180 + ang;
                } else {
                    ang = 180 - ang;
                }
            } else {
                if (y < 0) { ang = 360 - ang; }
            }
            return ang;
        }

        // statics

        /// <summary>
        /// Return a negative number if a Point is to the left of
        /// the line that extends from (a1x, a1y) to (a2x, a2y), a positive number
        /// if the point is to the right, or zero when it is on the line.
        /// </summary>
        /// <param name="a1x">number X coordinate of first point on line segment</param>
        /// <param name="a1y">number Y coordinate of first point on line segment</param>
        /// <param name="a2x">number X coordinate of second point on line segment</param>
        /// <param name="a2y">number Y coordinate of second point on line segment</param>
        /// <param name="px">number X coordinate that might be to the left or right of the line</param>
        /// <param name="py">number Y coordinate that might be to the left or right of the line</param>
        /// <returns></returns>
        public static double CompareWithLineSegment(double a1x, double a1y, double a2x, double a2y, double px, double py) {
            // Arguments are validated only when Diagram.Debug is set. Otherwise the values go
            // straight to Geo.
            if (Diagram.Debug) {
                if (!Util.IsFinite(a1x)) Trace.NumberError(a1x, "Point.CompareWithLineSegment:a1x");
                if (!Util.IsFinite(a1y)) Trace.NumberError(a1y, "Point.CompareWithLineSegment:a1y");
                if (!Util.IsFinite(a2x)) Trace.NumberError(a2x, "Point.CompareWithLineSegment:a2x");
                if (!Util.IsFinite(a2y)) Trace.NumberError(a2y, "Point.CompareWithLineSegment:a2y");
                if (!Util.IsFinite(px)) Trace.NumberError(px, "Point.CompareWithLineSegment:px");
                if (!Util.IsFinite(py)) Trace.NumberError(py, "Point.CompareWithLineSegment:py");
            }
            return Geo.ComparePointWithLine(a1x, a1y, a2x, a2y, px, py);
        }

        /// <summary>
        /// Return a negative number if this Point is to the left of
        /// the line through Point p to Point q, a positive number
        /// if it is over to the right, or zero when it is on the line.
        /// </summary>
        /// <param name="p">Point to extend to from this Point.</param>
        /// <param name="q">Point to extend from this Point.</param>
        public double CompareWithLineSegment(Point p, Point q) {
            // This Point is the probe and p, q define the line. Unlike the static overload, there
            // is no Debug validation.
            return Geo.ComparePointWithLine(p.X, p.Y, q.X, q.Y, X, Y);
        }

        /// <summary>
        /// Return whether two line segments intersect.
        /// </summary>
        /// <param name="a1x">number X coordinate of first point on line segment A</param>
        /// <param name="a1y">number Y coordinate of first point on line segment A</param>
        /// <param name="a2x">number X coordinate of second point on line segment A</param>
        /// <param name="a2y">number Y coordinate of second point on line segment A</param>
        /// <param name="b1x">number X coordinate of first point on line segment B</param>
        /// <param name="b1y">number Y coordinate of first point on line segment B</param>
        /// <param name="b2x">number X coordinate of second point on line segment B</param>
        /// <param name="b2y">number Y coordinate of second point on line segment B</param>
        /// <returns></returns>
        public static bool IntersectingLineSegments(double a1x, double a1y, double a2x, double a2y, double b1x, double b1y, double b2x, double b2y) {
            // Debug-only validation, the same as in CompareWithLineSegment.
            if (Diagram.Debug) {
                if (!Util.IsFinite(a1x)) Trace.NumberError(a1x, "Point.IntersectingLineSegments:a1x");
                if (!Util.IsFinite(a1y)) Trace.NumberError(a1y, "Point.IntersectingLineSegments:a1y");
                if (!Util.IsFinite(a2x)) Trace.NumberError(a2x, "Point.IntersectingLineSegments:a2x");
                if (!Util.IsFinite(a2y)) Trace.NumberError(a2y, "Point.IntersectingLineSegments:a2y");
                if (!Util.IsFinite(b1x)) Trace.NumberError(b1x, "Point.IntersectingLineSegments:b1x");
                if (!Util.IsFinite(b1y)) Trace.NumberError(b1y, "Point.IntersectingLineSegments:b1y");
                if (!Util.IsFinite(b2x)) Trace.NumberError(b2x, "Point.IntersectingLineSegments:b2x");
                if (!Util.IsFinite(b2y)) Trace.NumberError(b2y, "Point.IntersectingLineSegments:b2y");
            }
            return Geo.IntersectingLineSegments(a1x, a1y, a2x, a2y, b1x, b1y, b2x, b2y);
        }

        /// <summary>
        /// Returns the closest point on a given line segment to this point.
        /// </summary>
        /// <param name="p">Point to extend to from this Point.</param>
        /// <param name="q">Point to extend from this Point.</param>
        /// <returns>Point</returns>
        public Point ProjectOntoLineSegment(Point p, Point q) {
            Point r;
            Geo.NearestPointOnLine(p.X, p.Y, q.X, q.Y, X, Y, out r);
            return r;
        }

        /// <summary>
        /// Returns the closest point on a given line segment to this point.
        /// </summary>
        /// <param name="px">x-coordinate of "from" point.</param>
        /// <param name="py">y-coordinate of "from" point.</param>
        /// <param name="qx">x-coordinate of "to" point</param>
        /// <param name="qy">y-coordinate of "to" point</param>
        /// <returns>Point</returns>
        public Point ProjectOntoLineSegment(double px, double py, double qx, double qy) {
            Point r;
            Geo.NearestPointOnLine(px, py, qx, qy, X, Y, out r);
            return r;
        }

        /// <summary>
        /// Returns a point closest to this one on an infinite grid.
        /// </summary>
        /// <param name="origin">Point</param>
        /// <param name="cellsize">Size</param>
        /// <returns>Point</returns>
        public Point SnapToGrid(Point origin, Size cellsize) {
            return Geo.FindNearestInfiniteGridPoint(X, Y, origin.X, origin.Y, cellsize.Width, cellsize.Height);
        }
        /// <summary>
        /// Returns a point closest to this one on an infinite grid.
        /// </summary>
        /// <param name="originx">number X-coordinate of grid origin</param>
        /// <param name="originy">number Y-coordinate of grid origin</param>
        /// <param name="cellwidth">number X-axis distance between tick marks</param>
        /// <param name="cellheight">number Y-axis distance between tick marks</param>
        /// <returns>Point</returns>
        public Point SnapToGrid(double originx, double originy, double cellwidth, double cellheight) {
            return Geo.FindNearestInfiniteGridPoint(X, Y, originx, originy, cellwidth, cellheight);
        }
        /// <summary>
        /// Return a new Point at the location that the spot represents within the given Rect.
        /// </summary>
        /// <param name="r">Rect</param>
        /// <param name="spot">Spot</param>
        /// <returns>Point</returns>
        public static Point SetSpot(Rect r, Spot spot) {
            // Spot X and Y are fractions of the width and height; the offsets are absolute.
            // Example: Rect(10,20,100,50) with spot (0.5,1) and no offset gives (60,70).
            var x = r.X + (spot.X * r.Width) + spot.OffsetX;
            var y = r.Y + (spot.Y * r.Height) + spot.OffsetY;
            return new Point(x, y);
        }
        /// <summary>
        /// Return a new Point at the location that the spot represents within the given rectangle.
        /// </summary>
        /// <param name="x">number X-coordinate for the top-left point of the rectangle</param>
        /// <param name="y">number Y-coordinate for the top-left point of the rectangle</param>
        /// <param name="w">number Width of the rectangle</param>
        /// <param name="h">number Height of the rectangle</param>
        /// <param name="spot">Spot</param>
        /// <returns></returns>
        public static Point SetSpot(double x, double y, double w, double h, Spot spot) {
            var pt_x = x + (spot.X * w) + spot.OffsetX;
            var pt_y = y + (spot.Y * h) + spot.OffsetY;
            return new Point(pt_x, pt_y);
        }

        internal Point Transform(Transform t) {
            return t.TransformPoint(this);
        }

        internal Point TransformInverted(Transform t) {
            return t.InvertedTransformPoint(this);
        }

        /// <summary>
        /// Returns the squared distance from (px,py) to the segment from (ax,ay) to (bx,by).
        /// </summary>
        public static double DistanceLineSegmentSquared(double px, double py, double ax, double ay, double bx, double by) {
            var dx = bx - ax;
            var dy = by - ay;
            var l2 = (dx * dx) + (dy * dy);
            var dpax = ax - px;
            var dpay = ay - py;
            // t is the projection of p-a onto the segment, scaled by the squared length l2. So 0 <
            // t < l2 means the foot of the perpendicular lies strictly inside the segment.
            var t = -((dpax * dx) + (dpay * dy));
            if (t > 0 && t < l2) {
                // The squared cross product over l2 is the squared perpendicular distance.
                // Example: p=(1,1) and segment (0,0)-(2,0) give l2=4, t=2, cross=-2, result 4/4=1.
                var dpvx = (dx * dpay) - (dy * dpax);
                return (dpvx * dpvx) / l2;
            }
            // Otherwise the nearer endpoint wins. A zero-length segment has l2=0 and t=0, so it
            // always lands here and never divides by zero.
            dx = bx - px;
            dy = by - py;
            return Math.Min((dpax * dpax) + (dpay * dpay), (dx * dx) + (dy * dy));
        }

        public static double DistanceSquared(double px, double py, double qx, double qy) {
            var dx = qx - px;
            var dy = qy - py;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Repeats the AngleOf logic on qx-px and qy-py, so it returns the same degrees as the
        /// instance Direction.
        /// </summary>
        public static double Direction(double px, double py, double qx, double qy) {
            var x = qx - px;
            var y = qy - py;

            if (x == 0) {
                if (y > 0) return 90;
                if (y < 0) return 270;
                return 0;
            }
            if (y == 0) {
                if (x > 0) return 0;
                return 180;
            }
            if (Double.IsNaN(x) || Double.IsNaN(y)) return 0.0;
            var ang = Math.Atan((y < 0 ? -y : y) / (x < 0 ? -x : x)) * 180 / Math.PI;
            if (x < 0) {
                if (y < 0) { ang = 180 + ang; }
                else { ang = 180 - ang; }
            } else {
                if (y < 0) { ang = 360 - ang; }
            }
            return ang;
        }

        /// <summary>
        /// False if either coordinate is NaN or infinite.
        /// </summary>
        public bool IsReal() {
            return Util.IsFinite(X) && Util.IsFinite(Y);
        }

        public override int GetHashCode() {
            // Mixes both coordinate hashes. The int products wrap silently in the default
            // unchecked context.
            var hashCode = 1861411795;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            return hashCode;
        }

        // constants

        internal static readonly Point _Origin = new Point(0, 0);
    }

    /// <summary>
    /// This helper class does the conversion to/from JSON format.
    /// </summary>
    internal class PointJsonConverter : System.Text.Json.Serialization.JsonConverter<Point> {
        /// <summary>
        /// Expects a JSON string token; GetString throws InvalidOperationException for other token
        /// types. A JSON null becomes (0,0) through Parse.
        /// </summary>
        public override Point Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) {
            return Point.Parse(reader.GetString());
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, Point value, System.Text.Json.JsonSerializerOptions options) {
            // Written with Stringify, so Read's Parse reads it back.
            writer.WriteStringValue(Point.Stringify(value));
        }
    }
}
