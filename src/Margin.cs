/*
 * Holds four side thicknesses in the order top, right, bottom, left, with text forms for reading
 * and writing them. Parse accepts one, two or four space-separated numbers in the invariant
 * culture, and Stringify writes all four, so Parse can read its output. The object overloads only
 * cast and forward to the typed methods. Equality compares each side exactly, EqualsApprox
 * compares them within Geo.IsApprox, and the implicit conversions turn one number into an equal
 * margin on all sides.
 */
namespace Northwoods.Go
{
    using System.Globalization;

    public struct Margin
    {
        /// <summary>
        /// Shared instances with all four sides set to 0 and to 2.
        /// </summary>
        internal static readonly Margin ZeroMargin = new Margin(0);
        internal static readonly Margin TwoMargin = new Margin(2);

        public Margin(double s = 0) : this(s, s, s, s) { }
        /// <summary>
        /// The first value goes to top and bottom, the second to right and left; new Margin(1, 2)
        /// gives top 1, right 2, bottom 1, left 2.
        /// </summary>
        public Margin(double tb, double rl) : this(tb, rl, tb, rl) { }
        public Margin(double t, double r, double b, double l)
        {
            Top = t;
            Right = r;
            Bottom = b;
            Left = l;
        }

        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }

        public static Margin Parse(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return new Margin();
            // Splitting on single spaces leaves empty entries where spaces repeat, and the loop
            // skips them, so "1  2" reads as two numbers.
            var strs = str.Split(' ');
            int n = 0;
            // NaN marks a side that received no number, which picks the constructor form at the
            // end.
            var t = double.NaN;
            var r = double.NaN;
            var b = double.NaN;
            var l = double.NaN;
            foreach (var x in strs)
            {
                if (x == "") continue;
                if (n == 0)
                {
                    // double.Parse throws a FormatException on a token that is not a number.
                    t = double.Parse(x, CultureInfo.InvariantCulture);
                    n++;
                }
                else if (n == 1)
                {
                    r = double.Parse(x, CultureInfo.InvariantCulture);
                    n++;
                }
                else if (n == 2)
                {
                    b = double.Parse(x, CultureInfo.InvariantCulture);
                    n++;
                }
                else
                {
                    l = double.Parse(x, CultureInfo.InvariantCulture);
                    // Stops after the fourth number, so any further tokens are ignored.
                    break;
                }
            }
            if (double.IsNaN(t))
                return new Margin();
            if (double.IsNaN(r))
                return new Margin(t);
            // Three numbers fall back to the two-value form and drop the third: "1 2 3" gives top
            // 1, right 2, bottom 1, left 2.
            if (double.IsNaN(b) || double.IsNaN(l))
                return new Margin(t, r);
            return new Margin(t, r, b, l);
        }
        /// <summary>
        /// A non-string argument fails the cast with an InvalidCastException.
        /// </summary>
        public static object Parse(object str) { return Parse((string)str); }

        public static string Stringify(Margin val)
        {
            return val.Top.ToString(CultureInfo.InvariantCulture) + " " +
              val.Right.ToString(CultureInfo.InvariantCulture) + " " +
              val.Bottom.ToString(CultureInfo.InvariantCulture) + " " +
              val.Left.ToString(CultureInfo.InvariantCulture);
        }
        public static object Stringify(object marg) { return Stringify((Margin)marg); }

        public static string StringifyFixed(Margin val, int digits)
        {
            // A negative digit count falls back to the invariant culture's NumberDecimalDigits,
            // which is 2.
            if (digits < 0) digits = NumberFormatInfo.InvariantInfo.NumberDecimalDigits;
            return val.Top.ToString("F" + digits, CultureInfo.InvariantCulture) + " " +
              val.Right.ToString("F" + digits, CultureInfo.InvariantCulture) + " " +
              val.Bottom.ToString("F" + digits, CultureInfo.InvariantCulture) + " " +
              val.Left.ToString("F" + digits, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Always formats with two decimals.
        /// </summary>
        public static object StringifyFixed(object marg) { return StringifyFixed((Margin)marg, 2); }

        public override string ToString()
        {
            // Concatenation formats the doubles with the current culture, unlike Stringify, so
            // this text is not meant for Parse.
            return "Margin(" + this.Top + "," + this.Right + "," + this.Bottom + "," + this.Left + ")";
        }

        /// <summary>
        /// Exact comparison: a margin with a NaN side is not equal to itself.
        /// </summary>
        public static bool operator ==(Margin left, Margin right)
        {
            return left.Top == right.Top &&
              left.Right == right.Right &&
              left.Bottom == right.Bottom &&
              left.Left == right.Left;
        }
        public static bool operator !=(Margin left, Margin right) { return !(left == right); }
        public override bool Equals(object? obj)
        {
            if (obj is Margin)
            {
                var o = (Margin)obj;
                return (this == o);
            }
            return false;
        }
        public bool Equals(double t, double r, double b, double l)
        {
            return (this.Top == t && this.Right == r && this.Bottom == b && this.Left == l);
        }
        public bool EqualsApprox(Margin m)
        {
            return Geo.IsApprox(this.Top, m.Top) && Geo.IsApprox(this.Right, m.Right) && Geo.IsApprox(this.Bottom, m.Bottom) && Geo.IsApprox(this.Left, m.Left);
        }

        public static implicit operator Margin(double d)
        {
            return new Margin(d);
        }
        public static implicit operator Margin(int d)
        {
            return new Margin(d);
        }

        /// <summary>
        /// Mixes the four side hashes in the same order == compares them, so margins that compare
        /// equal get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 236697531;
                hashCode = hashCode * -1521134295 + Top.GetHashCode();
                hashCode = hashCode * -1521134295 + Right.GetHashCode();
                hashCode = hashCode * -1521134295 + Bottom.GetHashCode();
                hashCode = hashCode * -1521134295 + Left.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// False as soon as any side fails Util.IsFinite.
        /// </summary>
        public bool IsReal()
        {
            return Util.IsFinite(Top) && Util.IsFinite(Right) && Util.IsFinite(Bottom) && Util.IsFinite(Left);
        }
    }
}
