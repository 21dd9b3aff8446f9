using System;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Northwoods.Go
{
    /// <summary>
    /// A Spot describes a relative point within a rectangle: X and Y are fractions of the width and
    /// height (0,0 is the top-left corner, 1,1 the bottom-right one), and OffsetX and OffsetY are
    /// absolute distances added to that fractional point.
    /// </summary>
    /// <remarks>
    /// Some spots are not real points. Their X and Y are NaN, and the offsets tell them apart:
    /// <see cref="None"/> has offsets (0,0), <see cref="Default"/> has OffsetX -1, and the side spots
    /// (<see cref="TopSide"/>, <see cref="LeftSide"/>, <see cref="RightSide"/>, <see cref="BottomSide"/>
    /// and any combination of them) have OffsetX 1 and carry their side bits in OffsetY:
    /// top 1, left 2, right 4, bottom 8.
    /// A spot with any NaN coordinate is a "no spot": <see cref="IsSpot"/> is false for it.
    /// </remarks>
    [JsonConverter(typeof(SpotJsonConverter))]
    public struct Spot
    {
        /// <summary>
        /// Construct a Spot from fractional X and Y values, with no offsets.
        /// </summary>
        /// <param name="x">fraction of the width, usually between 0 and 1</param>
        /// <param name="y">fraction of the height, usually between 0 and 1</param>
        public Spot(double x, double y) : this(x, y, 0, 0) { }

        /// <summary>
        /// Construct a Spot from fractional X and Y values and absolute offsets.
        /// </summary>
        /// <param name="x">fraction of the width, usually between 0 and 1</param>
        /// <param name="y">fraction of the height, usually between 0 and 1</param>
        /// <param name="offx">absolute offset added in the X direction</param>
        /// <param name="offy">absolute offset added in the Y direction</param>
        public Spot(double x, double y, double offx, double offy)
        {
            X = x;
            Y = y;
            OffsetX = offx;
            OffsetY = offy;
        }

        /// <summary>
        /// Gets or sets the fraction of the width: 0 is the left side, 1 the right side.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the fraction of the height: 0 is the top side, 1 the bottom side.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the absolute offset added in the X direction.
        /// </summary>
        public double OffsetX { get; set; }

        /// <summary>
        /// Gets or sets the absolute offset added in the Y direction.
        /// For side spots this holds the side bits.
        /// </summary>
        public double OffsetY { get; set; }

        #region Side bits
        // The side bits match the side codes of LinkInfo: 1 top, 2 left, 4 right, 8 bottom.
        private const int _TopBit = 1;
        private const int _LeftBit = 2;
        private const int _RightBit = 4;
        private const int _BottomBit = 8;
        private const int _AllBits = _TopBit | _LeftBit | _RightBit | _BottomBit;

        // The OffsetX markers of the special (NaN) spots.
        private const double _NoneMark = 0;
        private const double _DefaultMark = -1;
        private const double _SideMark = 1;

        private static Spot _MakeSide(int bits)
        {
            return new Spot(double.NaN, double.NaN, _SideMark, bits);
        }

        /// <summary>
        /// The side bits of a side spot, or 0 for any other spot.
        /// </summary>
        private int _SideBits
        {
            get
            {
                if (!double.IsNaN(X) || !double.IsNaN(Y) || OffsetX != _SideMark) return 0;
                if (double.IsNaN(OffsetY) || OffsetY < 0) return 0;
                return ((int)OffsetY) & _AllBits;
            }
        }
        #endregion

        #region Named spots
        /// <summary>The center of the rectangle, (0.5, 0.5).</summary>
        public static readonly Spot Center = new Spot(0.5, 0.5);
        /// <summary>The top-left corner, (0, 0).</summary>
        public static readonly Spot TopLeft = new Spot(0, 0);
        /// <summary>The middle of the top side, (0.5, 0).</summary>
        public static readonly Spot Top = new Spot(0.5, 0);
        /// <summary>The top-right corner, (1, 0).</summary>
        public static readonly Spot TopRight = new Spot(1, 0);
        /// <summary>The middle of the left side, (0, 0.5).</summary>
        public static readonly Spot Left = new Spot(0, 0.5);
        /// <summary>The middle of the right side, (1, 0.5).</summary>
        public static readonly Spot Right = new Spot(1, 0.5);
        /// <summary>The bottom-left corner, (0, 1).</summary>
        public static readonly Spot BottomLeft = new Spot(0, 1);
        /// <summary>The middle of the bottom side, (0.5, 1).</summary>
        public static readonly Spot Bottom = new Spot(0.5, 1);
        /// <summary>The bottom-right corner, (1, 1).</summary>
        public static readonly Spot BottomRight = new Spot(1, 1);

        /// <summary>
        /// The spot that is no particular point.
        /// </summary>
        public static readonly Spot None = new Spot(double.NaN, double.NaN, _NoneMark, 0);

        /// <summary>
        /// The spot meaning "use the default value", which is decided by whoever reads it.
        /// </summary>
        public static readonly Spot Default = new Spot(double.NaN, double.NaN, _DefaultMark, 0);

        /// <summary>The top side: any point along it.</summary>
        public static readonly Spot TopSide = _MakeSide(_TopBit);
        /// <summary>The left side: any point along it.</summary>
        public static readonly Spot LeftSide = _MakeSide(_LeftBit);
        /// <summary>The right side: any point along it.</summary>
        public static readonly Spot RightSide = _MakeSide(_RightBit);
        /// <summary>The bottom side: any point along it.</summary>
        public static readonly Spot BottomSide = _MakeSide(_BottomBit);

        // The corners of the largest axis-aligned rectangle inscribed in an ellipse lie at 45
        // degrees: 0.5 -/+ 0.5 * cos(45), that is about 0.1464 and 0.8536.
        private static readonly double _EllipseInset = (1 - Math.Sqrt(0.5)) / 2;

        /// <summary>
        /// The top-left corner of the rectangle inscribed in an ellipse, used as the Spot1 of the
        /// "Ellipse" and "Circle" figures.
        /// </summary>
        public static readonly Spot GeneratorEllipseSpot1 = new Spot(_EllipseInset, _EllipseInset);

        /// <summary>
        /// The bottom-right corner of the rectangle inscribed in an ellipse, used as the Spot2 of the
        /// "Ellipse" and "Circle" figures.
        /// </summary>
        public static readonly Spot GeneratorEllipseSpot2 = new Spot(1 - _EllipseInset, 1 - _EllipseInset);

        // Names of the spots that ToString writes by name and Parse reads back.
        private static readonly (string Name, Spot Value)[] _Names = new (string, Spot)[] {
            ("Center", Center), ("TopLeft", TopLeft), ("Top", Top), ("TopRight", TopRight),
            ("Left", Left), ("Right", Right), ("BottomLeft", BottomLeft), ("Bottom", Bottom),
            ("BottomRight", BottomRight), ("None", None), ("Default", Default)
        };

        private static readonly (string Name, int Bit)[] _SideNames = new (string, int)[] {
            ("TopSide", _TopBit), ("LeftSide", _LeftBit), ("RightSide", _RightBit), ("BottomSide", _BottomBit)
        };
        #endregion

        #region Predicates
        /// <summary>
        /// True when this is a real point: both X and Y are numbers.
        /// </summary>
        public bool IsSpot()
        {
            return !double.IsNaN(X) && !double.IsNaN(Y);
        }

        /// <summary>
        /// True when this is not a real point: X or Y is NaN.
        /// This holds for <see cref="None"/>, <see cref="Default"/> and the side spots.
        /// </summary>
        public bool IsNoSpot()
        {
            return double.IsNaN(X) || double.IsNaN(Y);
        }

        /// <summary>
        /// True when this is <see cref="None"/>.
        /// </summary>
        public bool IsNone()
        {
            return IsNoSpot() && OffsetX == _NoneMark && OffsetY == 0;
        }

        /// <summary>
        /// True when this is <see cref="Default"/>.
        /// </summary>
        public bool IsDefault()
        {
            return IsNoSpot() && OffsetX == _DefaultMark;
        }

        /// <summary>
        /// True when this is a side spot: one side or a combination of sides.
        /// </summary>
        public bool IsSide()
        {
            return _SideBits != 0;
        }

        /// <summary>
        /// True when this side spot and the given side spot have at least one side in common.
        /// For example <c>spot.IncludesSide(Spot.LeftSide)</c> is true for a spot of the left side
        /// or of the left and right sides. Any spot that is not a side spot includes no side.
        /// </summary>
        /// <param name="side">a side spot, such as <see cref="TopSide"/></param>
        public bool IncludesSide(Spot side)
        {
            return (_SideBits & side._SideBits) != 0;
        }

        /// <summary>
        /// The name of this spot when it has one, such as "Center", "None" or "TopSide|BottomSide";
        /// null for a real spot that has no name.
        /// The JSON form writes spots that are not real points with this name.
        /// </summary>
        public string? Enum
        {
            get
            {
                foreach (var (name, value) in _Names)
                {
                    if (this == value) return name;
                }
                var bits = _SideBits;
                if (bits == 0) return null;
                var sb = new StringBuilder();
                foreach (var (name, bit) in _SideNames)
                {
                    if ((bits & bit) == 0) continue;
                    if (sb.Length > 0) sb.Append('|');
                    sb.Append(name);
                }
                return sb.ToString();
            }
        }
        #endregion

        #region Parse and ToString
        /// <summary>
        /// Returns the spot that a string describes: a name such as "Center", "TopLeft", "None",
        /// "Default" or "TopSide" (case-insensitive), side names joined by '|' such as
        /// "LeftSide|RightSide", or two or four invariant-culture numbers "X Y [OffsetX OffsetY]"
        /// separated by spaces or commas.
        /// </summary>
        /// <param name="str">the text written by <see cref="ToString"/></param>
        /// <returns>the spot</returns>
        public static Spot Parse(string str)
        {
            if (str == null) Trace.Error("Spot.Parse: null string");
            var s = str.Trim();
            // "Spot(x,y,ox,oy)" is also accepted, so it is stripped down to its numbers.
            if (s.StartsWith("Spot(", StringComparison.OrdinalIgnoreCase) && s.EndsWith(")"))
                s = s.Substring(5, s.Length - 6);
            foreach (var (name, value) in _Names)
            {
                if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return value;
            }
            if (s.Length > 0 && char.IsLetter(s[0]))
            {
                int bits = 0;
                foreach (var part in s.Split('|'))
                {
                    var p = part.Trim();
                    int found = 0;
                    foreach (var (name, bit) in _SideNames)
                    {
                        if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) { found = bit; break; }
                    }
                    if (found == 0) Trace.Error("Spot.Parse: unknown spot name: " + str);
                    bits |= found;
                }
                return _MakeSide(bits);
            }
            var toks = s.Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length != 2 && toks.Length != 4) Trace.Error("Spot.Parse: expected 2 or 4 numbers: " + str);
            var nums = new double[4];
            for (int i = 0; i < toks.Length; i++)
            {
                nums[i] = double.Parse(toks[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return new Spot(nums[0], nums[1], nums[2], nums[3]);
        }

        /// <summary>
        /// Returns the name of a named spot (see <see cref="Enum"/>), otherwise the numbers
        /// "X Y OffsetX OffsetY" in the invariant culture, leaving out zero offsets.
        /// <see cref="Parse"/> reads either form back.
        /// </summary>
        public override string ToString()
        {
            var name = Enum;
            if (name != null) return name;
            var s = X.ToString(CultureInfo.InvariantCulture) + " " + Y.ToString(CultureInfo.InvariantCulture);
            if (OffsetX != 0 || OffsetY != 0)
                s += " " + OffsetX.ToString(CultureInfo.InvariantCulture) + " " + OffsetY.ToString(CultureInfo.InvariantCulture);
            return s;
        }
        #endregion

        #region Equality
        // NaN equals NaN here, so the special spots compare equal to themselves.
        private static bool _Same(double a, double b)
        {
            return a == b || (double.IsNaN(a) && double.IsNaN(b));
        }

        /// <summary>
        /// Two spots are equal when all four values are the same; NaN values count as equal, so
        /// <c>spot == Spot.None</c> works.
        /// </summary>
        public static bool operator ==(Spot left, Spot right)
        {
            return _Same(left.X, right.X) && _Same(left.Y, right.Y) &&
                   _Same(left.OffsetX, right.OffsetX) && _Same(left.OffsetY, right.OffsetY);
        }

        /// <summary>
        /// The negation of ==.
        /// </summary>
        public static bool operator !=(Spot left, Spot right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Only another Spot with the same four values is equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is Spot s && this == s;
        }

        public override int GetHashCode()
        {
            // NaN values all hash alike, agreeing with ==.
            var hashCode = -1218315935;
            hashCode = hashCode * -1521134295 + (double.IsNaN(X) ? 0 : X.GetHashCode());
            hashCode = hashCode * -1521134295 + (double.IsNaN(Y) ? 0 : Y.GetHashCode());
            hashCode = hashCode * -1521134295 + (double.IsNaN(OffsetX) ? 0 : OffsetX.GetHashCode());
            hashCode = hashCode * -1521134295 + (double.IsNaN(OffsetY) ? 0 : OffsetY.GetHashCode());
            return hashCode;
        }
        #endregion
    }
}
