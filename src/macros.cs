using System.Linq.Expressions;
using Avalonia.Controls;
using Avalonia.Media;

namespace Northwoods.Go
{
  public class DraggingInfo
  {
    public DraggingInfo(Point pt = default)
    {
      // Point is where the mouse went down relative to the part, and Shifted starts at the default
      // point.
      Point = pt; // point where mouse went down, relative to the part
      Shifted = default;
    }
    public Point Point { get; set; }
    internal Point Shifted { get; set; }
  }

  /// <summary>
  /// This holds a dragged part with its own drag info and the drag info of its group.
  /// </summary>
  internal class DraggingNodeInfoPair
  {
    public Part? Node { get; set; }
    public DraggingInfo? Info { get; set; }
    public DraggingInfo? GroupInfo { get; set; }

    public DraggingNodeInfoPair(Part node, DraggingInfo info, DraggingInfo groupinfo)
    {
      Node = node;
      Info = info;
      GroupInfo = groupinfo;
    }
  }

  /// <summary>
  /// The DraggingOptions class allows customization for area <see cref="DraggingMacro"/>.
  /// </summary>
  /// <remarks>
  /// During drag operations, both node groups and nodes can be affected by both grid snapping and their own drag behaviors.
  /// Some implementations are independent of each other, while others are linked.
  /// <list type="bullet">
  /// <item>
  ///   Grid snapping can cause a node to additionally either move when 50% over the grid
  ///   or move smoothly while dragging, determined by <see cref="IsGridSnapRealtime"/>.
  /// </item>
  /// <item>
  ///   Node groups can additionally either force all of their members to snap when it crosses the grid if
  ///   <see cref="GroupsSnapMembers"/>.
  /// </item>
  /// <item>
  ///   Node groups can be dragged independently of their members if <see cref="GroupsAlwaysMove"/> is true, which
  ///   can also cause the members to move if <see cref="GroupsSnapMembers"/> is true.
  /// </item>
  /// <item>
  ///   Nodes can be dragged independently of their containing group if <see cref="DragsMembers"/> is true. This also
  ///   affects results, preventing and requiring the above group behaviors.
  /// </item>
  /// <item>
  ///   In the case that none of these three options are enabled, a node's containing Group may still drag along behind
  ///   the node when grid snapping continuously and zigzags because the group always moves when any part crosses the
  ///   grid.
  /// </item>
  /// </list>
  /// </remarks>
  public class DraggingOptions
  {
    /// <summary>
    /// Grid snapping is off by default, and the cell size and origin default to NaN.
    /// </summary>
    public bool IsGridSnapEnabled { get; set; } = false;

    /// <summary>
    /// Gets or sets an option to notify part reposition when the part is dragged
    /// </summary>
    public bool IsGridSnapRealtime { get; set; } = true;

    /// <summary>
    /// Gets or sets the grid cell size for snapping.
    /// </summary>
    /// The default value is (NaN, NaN).
    public Size GridSnapCellSize { get; set; } = new(double.NaN, double.NaN);

    /// <summary>
    /// Gets or sets the grid snap cell spot for snapping.
    /// The GraphObject docs/options area id description of Spots.
    /// </summary>
    /// The default value is <c>Spot.TopLeft</c>.
    public Spot GridSnapCellSpot { get; set; } = Spot.TopLeft;

    /// <summary>
    /// Gets or sets the "origin point" for grid snap func.
    /// The default value is (NaN, NaN).
    /// </summary>
    /// <remarks>
    /// By default, the origin point is ignored (position NaNxNaN).For using, you need to provided value of point.
    /// This means snapping to grid lines, not cells.
    /// A valid origin point must be an actual point; if a point with NaN values was set (same as the default value),
    /// it will be ignored and fallback to .0 instead.
    /// </remarks>
    public Point GridSnapOrigin { get; set; } = new Point(Double.NaN, Double.NaN);

    /// <summary>
    /// Gets or sets a value determining whether the link under the mouse may be dragged if the
    /// Part being dragged is not selected.
    /// </summary>
    /// <remarks>
    /// This may be set to true when moving nodes with the left-mouse button (normal operation)
    /// if the part does not belong to the selection, or when the user is dragging with the middle-mouse button.
    /// That would have been determined by the caller of the <see cref="DraggingMacro"/>.
    ///
    /// This value is still not enough to determine whether a Link will actually be dragged;
    /// the Link must also normally be a "subtree" of the dragged node.
    /// Clients may set this value true and still declare a link non-draggable.
    /// </remarks>
    public bool DragsLink { get; set; } = false;

    /// <summary>
    /// Gets or sets a value determining whether a Node's whole tree is dragged if the Node is
    /// not selected.
    /// </summary>
    /// <remarks>
    /// This may be set to true when moving nodes with the left-mouse button (normal operation)
    /// if the node does not belong to the selection, or when the user is dragging with the right-mouse
    /// button.
    /// That would have been determined by the caller of the <see cref="DraggingMacro"/>.
    ///
    /// Clients may choose to drag trees by setting this value true but declaring that some tree-children cannot
    /// be dragged.
    /// </remarks>
    public bool DragsTree { get; set; } = false;

    /// <summary>
    /// Gets or sets a value determining whether a group member's movement attempt should cause the
    /// group to preform all of its member snapping, including member sizing because of
    /// <see cref="Group.SubGraphExpandStyle"/>, if grid snapping is enabled.
    /// </summary>
    public bool GroupsSnapMembers { get; set; } = false;

    /// <summary>
    /// Gets or sets a value determining whether a group movement attempt should cause the
    /// members to be moved if movement is possible under grid snapping.
    /// </summary>
    public bool GroupsAlwaysMove { get; set; } = true;

    /// <summary>
    /// Gets or sets a value determining whether a group's Node members may be individually dragged.
    /// </summary>
    /// <remarks>
    /// This may be false for flowcharts and other typical org charts.
    /// </remarks>
    public bool DragsMembers { get; set; } = true;

    /// <summary>
    /// The constructor and Reset share one list of defaults. A new option must be added to both its
    /// initializer and Reset, or a reset instance will differ from a new one.
    /// </summary>
    public DraggingOptions()
    {
      Reset();
    }

    /// <summary>
    /// Reset brings back every option's default, including the NaN cell size and origin, which mean
    /// no value has been given.
    /// </summary>
    internal void Reset()
    {
      IsGridSnapEnabled = false;
      IsGridSnapRealtime = true;
      GridSnapCellSize = new(double.NaN, double.NaN);
      GridSnapCellSpot = Spot.TopLeft;
      GridSnapOrigin = new Point(double.NaN, double.NaN);
      DragsLink = false;
      DragsTree = false;
      GroupsSnapMembers = false;
      GroupsAlwaysMove = true;
      DragsMembers = true;
    }
  } // end DraggingOptions
}
