/*
 * Holds mutable data for links. LinkInfo gathers per-link placement details. LinkSettings and
 * LinkElementSettings hold endpoint settings and settings for elements along a link. Each settings
 * class starts with defaults and has a Copy method that builds a new instance field by field.
 * Nothing here computes layout; callers set and read the fields.
 */
using Avalonia;
using Avalonia.Media;

namespace Northwoods.Go
{
    internal class LinkInfo
    {
        public Link Link;
        public double Angle;
        public int    Side;
        public Point  OtherPoint;
        public int    IndexOnSide;
        public int    CountOnSide;
        public Point  LinkPoint;
        public double EndSegmentLength;
        /// <summary>
        /// Only the link, angle and side come from the arguments; the other fields start at default
        /// or zero until assigned.
        /// </summary>
        public LinkInfo(Link l, double a, int s)
        {
            this.Link = l;
            this.Angle = a;
            this.Side = s;
            this.OtherPoint = default;
            this.IndexOnSide = 0;
            this.CountOnSide = 0;
            this.LinkPoint = default;
            this.EndSegmentLength = 0;
        }
        [Undocumented]
        public override string ToString()
        {
            // With side 2, index 0 and count 3, the middle reads "2:0/3", placing the link within
            // its side. The link point, end segment length and other point follow, separated by
            // spaces.
            return this.Link.ToString() + " "
            + this.Angle.ToString() + " "
            + this.Side.ToString() + ":"
            + this.IndexOnSide.ToString() + "/"
            + this.CountOnSide.ToString() + " "
            + this.LinkPoint.ToString() + " "
            + this.EndSegmentLength.ToString() + " "
            + this.OtherPoint.ToString();
        }
    }

    internal class LinkSettings
    {
        /// <summary>
        /// The lengths start as NaN and the linkable flags as null, so a check against them
        /// separates an unassigned value from zero or false. The max link counts start at positive
        /// infinity, so no finite count reaches them.
        /// </summary>
        public Spot _FromSpot = Spot.Default;
        public Spot _ToSpot = Spot.Default;
        public double _FromEndSegmentLength = double.NaN;
        public double _ToEndSegmentLength = double.NaN;
        public double _FromShortLength = double.NaN;
        public double _ToShortLength = double.NaN;
        public bool? _FromLinkable = null;
        public bool? _ToLinkable = null;
        public double _FromMaxLinks = double.PositiveInfinity;
        public double _ToMaxLinks = double.PositiveInfinity;
        /// <summary>
        /// Assigns all ten fields into a new instance, so reassigning a field on the copy leaves
        /// this one unchanged.
        /// </summary>
        public LinkSettings Copy()
        {
            return new LinkSettings
            {
                _FromSpot = _FromSpot,
                _ToSpot = _ToSpot,
                _FromEndSegmentLength = _FromEndSegmentLength,
                _ToEndSegmentLength = _ToEndSegmentLength,
                _FromShortLength = _FromShortLength,
                _ToShortLength = _ToShortLength,
                _FromLinkable = _FromLinkable,
                _ToLinkable = _ToLinkable,
                _FromMaxLinks = _FromMaxLinks,
                _ToMaxLinks = _ToMaxLinks
            };
        }
    }

    internal class LinkElementSettings
    {
        /// <summary>
        /// Starts at negative infinity rather than a usable index. _SegmentOrientation has no
        /// initializer and holds the enum's default value.
        /// </summary>
        public double _SegmentIndex = double.NegativeInfinity;
        public double _SegmentFraction = 0;
        public Point _SegmentOffset = Point._Origin;
        public Orientation _SegmentOrientation;
        public string _ToArrow = "None";
        public string _FromArrow = "None";
        /// <summary>
        /// Builds a new instance with the same six field values.
        /// </summary>
        public LinkElementSettings Copy()
        {
            return new LinkElementSettings
            {
                _SegmentIndex = _SegmentIndex,
                _SegmentFraction = _SegmentFraction,
                _SegmentOffset = _SegmentOffset,
                _SegmentOrientation = _SegmentOrientation,
                _ToArrow = _ToArrow,
                _FromArrow = _FromArrow
            };
        }
    }
}
