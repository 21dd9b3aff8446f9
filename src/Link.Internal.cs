/*
 * Holds the private state of a link: a flags enum that packs user settings and transient routing
 * status into one field, the backing fields of bound properties with their defaults, the route
 * points, label nodes, cached geometry and flattened lengths, and static routing constants. The
 * Computed mask groups the routing-status bits.
 */
using System;
using System.Collections.Generic;
using Set = System.Collections.Generic.HashSet<Northwoods.Go.Node>;

namespace Northwoods.Go
{

  public partial class Link
  {

    [System.Flags]
    private enum Flags
    {
      None = 0,
      RelinkableFrom = 1,
      RelinkableTo = 2,
      Resegmentable = 4,
      IsTreeLink = 8,
      ValidRoute = 16,
      SuspendsRouting = 32,
      ComputingPoints = 64,
      ValidGeometry = 128,
      /// <summary>
      /// Combines the three transient routing bits so they can be masked off together, leaving the
      /// user-facing settings intact.
      /// </summary>
      Computed = ValidRoute | SuspendsRouting | ComputingPoints
    }

    // bound properties

    internal Node? _FromNode = null;
    private Action<Link, GraphObject?, GraphObject?>? _FromPortChanged = null;
    internal Node? _ToNode = null;
    private Action<Link, GraphObject?, GraphObject?>? _ToPortChanged = null;
    private LinkAdjusting _Adjusting = LinkAdjusting.None;
    private double _Corner = 0;
    private LinkCurve _Curve = LinkCurve.None;
    /// <summary>
    /// NaN means no curviness has been set.
    /// </summary>
    private double _Curviness = double.NaN;
    private LinkRouting _Routing = LinkRouting.Normal;
    private double _Smoothness = 0.5;

    // other properties

    private List<Point> _Points = new List<Point>();
    private Set? _LabelNodes = null;
    /// <summary>
    /// Starts with only IsTreeLink set, so a new link is a tree link and every other flag is off.
    /// </summary>
    private Flags _LinkFlags = Flags.IsTreeLink;

    // local variables

    internal Geometry _Geometry = new Geometry(GeometryType.Path);
    internal List<Rect> _ChildrenBounds = new List<Rect>();
    private Rect _PreviousBounds = new Rect();  // route location used in previous layout/arrange
    private bool? _EffectiveBezier = null;

    private Point? _DefaultFromPoint = null;
    private Point? _DefaultToPoint = null;
    private Point _TempOrigin = new Point();
    private Node? _TempFromNode = null;
    private Node? _TempToNode = null;

    /// <summary>
    /// NaN means the total has not been computed yet.
    /// </summary>
    private double _FlattenedTotalLength = double.NaN;
    private List<double>? _FlattenedLengths = null;

    internal LinkBundle? _Bundle = null;  // available to LinkBundle, and internally

    internal List<Point>? _OldPoints = null;
    internal List<Point>? _SavedRoute = null;  // persists data from before it was reset by animations

    /// <summary>
    /// Static, so one instance is shared by every link rather than held per link.
    /// </summary>
    private static Node? _RoutingFromNode = null;
    private static Node? _RoutingToNode = null;
    internal static double _EndSegmentStep = 8;
    internal static double _CurvinessStart = 16;
    internal static double _SpacingMin = 14;
    internal static double _OrthoShortCut = 8;

  }  // end Link

}  // end Northwoods.Go
