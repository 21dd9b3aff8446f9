namespace Northwoods.Go
{
    /// <summary>
    /// Width and height are kept non-negative by the constructor and setters. default(Size) is
    /// (0,0) without running either.
    /// </summary>
    public struct Size
    {
        private double _Width;
        private double _Height;

        /// <summary>
        /// Constructs a new instance of Size using the provided
        /// Width and Height arguments for its respective properties.
        /// </summary>
        /// <param name="w">Gets or sets the width.</param>
        /// <param name="h">Gets or sets the height.</param>
        public Size(double w = 0, double h = 0) {
            // NaN and positive infinity are not below zero, so InfiniteSize and NoSize pass these
            // checks.
            if (w < 0) Trace.RangeError(w, "Non-negative", "Size.Width");
            if (h < 0) Trace.RangeError(h, "Non-negative", "Size.Height");
            _Width = w;
            _Height = h;
        }

        /// <summary>
        /// Gets or sets the width. Must be greater or equal than zero.
        /// </summary>
        public double Width {
            get { return _Width; }
            set {
                if (value < 0) Trace.RangeError(value, "Non-negative", typeof(Size), "Width");
                if (_Width != value) _Width = value;
            }
        }

        /// <summary>
        /// Gets or sets the height. Must be greater or equal than zero.
        /// </summary>
        public double Height {
            get { return _Height; }
            set {
                if (value < 0) Trace.RangeError(value, "Non-negative", typeof(Size), "Height");
                if (_Height != value) _Height = value;
            }
        }

        /// <summary>
        /// Increase the width and height of this Size by some width and height. Return a new Size.
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <returns></returns>
        public Size Inflate(double w, double h) {
            // Debug-only check that both increments are finite.
            if (Diagram.Debug) {
                if (!Util.IsFinite(w)) Trace.NumberError(w, "Inflate");
                if (!Util.IsFinite(h)) Trace.NumberError(h, "Inflate");
            }
            var neww = Width + w;
            var newh = Height + h;
            // Negative results clamp to 0, so shrinking past zero never reaches the range check.
            // Example: (10,4).Inflate(-6,-6) gives (4,0).
            return new Size(neww >= 0 ? neww : 0, newh >= 0 ? newh : 0);
        }

        /// <summary>
        /// Return a new Size whose values are each parsed from a space-separated string.
        /// All additional tokens are ignored.
        /// </summary>
        /// <param name="str">"Width Height", invariant-culture numbers separated by space.</param>
        /// <returns></returns>
        public static Size Parse(string str) {
            if (string.IsNullOrWhiteSpace(str)) return default(Size);
            var seps = new char[] { ' ' };
            var strs = str.Split(seps);
            var k = 0;
            var w = 0.0;
            var h = 0.0;
            // The first token is Width and the second Height. A single token leaves Height at 0,
            // and later tokens are ignored. A negative value reaches the constructor's range
            // check.
            foreach (var tok in strs) {
                if (tok != "") {
                    if (k == 0) { w = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); k++; }
                    else { h = double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture); break; }
                }
            }
            return new Size(w, h);
        }

        /// <summary>
        /// Return a new Size whose values are each parsed from a space-separated string.
        /// All additional tokens are ignored.
        /// </summary>
        /// <param name="str">"Width Height", invariant-culture numbers separated by space.</param>
        /// <returns></returns>
        public static object Parse(object str)
        {
            // A null argument gives (0,0); any non-string argument throws InvalidCastException.
            return Size.Parse((string)str);
        }

        /// <summary>
        /// Creates a string representation of this Size using the standard
        /// invariant culture conversions of its Width and Height values as numbers, separated by a space.
        /// </summary>
        /// <param name="val">Size</param>
        /// <returns></returns>
        public static string Stringify(Size val) {
            return val.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Create a string representation of a Size.
        /// </summary>
        /// <param name="sz">Size</param>
        /// <returns>string</returns>
        public static object Stringify(object sz)
        {
            return Size.Stringify((Size)sz);
        }

        /// <summary>
        /// Create a string representation of a Size, rounding values
        /// to a given number of digits after the decimal point.
        /// </summary>
        /// <param name="val">Size</param>
        /// <param name="digits">number of digits to round to after the decimal point</param>
        /// <returns>string</returns>
        public static string StringifyFixed(Size val, int digits) {
            // A negative digit count falls back to 2. Example: (5, 2.345) with 1 digit gives "5.0
            // 2.3".
            if (digits < 0) digits = System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalDigits;
            return val.Width.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture) + " " +
                  val.Height.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Create a string representation of a Size.
        /// </summary>
        /// <param name="size">Size, rounded to 2 digits after the decimal point</param>
        /// <returns>string</returns>
        public static object StringifyFixed(object size)
        {
            return Size.StringifyFixed((Size)size, 2);
        }

        /// <summary>
        /// Returns a string that represents the current Size.
        /// </summary>
        public override string ToString() {
            return "Size(" + Width.ToString() + "," + Height.ToString() + ")";
        }

        /// <summary>
        /// Return whether the Width and Height values of two Sizes are identical.
        /// </summary>
        /// <param name="left">first Size</param>
        /// <param name="right">second Size</param>
        /// <returns></returns>
        public static bool operator ==(Size left, Size right) {
            // Comparison is exact, so NoSize is never == to itself.
            return left.Width == right.Width && left.Height == right.Height;
        }

        /// <summary>
        /// Return whether the Width and Height values of two Sizes are not identical.
        /// </summary>
        /// <param name="left">first Size</param>
        /// <param name="right">second Size</param>
        /// <returns></returns>
        public static bool operator !=(Size left, Size right) {
            return !(left == right);
        }

        /// <summary>
        /// Returns a value indicating whether the Width and Height values of this Size equal those of the size passed in.
        /// </summary>
        /// <param name="obj">The Size to check with for equality.</param>
        /// <returns></returns>
        public override bool Equals(object obj) {
            if (obj is Size) {
                var value = (Size)obj;
                return this == value;
            }
            return false;
        }

        /// <summary>
        /// Check whether two sizes are exactly the same.
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <returns>true if exactly equal</returns>
        public bool Equals(double w, double h) {
            return Width == w && Height == h;
        }

        /// <summary>
        /// Compares two Sizes approximately.
        /// </summary>
        /// <param name="s">Size</param>
        /// <returns>boolean</returns>
        public bool EqualsApprox(Size s) {
            return Geo.IsApprox(Width, s.Width) && Geo.IsApprox(Height, s.Height);
        }

        /// <summary>
        /// Sees if a Size is composed of real numbers.
        /// </summary>
        /// <returns></returns>
        public bool IsReal() {
            return Util.IsFinite(Width) && Util.IsFinite(Height);
        }

        public override int GetHashCode() {
            // Mixes both field hashes. The int products wrap in the default unchecked context.
            var hashCode = 859600377;
            hashCode = hashCode * -1521134295 + Width.GetHashCode();
            hashCode = hashCode * -1521134295 + Height.GetHashCode();
            return hashCode;
        }

        // constants

        internal static readonly Size ZeroSize = new Size(0, 0);
        internal static readonly Size OneSize = new Size(1, 1);
        internal static readonly Size SixSize = new Size(6, 6);
        internal static readonly Size EightSize = new Size(8, 8);
        internal static readonly Size TenSize = new Size(10, 10);
        /// <summary>
        /// Unbounded in both dimensions. Rect.Intersects skips any axis whose size is positive
        /// infinity.
        /// </summary>
        internal static readonly Size InfiniteSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
        /// <summary>
        /// NaN in both fields, so it never compares equal, itself included; IsReal reports false
        /// for it.
        /// </summary>
        internal static readonly Size NoSize = new Size(double.NaN, double.NaN);
    }
}
