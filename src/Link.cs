using System;
using System.Collections.Generic;
using Northwoods.Go.Models;
using Set = System.Collections.Generic.HashSet<Northwoods.Go.Node>;

namespace Northwoods.Go {
  public partial class Link : Part {

    /// <summary>
    /// Starts with no per-link settings; InitLinkSettings allocates them the first time a spot or
    /// segment length is set, so links that keep the defaults carry no extra object.
    /// </summary>
    public Link() : base(Northwoods.Go.PanelLayouts.PanelLayoutLink.Instance) {
      _LinkSettings = null;
    }

    /// <summary>
    /// Makes a structural copy whose connections and cached route state are reset; only the
    /// configured behavior and the settings object are carried over.
    /// </summary>
    [Undocumented]
    protected override void CloneProtected(Northwoods.Go.GraphObject/*!*/ c)
    {
      base.CloneProtected(c);
      Link/*!*/ copy = (Link)c;
      // Computed flags (valid route, suspended routing, computing points) describe this instance's
      // route state and must not leak into the copy, or it would believe it already had a valid
      // route.
      copy._LinkFlags = (_LinkFlags & ~Flags.Computed);
      // Copies start unconnected; nodes are attached later, so the copy never appears in a node's
      // connected links before then.
      copy._FromNode = null;  // hook up only when parent group is cloned
      copy._ToNode = null;  // hook up only when parent group is cloned
      copy._LabelNodes = null;  // hook up only when parent group is cloned
      // Each copy needs its own point list and geometry; sharing them would let routing one link
      // rewrite the other's route.
      copy._Points = new List<Point>();
      copy._PreviousBounds = new Rect();
      copy._Geometry = new Geometry(GeometryType.Path);
      copy._Bundle = null;
      copy._TempFromNode = null;
      copy._TempToNode = null;
      copy._FlattenedLengths = null;
      // NaN marks the total flattened length as not yet computed, matching the null
      // _FlattenedLengths.
      copy._FlattenedTotalLength = double.NaN;
      copy._OldPoints = null;
      copy._SavedRoute = null;
      copy._EffectiveBezier = null;
      copy._DefaultFromPoint = null;
      copy._DefaultToPoint = null;
      copy._ChildrenBounds = new List<Rect>();
      copy._TempOrigin = new Point();
      // Settings are copied rather than shared so changing a spot on one link cannot change the
      // other.
      if (this._LinkSettings != null) copy._LinkSettings = this._LinkSettings.Copy();
    }

    /// <summary>
    /// Transfers port ids and bundle from this link onto the displaced original, then forces the
    /// original to reroute and its ports to recompute their link placement.
    /// </summary>
    private protected override void DisplaceProtected(GraphObject/*!*/ c)
    {
      base.DisplaceProtected(c);
      Link/*!*/ original = (Link)c;
      this._FromPortId = original._FromPortId;
      this._ToPortId = original._ToPortId;
      original._OldPoints = null;
      // The original's old points no longer apply once it is displaced, so its route is discarded.
      original.InvalidateRoute();
      original._Bundle = this._Bundle;  // bundles must be between Nodes in the new Diagram, not the old
      GraphObject fromPort = original.FromPort;
      // Port info caches per-link side placement; both ends must be invalidated so other links
      // sharing the port get re-spread.
      if (fromPort != null) original.FromNode!.InvalidatePortInfo(fromPort);
      GraphObject toPort = original.ToPort;
      if (toPort != null) original.ToNode!.InvalidatePortInfo(toPort);
    }

    /// <summary>
    /// Copies link-specific configuration onto the target, which is assumed to be a Link; a
    /// non-Link target yields null and the first assignment throws.
    /// </summary>
    private protected override void ApplyProtected(GraphObject/*!*/ target)
    {
      base.ApplyProtected(target);
      Link? copy = target as Link;
      // Computed flags are cleared here for the same reason as in CloneProtected: route validity
      // belongs to the instance, not its template.
      copy._LinkFlags = this._LinkFlags & ~Flags.Computed;
      copy._FromPortId = this._FromPortId;
      copy._FromPortChanged = this._FromPortChanged;
      copy._ToPortId = this._ToPortId;
      copy._ToPortChanged = this._ToPortChanged;
      copy._Adjusting = this._Adjusting;
      copy._Corner = this._Corner;
      copy._Curve = this._Curve;
      copy._Curviness = this._Curviness;
      copy._Routing = this._Routing;
      copy._Smoothness = this._Smoothness;
      if (this._LinkSettings != null) copy._LinkSettings = this._LinkSettings.Copy();
    }

    /// <summary>
    /// Lazily allocates the settings holder; all setters of FromSpot, ToSpot and the segment
    /// lengths call this before writing.
    /// </summary>
    private protected override void InitLinkSettings()
    {
      if (this._LinkSettings == null)
        this._LinkSettings = new LinkSettings();
    }
 
    /// <summary>
    /// Positions and optionally rotates a label node along the route. Three cases: NaN SegmentIndex
    /// places by fraction of the whole path geometry, an out-of-range index uses the route
    /// midpoint, and otherwise the label sits on segment SegmentIndex (negative counts back from
    /// the end).
    /// </summary>
    internal void _ArrangeLabelNode(Node e, int numpts, IList<Point> pts)
    {
      double segmentIndex = e.SegmentIndex;
      double segmentFraction = e.SegmentFraction;
      Spot segmentSpot = e.AlignmentFocus;
      Orientation segmentOrientation = e.SegmentOrientation;
      Point segmentOffset = e.SegmentOffset;

      double x = 0, y = 0, angle = 0;
      double a = 0;

      // NaN index means SegmentFraction is a fraction of total path length, e.g. 0.5 is halfway
      // along the drawn geometry.
      if (double.IsNaN(segmentIndex))
      {
        Geometry geo = this._Geometry;
        var (midpoint, segAngle) = geo.GetPointAndAngleAlongPath(segmentFraction);
        a = segAngle;
        // Geometry points are relative to the geometry origin; adding point 0 and subtracting the
        // figure start converts back to document coordinates.
        midpoint = midpoint.Add(this.GetPoint(0));
        if (geo.Type == GeometryType.Line)
        {
          midpoint = midpoint.Offset(-geo.StartX, -geo.StartY);
        }
        else
        {
          PathFigure fig = geo.Figures![0];
          midpoint = midpoint.Offset(-fig.StartX, -fig.StartY);
        }

        if (segmentOrientation != Orientation.None)
        {
          angle = ComputeAngle(segmentOrientation, a);
          e.Angle = angle;
        }
        x = midpoint.X;
        y = midpoint.Y;
      }
      else if (segmentIndex < -numpts || segmentIndex >= numpts)
      {
        Point midpoint = this.MidPoint;
        a = this.MidAngle;

        if (segmentOrientation != Orientation.None)
        {
          angle = ComputeAngle(segmentOrientation, a);
          e.Angle = angle;
        }
        x = midpoint.X;
        y = midpoint.Y;
      }
      else
      {
        Point p0, p1;
        int i = 0;
        // Non-negative index counts from the start, so the segment runs from pts[index] toward
        // pts[index+1]; the last point pairs with itself.
        if (segmentIndex >= 0)
        {
          p0 = pts[(int)segmentIndex];
          p1 = segmentIndex < numpts - 1 ? pts[(int)segmentIndex + 1] : p0;
        }
        else
        {
          // Negative index counts from the end: -1 with 5 points gives i = 4, the last point, and
          // the segment runs backward toward pts[3].
          i = numpts + (int)segmentIndex;
          p0 = pts[i];
          p1 = (i > 0) ? pts[i - 1] : p0;
        }
        // A zero-length segment has no direction, so the angle is taken from the neighboring
        // points instead.
        if (p0.EqualsApprox(p1))
        {
          Point p0b, p1b;
          if (segmentIndex >= 0)
          {
            p0b = (segmentIndex > 0) ? pts[(int)segmentIndex - 1] : p0;
            p1b = (segmentIndex < numpts - 2) ? pts[(int)segmentIndex + 2] : p1;
          }
          else
          {
            p0b = (i < numpts - 1) ? pts[i + 1] : p0;
            p1b = (i > 1) ? pts[i - 2] : p1;
          }
          double dist0 = p0b.DistanceSquared(p0);
          double dist1 = p1.DistanceSquared(p1b);
          // The slack of 10 squared units prefers the clearly longer neighbor segment; when they
          // are about equal, the angle spans both neighbors.
          if (dist0 > dist1 + 10)
          {
            a = (segmentIndex >= 0)
              ? p0b.Direction(p0)
              : p0.Direction(p0b);
          }
          else if (dist1 > dist0 + 10)
          {
            a = (segmentIndex >= 0)
              ? p1.Direction(p1b)
              : p1b.Direction(p1);
          }
          else
          {
            a = (segmentIndex >= 0)
              ? p0b.Direction(p1b)
              : p1b.Direction(p0b);
          }
        }
        else
        {
          a = (segmentIndex >= 0) ? p0.Direction(p1) : p1.Direction(p0);
        }

        if (segmentOrientation != Orientation.None)
        {
          angle = ComputeAngle(segmentOrientation, a);
          e.Angle = angle;
        }
        // SegmentFraction interpolates between the two segment points, e.g. 0.25 is a quarter of
        // the way from p0 to p1.
        x = p0.X + (p1.X - p0.X) * segmentFraction;
        y = p0.Y + (p1.Y - p0.Y) * segmentFraction;
      }

      // Spot.None means the computed point is used as the label's Location without alignment or
      // offset.
      if (segmentSpot.IsNone())
      {
        e.Location = new Point(x, y);
        return;
      }
      if (segmentSpot.IsNoSpot()) segmentSpot = Spot.Center;

      // Scale then rotation matches how the label is rendered, so the alignment spot is found in
      // its transformed frame.
      Transform xform = new Transform();
      xform.Scale(e.Scale, e.Scale);
      xform.Rotate(e.Angle, 0, 0);

      Rect r = e.NaturalBounds;  // in local coords
      Rect sr = new Rect(0, 0, r.Width, r.Height);
      Point locp = Point.SetSpot(sr, segmentSpot);
      locp = xform.TransformPoint(locp);
      // left/top start as the negated alignment spot so that spot, not the top-left corner, lands
      // on the route point.
      double left = -locp.X;
      double top = -locp.Y;
      double w = r.Width;
      double h = r.Height;

      Point so = segmentOffset;
      bool defX = double.IsNaN(segmentOffset.X);
      bool defY = double.IsNaN(segmentOffset.Y);

      // NaN in either offset component asks for an automatic offset: half the label size plus 3
      // units, placed beside the route.
      if (defX || defY)
      {
        // For a 40x20 label the default offset is (23, 13).
        double ox = (w / 2) + 3;
        double oy = (h / 2) + 3;
        // Angles in 45..135 point roughly down and 225..315 roughly up; for unrotated labels on
        // such segments the X and Y offsets swap so the label sits beside the vertical line.
        bool vert = a >= 45 && a <= 135;
        bool horiz = a >= 225 && a <= 315;
        if (segmentOrientation == Orientation.None && (vert || horiz))
        {
          so.X = defY ? ox : segmentOffset.Y;
          so.Y = defX ? oy : segmentOffset.X;
          if (vert)
          {
            // Labels placed from the end side, or past the midpoint of the path, flip to the
            // opposite side so start and end labels don't overlap.
            if (!(segmentIndex >= 0) && !(double.IsNaN(segmentIndex) && segmentFraction < 0.5))
            {
              if (defX) so.Y = -oy;
            }
          }
          else if (horiz)
          {
            if (segmentIndex >= 0 || (double.IsNaN(segmentIndex) && segmentFraction < 0.5))
            {
              if (defX) so.Y = -oy;
              if (defY) so.X = -ox;
            }
            else if (defY) so.X = -ox;
          }
        }
        else
        {
          if (defX)
          {
            if (segmentIndex >= 0 || (double.IsNaN(segmentIndex) && segmentFraction < 0.5)) so.X = ox;
            else so.X = -ox;
          }
          if (defY) so.Y = -oy;
          // For rotated or mostly horizontal segments, the offset is given in segment-local terms
          // and rotated by the segment angle.
          so = so.Rotate(a);
        }
      }
      else
      {
        so = so.Rotate(a);
      }

      x += so.X;
      y += so.Y;

      // Bounds of the transformed label may begin at a negative offset after rotation; adding it
      // back puts the top-left where the aligned spot requires.
      r = xform.TransformRect(sr);
      left += r.X;
      top += r.Y;

      Point p = new Point(x + left, y + top);
      // Move rather than setting Location, so the label's own children shift with it.
      e.Move(p, false);
    }

    /// <summary>
    /// Links can be arranged only after both end nodes, or the visible nodes standing in for them,
    /// are arranged and positioned; otherwise the route would attach to stale bounds.
    /// </summary>
    internal override bool IsReadyToMeasureArrange()
    {
      Node? otherNode = FromNode;
      if (otherNode != null)
      {
        // A node hidden inside a collapsed group is represented by its visible container, so
        // readiness is checked on that container.
        Node? vis = otherNode.FindVisibleNode();
        if (vis != null) otherNode = vis;
        if (otherNode.InvalidArrange || otherNode.InvalidPosition) return false;
      }

      otherNode = ToNode;
      if (otherNode != null)
      {
        Node? vis = otherNode.FindVisibleNode();
        if (vis != null) otherNode = vis;
        if (otherNode.InvalidArrange || otherNode.InvalidPosition) return false;
      }

      return true;
    }

    /// <summary>
    /// A link's position is defined by its route points, so setting a position directly is refused.
    /// </summary>
    private protected override bool SetPos(Point value, double oldx, double oldy) => false;

    private protected override void SetPositionFlag() { }

    internal override bool IsNodeLike() => false;

    /// <summary>
    /// Converts a segment angle into a label angle for the chosen orientation; the result is always
    /// normalized to 0..360.
    /// </summary>
    internal static double ComputeAngle(Orientation orient, double angle)
    {
      double a = 0;
      switch (orient)
      {
        case Orientation.Along:
          a = angle;
          break;
        case Orientation.Plus90:
          a = angle + 90;
          break;
        case Orientation.Minus90:
          a = angle - 90;
          break;
        case Orientation.Opposite:
          a = angle + 180;
          break;
        // Upright variants flip angles between 90 and 270 by 180 so text never reads upside down,
        // e.g. 200 becomes 20.
        case Orientation.Upright:
          a = Geo.NormalizeAngle(angle);
          if (a > 90 && a < 270) a -= 180;
          break;
        case Orientation.Plus90Upright:
          a = Geo.NormalizeAngle(angle + 90);
          if (a > 90 && a < 270) a -= 180;
          break;
        case Orientation.Minus90Upright:
          a = Geo.NormalizeAngle(angle - 90);
          if (a > 90 && a < 270) a -= 180;
          break;
        // Upright45 keeps labels horizontal (angle 0) on near-vertical segments, i.e. 45..135 and
        // 225..315 exclusive.
        case Orientation.Upright45:
          a = Geo.NormalizeAngle(angle);
          if (a > 45 && a < 135) return 0;
          if (a > 225 && a < 315) return 0;
          if (a > 90 && a < 270) a -= 180;
          break;
        default:
          a = 0;
          break;
      }
      return Geo.NormalizeAngle(a);
    }

    /// <summary>
    /// Gets or sets the connected Node at the link's beginning.
    /// If set to null, this link will not be in the diagram's collection of links connected to this node.
    /// </summary>
    public Node? FromNode
    {
      get
      {
        return this._FromNode;
      }
      // Order matters: the link is detached from the old node before the field changes and
      // attached to the new node afterward, so the nodes' connected-link lists and bundles stay
      // consistent.
      set
      {
        Node? old = this._FromNode;
        if (old != value)
        {
          GraphObject? oldPort = this.FromPort;
          if (old != null)
          {
            // A self-link is registered with the node once; it is removed only when the other end
            // no longer uses that node.
            if (this._ToNode != old)
            {
              old.RemoveLinkInternal(this, oldPort);
            }
            this.UpdateLinkBundleRemove();
            this.InvalidateLayout(LayoutConditions.Removed);
          }
          this._FromNode = (value);
          if (value != null)
            this.MadeVisible(value.IsVisible());
          this._EffectiveBezier = null;
          this.InvalidateRoute();
          Diagram? diagram = this.Diagram;
          // During model updates the part manager records the new endpoint in the link's data.
          if (diagram != null && diagram.IsUpdatingModel)
          {
            diagram.PartManager.SetFromNodeForLink(this, value, old);
          }
          // The new port is looked up after the field changes; the old port was captured before,
          // for the handler.
          GraphObject? newPort = this.FromPort;  // if new Node is not in a Diagram, wouldn't be able to find port
          var fpchanged = this.FromPortChanged;
          // IsUpdatingModel is forced true while the handler runs so changes it makes are not
          // treated as user edits, then restored.
          if (fpchanged != null) {
            bool save = true;
            if (diagram != null) {
              save = diagram.IsUpdatingModel;
              diagram.IsUpdatingModel = true;
            }
            fpchanged(this, oldPort, newPort);
            if (diagram != null)
              diagram.IsUpdatingModel = save;
          }
          if (value != null)
          {
            // Adding a node that is already the other end would register the self-link twice.
            if (this._ToNode != value)
            {
              value.AddLinkInternal(this, newPort);
            }
            this.UpdateLinkBundleAdd();
            this.InvalidateLayout(LayoutConditions.Added);
          }
          this.RaiseChanged("FromNode", (object?)old, (object?)value);

          // trigger ContainingGroupChanged event if appropriate
          this.UpdateContainingGroup();
        }
      }
    }

    /// <summary>
    /// Gets or sets the identifier of the port within the "from" Node
    /// to which this link goes.
    /// If not specified or the empty string, the link is connected to the whole node,
    /// which includes the whole of the visual tree for the node.
    /// </summary>
    /// <remarks>
    /// This must be the value of a GraphObject#PortId property
    /// on an element that is visible in the Node tree.
    /// </remarks>
    public string FromPortId
    {
      get
      {
        return this._FromPortId;
      }
      // Changing the port id detaches the link's bundle and the old port's placement first, then
      // re-resolves everything for the new id.
      set
      {
        string old = this._FromPortId;
        if (old != value)
        {
          GraphObject? oldPort = this.FromPort;
          if (oldPort != null)
          {
            this.FromNode!.InvalidatePortInfo(oldPort);
          }
          this.UpdateLinkBundleRemove();
          this._FromPortId = value;
          GraphObject? newPort = this.FromPort;
          if (newPort != null)
          {
            this.FromNode!.InvalidatePortInfo(newPort);
          }
          Diagram? diagram = this.Diagram;
          if (diagram != null)
          {
            object? data = this.Data;
            if (data != null)
            {
              // Only models that track ports per link store the id; with other models the id lives
              // solely on the link.
              if (diagram.Model is ILinkPortsModel mod2)
              {
                mod2.SetPortIdForLinkData(data, value, true);
              }
            }
          }
          // The route and handler are touched only when the resolved port element actually
          // changes; two ids can name the same element or none.
          if (oldPort != newPort)
          {
            this._EffectiveBezier = null;
            this.InvalidateRoute();
            var fpchanged = this.FromPortChanged;
            if (fpchanged != null) {
              bool save = true;
              if (diagram != null) {
                save = diagram.IsUpdatingModel;
                diagram.IsUpdatingModel = true;
              }
              fpchanged(this, oldPort, newPort);
              if (diagram != null)
                diagram.IsUpdatingModel = save;
            }
          }
          this.UpdateLinkBundleAdd();
          this.RaiseChanged("FromPortId", (object)old, (object)value);
        }
      }
    }

    /// <summary>
    /// Gets the port element named by <see cref="FromPortId"/> within <see cref="FromNode"/>.
    /// It will return null if either Node is not connected at this end
    /// or there is no element named <c>FromPortId</c>.
    /// </summary>
    public GraphObject? FromPort
    {
      // Returns null when unconnected; FindPort decides what an unmatched id yields.
      get
      {
        Node? fromNode = this._FromNode;
        if (fromNode == null) return null;
        string fromPortId = this._FromPortId;
        return fromNode.FindPort(fromPortId);
      }
    }

    /// <summary>
    /// Gets or sets the event handler that is called when the value of the <see cref="FromPort"/> property changes.
    /// </summary>
    public Action<Link, GraphObject?, GraphObject?>? FromPortChanged
    {
      get
      {
        return this._FromPortChanged;
      }
      set
      {
        var old = this._FromPortChanged;
        if (old != value)
        {
          this._FromPortChanged = value;
          this.RaiseChanged("FromPortChanged", (object?)old, (object?)value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the connected Node at the link's end or output edge.
    /// If set to null, this link will not be in the diagram's collection of links connected to this node.
    /// </summary>
    public Node? ToNode
    {
      get
      {
        return this._ToNode;
      }
      set
      {
        Node? old = this._ToNode;
        if (old != value)
        {
          GraphObject? oldPort = this.ToPort;
          if (old != null)
          {
            if (this._FromNode != old)
            {
              old.RemoveLinkInternal(this, oldPort);
            }
            this.UpdateLinkBundleRemove();
            this.InvalidateLayout(LayoutConditions.Removed);
          }
          this._ToNode = (value);
          if (value != null)
            this.MadeVisible(value.IsVisible());
          this._EffectiveBezier = null;
          this.InvalidateRoute();
          Diagram? diagram = this.Diagram;
          if (diagram != null && diagram.IsUpdatingModel)
          {
            diagram.PartManager.SetToNodeForLink(this, value, old);
          }
          GraphObject? newPort = this.ToPort;  // if new Node is not in a Diagram, wouldn't be able to find port
          var tpchanged = this.ToPortChanged;
          if (tpchanged != null) {
            bool save = true;
            if (diagram != null) {
              save = diagram.IsUpdatingModel;
              diagram.IsUpdatingModel = true;
            }
            tpchanged(this, oldPort, newPort);
            if (diagram != null)
              diagram.IsUpdatingModel = save;
          }
          if (value != null)
          {
            if (this._FromNode != value)
            {
              value.AddLinkInternal(this, newPort);
            }
            this.UpdateLinkBundleAdd();
            this.InvalidateLayout(LayoutConditions.Added);
          }
          this.RaiseChanged("ToNode", (object?)old, (object?)value);

          // trigger ContainingGroupChanged event if appropriate
          this.UpdateContainingGroup();
        }
      }
    }

    /// <summary>
    /// Gets or sets the identifier of the port within the "to" Node
    /// to which this link goes.
    /// If not specified or the empty string, the link is connected to the whole node,
    /// which includes the whole of the visual tree for the node.
    /// </summary>
    /// <remarks>
    /// This must be the value of a GraphObject#PortId property
    /// on an element that is visible in the Node tree.
    /// </remarks>
    public string ToPortId
    {
      get
      {
        return this._ToPortId;
      }
      set
      {
        string old = this._ToPortId;
        if (old != value)
        {
          GraphObject? oldPort = this.ToPort;
          if (oldPort != null)
          {
            this.ToNode!.InvalidatePortInfo(oldPort);
          }
          this.UpdateLinkBundleRemove();
          this._ToPortId = value;
          GraphObject? newPort = this.ToPort;
          if (newPort != null)
          {
            this.ToNode!.InvalidatePortInfo(newPort);
          }
          Diagram? diagram = this.Diagram;
          if (diagram != null)
          {
            object? data = this.Data;
            if (data != null)
            {
              if (diagram.Model is ILinkPortsModel mod2)
              {
                mod2.SetPortIdForLinkData(data, value, false);
              }
            }
          }
          if (oldPort != newPort)
          {
            this._EffectiveBezier = null;
            this.InvalidateRoute();
            var tpchanged = this.ToPortChanged;
            if (tpchanged != null) {
              bool save = true;
              if (diagram != null) {
                save = diagram.IsUpdatingModel;
                diagram.IsUpdatingModel = true;
              }
              tpchanged(this, oldPort, newPort);
              if (diagram != null)
                diagram.IsUpdatingModel = save;
            }
          }
          this.UpdateLinkBundleAdd();
          this.RaiseChanged("ToPortId", (object)old, (object)value);
        }
      }
    }

    /// <summary>
    /// Gets the port element named by <see cref="ToPortId"/> within <see cref="ToNode"/>.
    /// It will return null if either Node is not connected at this end
    /// or there is no element named <c>ToPortId</c>.
    /// </summary>
    public GraphObject? ToPort
    {
      get
      {
        Node? toNode = this._ToNode;
        if (toNode == null) return null;
        string toPortId = this._ToPortId;
        return toNode.FindPort(toPortId);
      }
    }

    /// <summary>
    /// Gets or sets the event handler that is called when the value of the <see cref="ToPort"/> property changes.
    /// </summary>
    public Action<Link, GraphObject?, GraphObject?>? ToPortChanged
    {
      get
      {
        return this._ToPortChanged;
      }
      set
      {
        var old = this._ToPortChanged;
        if (old != value)
        {
          this._ToPortChanged = value;
          this.RaiseChanged("ToPortChanged", (object?)old, (object?)value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the desired Spot at the end of this link where the link will connect with the node that it comes from,
    /// overriding the port's FromSpot value.
    /// </summary>
    public Spot FromSpot
    {
      get
      {
        LinkSettings? l = this._LinkSettings;
        return l == null ? Spot.Default : l._FromSpot;
      }
      // Old is read through the getter, so an unset value compares as Spot.Default.
      set
      {
        Spot old = this.FromSpot;
        if (old != value)
        {
          InitLinkSettings();  // maybe allocate _LinkSettings
          this._LinkSettings!._FromSpot = value;
          this.RaiseChanged("FromSpot", old, value);
          // Side spots spread several links along a port side; switching to or from one changes
          // every link's placement on that port.
          if (old.IsSide() || value.IsSide())
          {
            this.FromNode?.InvalidatePortInfo(this.FromPort);
          }
          this.InvalidateRoute();
        }
      }
    }

    /// <summary>
    /// Gets or sets the desired length of the line or curve at the end of this (orthogonal) link
    /// where this link will connect with the node that it comes from.
    /// This overrides the port's FromEndSegmentLength value.
    /// </summary>
    /// <value>
    /// The default value is NaN, causing the end segment length to be determined by the port or a default value of 10.
    /// The value must be greater than or equal to zero.
    /// </value>
    public override double FromEndSegmentLength
    {
      get
      {
        LinkSettings? l = this._LinkSettings;
        return l == null ? double.NaN : l._FromEndSegmentLength;
      }
      // Negative lengths are reported as a range error.
      set
      {
        double old = this.FromEndSegmentLength;
        if (old != value)
        {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(Link), "FromEndSegmentLength");
          InitLinkSettings();  // maybe allocate _LinkSettings
          this._LinkSettings!._FromEndSegmentLength = value;
          this.RaiseChanged("FromEndSegmentLength", old, value);
          this.InvalidateRoute();
        }
      }
    }

    /// <summary>
    /// Gets or sets the desired length of line segment right at the end of this link
    /// where this link will connect with the node that it comes from.
    /// </summary>
    /// <value>
    /// The default value is NaN, causing the short length to be determined by the port or a default value of 0.
    /// The value may be zero or positive.
    /// </value>
    public override double FromShortLength
    {
      get
      {
        LinkSettings? l = this._LinkSettings;
        return l == null ? double.NaN : l._FromShortLength;
      }
      set
      {
        double old = this.FromShortLength;
        if (old != value)
        {
          // Short length only changes how the geometry ends, not the route points, so only the
          // geometry is invalidated.
          InitLinkSettings();  // maybe allocate _LinkSettings
          this._LinkSettings!._FromShortLength = (value);
          this.InvalidateGeometry();
          this.RaiseChanged("FromShortLength", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the desired Spot at the end of this link where the link will connect with the node that it goes to,
    /// overriding the port's ToSpot value.
    /// </summary>
    public override Spot ToSpot
    {
      get
      {
        LinkSettings? l = this._LinkSettings;
        return l == null ? Spot.Default : l._ToSpot;
      }
      set
      {
        Spot old = this.ToSpot;
        if (old != value)
        {
          InitLinkSettings();  // maybe allocate _LinkSettings
          this._LinkSettings!._ToSpot = value;
          this.RaiseChanged("ToSpot", old, value);
          if (old.IsSide() || value.IsSide())
          {
            this.ToNode?.InvalidatePortInfo(this.ToPort);
          }
          this.InvalidateRoute();
        }
      }
    }

    /// <summary>
    /// Gets or sets the desired length of the line or curve at the end of this (orthogonal) link
    /// where this link will connect with the node that it goes to.
    /// This overrides the port's ToEndSegmentLength value.
    /// </summary>
    /// <value>
    /// The default value is NaN, causing the end segment length to be determined by the port or a default value of 10.
    /// The value must be non-negative.
    /// </value>
    public override double ToEndSegmentLength
    {
      get
      {
        LinkSettings? l = this._LinkSettings;
        return l == null ? double.NaN : l._ToEndSegmentLength;
      }
      set
      {
        double old = this.ToEndSegmentLength;
        if (old != value)
        {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(Link), "ToEndSegmentLength");
          InitLinkSettings();  // maybe allocate _LinkSettings
          this._LinkSettings!._ToEndSegmentLength = value;
          this.RaiseChanged("ToEndSegmentLength", old, value);
          this.InvalidateRoute();
        }
      }
    }

    /// <summary>
    /// Gets or sets the desired length of line segment right at the end of this link
    /// where this link will connect with the node that it goes to.
    /// </summary>
    /// <value>
    /// The default value is NaN, causing the short length to be determined by the port or a default value of 0.
    /// The value may be zero or positive.
    /// </value>
    public override double ToShortLength
    {
      get
      {
        LinkSettings? l = this._LinkSettings;
        return l == null ? double.NaN : l._ToShortLength;
      }
      set
      {
        double old = this.ToShortLength;
        if (old != value)
        {
          InitLinkSettings();  // maybe allocate _LinkSettings
          this._LinkSettings!._ToShortLength = (value);
          this.InvalidateGeometry();
          this.RaiseChanged("ToShortLength", old, value);
        }
      }
    }

    /// <summary>
    /// A link belongs to the innermost group containing both ends; with one end missing it uses
    /// that end's group, and label nodes follow the link.
    /// </summary>
    internal void UpdateContainingGroup()
    {
      Node? f = this.FromNode;
      Node? t = this.ToNode;
      Group? val;
      if (f != null)
      {
        if (t != null)
        {
          val = f.FindCommonContainingGroup(t);
        }
        else
        {
          val = f.ContainingGroup;
        }
      }
      else if (t != null)
      {
        val = t.ContainingGroup;
      }
      else
      {
        val = null;
      }
      this.SetContainingGroup(val);

      if (this.IsLabeledLink)
      {
        foreach (Node n in this.LabelNodes)
          n.ContainingGroup = val;
      }
    }

    /// <summary>
    /// Moves this link between group member lists and notifies the handler with model updating
    /// forced on.
    /// </summary>
    internal void SetContainingGroup(Group? val)
    {
      Group? old = this._ContainingGroup;
      if (old != val)
      {
        if (old != null) old.RemoveMemberInternal(this);
        this._ContainingGroup = val;
        if (val != null) val.AddMemberInternal(this);
        Action<Part, Group?, Group?>? cb = this.ContainingGroupChanged;
        if (cb != null)
        {
          bool save = true;
          Diagram? diagram = this.Diagram;
          if (diagram != null)
          {
            save = diagram.IsUpdatingModel;
            diagram.IsUpdatingModel = true;
          }
          cb(this, old, val);
          if (diagram != null)
            diagram.IsUpdatingModel = save;
        }
        // If the route was computed against the old group standing in for a collapsed end node, it
        // is stale now.
        if (this.ValidRoute)
        {
          if (this._TempFromNode == old || this._TempToNode == old)
          {
            this.InvalidateRoute();
          }
        }
      }
    }

    /// <summary>
    /// The group is invalidated only if it sizes itself including links and the link is not
    /// connected to the group itself.
    /// </summary>
    internal override void InvalidateContainingGroup()
    {
      Group? g = this.ContainingGroup;
      if (g != null && this.FromNode != g && this.ToNode != g && g.ComputesBoundsIncludingLinks)
        base.InvalidateContainingGroup();
    }

    /// <summary>Get the node at the other end of the link from the given node.</summary>
    /// <param name="node">
    /// The known node connected by this link.
    /// If <c>node</c> is not connected by this link, this method will return the <c>FromNode</c>.
    /// </param>
    public Node? GetOtherNode(Node? node)
    {
      // Returns FromNode for any node that is not FromNode, including unrelated nodes and null.
      Node? b = this.FromNode;
      if (node == b) return this.ToNode;
      return b;
    }

    /// <summary>
    /// Get the port element at the other end of the link from the given port.
    /// </summary>
    /// <param name="port">
    /// The known port connected by this link.
    /// If <c>port</c> is not connected by this link, this method will return the <c>FromPort</c>.
    /// </param>
    public GraphObject? GetOtherPort(GraphObject? port)
    {
      var b = this.FromPort;
      if (port == b) return this.ToPort;
      return b;
    }

    // support for labeled links

    public bool IsLabeledLink
    {
      get
      {
        var ln = this._LabelNodes;
        return ln != null && ln.Count > 0;
      }
    }

    /// <summary>
    /// Returns a fresh empty set when there are no labels, so callers can enumerate without a null
    /// check; adding to it has no effect on the link.
    /// </summary>
    public IReadOnlyCollection<Node> LabelNodes
    {
      get
      {
        var ln = this._LabelNodes;
        if (ln != null) return ln;
        return new Set();
      }
    }

    /// <summary>
    /// Label placement depends only on measure, so the route is not recomputed.
    /// </summary>
    internal void AddLabelNodeInternal(Node node)
    {
      if (this._LabelNodes == null) this._LabelNodes = new Set();
      this._LabelNodes.Add(node);
      this.InvalidateMeasure(false);  // don't need to invalidate link routes
    }

    internal void RemoveLabelNodeInternal(Node node)
    {
      if (this._LabelNodes == null) return;
      this._LabelNodes.Remove(node);
      this.InvalidateMeasure(false);  // don't need to invalidate link routes
    }

    // overrides from Part

    internal override void InternalAddProtected(bool switchingLayers)
    {
      base.InternalAddProtected(switchingLayers);
      // Links that jump over others change the crossing links' geometry when they appear or
      // disappear.
      if (this._JumpsOver()) this.InvalidateOtherJumpOvers(this.ActualBounds);
      // notification of link connecting
      if (!switchingLayers)
      {
        Node? fromnode = this._FromNode;
        GraphObject? fromport = null;
        if (fromnode != null)
        {
          fromport = this.FromPort;
          fromnode.AddLinkInternal(this, fromport);
        }
        Node? tonode = this._ToNode;
        GraphObject? toport = null;
        if (tonode != null)
        {
          toport = this.ToPort;
          // A self-link to the same port is registered only once.
          if (tonode != fromnode || toport != fromport)
            tonode.AddLinkInternal(this, toport);
        }
        this.UpdateLinkBundleAdd();
      }
    }

    internal override void InternalRemoveProtected(bool switchingLayers)
    {
      base.InternalRemoveProtected(switchingLayers);
      if (this._JumpsOver()) this.InvalidateOtherJumpOvers(this.ActualBounds);
      // notification of link disconnecting
      if (!switchingLayers)
      {
        Node? fromnode = this._FromNode;
        GraphObject? fromport = null;
        if (fromnode != null)
        {
          fromport = this.FromPort;
          fromnode.RemoveLinkInternal(this, fromport);
        }
        Node? tonode = this._ToNode;
        GraphObject? toport = null;
        if (tonode != null)
        {
          toport = this.ToPort;
          if (tonode != fromnode || toport != fromport)
            tonode.RemoveLinkInternal(this, toport);
        }
        this.UpdateLinkBundleRemove();
      }
    }

    /// <summary>
    /// Deleting a link also removes its label nodes and its model data. The route is marked valid
    /// first so removal does not trigger rerouting.
    /// </summary>
    internal override void DeleteCascade()
    {
      this.ValidRoute = true;
      if (this._LabelNodes != null)
      {
        Diagram? diagram = this.Diagram; 
        if (diagram != null)
        {
          // The label set is copied because removing a node can change the set during enumeration.
          var lnodes = new List<Northwoods.Go.Node>(this._LabelNodes);
          foreach (Northwoods.Go.Node node in lnodes)
          {
            diagram.Remove(node);
          }
        }
      }
      if (this.Data != null)
      {
        Diagram? diagram = this.Diagram;
        if (diagram != null)
        {
          diagram.PartManager.RemoveDataForLink(this);
        }
      }
    }

    /// <summary>
    /// See <see cref="Diagram.UpdateRelationshipsFromData"/>.
    /// </summary>
    /// <remarks>
    /// This is important for <see cref="GraphLinksModel"/>s.
    /// </remarks>
    [Undocumented]
    public override void UpdateRelationshipsFromData() {
      if (this.Data == null) return;
      Diagram? diagram = this.Diagram;
      if (diagram == null) {
        return;
      }
      diagram.PartManager.UpdateRelationshipsFromData(this);
    }

    // moving

    /// <summary>
    /// Move a link to the new position.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method will move this link's points and will also
    /// move all of this link's labeled node by the same amount.
    /// </para>
    /// <para>
    /// The <c>newpos</c> argument indicates a new position (typically the top-left corner)
    /// for this node.
    /// </para>
    /// <para>
    /// The optional <c>useLocation</c> argument indicates whether <c>newpos</c> is
    /// intended to be the new Position or the new Location of this link.
    /// This merely affects what the absolute locations of the labeled nodes will be.
    /// The default is false, for the <c>newpos</c> to set the <see cref="Part.Position"/>
    /// of this link.
    /// </para>
    /// </remarks>
    public override void Move(Point newpos, bool useLocation = false)
    {
      // NaN positions, as for an unrouted link, count as 0 so the delta is still finite.
      Point fromp = useLocation ? this.Location : this.Position;
      double x = fromp.X;
      if (double.IsNaN(x)) x = 0;
      double y = fromp.Y;
      if (double.IsNaN(y)) y = 0;
      double dx = newpos.X - x;
      double dy = newpos.Y - y;

      if (useLocation) {
        base.Move(newpos, false);
      } else {
        Point p = new Point(fromp.X + dx, fromp.Y + dy);
        base.Move(p, false);
      }

      // Points and label nodes move by the same delta, keeping labels attached to the route.
      this.MovePoints(dx, dy);

      foreach (var lnode in this.LabelNodes)
      {
        Point p = lnode.Position;
        lnode.Move(p.X + dx, p.Y + dy, false);
      }
    }

    /// <summary>
    /// Gets or sets whether the user can change the link's from-node connection by mouse action.
    /// </summary>
    public bool RelinkableFrom
    {
      get
      {
        return (this._LinkFlags & Flags.RelinkableFrom) != 0;
      }
      set
      {
        bool old = (this._LinkFlags & Flags.RelinkableFrom) != 0;
        if (old != value)
        {
          // XOR toggles only this bit; it is reached only when the value actually differs.
          this._LinkFlags = this._LinkFlags ^ Flags.RelinkableFrom;
          this.RaiseChanged("RelinkableFrom", (object)old, (object)value);
          this.InvalidateAdornments();
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the user can change the link's to-node connection by mouse action.
    /// </summary>
    public bool RelinkableTo
    {
      get
      {
        return (this._LinkFlags & Flags.RelinkableTo) != 0;
      }
      set
      {
        bool old = (this._LinkFlags & Flags.RelinkableTo) != 0;
        if (old != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.RelinkableTo;
          this.RaiseChanged("RelinkableTo", (object)old, (object)value);
          this.InvalidateAdornments();
        }
      }
    }

    /// <summary>
    /// Returns whether this link is relinkable at its from port.
    /// Returns false if <c>RelinkableFrom</c> is false,
    /// else depends on diagram's AllowRelink property
    /// and possibly overrides in the layer that contains this link.
    /// </summary>
    public virtual bool CanRelinkFrom()
    {
      // A link outside any layer is relinkable whenever its own flag allows it.
      if (!this.RelinkableFrom) return false;
      Layer? layer = this.Layer;
      if (layer == null) return true;
      if (!layer.AllowRelink) return false;
      Diagram? diagram = layer.Diagram;
      if (diagram != null && !diagram.AllowRelink) return false;
      return true;
    }

    /// <summary>
    /// Returns whether this link is relinkable at its to port.
    /// Returns false if <c>RelinkableTo</c> is false,
    /// else depends on diagram's AllowRelink property
    /// and possibly overrides in the layer that contains this link.
    /// </summary>
    public virtual bool CanRelinkTo()
    {
      if (!this.RelinkableTo) return false;
      Layer? layer = this.Layer;
      if (layer == null) return true;
      if (!layer.AllowRelink) return false;
      Diagram? diagram = layer.Diagram;
      if (diagram != null && !diagram.AllowRelink) return false;
      return true;
    }

    /// <summary>
    /// Gets or sets whether the user can move the mid-point of this link
    /// segment to change the route by mouse action.
    /// </summary>
    public bool Resegmentable
    {
      get
      {
        return (this._LinkFlags & Flags.Resegmentable) != 0;
      }
      set
      {
        bool old = (this._LinkFlags & Flags.Resegmentable) != 0;
        if (old != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.Resegmentable;
          this.RaiseChanged("Resegmentable", (object)old, (object)value);
          this.InvalidateAdornments();
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this link is considered part of a tree, for tree expansion and collapse.
    /// </summary>
    public bool IsTreeLink
    {
      get
      {
        return (this._LinkFlags & Flags.IsTreeLink) != 0;
      }
      set
      {
        bool old = (this._LinkFlags & Flags.IsTreeLink) != 0;
        if (old != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.IsTreeLink;
          this.RaiseChanged("IsTreeLink", (object)old, (object)value);
          // Tree leaf state of both ends depends on which tree links are connected.
          if (this.FromNode != null) this.FromNode.UpdateTreeLeaf();
          if (this.ToNode != null) this.ToNode.UpdateTreeLeaf();
        }
      }
    }

    /// <summary>
    /// Gets the main <c>Shape</c> of this link, or null if the main element is not a <c>Shape</c>.
    /// </summary>
    /// <returns>A <c>Shape</c> that represents the line and perhaps arrowheads of this link.</returns>
    public Shape? Path
    {
      get
      {
        GraphObject? o = this.FindMainElement();
        if (o is Shape s) return s;
        return null;
      }
    }

    /// <summary>
    /// (read-only) Gets the bounds in document coordinates of this Link's route, from the beginning to the end.
    /// </summary>
    /// <remarks>
    /// This updates the link's route if necessary.
    /// </remarks>
    public Rect RouteBounds {
      get {
        this.UpdateRoute();
        // Computing bounds also refreshes _TempOrigin, which MakeGeometry uses to position the
        // geometry.
        this._PreviousBounds = this.ComputeRouteBounds();
        return this._PreviousBounds;
      }
    }

    /// <summary>
    /// Bounds of the route points; for Bezier routes it includes curve extents, not just control
    /// points. Empty routes give a NaN-positioned empty rect.
    /// </summary>
    private Rect ComputeRouteBounds()
    {
      double minx = double.PositiveInfinity;
      double miny = double.PositiveInfinity;

      int n = this.PointsCount;
      Rect r;
      if (n == 0)
      {
        r = new Rect(double.NaN, double.NaN, 0, 0);
        return r;
      }

      if (n == 1)
      {
        Point p0 = this.GetPoint(0);
        minx = Math.Min(p0.X, minx);
        miny = Math.Min(p0.Y, miny);
        r = new Rect(p0.X, p0.Y, 0, 0);
      }
      else if (n == 2)
      {
        Point p0 = this.GetPoint(0);
        Point p1 = this.GetPoint(1);
        minx = Math.Min(p0.X, p1.X);
        miny = Math.Min(p0.Y, p1.Y);
        r = new Rect(p0.X, p0.Y, 0, 0);
        r = r.Union(p1);
      }
      else if (this.ComputeCurve() == LinkCurve.Bezier && n >= 3 && !this.IsOrthogonal)
      {
        Point p0 = this.GetPoint(0);
        minx = p0.X;
        miny = p0.Y;
        r = new Rect(minx, miny, 0, 0);
        // Three points form one curve with the middle point used as both control points.
        if (n == 3)
        {
          Point cp = this.GetPoint(1);
          minx = Math.Min(cp.X, minx);
          miny = Math.Min(cp.Y, miny);
          Point p = this.GetPoint(2);
          minx = Math.Min(p.X, minx);
          miny = Math.Min(p.Y, miny);
          Geo.BezierBounds(p0.X, p0.Y, cp.X, cp.Y, cp.X, cp.Y, p.X, p.Y, 0.5, ref r);
        }
        else
        {
          // Points come in groups of 3 after the first: control, control, end. A short tail, e.g.
          // 6 points, is closed using the last point as end.
          for (int i = 3; i < n; i += 3)  // for each bezier curve
          {
            Point cp1 = this.GetPoint(i - 2);  // control point 1
            if (i + 3 >= n) i = n - 1;  // remaining bezier curve uses fewer points
            Point cp2 = this.GetPoint(i - 1);  // control point 2
            Point p1 = this.GetPoint(i);
            Geo.BezierBounds(p0.X, p0.Y, cp1.X, cp1.Y, cp2.X, cp2.Y, p1.X, p1.Y, 0.5, ref r);
            minx = Math.Min(p1.X, minx);
            miny = Math.Min(p1.Y, miny);
            p0 = p1;
          }
        }
      }
      else
      {
        Point p0 = this.GetPoint(0);
        Point p = this.GetPoint(1);
        minx = Math.Min(p0.X, p.X);
        miny = Math.Min(p0.Y, p.Y);
        r = new Rect(p0.X, p0.Y, 0, 0);
        r = r.Union(p);
        for (int i = 2; i < n; i++)
        {
          p = this.GetPoint(i);
          minx = Math.Min(p.X, minx);
          miny = Math.Min(p.Y, miny);
          r = r.Union(p);
        }
      }

      // _TempOrigin is the offset from the bounds' corner to the minimum point coordinates; for
      // curves bulging past their points it is positive.
      this._TempOrigin = new Point(minx - r.X, miny - r.Y);
      return r;
    }

    /// <summary>
    /// Gets the point roughly at the middle of the route.
    /// </summary>
    public Point MidPoint
    {
      get
      {
        this.UpdateRoute();
        return this.ComputeMidPoint();
      }
    }
    /// <summary>
    /// Midpoint of the route: by path length for polylines, by geometry for rounded orthogonal, and
    /// by the middle curve for Beziers.
    /// </summary>
    internal Point ComputeMidPoint()
    {
      int n = this.PointsCount;
      if (n == 0) return new Point(double.NaN, double.NaN);
      if (n == 1) return this.GetPoint(0);
      Point mid;

      if (n == 2)
      {
        Point p0 = this.GetPoint(0);
        Point p1 = this.GetPoint(1);
        return new Point((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2);
      }
      if (this.IsOrthogonal)
      {
        // Corners of 15 or more, or Bezier orthogonal routes, change the drawn path enough that
        // the geometry is used instead of the points.
        if (this.ComputeCorner() >= 15 || this.ComputeCurve() == LinkCurve.Bezier)
        {
          mid = this._Geometry.GetPointAlongPath(0.5);
          mid = mid.Add(this.GetPoint(0));
          PathFigure fig = this._Geometry.Figures![0];
          mid = mid.Offset(-fig.StartX, -fig.StartY);
          return mid;
        }
      }
      if (this.ComputeCurve() == LinkCurve.Bezier)
      {
        if (n == 3)
        {
          Point p0 = this.GetPoint(0);
          Point cp1 = this.GetPoint(1);
          Point p1 = this.GetPoint(2);
          return Geo.BezierMidPoint(p0.X, p0.Y, cp1.X, cp1.Y, cp1.X, cp1.Y, p1.X, p1.Y, out _);
        }
        else
        {
          // With 7 points there are 2 sub-curves, s = 3, and the midpoint is the shared point 3;
          // with 4 points (1 curve) the middle of that curve is used.
          int numsegs = (n - 1) / 3;  // number of bezier sub-curves
          int s, si;
          s = (numsegs / 2) * 3;
          if (numsegs % 2 == 1)
          {
            Point p0 = this.GetPoint(s);
            si = s + 1;
            Point cp1 = this.GetPoint(si);
            si = s + 2;
            Point cp2 = this.GetPoint(si);
            si = s + 3;
            Point p1 = this.GetPoint(si);
            return Geo.BezierMidPoint(p0.X, p0.Y, cp1.X, cp1.Y, cp2.X, cp2.Y, p1.X, p1.Y, out _);
          }
          else
          {
            return this.GetPoint(s);
          }
        }
      }

      System.Collections.Generic.List<double> lengths = this.FlattenedLengths;
      double total = this.FlattenedTotalLength;
      double sum = 0;
      int i = 0;
      double seglen = 0;
      // Walks segment lengths until the next would pass half the total; i is then the segment
      // containing the midpoint.
      for (; sum < total / 2 && i < n; i++)
      {
        seglen = lengths[i];
        if (sum + seglen > total / 2) break;
        sum += seglen;
      }
      Point p0a = this.GetPoint(i);
      Point p1a = this.GetPoint(i + 1);
      // Axis-aligned segments are stepped along directly, avoiding division by a near-zero length.
      if (Math.Abs(p0a.X - p1a.X) < 1)
      {
        if (p0a.Y > p1a.Y)
        {
          mid = new Point(p0a.X, p0a.Y - (total / 2 - sum));
        }
        else
        {
          mid = new Point(p0a.X, p0a.Y + (total / 2 - sum));
        }
      }
      else if (Math.Abs(p0a.Y - p1a.Y) < 1)
      {
        if (p0a.X > p1a.X)
        {
          mid = new Point(p0a.X - (total / 2 - sum), p0a.Y);
        }
        else
        {
          mid = new Point(p0a.X + (total / 2 - sum), p0a.Y);
        }
      }
      else
      {
        double fraction = (total / 2 - sum) / seglen;
        double dx = fraction * (p1a.X - p0a.X);
        double dy = fraction * (p1a.Y - p0a.Y);
        mid = new Point(p0a.X + dx, p0a.Y + dy);
      }
      return mid;
    }

    /// <summary>
    /// Gets the angle roughly at the middle of the route.
    /// </summary>
    public double MidAngle
    {
      get {
        this.UpdateRoute();
        return this.ComputeMidAngle();
      }
    }
    /// <summary>
    /// Direction at the route middle in degrees; NaN for fewer than two points.
    /// </summary>
    internal double ComputeMidAngle()
    {
      int n = this.PointsCount;
      if (n < 2) return double.NaN;

      if (n == 2)
      {
        Point p0 = this.GetPoint(0);
        Point p1 = this.GetPoint(1);
        return p0.Direction(p1);
      }
      if (this.IsOrthogonal)
      {
        if (this.ComputeCorner() >= 15 || this.ComputeCurve() == LinkCurve.Bezier)
        {
          return this._Geometry.GetAngleAlongPath(0.5);
        }
      }
      if (this.ComputeCurve() == LinkCurve.Bezier && n >= 4)
      {
        int numsegs = (n - 1) / 3;  // number of bezier sub-curves
        int s, si;
        s = (numsegs / 2) * 3;
        if (numsegs % 2 == 1)
        {
          Point p0 = this.GetPoint(s);
          si = s + 1;
          Point cp1 = this.GetPoint(si);
          si = s + 2;
          Point cp2 = this.GetPoint(si);
          si = s + 3;
          Point p1 = this.GetPoint(si);
          return Geo.BezierMidAngle(p0.X, p0.Y, cp1.X, cp1.Y, cp2.X, cp2.Y, p1.X, p1.Y);
        }
        else if (s > 0 && (s + 1) < n)
        {
          Point p0 = this.GetPoint(s - 1);
          Point p1 = this.GetPoint(s + 1);
          return p0.Direction(p1);
        }
      }

      List<double> lengths = this.FlattenedLengths;
      double total = this.FlattenedTotalLength;
      double sum = 0;
      int i = 0;
      double seglen = 0;
      while (sum < total / 2 && i < n)
      {
        seglen = lengths[i];
        if (sum + seglen > total / 2) break;
        sum += seglen;
        i++;
      }
      Point p0a = this.GetPoint(i);
      Point p1a = this.GetPoint(i + 1);
      // A zero-length middle segment takes its direction from the surrounding points when both
      // exist.
      if (Math.Abs(p0a.X - p1a.X) < 1 && Math.Abs(p0a.Y - p1a.Y) < 1)
      {  // deal with duplicate points
        if (i > 0 && (i + 2) < n)
        {
          Point p0b = this.GetPoint(i - 1);
          Point p1b = this.GetPoint(i + 2);
          return p0b.Direction(p1b);
        }
      }
      else if (Math.Abs(p0a.X - p1a.X) < 1)
      {
        return (p0a.Y > p1a.Y) ? 270 : 90;
      }
      else if (Math.Abs(p0a.Y - p1a.Y) < 1)
      {
        return (p0a.X > p1a.X) ? 180 : 0;
      }
      return p0a.Direction(p1a);
    }

    /// <summary>
    /// Lengths are cached until the route is revalidated; the route is computed first if needed.
    /// </summary>
    private void _MaybeBuildLengths()
    {
      if (this._FlattenedLengths == null)
      { // recompute _FlattenedLengths
        if (!this.ValidRoute) this._ValidateRoute();
        var dists = this._FlattenedLengths = new List<double>();
        this._BuildLengths(dists);
      }
    }

    internal List<double> FlattenedLengths
    {
      get
      {
        this._MaybeBuildLengths();
        return this._FlattenedLengths!;
      }
    }

    internal double FlattenedTotalLength
    {
      get {
        double sum = this._FlattenedTotalLength;
        if (double.IsNaN(sum))
        {
          List<double> lengths = this.FlattenedLengths;
          int n = lengths.Count;
          sum = 0;
          for (int i = 0; i < n; i++)
          {
            sum += lengths[i];
          }
          this._FlattenedTotalLength = sum;
        }
        return sum;
      }
    }

    /// <summary>
    /// One length per segment, so n points give n-1 entries; axis-aligned segments skip the square
    /// root.
    /// </summary>
    private void _BuildLengths(List<double> allLengths)
    {
      int n = this.PointsCount;
      for (int i = 0; i < n - 1; i++)  // each Point in list
      {
        double q = 0.0;
        Point p0 = this.GetPoint(i);
        Point p1 = this.GetPoint(i + 1);
        if (Geo.IsApproxEqual(p0.X, p1.X))
        {  // vertical line
          q = p1.Y - p0.Y;
          if (q < 0) q = -q;
          allLengths.Add(q);
        }
        else if (Geo.IsApproxEqual(p0.Y, p1.Y))
        {  // horizontal line
          q = p1.X - p0.X;
          if (q < 0) q = -q;
          allLengths.Add(q);
        }
        else
        {  // any other line that's already flattened
          q = Math.Sqrt(p0.DistanceSquared(p1));
          allLengths.Add(q);
        }
      }
    }

    /// <summary>
    /// Gets or sets the ordered list of points that define the route of this link.
    /// This collection is always at least two points long when linked to two valid points
    /// and may be longer for curves and routes around obstacles.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Setting this property copies the given points.
    /// To modify individual points, call <see cref="Link.StartRoute"/>,
    /// change the points, and then call <see cref="Link.CommitRoute"/>.
    /// </para>
    /// </remarks>
    public IList<Point> Points {
      get {
        return this._Points;
      }
      // The points are copied so later edits to the caller's list do not change the route.
      set {
        List<Point>? oldpts = this._Points;
        if (oldpts == value) return;
        List<Point>? pts;
        if (value is List<Point> l) pts = new List<Point>(l); else {
          pts = new List<Point>();
          foreach (var p in value) {
            pts.Add(p);
          }
        }
        this._Points = pts;
        this.InvalidateGeometry();
        this._ValidateRoute();
        Diagram? diagram = this.Diagram;
        if (diagram != null) {
          // Routes loaded before the first layout are recorded so the layout keeps them instead of
          // rerouting.
          if (!diagram.IsInitialLayoutCompleted && !diagram.UndoManager.IsUndoingRedoing) {
            diagram.LoadedRouteLinks.Add(this);
          }
          if (diagram.AnimationManager._PendingAnimation) {
            diagram.AnimationManager._SaveRoute(this, pts);
          }
        }
        this.RaiseChanged("Points", oldpts, pts);
      }
    }

    /// <summary>
    /// Gets the number of points in the route of the link.
    /// This number is at least two when those two points are valid.
    /// </summary>
    public int PointsCount => this._Points.Count;

    /// <summary>
    /// Gets the point at the given index.
    /// The index of the first point is 0; the index of the last point is one less than <c>PointsCount</c>.
    /// </summary>
    /// <param name="i">index of point</param>
    public Point GetPoint(int i) => this._Points[i];

    /// <summary>
    /// Sets the point at the given index.
    /// The index of the first point is 0; the index of the last point is one less than <c>PointsCount</c>.
    /// </summary>
    /// <param name="i">index of point</param>
    /// <param name="p">the new point</param>
    public void SetPoint(int i, Point p)
    {
      // All point editors require StartRoute first; the check runs only in debug mode.
      if (Northwoods.Go.Diagram.Debug)
      {
        if (!p.IsReal()) Trace.Error("Link.SetPoint called with a Point that does not have real numbers: " + p.ToString());
        if (this._OldPoints == null) Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      }
      this._Points[i] = p;
    }
    /// <summary>
    /// Sets a point at the given index to a specific x,y value.
    /// </summary>
    /// <param name="i">index of point</param>
    /// <param name="x">point's new X-coordinate</param>
    /// <param name="y">point's new Y-coordinate</param>
    [Undocumented]
    public void SetPoint(int i, double x, double y)
    {
      if (Northwoods.Go.Diagram.Debug)
      {
        if (!Northwoods.Go.Util.IsFinite(x)) Trace.NumberError(x, "Link.SetPointAt:x");
        if (!Northwoods.Go.Util.IsFinite(y)) Trace.NumberError(y, "Link.SetPointAt:y");
        if (this._OldPoints == null) Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      }
      this._Points[i] = new Point(x, y);
    }

    /// <summary>
    /// Inserts a specific <c>Point</c> at the given index.
    /// The index can range from zero up to <c>PointsCount</c>.
    /// </summary>
    public void InsertPoint(int i, Point p)
    {
      if (Northwoods.Go.Diagram.Debug)
      {
        if (!p.IsReal()) Trace.Error("Link.InsertPoint called with a Point that does not have real numbers: " + p.ToString());
        if (this._OldPoints == null) Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      }
      this._Points.Insert(i, p);
    }

    /// <summary>
    /// Inserts a specific point at the given index.
    /// The index can range from zero up to <c>PointsCount</c>.
    /// </summary>
    [Undocumented]
    public void InsertPoint(int i, double x, double y)
    {
      if (Northwoods.Go.Diagram.Debug)
      {
        if (!Northwoods.Go.Util.IsFinite(x)) Trace.NumberError(x, "Link.InsertPointAt:x");
        if (!Northwoods.Go.Util.IsFinite(y)) Trace.NumberError(y, "Link.InsertPointAt:y");
        if (this._OldPoints == null) Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      }
      this._Points.Insert(i, new Point(x, y));
    }

    /// <summary>
    /// Adds the <c>Point</c> to the end of the point list.
    /// </summary>
    public void AddPoint(Point p)
    {
      if (Northwoods.Go.Diagram.Debug)
      {
        if (!p.IsReal()) Trace.Error("Link.AddPoint called with a Point that does not have real numbers: " + p.ToString());
        if (this._OldPoints == null) Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      }
      this._Points.Add(p);
    }

    /// <summary>
    /// Adds a specific point to the end of the point list.
    /// </summary>
    [Undocumented]
    public void AddPoint(double x, double y)
    {
      if (Northwoods.Go.Diagram.Debug)
      {
        if (!Northwoods.Go.Util.IsFinite(x)) Trace.NumberError(x, "Link.AddPointAt:x");
        if (!Northwoods.Go.Util.IsFinite(y)) Trace.NumberError(y, "Link.AddPointAt:y");
        if (this._OldPoints == null) Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      }
      this._Points.Add(new Point(x, y));
    }

    /// <summary>
    /// Removes a point at the given index.
    /// </summary>
    public void RemovePoint(int i)
    {
      if (Northwoods.Go.Diagram.Debug && this._OldPoints == null)
        Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      this._Points.RemoveAt(i);
    }

    /// <summary>
    /// Clears the list of route points.
    /// </summary>
    public void ClearPoints()
    {
      if (Northwoods.Go.Diagram.Debug && this._OldPoints == null)
        Trace.Error("Call Link.StartRoute before modifying the points of the route.");
      this._Points.Clear();
    }

    /// <summary>
    /// Translate all points, without invalidating route.
    /// </summary>
    internal void MovePoints(double dx, double dy)
    {
      if (dx == 0 && dy == 0) return;
      // With no points, only the default end points move, so a later route starts from the moved
      // place.
      if (this.PointsCount == 0)
      {
        Point? fromp = this.DefaultFromPoint;
        if (fromp != null) this.DefaultFromPoint = fromp.GetValueOrDefault().Offset(dx, dy);
        Point? top = this.DefaultToPoint;
        if (top != null) this.DefaultToPoint = top.GetValueOrDefault().Offset(dx, dy);
        return;
      }
      bool validroute = this.ValidRoute;
      var saved = new List<Point>();
      foreach (Point p in this._Points) {
        saved.Add(new Point(p.X + dx, p.Y + dy));
      }
      List<Point>? oldpts = this._Points;
      this._Points = saved;
      // NaN deltas or a pending animation need a full remeasure; otherwise position and location
      // shift by the same delta.
      if (double.IsNaN(dx) || double.IsNaN(dy) || (this.Diagram != null && this.Diagram.AnimationManager._PendingAnimation)) {
        this.InvalidateMeasure(false);  // just invalidate measure,
      } else {
        this._Location = new Point(this._Location.X + dx, this._Location.Y + dy);
        this._Position = new Point(this._Position.X + dx, this._Position.Y + dy);
        this.InvalidateArrange(false);  // instead of full validation
      }
      if (validroute) {
        this._ValidateRoute();
      } else {
        Point? fromp = this.DefaultFromPoint;
        if (fromp != null) this.DefaultFromPoint = this.GetPoint(0);
        Point? top = this.DefaultToPoint;
        if (top != null) this.DefaultToPoint = this.GetPoint(this.PointsCount - 1);
      }
      if (this.Diagram != null && this.Diagram.AnimationManager._PendingAnimation) {
        this.Diagram.AnimationManager._SaveRoute(this, saved);
      }
      this.RaiseChanged("Points", oldpts!, this._Points);
    }

    /// <summary>
    /// Snapshots the points so edits can be rolled back or compared on commit; nested calls keep
    /// the first snapshot.
    /// </summary>
    [Undocumented]
    public void StartRoute()
    {
      if (this._OldPoints == null) {
        this._OldPoints = this._Points;
        this._Points = new List<Point>(this._Points);
      }
    }

    /// <summary>
    /// Ends an edit; geometry is rebuilt only if the shape changed, not merely its position.
    /// </summary>
    [Undocumented]
    public void CommitRoute()
    {
      List<Point>? oldpts = this._OldPoints;
      if (oldpts == null) return;
      List<Point>? pts = this._Points;
      double minx1 = double.PositiveInfinity;
      double miny1 = double.PositiveInfinity;
      List<Point> li = oldpts;
      int ni = li.Count;
      for (int i = 0; i < ni; i++)
      {
        Point p = li[i];
        minx1 = Math.Min(p.X, minx1);
        miny1 = Math.Min(p.Y, miny1);
      }

      double minx2 = double.PositiveInfinity;
      double miny2 = double.PositiveInfinity;
      li = pts;
      int nj = li.Count;
      for (int j = 0; j < nj; j++)
      {
        Point p = li[j];
        minx2 = Math.Min(p.X, minx2);
        miny2 = Math.Min(p.Y, miny2);
      }

      if (nj == ni)
      {
        for (int i = 0; i < nj; i++)
        {
          Point p0 = oldpts[i];
          Point p1 = pts[i];
          // Comparing each point relative to its list's minimum ignores pure translation, e.g.
          // every point shifted by (5, 5) leaves the geometry valid.
          if ((p0.X - minx1) != (p1.X - minx2) || (p0.Y - miny1) != (p1.Y - miny2))
          {
            this.InvalidateGeometry();
            break;
          }
        }
      }
      else
      {
        this.InvalidateGeometry();
      }
      this._OldPoints = null;

      Diagram? diagram = this.Diagram;
      if (diagram != null && diagram.AnimationManager._PendingAnimation) {
        diagram.AnimationManager._SaveRoute(this, pts);
      }

      this._ValidateRoute();
      this.RaiseChanged("Points", oldpts, pts);
    }

    /// <summary>
    /// Restores the snapshot taken by StartRoute without raising a change.
    /// </summary>
    [Undocumented]
    public void RollbackRoute()
    {
      List<Point>? oldpts = this._OldPoints;
      if (oldpts == null) return;
      this._Points = oldpts;
      this._OldPoints = null;
    }

    internal void RestoreSavedRoute()
    {
      List<Point>? pts = this._SavedRoute;
      if (pts == null) return;
      // Uses the Points setter so LoadedRouteLinks and animation state are updated too.
      this.Points = pts;  // changes this._Points, making sure the LoadedRouteLinks are updated
      this._SavedRoute = null;
    }

    /// <summary>
    /// An empty route stays invalid; otherwise caches are reset and the end points remembered as
    /// defaults for routing without nodes.
    /// </summary>
    private void _ValidateRoute()
    {
      if (this._Points.Count == 0)
      {
        this.ValidRoute = false;
        return;
      }
      this.ValidRoute = true;
      this._FlattenedLengths = null;
      this._FlattenedTotalLength = double.NaN;
      this.DefaultFromPoint = this.GetPoint(0);
      this.DefaultToPoint = this.GetPoint(this.PointsCount - 1);
      this._InvalidateOtherJumpOversMaybe(false);
    }

    /// <summary>
    /// Calling this invalidates the points that define the route of a link
    /// and causes the route to be recomputed during an arrange,
    /// which in turn causes redrawing of the link.
    /// </summary>
    public void InvalidateRoute()
    {
      // Invalidation is ignored while suspended, for loaded routes, during undo/redo and between
      // animation frames, so those routes are not overwritten.
      if (this.SuspendsRouting) return;
      Diagram? diagram = this.Diagram;
      if (diagram != null)
      {
        if (diagram.LoadedRouteLinks.Contains(this)) return;
        if (diagram.UndoManager.IsUndoingRedoing) return;
        AnimationManager animation = diagram.AnimationManager;
        if (animation.IsTicking && !animation.IsAnimating) return;
        if (this._SavedRoute != null && !animation.IsTicking) this._SavedRoute = null;
      }
      Shape? path = this.Path;
      // A link without a main Shape has nothing to draw, so its route stays as is.
      if (path == null) return;
      this.ValidRoute = false;
      this.InvalidateMeasure(false);
      path.InvalidateMeasure(false);  // may need to redo the geometry too
    }

    internal bool ValidRoute
    {
      get
      {
        return (this._LinkFlags & Flags.ValidRoute) != 0;
      }
      set
      {
        if (((this._LinkFlags & Flags.ValidRoute) != 0) != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.ValidRoute;
        }
      }
    }

    internal bool SuspendsRouting
    {
      get
      {
        return (this._LinkFlags & Flags.SuspendsRouting) != 0;
      }
      set
      {
        if (((this._LinkFlags & Flags.SuspendsRouting) != 0) != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.SuspendsRouting;
        }
      }
    }

    internal bool ComputingPoints
    {
      get
      {
        return (this._LinkFlags & Flags.ComputingPoints) != 0;
      }
      set
      {
        if (((this._LinkFlags & Flags.ComputingPoints) != 0) != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.ComputingPoints;
        }
      }
    }

    /// <summary>
    /// The default point at the start of the route.
    /// </summary>
    [Undocumented]
    public Point? DefaultFromPoint {
      get { return this._DefaultFromPoint; }
      set { this._DefaultFromPoint = value; }
    }

    /// <summary>
    /// The default point at the end of the route.
    /// </summary>
    [Undocumented]
    public Point? DefaultToPoint {
      get { return this._DefaultToPoint; }
      set { this._DefaultToPoint = value; }
    }

    /// <summary>
    /// Computes route points if route is invalid.
    /// </summary>
    /// <remarks>
    /// Note, this does not invalidate the route points.
    /// </remarks>
    public void UpdateRoute() {
      // ComputingPoints guards against reentry when routing code reads properties that would route
      // again.
      if (this.ValidRoute) return;
      if (this.ComputingPoints) return;
      bool doCommit = true;
      try {
        this.ComputingPoints = true;
        this.StartRoute();
        // A false result or an exception restores the points from before StartRoute.
        doCommit = this.ComputePoints();
      } catch (Exception) {
        this.ComputingPoints = false;
        this.RollbackRoute();
      } finally {
        this.ComputingPoints = false;
        if (doCommit) this.CommitRoute(); else this.RollbackRoute();
      }
    }

    /// <summary>
    /// This (virtual) routine computes the points of a Link.
    /// If the routine fails or refuses to compute new points,
    /// it must return false in order to return the points to their previous state.
    /// </summary>
    public virtual bool ComputePoints()
    {
      if (this.Diagram == null) return false;

      Node? fromnode = this.FromNode;
      GraphObject? fromport = null;

      if (fromnode == null)
      {
        // A missing end node is replaced by a shared zero-size node at the default point, so
        // half-connected links still route.
        if (_RoutingFromNode == null)
        {
          _RoutingFromNode = new Node();
          _RoutingFromNode.DesiredSize = Northwoods.Go.Size.ZeroSize;
          _RoutingFromNode.EnsureBounds();
        }
        Point? defstartp = this.DefaultFromPoint;
        if (defstartp != null)
        {
          _RoutingFromNode.Location = defstartp.GetValueOrDefault();
          _RoutingFromNode.EnsureBounds();
          fromnode = _RoutingFromNode;
          fromport = _RoutingFromNode;
        }
      }
      else
      {
        fromport = this.FromPort;
      }

      if (fromport != null && !fromnode!.IsVisible())
      {
        Node? vis = fromnode!.FindVisibleNode();
        if (vis != null && vis != fromnode)
        {
          fromnode = vis;
          fromport = vis.Port;
        }
        else
        {
          fromnode = vis;
        }
      }

      this._TempFromNode = fromnode;

      if (fromnode == null) return false;
      if (!fromnode.Location.IsReal()) return false;

      // if fromport is really a panel inside a panel inside a Node,
      // we should instead compute results for the deepest panel
      while (fromport != null)
      {
        if (fromport.ActualBounds.IsReal() && fromport.IsVisibleElement())
          break;
        fromport = fromport.Panel;
      }
      if (fromport == null)
        return false;

      Node? tonode = this.ToNode;
      GraphObject? toport = null;

      if (tonode == null)
      {
        if (_RoutingToNode == null)
        {
          _RoutingToNode = new Node();
          _RoutingToNode.DesiredSize = Northwoods.Go.Size.ZeroSize;
          _RoutingToNode.EnsureBounds();
        }
        Point? defendp = this.DefaultToPoint;
        if (defendp != null)
        {
          _RoutingToNode.Location = defendp.GetValueOrDefault();
          _RoutingToNode.EnsureBounds();
          tonode = _RoutingToNode;
          toport = _RoutingToNode;
        }
      }
      else
      {
        toport = this.ToPort;
      }

      if (toport != null && !tonode!.IsVisible())
      {
        Node? vis = tonode!.FindVisibleNode();
        if (vis != null && vis != tonode)
        {
          tonode = vis;
          toport = vis.Port;
        }
        else
        {
          tonode = vis;
        }
      }

      this._TempToNode = tonode;

      if (tonode == null) return false;
      if (!tonode.Location.IsReal()) return false;
      while (toport != null)
      {
        if (toport.ActualBounds.IsReal() && toport.IsVisibleElement())
          break;
        toport = toport.Panel;
      }
      if (toport == null)
        return false;

      int n = this.PointsCount;
      Spot startspot = this.ComputeSpot(true, fromport);
      Spot endspot = this.ComputeSpot(false, toport);

      // A center or None spot is undirected: the link aims at the other end instead of leaving in
      // a fixed direction.
      bool startundirected = IsSpotUndirected(startspot);
      bool endundirected = IsSpotUndirected(endspot);
      bool bsamePortObject = (fromport == toport && fromport != null);
      bool isorthogonal = this.IsOrthogonal;
      bool isbezier = this.Curve == LinkCurve.Bezier;

      // avoid Bezier looping maneuvers by using non-Bezier for link from-and-to same port
      if (bsamePortObject && !isorthogonal)
      {
        isbezier = true;
        this._EffectiveBezier = true;
      }
      else
      {
        this._EffectiveBezier = false;
      }

      // consider Nodes that have toSpot/fromSpot sides
      bool adjusting = this.ComputeAdjusting() == LinkAdjusting.None || bsamePortObject;
      if (!isorthogonal && !bsamePortObject && startundirected && endundirected)
      {  // the easiest case when there isn't a port specified
        bool doneadjusting = false;
        if (!adjusting && n >= 3)
        {  // already have at least 3 points, so adjust
          Point newfrom = this.GetLinkPoint(fromnode, fromport!, startspot, true, false, tonode, toport);
          Point newto = this.GetLinkPoint(tonode, toport!, endspot, false, false, fromnode, fromport);
          // If adjustment succeeds the end points are recomputed once against the adjusted
          // interior and adjusted again.
          doneadjusting = this.AdjustPoints(0, newfrom, n - 1, newto);
          if (doneadjusting)
          {  // redo from scratch
            newfrom = this.GetLinkPoint(fromnode, fromport!, startspot, true, false, tonode, toport);
            newto = this.GetLinkPoint(tonode, toport!, endspot, false, false, fromnode, fromport);
            this.AdjustPoints(0, newfrom, n - 1, newto);
          }
        }
        if (!doneadjusting)
        {
          this.ClearPoints();
          if (isbezier)
          {
            this.CalculateBezierNoSpot(fromnode, fromport!, startspot, tonode, toport!, endspot);
          }
          else
          {
            this.CalculateLineNoSpot(fromnode, fromport!, startspot, tonode, toport!, endspot);
          }
        }
        // done
      }
      else
      {  // need to compute intermediate points due to port spots or orthognality

        bool avoiding = this.IsAvoiding;
        bool clearedpoints = false;
        // maybe discard all points
        if ((adjusting && isorthogonal && avoiding) || bsamePortObject)
        {
          this.ClearPoints();
          clearedpoints = true;
        }

        // Curviness is used only to size self-link loops here; other curviness is applied by the
        // no-spot calculators.
        double curviness = bsamePortObject ? this.ComputeCurviness() : 0;

        // compute the from point
        Point newfrom = this.GetLinkPoint(fromnode, fromport!, startspot, true, isorthogonal, tonode, toport!);

        // compute first two or three points, to get needed direction
        double fromshortlength = 0;
        double fromshortheight = 0;
        int fromdir = 0;
        if (isorthogonal || !startundirected || bsamePortObject)
        {  // orthogonal links must always have at least one intermediate point
          double fromendseglen = this.ComputeEndSegmentLength(fromnode, fromport, startspot, true);
          fromdir = this.GetLinkDirection(fromnode, fromport!, newfrom, startspot, true, isorthogonal, tonode, toport!);
          if (bsamePortObject)
          {
            if (startundirected || startspot == endspot || (!isorthogonal && startspot.X + endspot.X == 1 && startspot.Y + endspot.Y == 1))
            {  // when bezier or non-spot, use the opposite direction
              // Self-link ends are turned apart (90 for orthogonal, 30 otherwise) so the loop
              // leaves and returns on different headings.
              fromdir -= isorthogonal ? 90 : 30;
              if (curviness < 0) fromdir -= 180;
            }
          }
          if (fromdir < 0) fromdir += 360;
          else if (fromdir >= 360) fromdir -= 360;
          // Loop size grows with |curviness|, doubled for non-orthogonal loops.
          if (bsamePortObject) fromendseglen += Math.Abs(curviness) * (isorthogonal ? 1 : 2);
          if (fromdir == 0)
          {
            fromshortlength = fromendseglen;
          }
          else if (fromdir == 90)
          {
            fromshortheight = fromendseglen;
          }
          else if (fromdir == 180)
          {
            fromshortlength = -fromendseglen;
          }
          else if (fromdir == 270)
          {
            fromshortheight = -fromendseglen;
          }
          else
          {
            // Non-axis directions split the segment length with cos and sin, e.g. length 10 at 45
            // gives about (7.07, 7.07).
            fromshortlength = fromendseglen * Math.Cos(fromdir * Math.PI / 180);
            fromshortheight = fromendseglen * Math.Sin(fromdir * Math.PI / 180);
          }
          if (startspot.IsNoSpot() && bsamePortObject)
          {
            // For self-links without a spot, the end point is where a ray from the port center in
            // the loop direction leaves the port.
            var p1 = fromport!.GetDocumentPoint(Spot.Center);
            var p2 = new Point(p1.X + fromshortlength * 1000, p1.Y + fromshortheight * 1000);
            newfrom = this.GetLinkPointFromPoint(fromnode, fromport, p1, p2, true);
          }
        }

        // compute the to point
        Point newto = this.GetLinkPoint(tonode, toport!, endspot, false, isorthogonal, fromnode, fromport);

        double toshortlength = 0;
        double toshortheight = 0;
        int todir = 0;
        if (isorthogonal || !endundirected || bsamePortObject)
        {  // orthogonal links must always have at least one intermediate point
          double toendseglen = this.ComputeEndSegmentLength(tonode, toport, endspot, false);
          todir = this.GetLinkDirection(tonode, toport!, newto, endspot, false, isorthogonal, fromnode, fromport);
          if (bsamePortObject)
          {
            if (endundirected || startspot == endspot || (!isorthogonal && startspot.X + endspot.X == 1 && startspot.Y + endspot.Y == 1))
            {  // when bezier or non-spot, use the opposite direction
              todir += isorthogonal ? 0 : 30;
              if (curviness < 0) todir += 180;
            }
          }
          if (todir < 0) todir += 360;
          else if (todir >= 360) todir -= 360;
          if (bsamePortObject) toendseglen += Math.Abs(curviness) * (isorthogonal ? 1 : 2);
          if (todir == 0)
          {
            toshortlength = toendseglen;
          }
          else if (todir == 90)
          {
            toshortheight = toendseglen;
          }
          else if (todir == 180)
          {
            toshortlength = -toendseglen;
          }
          else if (todir == 270)
          {
            toshortheight = -toendseglen;
          }
          else
          {
            toshortlength = toendseglen * Math.Cos(todir * Math.PI / 180);
            toshortheight = toendseglen * Math.Sin(todir * Math.PI / 180);
          }
          if (endspot.IsNoSpot() && bsamePortObject)
          {
            var p1 = toport!.GetDocumentPoint(Spot.Center);
            var p2 = new Point(p1.X + toshortlength * 1000, p1.Y + toshortheight * 1000);
            newto = this.GetLinkPointFromPoint(tonode, toport, p1, p2, false);
          }
        }

        // build up the points list between the start and end points
        Point p0 = newfrom;
        if (isorthogonal || !startundirected || bsamePortObject)
        {  // orthogonal links must always have at least one intermediate point
          p0 = new Point(newfrom.X + fromshortlength, newfrom.Y + fromshortheight);
        }
        Point pn = newto;
        if (isorthogonal || !endundirected || bsamePortObject)
        {  // orthogonal links must always have at least one intermediate point
          pn = new Point(newto.X + toshortlength, newto.Y + toshortheight);
        }

        // Existing routes with enough points are adjusted rather than rebuilt, trying from-end
        // fixed, to-end fixed, then interior.
        if (!adjusting && !isorthogonal && startundirected && n > 3 && this.AdjustPoints(0, newfrom, n - 2, pn))
        {  // modify intermediate points
          this.SetPoint(n - 1, newto);
        }
        else if (!adjusting && !isorthogonal && endundirected && n > 3 && this.AdjustPoints(1, p0, n - 1, newto))
        {  // modify intermediate points
          this.SetPoint(0, newfrom);
        }
        else
        {
          // Orthogonal routes need at least 6 points to keep interior corners.
          if (!adjusting && (isorthogonal ? n >= 6 : n > 4) && this.AdjustPoints(1, p0, n - 2, pn))
          {
            this.SetPoint(0, newfrom);
            this.SetPoint(n - 1, newto);
          }
          else
          {  // add points between
            // New route: from point, first stub end, orthogonal corners, last stub end, to point.
            if (!clearedpoints) this.ClearPoints();
            this.AddPoint(newfrom);
            if (isorthogonal || !startundirected || bsamePortObject)
            {  // orthogonal links must always have at least one intermediate point
              this.AddPoint(p0);
            }

            if (isorthogonal)
            {
              this.AddOrthoPoints(p0, fromdir, pn, todir, fromnode, tonode);
            }

            if (isorthogonal || !endundirected || bsamePortObject)
            {  // orthogonal links must always have at least one intermediate point
              this.AddPoint(pn);
            }
            this.AddPoint(newto);
          }
        }
      }

      // done
      return true;
    }

    /// <summary>
    /// Replaces p with a far point along the dominant axis from c, so intersection tests hit the
    /// side facing p.
    /// </summary>
    private static Point _OrthoPointToward(Point c, Point p)
    {
      if (Math.Abs(p.X - c.X) > Math.Abs(p.Y - c.Y))
      {
        if (p.X >= c.X)
          p.X = c.X + 9e9;
        else
          p.X = c.X - 9e9;
        p.Y = c.Y;
      }
      else
      {
        if (p.Y >= c.Y)
          p.Y = c.Y + 9e9;
        else
          p.Y = c.Y - 9e9;
        p.X = c.X;
      }
      return p;
    }

    /// <summary>
    /// From a point outside of an element, find the nearest point on an element's spot intersection.
    /// </summary>
    public virtual Point GetLinkPointFromPoint(Node? node, GraphObject? port, Point focus, Point p, bool from)
    {
      if (node == null || port == null) return focus;
      if (!node.IsVisible())
      {
        Node? vis = node.FindVisibleNode();
        if (vis != null && vis != node)
        {
          node = vis;
          port = node.Port;
        }
      }
      double x, y;
      double fx, fy;
      Transform? xform = null;
      x = 0;
      y = 0;
      fx = 0;
      fy = 0;
      xform = null;
      Panel? panel = port.Panel;
      // Panels without a true transform are skipped to their parent.
      if (panel != null && !panel.TrueTransform()) panel = panel.Panel;
      if (panel == null)
      {
        x = p.X;
        y = p.Y;
        fx = focus.X;
        fy = focus.Y;
      }
      else
      {
        xform = panel.AllTransforms;
        // Inverts the 2x3 affine transform; det is the reciprocal determinant.
        double det = 1 / (xform.M11 * xform.M22 - xform.M12 * xform.M21);
        double m11 = xform.M22 * det;
        double m12 = -xform.M12 * det;
        double m21 = -xform.M21 * det;
        double m22 = xform.M11 * det;
        double dx = det * (xform.M21 * xform.Dy - xform.M22 * xform.Dx);
        double dy = det * (xform.M12 * xform.Dx - xform.M11 * xform.Dy);
        x = p.X * m11 + p.Y * m21 + dx;
        y = p.X * m12 + p.Y * m22 + dy;
        fx = focus.X * m11 + focus.Y * m21 + dx;
        fy = focus.X * m12 + focus.Y * m22 + dy;
      }
      port.GetNearestIntersectionPoint2(x, y, fx, fy, out var r);
      if (xform != (Transform)null) r = r.Transform(xform);
      return r;
    }

    private static LinkInfo? _FindExistingLinkInfo(GraphObject port, Link link)
    {
      Knot? info = port._PortInfo;
      return info?.FindLinkInfo(link);
    }

    /// <summary>
    /// Creates the port's Knot on first use so side spreading has somewhere to store per-link info.
    /// </summary>
    private LinkInfo? _GetLinkInfo(GraphObject port)
    {
      Knot? info = port._PortInfo;
      if (info == null)
      {
        info = new Knot();
        info.Port = (port);
        info.Node = port.Part as Node;
        port._PortInfo = (info);
      }
      return info.FindLinkInfo(this);
    }

    /// <summary>
    /// Determine the exact attachment point for this either end of this Link on a given node and port element.
    /// </summary>
    public virtual Point GetLinkPoint(Node? node, GraphObject port, Spot spot, bool from,
      bool ortho, Node? othernode, GraphObject? otherport)
    {
      // A directed fixed spot attaches exactly at that spot.
      if (spot.IsSpot() && !IsSpotUndirected(spot))
        return port.GetDocumentPoint(spot);
      if (spot.IsSide())
      {
        LinkInfo? info = this._GetLinkInfo(port);  // get side, index, etc.
        if (info != null)
        {
          Point p = info.LinkPoint;
          // For straight avoiding routes, the end with fewer links on its side aligns with the
          // other end's point when it falls within this port's span, giving a straight line.
          if (ortho && this.Routing == LinkRouting.AvoidsNodesStraight)
          {
            LinkInfo? oi = this._GetLinkInfo(otherport!);
            if (oi != null && info.CountOnSide < oi.CountOnSide)
            {
              Rect r = new Rect(port.GetDocumentPoint(Spot.TopLeft), port.GetDocumentPoint(Spot.BottomRight));
              Spot ospot = this.ComputeSpot(!from, otherport);
              Point p2 = this.GetLinkPoint(othernode!, otherport!, ospot, !from, ortho, node, port);
              // use the p2 X or Y for a straight line?
              if ((spot.IncludesSide(Spot.LeftSide) || spot.IncludesSide(Spot.RightSide))
                  && p2.Y >= r.Y && p2.Y <= r.Y + r.Height)
              {
                p.Y = p2.Y;
              }
              else if ((spot.IncludesSide(Spot.TopSide) || spot.IncludesSide(Spot.BottomSide))
                  && p2.X >= r.X && p2.X <= r.X + r.Width)
              {
                p.X = p2.X;
              }
            }
          }
          return p;
        }
      }
      Point focus = port.GetDocumentPoint(ComputeFocusSpot(spot, from));
      Point other;
      // With enough interior points, the end aims at the neighboring route point; otherwise at the
      // other port's center.
      if (this.PointsCount > (ortho ? 6 : 2))
      {
        other = from ? this.GetPoint(1) : this.GetPoint(this.PointsCount - 2);
        if (ortho) other = _OrthoPointToward(focus, other);
      }
      else
      {
        Spot ospot = this.ComputeSpot(!from, otherport);
        other = otherport!.GetDocumentPoint(ComputeFocusSpot(ospot, !from));
        if (ortho) other = _OrthoPointToward(focus, other);
      }
      return this.GetLinkPointFromPoint(node, port, focus, other, from);
    }

    /// <summary>
    /// Returns the angle of the stub of a link at a specific node and port element with regards to a given spot.
    /// </summary>
    public virtual int GetLinkDirection(Node? node, GraphObject port, Point linkpoint, Spot spot, bool from,
      bool ortho, Node? othernode, GraphObject? otherport)
    {
      // Direction of the stub leaving a port, in degrees 0, 90, 180, 270 (or a diagonal for corner
      // spots), rotated with the port.
      int d = this._GetLinkDirection1(node, port, linkpoint, spot, from, ortho, othernode, otherport);
      // A link to a containing node leaves inward, so the direction is reversed.
      if (spot.IsNoSpot() && othernode!.IsMemberOf(node))
      {
        d += 180;
        if (d >= 360) d -= 360;
      }
      if (IsSpotUndirected(spot)) return d;

      // adjust directions based on angle of port transform
      double pa = port.GetDocumentAngle();
      if (pa == 0) return d;
      // Port rotation is snapped to quarter turns; e.g. a port rotated 100 degrees turns a 0 stub
      // into 90.
      if (45 <= pa && pa < 135)
      {
        d += 90;
      }
      else if (135 <= pa && pa < 225)
      {
        d += 180;
      }
      else if (225 <= pa && pa < 315)
      {
        d += 270;
      }
      if (d >= 360) d -= 360;
      return d;
    }

    private int _GetLinkDirection1(Node? node, GraphObject port, Point linkpoint, Spot spot,
      bool from, bool ortho, Node? othernode, GraphObject? otherport)
    {
      if (spot.IsSpot())
      {
        // Spots are classified by which side of the square's diagonals they fall on; e.g. (1, 0.5)
        // is right (0), (0.5, 0) top (270).
        if (spot.X > spot.Y)
        {
          if (spot.X > (1 - spot.Y))
            return 0;
          else if (spot.X < (1 - spot.Y))
            return 270;
          else
            return 315;
        }
        else if (spot.X < spot.Y)
        {
          if (spot.X > (1 - spot.Y))
            return 90;
          else if (spot.X < (1 - spot.Y))
            return 180;
          else
            return 135;
        }
        else
        {
          if (spot.X < 0.5) return 225;
          if (spot.X > 0.5) return 45;
          return 0;
        }
      }
      if (spot.IsSide())
      {
        LinkInfo? info = this._GetLinkInfo(port);
        if (info != null)
        {
          // Side codes from port info map to directions; other sides default to 0.
          switch ((int)info.Side)
          {
            case 1: return 270;
            case 2: return 180;
            case 8: return 90;
            default: return 0;
          }
        }
      }
      Point focus = port.GetDocumentPoint(Spot.Center);
      Point other;
      if (this.PointsCount > (ortho ? 6 : 2))
      {
        other = from ? this.GetPoint(1) : this.GetPoint(this.PointsCount - 2);
        if (ortho)
        {
          other = _OrthoPointToward(focus, other);
        }
        else
        {
          other = linkpoint;
        }
      }
      else
      {
        other = otherport!.GetDocumentPoint(Spot.Center);
      }
      int i = 0;
      // The dominant axis toward the other point picks the direction; ties go vertical.
      if (Math.Abs(other.X - focus.X) > Math.Abs(other.Y - focus.Y))
      {
        if (other.X >= focus.X)
          i = 0;
        else
          i = 180;
      }
      else if (other.Y >= focus.Y)
        i = 90;
      else
        i = 270;
      return i;
    }

    /// <summary>
    /// Returns the length of the line at the start or end of the link.
    /// </summary>
    public virtual double ComputeEndSegmentLength(Node? node, GraphObject? port, Spot spot, bool from)
    {
      if (port != null && spot.IsSide())
      {
        LinkInfo? info = this._GetLinkInfo(port);  // get side and index stuff
        if (info != null) return info.EndSegmentLength;
      }
      double sum = double.NaN;
      if (from)
        sum = this.FromEndSegmentLength;
      else
        sum = this.ToEndSegmentLength;
      if (port != null && double.IsNaN(sum))
      {
        if (from)
          sum = port.FromEndSegmentLength;
        else
          sum = port.ToEndSegmentLength;
      }
      if (double.IsNaN(sum))
      {
        sum = 10;
      }
      return sum;
    }

    /// <summary>
    /// Return the effective spot of this link at one of its ends.
    /// </summary>
    /// <remarks>
    /// For the "from" end, this is this link's FromSpot or, if that is the default, the port's FromSpot;
    /// for the "to" end, this is this link's ToSpot or, if that is the default, the port's ToSpot.
    /// If there is no port, this returns Spot.Center.
    /// </remarks>
    /// <param name="from">true for the "from" end of the link, false for the "to" end</param>
    /// <param name="port">the port at that end; if null, the link's own port at that end is used</param>
    public virtual Spot ComputeSpot(bool from, GraphObject? port = null)
    {
      if (from)
        return this._GetFromSpot(port ?? this.FromPort);
      else
        return this._GetToSpot(port ?? this.ToPort);
    }
    private Spot _GetFromSpot(GraphObject? port)
    {
      if (port == null)
        return Spot.Center;
      Spot spot = this.FromSpot;
      if (spot.IsDefault())
      {
        spot = port.FromSpot;
      }
      // A Default port spot becomes None, meaning no spot preference.
      if (spot == Spot.Default)
        return Spot.None;
      return spot;
    }
    private Spot _GetToSpot(GraphObject? port)
    {
      if (port == null)
        return Spot.Center;
      Spot spot = this.ToSpot;
      if (spot.IsDefault())
      {
        spot = port.ToSpot;
      }
      if (spot == Spot.Default)
        return Spot.None;
      return spot;
    }

    private static bool IsSpotUndirected(Spot s)
    {
      return s == Spot.None || (s.X == 0.5 && s.Y == 0.5);
    }

    /// <summary>
    /// Undirected spots keep the center; any other spot focuses at the center.
    /// </summary>
    private static Spot ComputeFocusSpot(Spot s, bool from)
    {
      return (s.X == 0.5 && s.Y == 0.5) ? s : Spot.Center;
    }

    /// <summary>
    /// For links to external ports, compute an approximate link point on the other Node for a given port.
    /// </summary>
    public virtual Point ComputeOtherPoint(Node? othernode, GraphObject? otherport)
    {
      if (this.ComputeAdjusting() != LinkAdjusting.None && this.PointsCount > 4)
        return this.ComputeMidPoint();
      // The first GetDocumentPoint result is discarded.
      otherport!.GetDocumentPoint(Spot.Center);
      LinkInfo? info = _FindExistingLinkInfo(otherport!, this);
      return info != null ? info.LinkPoint : otherport!.GetDocumentPoint(Spot.Center);
    }

    [Undocumented]
    protected double ComputeShortLength(bool from)
    {
      if (from)
      {
        double sum = this.FromShortLength;
        if (double.IsNaN(sum))
        {
          GraphObject? port = this.FromPort;
          if (port != null)
          {
            sum = port.FromShortLength;
          }
        }
        // NaN everywhere means no short length.
        return double.IsNaN(sum) ? 0 : sum;
      }
      else
      {
        double sum = this.ToShortLength;
        if (double.IsNaN(sum))
        {
          GraphObject? port = this.ToPort;
          if (port != null)
          {
            sum = port.ToShortLength;
          }
        }
        return double.IsNaN(sum) ? 0 : sum;
      }
    }

    /// <summary>
    /// Override this, with extreme caution, in order internally to find and remember elements visible at a given document xy point.
    /// </summary>
    internal override bool FindElementsIn<T>(Rect r, Func<GraphObject, T>? navig,
      Predicate<T>? pred, bool partialInclusion, ICollection<T>? list, Transform? txfm = null)
    {
      // Links test children in reverse order so elements drawn later are found first.
      if (!this.Pickable) return false;
      Transform at = txfm;
      if (txfm == null)
        at = new Transform();
      at.Multiply(this.Transform);
      if (this.ContainedInRect(r, at))
      {
        this.AddElts(navig, pred, list);
        return true;
      }
      if (this.IntersectsRect(r, at))
      {
        bool found = false;
        if (!this.IsAtomic)
        {  // is a group of objects, so check each object
          var li = this._Elements;
          for (int i = li.Count - 1; i >= 0; i--)
          {  // reverse order, for higher elements
            GraphObject e = li[i];
            if (!e.Visible && e != this.LocationElement) continue;
            Rect b = e.ActualBounds;
            Rect tba = this.NaturalBounds;
            // Elements entirely outside the link's natural bounds are skipped.
            if (b.X > tba.Width || b.Y > tba.Height || (b.X + b.Width) < 0 || (b.Y + b.Height) < 0)
              continue;
            GraphObject e2 = e;
            Transform t2 = new Transform();
            t2.Set(at);
            Panel? p = e2 as Panel;
            if (p != null)
            {
              found = p.FindElementsIn(r, navig, pred, partialInclusion, list!, t2);
            }
            else if (this.Path == e2)
            {
              Shape? sh = e2 as Shape;
              if (sh != null)
              {
                found = sh.FindElementInPath(r, partialInclusion, t2);
              }
            }
            else
            {
              found = e2.FindElementIn(r, partialInclusion, t2);
            }
            if (found)
            {
              T? t = e2 as T;
              if (navig != null) t = navig(e2);
              if (t != null && (pred == null || pred(t)))
                list!.Add(t);
            }
          }
        }
        return found || this.Background != null;
      }
      return false;
    }

    /// <summary>
    /// (read-only) Gets whether this link has an orthogonal route.
    /// </summary>
    /// <value>True when the link is not straight.</value>
    public bool IsOrthogonal
    {
      get
      {
        // Avoiding routings include the orthogonal bit, so they count as orthogonal too.
        return (this._Routing & LinkRouting.Orthogonal) == LinkRouting.Orthogonal;
      }
    }

    internal static bool IsOrthogonalRouting(LinkRouting v)
    {
      return (v & LinkRouting.Orthogonal) == LinkRouting.Orthogonal;
    }

    private const LinkRouting _AvoidsNodesFlag = (LinkRouting)4;

    /// <summary>
    /// (read-only) Gets whether this link is avoiding other nodes.
    /// </summary>
    /// <value>True when the link needs to avoid intersecting with other nodes.</value>
    [Undocumented]
    public bool IsAvoiding
    {
      get
      {
        return (this._Routing & _AvoidsNodesFlag) == _AvoidsNodesFlag;
      }
    }

    /// <summary>
    /// Internal function used to compute the effective curve based on whether a link is orthogonal or forms a loop.
    /// </summary>
    public virtual LinkCurve ComputeCurve()
    {
      // Cached until ports or routing change; self-links on one port are treated as Bezier unless
      // orthogonal.
      if (this._EffectiveBezier == null)
      {
        GraphObject? fromPort = this.FromPort;
        bool samePortObject = fromPort != null && (fromPort == this.ToPort);
        bool isOrthogonal = this.IsOrthogonal;
        this._EffectiveBezier = samePortObject && !isOrthogonal;
      }
      return this._EffectiveBezier.GetValueOrDefault() ? LinkCurve.Bezier : this.Curve;
    }

    /// <summary>
    /// Internal function used to compute the effective corner of a link.
    /// </summary>
    [Undocumented]
    protected double ComputeCorner()
    {
      // Bezier curves have no corners; NaN or negative corners default to 10.
      if (this.Curve == LinkCurve.Bezier) return 0;
      double c = this.Corner;
      if (double.IsNaN(c) || c < 0)
      {
        c = 10;
      }
      return c;
    }

    /// <summary>
    /// Internal convenience function used to find a middle-of-path label in a link.
    /// </summary>
    /// <returns>A <c>GraphObject</c> that is a label, perhaps null</returns>
    [Undocumented]
    public virtual GraphObject? FindMidLabel()
    {
      Shape? path = this.Path;
      var li = this._Elements;
      for (int i = li.Count, e = 0; e < i; e++)
      {
        GraphObject m = li[e];
        if (m == path || m.IsPanelMain) continue;
        if (m.SegmentIndex == double.NegativeInfinity || double.IsNaN(m.SegmentIndex))
        {
          return m;
        }
      }
      foreach (Node node in this.LabelNodes)
      {
        if (node.SegmentIndex == double.NegativeInfinity || double.IsNaN(node.SegmentIndex))
          return node;
      }
      return null;
    }

    /// <summary>
    /// Function that can be overridden to compute the desired distance between all normally visible (selectable) links.
    /// </summary>
    /// <returns>A double indicating the distance between links.</returns>
    public virtual double ComputeSpacing()
    {
      // Hidden links take no space in a bundle.
      if (!this.IsVisible()) return 0;
      double s = _SpacingMin;
      s = Math.Max(s, this.ComputeThickness());
      GraphObject? from = this.FromPort;
      GraphObject? to = this.ToPort;
      if (from != null && to != null)
      {
        GraphObject? label = this.FindMidLabel();
        if (label != null)
        {
          Rect lrect = label.NaturalBounds;
          Margin marg = label.Margin;
          // Unmeasured labels count as 30 by 14.
          double w = double.IsNaN(lrect.Width)
                     ? 30
                     : lrect.Width * label.Scale + marg.Left + marg.Right;
          double h = double.IsNaN(lrect.Height)
                     ? 14
                     : lrect.Height * label.Scale + marg.Top + marg.Bottom;
          // Labels along the line add their height to the spacing, perpendicular labels their
          // width.
          switch (label.SegmentOrientation)
          {
            case Orientation.Along:
            case Orientation.Upright:
            case Orientation.Opposite:
              s = Math.Max(s, h);
              break;
            case Orientation.Minus90:
            case Orientation.Minus90Upright:
            case Orientation.Plus90:
            case Orientation.Plus90Upright:
              s = Math.Max(s, w);
              break;
            default:
              // Other labels use their extent perpendicular to the line between port centers, plus
              // 1.
              double a = from.GetDocumentPoint(Spot.Center).Direction(to.GetDocumentPoint(Spot.Center)) / 180 * Math.PI;
              s = Math.Max(s, Math.Abs(Math.Sin(a) * w) + Math.Abs(Math.Cos(a) * h) + 1);
              break;
          }
          // Bezier bundles get a third more spacing.
          if (this.Curve == LinkCurve.Bezier) s = s * 1.333;
        }
      }
      return s;
    }

    /// <summary>
    /// Internal function used to arrange bundled links.
    /// </summary>
    [Undocumented]
    public virtual void ArrangeBundledLinks(IList<Northwoods.Go.Link> links, bool reroute)
    {
      if (reroute)
      {
        for (int i = 0; i < links.Count; i++)
        {
          Link link = links[i];
          if (link.ComputeAdjusting() == LinkAdjusting.None)
          {
            link.InvalidateRoute();
          }
        }
      }
    }

    // curviness

    /// <summary>
    /// Function that can be overridden to compute the curviness of a non-orthogonal link.
    /// </summary>
    /// <returns>A double indicating the amount/direction of bulge for the link.</returns>
    public virtual double ComputeCurviness()
    {
      double cu = this.Curviness;
      if (double.IsNaN(cu))
      {
        cu = _CurvinessStart;
        LinkBundle b = this._Bundle;
        if (b != null)
        {
          var alloffsets = new List<double>();
          double total = 0;
          var li = b.Links;
          for (int i = 0; i < li.Count; i++)
          {
            Link link = li[i];
            double off = link.ComputeSpacing();
            alloffsets.Add(off);
            total += off;
          }
          double sum = -total / 2;  // offset from negative-most side of bundle
          for (int i = 0; i < li.Count; i++)
          {
            Link link = li[i];
            if (link == this)
            {
              cu = sum + alloffsets[i] / 2;  // add half the size of this link/lane
              break;
            }
            else
            {
              sum += alloffsets[i];
            }
          }
          // Links running opposite to the bundle direction negate the offset so they lie on the
          // same side.
          if (b.Node1 == this.FromNode)
            cu = -cu;
        }
      }
      return cu;
    }

    /// <summary>
    /// Function that can be overridden to compute the thickness of the link.
    /// </summary>
    /// <returns>A double indicating the maximum width of the link.</returns>
    public virtual double ComputeThickness()
    {
      if (!this.IsVisible()) return 0;
      Shape? path = this.Path;
      return path != null ? Math.Max(path.StrokeWidth, 1) : 1;
    }

    /// <summary>
    /// (read-only) Gets whether this link has a value for <c>Curviness</c> or is part of a bundle.
    /// </summary>
    /// <returns>True when the link has a <c>Curviness</c> value or is part of a bundle.</returns>
    public virtual bool HasCurviness()
    {
      return !double.IsNaN(this.Curviness) || this._Bundle != null;
    }

    /// <summary>
    /// Straight or single-bend route between undirected ends; with curviness the middle point is
    /// pushed perpendicular by that amount.
    /// </summary>
    private void CalculateLineNoSpot(Northwoods.Go.Node? fromnode, GraphObject fromport, Spot fromspot, Northwoods.Go.Node? tonode, GraphObject toport, Spot tospot)
    {
      Point fromPoint = this.GetLinkPoint(fromnode, fromport, fromspot, true, false, tonode, toport);
      Point toPoint = this.GetLinkPoint(tonode, toport, tospot, false, false, fromnode, fromport);

      bool hasCurviness = this.HasCurviness();
      if (hasCurviness)
      {
        double dx = toPoint.X - fromPoint.X;
        double dy = toPoint.Y - fromPoint.Y;

        double c = this.ComputeCurviness();
        double c0 = c;

        double cx = fromPoint.X + dx / 2;
        double cy = fromPoint.Y + dy / 2;
        double rx = cx;
        double ry = cy;
        if (Geo.IsApprox(dy, 0))
        {
          if (dx > 0) ry -= c0;
          else ry += c0;
        }
        else
        {
          // m2 is the slope of the perpendicular; dist is the x-step giving length |c| along it.
          double m2 = -dx / dy;  // perpendicular
          double dist = Math.Sqrt(c0 * c0 / (m2 * m2 + 1));

          // reuse variables for adjusted midpoint coordinates
          if (c < 0) dist = -dist;
          rx = ((dy < 0) ? -1 : 1) * dist + cx;
          ry = m2 * (rx - cx) + cy;
        }
        this.AddPoint(fromPoint);
        this.AddPoint(rx, ry);
        this.AddPoint(toPoint);
      }
      else
      {
        this.AddPoint(fromPoint);
        this.AddPoint(toPoint);

        // If one end point falls inside the other port, both ends are recomputed against the
        // opposite point so the line does not start inside a port.
        bool omitToFromPort = false;
        bool omitFromToPort = false;
        {
          Rect r = fromport.GetDocumentBounds();
          if (r.Contains(toPoint)) omitToFromPort = true;
        }
        {
          Rect r = toport.GetDocumentBounds();
          if (r.Contains(fromPoint)) omitFromToPort = true;
        }
        if (omitToFromPort || omitFromToPort)
        {
          Point p1a = fromport.GetDocumentPoint(ComputeFocusSpot(fromspot, true));
          this.SetPoint(0, this.GetLinkPointFromPoint(fromnode, fromport, p1a, toPoint, true));
          Point p2a = toport.GetDocumentPoint(ComputeFocusSpot(tospot, false));
          this.SetPoint(1, this.GetLinkPointFromPoint(tonode, toport, p2a, fromPoint, false));
        }
      }
    }

    /// <summary>
    /// Four-point Bezier with control points at 1/3 and 2/3, each offset perpendicular by the
    /// curviness.
    /// </summary>
    private void CalculateBezierNoSpot(Northwoods.Go.Node? fromnode, GraphObject fromport, Spot fromspot, Northwoods.Go.Node? tonode, GraphObject toport, Spot tospot)
    {
      Point fromPoint = this.GetLinkPoint(fromnode, fromport, fromspot, true, false, tonode, toport);
      Point toPoint = this.GetLinkPoint(tonode, toport, tospot, false, false, fromnode, fromport);

      double dx = toPoint.X - fromPoint.X;
      double dy = toPoint.Y - fromPoint.Y;
      double c = this.ComputeCurviness();

      double m1 = 0.0;
      double perpDist = 0.0;
      double cp0x = fromPoint.X + dx / 3;
      double cp0y = fromPoint.Y + dy / 3;
      double cp0xa = cp0x;
      double cp0ya = cp0y;
      if (Geo.IsApprox(dy, 0))
      {
        if (dx > 0) cp0ya -= c;
        else cp0ya += c;
      }
      else
      {
        m1 = -dx / dy;  // perpendicular
        perpDist = Math.Sqrt(c * c / (m1 * m1 + 1));

        // reuse variables for new control point 0
        if (c < 0) perpDist = -perpDist;
        cp0xa = ((dy < 0) ? -1 : 1) * perpDist + cp0x;
        cp0ya = m1 * (cp0xa - cp0x) + cp0y;
      }

      cp0x = fromPoint.X + 2 * dx / 3;
      cp0y = fromPoint.Y + 2 * dy / 3;
      double cp0xb = cp0x;
      double cp0yb = cp0y;
      if (Geo.IsApprox(dy, 0))
      {
        if (dx > 0) cp0yb -= c;
        else cp0yb += c;
      }
      else
      {
        // reuse variables for new control point 0
        cp0xb = ((dy < 0) ? -1 : 1) * perpDist + cp0x;
        cp0yb = m1 * (cp0xb - cp0x) + cp0y;
      }
      this.ClearPoints();
      this.AddPoint(fromPoint);
      this.AddPoint(cp0xa, cp0ya);
      this.AddPoint(cp0xb, cp0yb);
      this.AddPoint(toPoint);
      // Now adjust the original from and to points
      this.SetPoint(0, this.GetLinkPoint(fromnode, fromport, fromspot, true, false, tonode, toport));
      this.SetPoint(3, this.GetLinkPoint(tonode, toport, tospot, false, false, fromnode, fromport));
    }

    /// <summary>
    /// Moves the route ends to new points by the current adjusting mode; false means rebuild.
    /// Orthogonal links cannot scale and stretch only their end segments.
    /// </summary>
    internal bool AdjustPoints(int startIndex, Point newFromPoint, int endIndex, Point newToPoint)
    {
      LinkAdjusting adjusting = this.ComputeAdjusting();
      if (this.IsOrthogonal)
      {
        if (adjusting == LinkAdjusting.Scale)
        {  // ignore scaling if link is orthogonal
          return false;
        }
        if (adjusting == LinkAdjusting.Stretch)
        {  // interpret stretching as just end-segment adjusting for orthogonal links
          adjusting = LinkAdjusting.End;
        }
      }
      switch (adjusting)
      {
        case LinkAdjusting.Scale:
          return this.RescalePoints(startIndex, newFromPoint, endIndex, newToPoint);
        case LinkAdjusting.Stretch:
          return this.StretchPoints(startIndex, newFromPoint, endIndex, newToPoint);
        case LinkAdjusting.End:
          return this.ModifyEndPoints(startIndex, newFromPoint, endIndex, newToPoint);
        default: return false;
      }
    }

    /// <summary>
    /// Rotates and scales interior points around the start so the route keeps its shape between the
    /// new ends.
    /// </summary>
    private bool RescalePoints(int startIndex, Point newFromPoint, int endIndex, Point newToPoint)
    {
      Point fromPoint = this.GetPoint(startIndex);
      Point toPoint = this.GetPoint(endIndex);
      if (fromPoint.EqualsApprox(newFromPoint) && toPoint.EqualsApprox(newToPoint)) return true;
      double fx = fromPoint.X;
      double fy = fromPoint.Y;
      double tx = toPoint.X;
      double ty = toPoint.Y;
      double x = tx - fx;
      double y = ty - fy;
      double d = Math.Sqrt(x * x + y * y);
      if (Geo.IsApproxEqual(d, 0)) return true;
      double oa = 0;
      if (Geo.IsApproxEqual(x, 0))
      {
        if (y < 0) oa = -Math.PI / 2;
        else oa = Math.PI / 2;
      }
      else
      {
        // Atan of y/|x| gives -90..90; mirrored for negative x to cover the full circle.
        oa = Math.Atan(y / Math.Abs(x));
        if (x < 0) oa = Math.PI - oa;
      }
      fx = newFromPoint.X;
      fy = newFromPoint.Y;
      tx = newToPoint.X;
      ty = newToPoint.Y;
      x = tx - fx;
      y = ty - fy;
      double nd = Math.Sqrt(x * x + y * y);
      double na = 0;
      if (Geo.IsApproxEqual(x, 0))
      {
        if (y < 0) na = -Math.PI / 2;
        else na = Math.PI / 2;
      }
      else
      {
        na = Math.Atan(y / Math.Abs(x));
        if (x < 0) na = Math.PI - na;
      }
      double ratio = nd / d;
      double a = na - oa;
      this.SetPoint(startIndex, newFromPoint);
      for (int i = startIndex + 1; i < endIndex; i++)
      {
        Point p = this.GetPoint(i);
        x = p.X - fromPoint.X;
        y = p.Y - fromPoint.Y;
        d = Math.Sqrt(x * x + y * y);
        if (Geo.IsApproxEqual(d, 0)) continue;
        double oa2 = 0;
        if (Geo.IsApproxEqual(x, 0))
        {
          if (y < 0) oa2 = -Math.PI / 2;
          else oa2 = Math.PI / 2;
        }
        else
        {
          oa2 = Math.Atan(y / Math.Abs(x));
          if (x < 0) oa2 = Math.PI - oa2;
        }
        double a2 = oa2 + a;
        double d2 = d * ratio;
        double nx = fx + d2 * Math.Cos(a2);
        double ny = fy + d2 * Math.Sin(a2);
        this.SetPoint(i, nx, ny);
      }
      this.SetPoint(endIndex, newToPoint);
      return true;
    }

    /// <summary>
    /// Keeps each interior point's offset from the end-to-end line, mapped onto the new line at the
    /// same parameter t.
    /// </summary>
    private bool StretchPoints(int startIndex, Point newFromPoint, int endIndex, Point newToPoint)
    {
      Point fromPoint = this.GetPoint(startIndex);
      Point toPoint = this.GetPoint(endIndex);
      if (fromPoint.EqualsApprox(newFromPoint) && toPoint.EqualsApprox(newToPoint)) return true;
      double fromx = fromPoint.X;
      double fromy = fromPoint.Y;
      double tox = toPoint.X;
      double toy = toPoint.Y;
      double ldistsqr = ((tox - fromx) * (tox - fromx) + (toy - fromy) * (toy - fromy));
      double p1x = newFromPoint.X;
      double p1y = newFromPoint.Y;
      double p2x = newToPoint.X;
      double p2y = newToPoint.Y;
      double s1 = 0;
      double P = 1;
      if (p2x - p1x != 0)
      {
        s1 = (p2y - p1y) / (p2x - p1x);
        P = Math.Sqrt(1 + 1 / (s1 * s1));
      }
      else
      {
        // A vertical new line uses a huge slope instead of dividing by zero.
        s1 = 9e9;  // vertical line from p1 to p2
      }
      this.SetPoint(startIndex, newFromPoint);
      for (int i = startIndex + 1; i < endIndex; i++)
      {
        Point curpoint = this.GetPoint(i);
        double curpointx = curpoint.X;
        double curpointy = curpoint.Y;
        double t = 0.5;
        if (ldistsqr != 0) t = ((fromx - curpointx) * (fromx - tox) + (fromy - curpointy) * (fromy - toy)) / ldistsqr;
        double ax = fromx + t * (tox - fromx);
        double ay = fromy + t * (toy - fromy);
        double distance = Math.Sqrt((curpointx - ax) * (curpointx - ax) + (curpointy - ay) * (curpointy - ay));
        if (curpointy < s1 * (curpointx - ax) + ay)
          distance = -distance;
        if (s1 > 0)
          distance = -distance;
        double bx = p1x + t * (p2x - p1x);
        double by = p1y + t * (p2y - p1y);
        if (s1 != 0)
        {
          double newpointx = bx + distance / P;
          double newpointy = by - (newpointx - bx) / s1;
          this.SetPoint(i, newpointx, newpointy);
        }
        else
        {
          this.SetPoint(i, bx, by + distance);
        }
      }
      this.SetPoint(endIndex, newToPoint);
      return true;
    }

    /// <summary>
    /// Orthogonal routes slide their second and next-to-last points along their segment so stubs
    /// stay axis-aligned; if that crosses a node the change is undone and false returned.
    /// </summary>
    private bool ModifyEndPoints(int startIndex, Point newFromPoint, int endIndex, Point newToPoint)
    {
      bool isOrthogonal = this.IsOrthogonal;
      if (isOrthogonal)
      {  // make orthogonal movement more natural
        Point p0 = this.GetPoint(startIndex);
        Point p1 = this.GetPoint(startIndex + 1);
        Point p2 = this.GetPoint(startIndex + 2);
        double x = p1.X;
        double y = p1.Y;
        double ox = x;
        double oy = y;
        if (Geo.IsApprox(p0.Y, p1.Y))
        {
          if (Geo.IsApprox(p1.X, p2.X))
          {
            y = newFromPoint.Y;
          }
          else if (Geo.IsApprox(p1.Y, p2.Y))
          {
            x = newFromPoint.X;
          }
        }
        else if (Geo.IsApprox(p0.X, p1.X))
        {
          if (Geo.IsApprox(p1.Y, p2.Y))
          {
            x = newFromPoint.X;
          }
          else if (Geo.IsApprox(p1.X, p2.X))
          {
            y = newFromPoint.Y;
          }
        }
        this.SetPoint(startIndex + 1, x, y);

        p0 = this.GetPoint(endIndex);
        p1 = this.GetPoint(endIndex - 1);
        p2 = this.GetPoint(endIndex - 2);
        double x2 = p1.X;
        double y2 = p1.Y;
        double ox2 = x2;
        double oy2 = y2;
        if (Geo.IsApprox(p0.Y, p1.Y))
        {
          if (Geo.IsApprox(p1.X, p2.X))
          {
            y2 = newToPoint.Y;
          }
          else if (Geo.IsApprox(p1.Y, p2.Y))
          {
            x2 = newToPoint.X;
          }
        }
        else if (Geo.IsApprox(p0.X, p1.X))
        {
          if (Geo.IsApprox(p1.Y, p2.Y))
          {
            x2 = newToPoint.X;
          }
          else if (Geo.IsApprox(p1.X, p2.X))
          {
            y2 = newToPoint.Y;
          }
        }
        this.SetPoint(endIndex - 1, x2, y2);

        if (this.CrossesOverNode())
        {
          this.SetPoint(startIndex + 1, ox, oy);
          this.SetPoint(endIndex - 1, ox2, oy2);
          return false;
        }
      }
      this.SetPoint(startIndex, newFromPoint);
      this.SetPoint(endIndex, newToPoint);
      return true;
    }

    /// <summary>
    /// Adds the two middle corner points of an orthogonal route between the stub ends, from the
    /// stub directions and the inflated node bounds; avoiding routing may replace them.
    /// </summary>
    [Undocumented]
    public virtual void AddOrthoPoints(Point startFrom, int fromDir, Point endTo, int toDir, Northwoods.Go.Node? fromnode, Northwoods.Go.Node? tonode)
    {
      int dL = 0;
      int dD = 90;
      int dR = 180;
      int dU = 270;
      if (fromDir < 0) fromDir += 360;
      else if (fromDir >= 360) fromDir -= 360;
      if (toDir < 0) toDir += 360;
      else if (toDir >= 360) toDir -= 360;
      // remember whether the port has been fixed
      int origToDir = toDir;
      // Reduce the angles to {0, 90, 180, 270} to keep logic simple
      if (fromDir >= 315 || fromDir < 45) fromDir = dL;
      else if (45 <= fromDir && fromDir < 135) fromDir = dD;
      else if (135 <= fromDir && fromDir < 225) fromDir = dR;
      else fromDir = dU;
      if (toDir >= 315 || toDir < 45) toDir = dL;
      else if (45 <= toDir && toDir < 135) toDir = dD;
      else if (135 <= toDir && toDir < 225) toDir = dR;
      else toDir = dU;
      // Calculate middle points
      Point p1 = startFrom;
      Point p2 = endTo;
      Rect fr = fromnode!.ActualBounds;
      Rect tr = tonode!.ActualBounds;
      if (!fr.IsReal() || !tr.IsReal()) return;
      // Bounds are padded by 8 so corners do not hug the nodes.
      fr = fr.Inflate(_OrthoShortCut, _OrthoShortCut);
      tr = tr.Inflate(_OrthoShortCut, _OrthoShortCut);
      fr = fr.Union(startFrom);
      tr = tr.Union(endTo);
      Point m2;
      Point m3;
      // fromDir == dL
      if (fromDir == dL)
      {
        if (p2.X > p1.X ||
            (toDir == dU && p2.Y < p1.Y && tr.Right > p1.X) ||
            (toDir == dD && p2.Y > p1.Y && tr.Right > p1.X))
        {
          m2 = new Point(p2.X, p1.Y);
          m3 = new Point(p2.X, (p1.Y + p2.Y) / 2);
          if (toDir == dR)
          {
            m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, false);
            m3.X = m2.X;
            m3.Y = p2.Y;
          }
          else if ((toDir == dU && p2.Y < p1.Y) || (toDir == dD && p2.Y > p1.Y))
          {
            if (p1.X < tr.Left)
            {
              m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, tr.Left, p2.Y, false);
            }
            else if (p1.X < tr.Right && ((toDir == dU && p1.Y < tr.Top) || (toDir == dD && p1.Y > tr.Bottom)))
            {
              m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, false);
            }
            else
            {
              m2.X = tr.Right;
            }
            m3.X = m2.X;
            m3.Y = p2.Y;
          }
          else if (toDir == dL && p1.X < tr.Left && p1.Y > tr.Top && p1.Y < tr.Bottom)
          {
            m2.X = p1.X;
            // prefer closest side that dares not to make back-up link enter node
            if (p1.Y < p2.Y)
              m2.Y = Math.Min(p2.Y, tr.Top);
            else
              m2.Y = Math.Max(p2.Y, tr.Bottom);
            m3.Y = m2.Y;
          }
        }
        else
        {
          m2 = new Point(p1.X, p2.Y);
          m3 = new Point((p1.X + p2.X) / 2, p2.Y);
          if (toDir == dR || ((toDir == dD && p2.Y < fr.Top) || (toDir == dU && p2.Y > fr.Bottom)))
          {
            if (toDir == dR && (tr.Contains(p1) || fr.Contains(p2)))
            {
              m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, true);
            }
            else if (p2.Y < p1.Y)
            {
              if (toDir == dR || toDir == dD)
              {
                m2.Y = this.ComputeMidOrthoPosition(p1.X, fr.Top, p2.X, Math.Max(p2.Y, tr.Bottom), true);
              }
            }
            else if (p2.Y > p1.Y)
            {
              if (toDir == dR || toDir == dU)
              {
                m2.Y = this.ComputeMidOrthoPosition(p1.X, fr.Bottom, p2.X, Math.Min(p2.Y, tr.Top), true);
              }
            }
            m3.X = p2.X;
            m3.Y = m2.Y;
          }
          // don't cross over a node
          if (m2.Y > fr.Top && m2.Y < fr.Bottom)
          {
            if ((p2.X >= fr.Left && p2.X <= p1.X) || (p1.X <= tr.Right && p1.X >= p2.X))
            {
              // don't cross backwards over a node if it is "inbetween" the two nodes
              if (toDir == dD || toDir == dU)
              {
                m2 = new Point(Math.Max((p1.X + p2.X) / 2, p1.X), p1.Y);
                m3 = new Point(m2.X, p2.Y);
              }
            }
            else
            {
              // options: top, right, bottom, left
              if (toDir == dU || ((toDir == dL || toDir == dR) && p2.Y < p1.Y))
                m2.Y = Math.Min(p2.Y, toDir == dL ? fr.Top : Math.Min(fr.Top, tr.Top));
              else
                m2.Y = Math.Max(p2.Y, toDir == dL ? fr.Bottom : Math.Max(fr.Bottom, tr.Bottom));
              m3.X = p2.X;
              m3.Y = m2.Y;
            }
          }
        }
      }

      // fromDir == dR
      else if (fromDir == dR)
      {
        if (p2.X < p1.X ||
            (toDir == dU && p2.Y < p1.Y && tr.Left < p1.X) ||
            (toDir == dD && p2.Y > p1.Y && tr.Left < p1.X))
        {
          m2 = new Point(p2.X, p1.Y);
          m3 = new Point(p2.X, (p1.Y + p2.Y) / 2);
          if (toDir == dL)
          {
            m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, false);
            m3.X = m2.X;
            m3.Y = p2.Y;
          }
          else if ((toDir == dU && p2.Y < p1.Y) || (toDir == dD && p2.Y > p1.Y))
          {
            if (p1.X > tr.Right)
            {
              m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, tr.Right, p2.Y, false);
            }
            else if (p1.X > tr.Left && ((toDir == dU && p1.Y < tr.Top) || (toDir == dD && p1.Y > tr.Bottom)))
            {
              m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, false);
            }
            else
            {
              m2.X = tr.Left;
            }
            m3.X = m2.X;
            m3.Y = p2.Y;
          }
          else if (toDir == dR && p1.X > tr.Right && p1.Y > tr.Top && p1.Y < tr.Bottom)
          {
            m2.X = p1.X;
            // prefer closest side that dares not to make back-up link enter node
            if (p1.Y < p2.Y)
              m2.Y = Math.Min(p2.Y, tr.Top);
            else
              m2.Y = Math.Max(p2.Y, tr.Bottom);
            m3.Y = m2.Y;
          }
        }
        else
        {
          m2 = new Point(p1.X, p2.Y);
          m3 = new Point((p1.X + p2.X) / 2, p2.Y);
          if (toDir == dL || ((toDir == dD && p2.Y < fr.Top) || (toDir == dU && p2.Y > fr.Bottom)))
          {
            if (toDir == dL && (tr.Contains(p1) || fr.Contains(p2)))
            {
              m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, true);
            }
            else if (p2.Y < p1.Y)
            {
              if (toDir == dL || toDir == dD)
              {
                m2.Y = this.ComputeMidOrthoPosition(p1.X, fr.Top, p2.X, Math.Max(p2.Y, tr.Bottom), true);
              }
            }
            else if (p2.Y > p1.Y)
            {
              if (toDir == dL || toDir == dU)
              {
                m2.Y = this.ComputeMidOrthoPosition(p1.X, fr.Bottom, p2.X, Math.Min(p2.Y, tr.Top), true);
              }
            }
            m3.X = p2.X;
            m3.Y = m2.Y;
          }
          // don't cross over a node
          if (m2.Y > fr.Top && m2.Y < fr.Bottom)
          {
            if ((p2.X <= fr.Right && p2.X >= p1.X) || (p1.X >= tr.Left && p1.X <= p2.X))
            {
              // don't cross backwards over a node if it is "inbetween" the two nodes
              if (toDir == dD || toDir == dU)
              {
                m2 = new Point(Math.Min((p1.X + p2.X) / 2, p1.X), p1.Y);
                m3 = new Point(m2.X, p2.Y);
              }
            }
            else
            {
              // options: top, right, bottom, left
              if (toDir == dU || ((toDir == dR || toDir == dL) && p2.Y < p1.Y))
                m2.Y = Math.Min(p2.Y, toDir == dR ? fr.Top : Math.Min(fr.Top, tr.Top));
              else
                m2.Y = Math.Max(p2.Y, toDir == dR ? fr.Bottom : Math.Max(fr.Bottom, tr.Bottom));
              m3.X = p2.X;
              m3.Y = m2.Y;
            }
          }
        }
      }

      // fromDir == dD
      else if (fromDir == dD)
      {
        if (p2.Y > p1.Y ||
            (toDir == dR && p2.X < p1.X && tr.Bottom > p1.Y) ||
            (toDir == dL && p2.X > p1.X && tr.Bottom > p1.Y))
        {
          m2 = new Point(p1.X, p2.Y);
          m3 = new Point((p1.X + p2.X) / 2, p2.Y);
          if (toDir == dU)
          {
            m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, true);
            m3.X = p2.X;
            m3.Y = m2.Y;
          }
          else if ((toDir == dR && p2.X < p1.X) || (toDir == dL && p2.X > p1.X))
          {
            if (p1.Y < tr.Top)
            {
              m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, tr.Top, true);
            }
            else if (p1.Y < tr.Bottom && ((toDir == dR && p1.X < tr.Left) || (toDir == dL && p1.X > tr.Right)))
            {
              m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, true);
            }
            else
            {
              m2.Y = tr.Bottom;
            }
            m3.X = p2.X;
            m3.Y = m2.Y;
          }
          else if (toDir == dD && p1.Y < tr.Top && p1.X > tr.Left && p1.X < tr.Right)
          {
            if (p1.X < p2.X)
              m2.X = Math.Min(p2.X, tr.Left);
            else
              m2.X = Math.Max(p2.X, tr.Right);
            m2.Y = p1.Y;
            m3.X = m2.X;
          }
        }
        else
        {
          m2 = new Point(p2.X, p1.Y);
          m3 = new Point(p2.X, (p1.Y + p2.Y) / 2);
          if (toDir == dU || ((toDir == dL && p2.X < fr.Left) || (toDir == dR && p2.X > fr.Right)))
          {
            if (toDir == dU && (tr.Contains(p1) || fr.Contains(p2)))
            {
              m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, false);
            }
            else if (p2.X < p1.X)
            {
              if (toDir == dU || toDir == dL)
              {
                m2.X = this.ComputeMidOrthoPosition(fr.Left, p1.Y, Math.Max(p2.X, tr.Right), p2.Y, false);
              }
            }
            else if (p2.X > p1.X)
            {
              if (toDir == dU || toDir == dR)
              {
                m2.X = this.ComputeMidOrthoPosition(fr.Right, p1.Y, Math.Min(p2.X, tr.Left), p2.Y, false);
              }
            }
            m3.X = m2.X;
            m3.Y = p2.Y;
          }
          // don't cross over a node
          if (m2.X > fr.Left && m2.X < fr.Right)
          {
            if ((p2.Y >= fr.Top && p2.Y <= p1.Y) || (p1.Y <= tr.Bottom && p1.Y >= p2.Y))
            {
              // don't cross backwards over a node if it is "inbetween" the two nodes
              if (toDir == dR || toDir == dL)
              {
                m2 = new Point(p1.X, Math.Max((p1.Y + p2.Y) / 2, p1.Y));
                m3 = new Point(p2.X, m2.Y);
              }
            }
            else
            {
              // options: top, right, bottom, left
              if (toDir == dR || ((toDir == dD || toDir == dU) && p2.X < p1.X))
                m2.X = Math.Min(p2.X, toDir == dD ? fr.Left : Math.Min(fr.Left, tr.Left));
              else
                m2.X = Math.Max(p2.X, toDir == dD ? fr.Right : Math.Max(fr.Right, tr.Right));
              m3.X = m2.X;
              m3.Y = p2.Y;
            }
          }
        }
      }

      // fromDir == dU
      else
      {
        if (p2.Y < p1.Y ||
            (toDir == dR && p2.X < p1.X && tr.Top < p1.Y) ||
            (toDir == dL && p2.X > p1.X && tr.Top < p1.Y))
        {
          m2 = new Point(p1.X, p2.Y);
          m3 = new Point((p1.X + p2.X) / 2, p2.Y);
          if (toDir == dD)
          {
            m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, true);
            m3.X = p2.X;
            m3.Y = m2.Y;
          }
          else if ((toDir == dR && p2.X < p1.X) || (toDir == dL && p2.X >= p1.X))
          {
            if (p1.Y > tr.Bottom)
            {
              m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, tr.Bottom, true);
            }
            else if (p1.Y > tr.Top && ((toDir == dR && p1.X < tr.Left) || (toDir == dL && p1.X > tr.Right)))
            {
              m2.Y = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, true);
            }
            else
            {
              m2.Y = tr.Top;
            }
            m3.X = p2.X;
            m3.Y = m2.Y;
          }
          else if (toDir == dU && p1.Y > tr.Bottom && p1.X > tr.Left && p1.X < tr.Right)
          {
            if (p1.X < p2.X)
              m2.X = Math.Min(p2.X, tr.Left);
            else
              m2.X = Math.Max(p2.X, tr.Right);
            m2.Y = p1.Y;
            m3.X = m2.X;
          }
        }
        else
        {
          m2 = new Point(p2.X, p1.Y);
          m3 = new Point(p2.X, (p1.Y + p2.Y) / 2);
          if (toDir == dD || ((toDir == dL && p2.X < fr.Left) || (toDir == dR && p2.X > fr.Right)))
          {
            if (toDir == dD && (tr.Contains(p1) || fr.Contains(p2)))
            {
              m2.X = this.ComputeMidOrthoPosition(p1.X, p1.Y, p2.X, p2.Y, false);
            }
            else if (p2.X < p1.X)
            {
              if (toDir == dD || toDir == dL)
              {
                m2.X = this.ComputeMidOrthoPosition(fr.Left, p1.Y, Math.Max(p2.X, tr.Right), p2.Y, false);
              }
            }
            else if (p2.X > p1.X)
            {
              if (toDir == dD || toDir == dR)
              {
                m2.X = this.ComputeMidOrthoPosition(fr.Right, p1.Y, Math.Min(p2.X, tr.Left), p2.Y, false);
              }
            }
            m3.X = m2.X;
            m3.Y = p2.Y;
          }
          // don't cross over a node
          if (m2.X > fr.Left && m2.X < fr.Right)
          {
            if ((p2.Y <= fr.Bottom && p2.Y >= p1.Y) || (p1.Y >= tr.Top && p1.Y <= p2.Y))
            {
              // don't cross backwards over a node if it is "inbetween" the two nodes
              if (toDir == dR || toDir == dL)
              {
                m2 = new Point(p1.X, Math.Min((p1.Y + p2.Y) / 2, p1.Y));
                m3 = new Point(p2.X, m2.Y);
              }
            }
            else
            {
              // options: top, right, bottom, left
              if (toDir == dR || ((toDir == dU || toDir == dD) && p2.X < p1.X))
                m2.X = Math.Min(p2.X, toDir == dU ? fr.Left : Math.Min(fr.Left, tr.Left));
              else
                m2.X = Math.Max(p2.X, toDir == dU ? fr.Right : Math.Max(fr.Right, tr.Right));
              m3.X = m2.X;
              m3.Y = p2.Y;
            }
          }
        }
      }

      // consider maybe finding complicated path
      if (!this.MaybeAvoidsNodes(startFrom, fromDir, m2, m3, endTo, toDir, fromnode, tonode, fr, tr, origToDir))
      {
        this.AddPoint(m2);
        this.AddPoint(m3);
      }

    }

    /// <summary>
    /// Replaces the simple corners with a grid search around nodes when avoiding. Returns false
    /// when not avoiding, when the simple path is free, or when no path is found.
    /// </summary>
    private bool MaybeAvoidsNodes(Point startFrom, int fromDir, Point m2, Point m3, Point endTo, int toDir,
          Northwoods.Go.Node fromnode, Northwoods.Go.Node tonode, Rect fromR, Rect toR, int oldToDir)
    {
      if (!this.IsAvoiding) return false;
      Northwoods.Go.Diagram? diagram = this.Diagram;
      if (diagram == null) return false;
      // not avoiding if going from a node back to itself, or on temporary layers
      if (fromnode == tonode || this.Layer.IsTemporary) return false;
      // not avoiding if diagram or animation situation doesn't allow it
      if (!diagram.CanAvoidNodes()) return false;
      // permit links from nodes into, but not out of, their containing groups
      if (fromR.Contains(endTo) && !tonode.IsMemberOf(fromnode)) return false;
      // permit links from groups to their own members
      if (toR.Contains(startFrom) && !fromnode.IsMemberOf(tonode)) return false;

      PositionArray positions = diagram.GetPositions(true, this.ContainingGroup, null);

      // not avoiding if no obstructions because nodes are far away
      if (this.SegmentIndex != 17 && positions.IsUnoccupied(
            Math.Min(startFrom.X, m2.X), Math.Min(startFrom.Y, m2.Y), Math.Abs(startFrom.X - m2.X), Math.Abs(startFrom.Y - m2.Y))
          && positions.IsUnoccupied(
            Math.Min(m2.X, m3.X), Math.Min(m2.Y, m3.Y), Math.Abs(m2.X - m3.X), Math.Abs(m2.Y - m3.Y))
          && positions.IsUnoccupied(
            Math.Min(m3.X, endTo.X), Math.Min(m3.Y, endTo.Y), Math.Abs(m3.X - endTo.X), Math.Abs(m3.Y - endTo.Y)))
      {
        return false;
      }

      // work around "link outs" and "link ins" -- points outside of the PositionArray can be problems
      Point curFrom = startFrom;
      Point curTo = endTo;
      Point? extraFrom = null;
      Point? extraTo = null;
      // In virtualized diagrams ends may lie outside the grid, so they are moved to where the
      // route enters the grid, and the outside part is added back afterward.
      if (diagram.IsVirtualized)
      {
        Rect bnds = positions.Bounds;
        bnds = bnds.Inflate(-positions.CellWidth, -positions.CellHeight);
        Point clInt = new Point();
        if (!positions.InBounds(startFrom.X, startFrom.Y))
        {
          if (Geo.GetNearestLineRectIntersection(bnds.X, bnds.Y, bnds.X + bnds.Width, bnds.Y + bnds.Height,
                                    startFrom.X, startFrom.Y, m2.X, m2.Y, out clInt))
          {
            extraFrom = startFrom = clInt;
            fromDir = (int)clInt.Direction(m2);
          }
          else if (Geo.GetNearestLineRectIntersection(bnds.X, bnds.Y, bnds.X + bnds.Width, bnds.Y + bnds.Height,
                                       m2.X, m2.Y, m3.X, m3.Y, out clInt))
          {
            extraFrom = startFrom = clInt;
            fromDir = (int)clInt.Direction(m3);
          }
          else if (Geo.GetNearestLineRectIntersection(bnds.X, bnds.Y, bnds.X + bnds.Width, bnds.Y + bnds.Height,
                                       m3.X, m3.Y, endTo.X, endTo.Y, out clInt))
          {
            extraFrom = startFrom = clInt;
            fromDir = (int)clInt.Direction(endTo);
          }
        }
        if (!positions.InBounds(endTo.X, endTo.Y))
        {
          if (Geo.GetNearestLineRectIntersection(bnds.X, bnds.Y, bnds.X + bnds.Width, bnds.Y + bnds.Height,
                                   endTo.X, endTo.Y, m3.X, m3.Y, out clInt))
          {
            extraTo = endTo = clInt;
            toDir = (int)m3.Direction(clInt);
          }
          else if (Geo.GetNearestLineRectIntersection(bnds.X, bnds.Y, bnds.X + bnds.Width, bnds.Y + bnds.Height,
                                       m3.X, m3.Y, m2.X, m2.Y, out clInt))
          {
            extraTo = endTo = clInt;
            toDir = (int)m2.Direction(clInt);
          }
          else if (Geo.GetNearestLineRectIntersection(bnds.X, bnds.Y, bnds.X + bnds.Width, bnds.Y + bnds.Height,
                                       m2.X, m2.Y, startFrom.X, startFrom.Y, out clInt))
          {
            extraTo = endTo = clInt;
            toDir = (int)startFrom.Direction(clInt);
          }
        }
      }

      // this Rect is the start & end nodes
      Rect vClosedRect = fromR.Union(toR);
      // this Rect is "padding" for the node area that bounds how far away the path can be
      vClosedRect = vClosedRect.Inflate(positions.CellWidth * positions.SmallMargin, positions.CellHeight * positions.SmallMargin);

      // propagate the distance transform from the end nodes
      positions.Propagate(startFrom, fromDir, endTo, toDir, vClosedRect, true);
      // if link's ends aren't reachable within this inflated tonode & fromnode area,
      // unmark all cells used so far
      int vDistance = positions.GetDistance(endTo.X, endTo.Y);
      // 999999 marks an unreachable cell; the search is retried with a larger area.
      if (!positions.Abort && vDistance >= 999999)
      {
        positions.ClearAllUnoccupied();
        // pad the closed area by an additional amount
        vClosedRect = vClosedRect.Inflate(positions.CellWidth * positions.LargeMarginX, positions.CellHeight * positions.LargeMarginY);
        // and try again to propagate
        positions.Propagate(startFrom, fromDir, endTo, toDir, vClosedRect, false);
        vDistance = positions.GetDistance(endTo.X, endTo.Y);
      }

      // if there is a route possible between the points
      if (!positions.Abort && vDistance < 999999 && !positions.IsOccupied(endTo.X, endTo.Y))
      {
        // recursively mark the points for each step in the distances
        this.TraversePositions(positions, endTo.X, endTo.Y, toDir, true, oldToDir);

        // at this point the link stores all the new points;
        // now points 2 and 3 need to be adjusted to avoid overlapping nodes
        int fD = 0;
        int fr = 90;
        int rD = 180;
        int fu = 270;
        Point frp = this.GetPoint(2);
        // Traversal leaves the route without a corner at index 2; one is built to connect with the
        // start stub.
        if (this.PointsCount < 4)
        {
          if (fromDir == fD || fromDir == rD)
          {
            frp.X = startFrom.X;
            frp.Y = endTo.Y;
          }
          else
          {
            frp.X = endTo.X;
            frp.Y = startFrom.Y;
          }
          this.SetPoint(2, frp.X, frp.Y);
          this.InsertPoint(3, frp.X, frp.Y);
        }
        else
        {
          Point nexp = this.GetPoint(3);
          if (fromDir == fD || fromDir == rD)
          {
            if (Geo.IsApprox(frp.X, nexp.X))
            {
              double x = fromDir == fD ? Math.Max(frp.X, startFrom.X) : Math.Min(frp.X, startFrom.X);
              this.SetPoint(2, x, startFrom.Y);
              this.SetPoint(3, x, nexp.Y);
            }
            else if (Geo.IsApprox(frp.Y, nexp.Y))
            {
              // Points within half a cell of the start line are snapped onto it.
              if (Math.Abs(startFrom.Y - frp.Y) <= positions.CellHeight / 2)
              {  // replace existing occupied points
                this.SetPoint(2, frp.X, startFrom.Y);
                this.SetPoint(3, nexp.X, startFrom.Y);
              }
              this.InsertPoint(2, frp.X, startFrom.Y);
            }
            else
            {
              this.SetPoint(2, startFrom.X, frp.Y);
            }
          }
          else if (fromDir == fr || fromDir == fu)
          {
            if (Geo.IsApprox(frp.Y, nexp.Y))
            {
              double y = fromDir == fr ? Math.Max(frp.Y, startFrom.Y) : Math.Min(frp.Y, startFrom.Y);
              this.SetPoint(2, startFrom.X, y);
              this.SetPoint(3, nexp.X, y);
            }
            else if (Geo.IsApprox(frp.X, nexp.X))
            {
              if (Math.Abs(startFrom.X - frp.X) <= positions.CellWidth / 2)
              {  // replace existing occupied points
                this.SetPoint(2, startFrom.X, frp.Y);
                this.SetPoint(3, startFrom.X, nexp.Y);
              }
              this.InsertPoint(2, startFrom.X, frp.Y);
            }
            else
            {
              this.SetPoint(2, frp.X, startFrom.Y);
            }
          }
        }

        // Reconnects the clipped start with an axis-aligned corner.
        if (extraFrom.HasValue)
        {
          Point extp = extraFrom.GetValueOrDefault();
          Point p1 = this.GetPoint(1);
          Point p2 = this.GetPoint(2);
          if (p1.X != p2.X && p1.Y != p2.Y)
          {  // corner added, shift it over
            if (fromDir == fD || fromDir == rD)
            {
              this.InsertPoint(2, p1.X, p2.Y);
            }
            else
            {
              this.InsertPoint(2, p2.X, p1.Y);
            }
          }
          else
          {  // no corner added -- check the ports
            if (fromDir == fD || fromDir == rD)
            {
              this.InsertPoint(2, curFrom.X, extp.Y);
            }
            else
            {
              this.InsertPoint(2, extp.X, curFrom.Y);
            }
          }
        }
        if (extraTo.HasValue)
        {
          Point extp = extraTo.GetValueOrDefault();
          if (toDir == fD || toDir == rD)
          {
            this.AddPoint(curTo.X, extp.Y);
          }
          else
          {
            this.AddPoint(extp.X, curTo.Y);
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// The middle of an orthogonal route, shifted by curviness only when neither end uses side
    /// spots, so bundled orthogonal links are spread.
    /// </summary>
    [Undocumented]
    protected double ComputeMidOrthoPosition(double fromX, double fromY, double toX, double toY, bool vertical)
    {
      double c = 0;
      if (this.HasCurviness())
      {  // only alter middle position if there isn't a port
        if (!this.ComputeSpot(true, this.FromPort).IsSide())
        {
          if (!this.ComputeSpot(false, this.ToPort).IsSide())
          {
            c = this.ComputeCurviness();
          }
        }
      }
      return vertical ? (fromY + toY) / 2 + c : (fromX + toX) / 2 + c;
    }

    /// <summary>
    /// True when an interior segment of an avoiding route passes through an occupied cell; stub
    /// segments are not checked.
    /// </summary>
    internal bool CrossesOverNode()
    {
      if (this.Diagram == null) return false;
      // don't check unless an avoiding link
      if (!this.IsAvoiding) return false;
      Northwoods.Go.Diagram? diagram = this.Diagram;
      if (diagram == null) return false;
      if (!diagram.CanAvoidNodes()) return false;
      IList<Point> points = this.Points;
      int n = points.Count;
      if (n < 4) return false;  // if no points can't be crossing over anything
      PositionArray positions = diagram.GetPositions(true, this.ContainingGroup, null);
      for (int i = 1; i < n - 2; i++)
      {
        Point p1 = points[i];
        Point p2 = points[i + 1];
        if (!positions.IsUnoccupied(
            Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Abs(p1.X - p2.X), Math.Abs(p1.Y - p2.Y)))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Walks the distance grid from the end back to the start, keeping the current direction while
    /// distance decreases by 1, and recursing with a turn when it stalls. Each turn point is added
    /// after the recursion returns, so the points come in order from the start to the end.
    /// </summary>
    private void TraversePositions(PositionArray positions, double px, double py, int dir, bool first, int oldToDir)
    {
      int DOWN = 0;
      int RGHT = 90;
      int LEFT = 180;
      int UP = 270;
      double shiftX = positions.CellWidth;
      double shiftY = positions.CellHeight;
      int distance = positions.GetDistance(px, py);
      double currentx = px;
      double currenty = py;
      double nextx = currentx;
      double nexty = currenty;
      if (dir == DOWN)
        nextx += shiftX;
      else if (dir == RGHT)
        nexty += shiftY;
      else if (dir == LEFT)
        nextx -= shiftX;
      else
        nexty -= shiftY;
      // Only traverse steps if the direction match next green node's position
      // use earlier traversal direction if neighboring occupied
      if (dir != oldToDir && distance > 1 && positions.GetDistance(nextx, nexty) != distance - 1)
      {
        if (positions.GetDistance(currentx - shiftX, currenty) == distance - 1)
        {
          dir = LEFT;
          nextx = currentx - shiftX;
          nexty = currenty;
        }
        else if (positions.GetDistance(currentx + shiftX, currenty) == distance - 1)
        {
          dir = DOWN;
          nextx = currentx + shiftX;
          nexty = currenty;
        }
        else if (positions.GetDistance(currentx, currenty - shiftY) == distance - 1)
        {
          dir = UP;
          nextx = currentx;
          nexty = currenty - shiftY;
        }
        else if (positions.GetDistance(currentx, currenty + shiftY) == distance - 1)
        {
          dir = RGHT;
          nextx = currentx;
          nexty = currenty + shiftY;
        }
      }
      while (distance > 1)
      {
        if (positions.GetDistance(nextx, nexty) == distance - 1)
        {
          // only the turns are added, after the recursion, so the points come in order from the start
          currentx = nextx;
          currenty = nexty;
          if (dir == DOWN)
            nextx += shiftX;
          else if (dir == RGHT)
            nexty += shiftY;
          else if (dir == LEFT)
            nextx -= shiftX;
          else if (dir == UP)
            nexty -= shiftY;
          distance--;
        }
        else
        {
          break;
        }
      }
      if (first)
      {
        // final check for being unoccupied
        if (distance > 1)
        {
          if (dir == LEFT || dir == DOWN)
          {
            // Turn points are snapped to cell centers; e.g. cell width 8 and x 21 gives 20.
            currentx = (Math.Floor(currentx / shiftX) * shiftX) + shiftX / 2;
          }
          else if (dir == RGHT || dir == UP)
          {
            currenty = (Math.Floor(currenty / shiftY) * shiftY) + shiftY / 2;
          }
        }
      }
      else
      {
        currentx = (Math.Floor(currentx / shiftX) * shiftX) + shiftX / 2;
        currenty = (Math.Floor(currenty / shiftY) * shiftY) + shiftY / 2;
      }

      if (distance > 1)
      {
        int newDir = dir;
        double newCurrentx = currentx;
        double newCurrenty = currenty;

        // Tries a turn first; if that does not lead back, the opposite turn.
        if (dir == DOWN)
        {
          newDir = RGHT;
          newCurrenty += shiftY;
        }
        else if (dir == RGHT)
        {
          newDir = LEFT;
          newCurrentx -= shiftX;
        }
        else if (dir == LEFT)
        {
          newDir = UP;
          newCurrenty -= shiftY;
        }
        else if (dir == UP)
        {
          newDir = DOWN;
          newCurrentx += shiftX;
        }

        if (positions.GetDistance(newCurrentx, newCurrenty) == distance - 1)
        {
          this.TraversePositions(positions, newCurrentx, newCurrenty, newDir, false, newDir);
        }
        else
        {
          newCurrentx = currentx;
          newCurrenty = currenty;
          if (dir == DOWN)
          {
            newDir = UP;
            newCurrenty -= shiftY;
          }
          else if (dir == RGHT)
          {
            newDir = DOWN;
            newCurrentx += shiftX;
          }
          else if (dir == LEFT)
          {
            newDir = RGHT;
            newCurrenty += shiftY;
          }
          else if (dir == UP)
          {
            newDir = LEFT;
            newCurrentx -= shiftX;
          }

          if (positions.GetDistance(newCurrentx, newCurrenty) == distance - 1)
          {
            this.TraversePositions(positions, newCurrentx, newCurrenty, newDir, false, newDir);
          }
        }
      }
      this.AddPoint(currentx, currenty);
    }

    /// <summary>
    /// Internal function used to find the closest segment between between a given point and the route.
    /// </summary>
    public double FindClosestSegment(Point p)
    {
      double pX = p.X;
      double pY = p.Y;
      var p0 = this.GetPoint(0);
      var p1 = this.GetPoint(1);
      double distance = Point.DistanceLineSegmentSquared(pX, pY, p0.X, p0.Y, p1.X, p1.Y);
      int segment = 0;
      for (int i = 1; i < this.PointsCount - 1; i++)
      {
        p0 = this.GetPoint(i + 1);
        double dist = Point.DistanceLineSegmentSquared(pX, pY, p1.X, p1.Y, p0.X, p0.Y);
        p1 = p0;
        if (dist < distance)
        {
          segment = i;
          distance = dist;
        }
      }
      return segment;
    }

    /// <summary>
    /// Marks geometry stale without rerouting.
    /// </summary>
    internal void InvalidateGeometry() {
      this.ValidGeometry = false;
      this.InvalidateMeasure(false);  // this invalidates the path geometry and thus link geometry
    }

    internal bool ValidGeometry
    {
      get
      {
        return (this._LinkFlags & Flags.ValidGeometry) != 0;
      }
      set
      {
        if (((this._LinkFlags & Flags.ValidGeometry) != 0) != value)
        {
          this._LinkFlags = this._LinkFlags ^ Flags.ValidGeometry;
        }
      }
    }

    /// <summary>
    /// (read-only) Gets the <c>Geometry</c> that is the route of this link.
    /// </summary>
    public Geometry Geometry
    {
      // Rebuilds geometry from the route when stale; fewer than two points leave the previous
      // geometry.
      get
      {
        if (!this.ValidGeometry)
        {
          this.UpdateRoute();
          if (this.PointsCount < 2)
          {
            this.ValidGeometry = true;
            return this._Geometry;
          }
          this._Geometry = this.MakeGeometry();
        }
        return this._Geometry;
      }
    }

    /// <summary>
    /// Copies the rebuilt geometry to the main path and all other main shapes, so they share it.
    /// </summary>
    internal void MakeShapeGeometry(bool force)
    {
      if (!force)
      {
        if (!this.ValidRoute) return;
        Shape? path = this.FindMainElement() as Shape;
        if (this.ValidGeometry && (path == null || path.Geometry != null)) return;
      }
      if (this.PointsCount < 2)
      {
        this.ValidGeometry = true;
      }
      else
      {
        this._Geometry = this.MakeGeometry();
      }
      Shape? shape = this.Path;
      if (shape == null) return;
      shape._Geometry = this._Geometry;
      var li = this._Elements;
      int lj = li.Count;
      for (int j = 0; j < lj; j++)
      {
        GraphObject o = li[j];
        if (o != shape && o.IsPanelMain)
          if (o is Shape tshape)
            tshape._Geometry = this._Geometry;
      }
    }

    /// <summary>
    /// Jumping links draw without jumps while animating or under a tool, if queued for delayed
    /// geometry.
    /// </summary>
    internal bool CanMakeSimplifiedGeometries(Diagram diagram)
    {
      if (this._JumpsOver() && diagram._DelayedGeometries.ContainsKey(this))
        if (this._PreviousBounds.Width != 0 || this._PreviousBounds.Height != 0)
          return (diagram.AnimationManager.IsAnimating || (diagram.CurrentTool != diagram.ToolManager));
      return false;
    }

    /// <summary>
    /// Recompute the <c>Geometry</c> that is the route of this link, assuming the route is valid.
    /// </summary>
    /// <returns>A <c>Geometry</c> that describes this link's route.</returns>
    public virtual Geometry MakeGeometry()
    {
      Geometry geo = this._Geometry;
      int n = this.PointsCount;
      bool simp = false;
      Diagram? diagram = this.Diagram;
      if (diagram != null && this.CanMakeSimplifiedGeometries(diagram))
      {
        simp = true;
      }
      double minx = 0;
      double miny = 0;
      Point p0 = this.GetPoint(0);
      Point p = p0;
      var li = this._Points;

      // determine the minimum X and Y coordinates of all the points
      if (this.ComputeCurve() == LinkCurve.Bezier && n >= 3 && !Geo.IsApproxEqual(this.Smoothness, 0))
      {  // find bounding box
        if (n == 3)
        {
          Point q = this.GetPoint(1);
          minx = Math.Min(p0.X, q.X);
          miny = Math.Min(p0.Y, q.Y);
          q = this.GetPoint(2);
          minx = Math.Min(minx, q.X);
          miny = Math.Min(miny, q.Y);
        }
        else
        {
          if (this.IsOrthogonal)
          {
            for (int i = 0; i < n; i++)
            {
              Point r = li[i];
              p.X = Math.Min(r.X, p.X);
              p.Y = Math.Min(r.Y, p.Y);
            }
            minx = p.X;
            miny = p.Y;
          }
          else
          {
            for (int i = 3; i < n; i += 3)  // for each bezier curve
            {
              if (i + 3 >= n) i = n - 1;  // remaining bezier curve uses fewer points
              Point p1 = this.GetPoint(i);
              p.X = Math.Min(p1.X, p.X);
              p.Y = Math.Min(p1.Y, p.Y);
            }
            minx = p.X;
            miny = p.Y;
          }
        }
      }
      else
      {
        for (int i = 0; i < n; i++)
        {
          Point r = li[i];
          p.X = Math.Min(r.X, p.X);
          p.Y = Math.Min(r.Y, p.Y);
        }
        minx = p.X;
        miny = p.Y;
      }

      // adjust the coordinates
      minx -= this._TempOrigin.X;
      miny -= this._TempOrigin.Y;

      // offset the points
      p0.X -= minx;
      p0.Y -= miny;

      if (n == 2 && !this._JumpsOver())
      {
        Point pend = this.GetPoint(1);
        pend.X -= minx;
        pend.Y -= miny;
        if (this.ComputeShortLength(true) != 0)
        {
          p0 = this._ShiftPointByShortLength(p0, true, p);
        }
        if (this.ComputeShortLength(false) != 0)
        {
          pend = this._ShiftPointByShortLength(pend, false, p);
        }
        geo.Type = GeometryType.Line;
        geo.StartX = p0.X;
        geo.StartY = p0.Y;
        geo.EndX = pend.X;
        geo.EndY = pend.Y;
        this.ValidGeometry = true;
        return geo;
      }

      // set up the path as a sequence of figures
      geo.Type = GeometryType.Path;
      StreamGeometryContext sgc = StreamGeometryContext.TempStreamGeometryContext(geo);

      if (this.ComputeShortLength(true) != 0)
      {
        p0 = this._ShiftPointByShortLength(p0, true, p);
      }
      sgc.BeginFigure(p0.X, p0.Y, false, false, true);

      if (this.ComputeCurve() == LinkCurve.Bezier && n >= 3 && !Geo.IsApproxEqual(this.Smoothness, 0))
      {
        if (n == 3) // exactly one curve
        {
          Point cp1 = this.GetPoint(1);
          double offx = cp1.X - minx;
          double offy = cp1.Y - miny;
          Point cp2 = this.GetPoint(2);
          cp2.X -= minx;
          cp2.Y -= miny;
          if (this.ComputeShortLength(false) != 0)
          {
            cp2 = this._ShiftPointByShortLength(cp2, false, p);
          }
          sgc.BezierTo(offx, offy, offx, offy, cp2.X, cp2.Y, false);
        }
        else
        {
          if (this.IsOrthogonal)
          {
            Point curpt = this.GetPoint(1);
            Point cp0 = new Point(minx, miny);
            Point cp1 = new Point(minx, miny);

            Point fstpt = this.GetPoint(0);
            Point midpt = new Point();
            // Smoothness 0.5 puts controls a sixth of the segment lengths from each corner.
            double fraction = this.Smoothness / 3;
            for (int i = 1; i < this.PointsCount - 1; i++)
            {
              midpt = this.GetPoint(i);
              Point p1 = (fstpt!);  // last point
              Point p2 = (midpt!);  // cur point
              Point p3 = (this.GetPoint(_FurthestPoint(midpt, i, false))!);  // next point, vertically if i == 1 else horizontally
              if (!Geo.IsApproxEqual(p1.X, p2.X) || !Geo.IsApproxEqual(p2.X, p3.X))
              {
                if (!Geo.IsApproxEqual(p1.Y, p2.Y) || !Geo.IsApproxEqual(p2.Y, p3.Y))
                {  // not collinear, draw rounded corner
                  this._GetOrthogonalBezierControls(p1, p2, p3, fraction, ref cp0, ref cp1);

                  // The first corner starts its curve halfway along the first segment.
                  if (i == 1) // first corner
                  { // adjust to midway between two first points for better transition
                    curpt.X = (fstpt.X + midpt.X) * 0.5;
                    curpt.Y = (fstpt.Y + midpt.Y) * 0.5;
                  }
                  else if (i == 2)  // second corner
                  {
                    if (Geo.IsApproxEqual(fstpt.X, this.GetPoint(0).X))
                    {
                      if (Geo.IsApproxEqual(fstpt.Y, this.GetPoint(0).Y))
                      { // adjust to midway between two first points for better transition
                        curpt.X = (fstpt.X + midpt.X) * 0.5;
                        curpt.Y = (fstpt.Y + midpt.Y) * 0.5;
                      }
                    }
                  }

                  sgc.BezierTo(curpt.X - minx, curpt.Y - miny, cp0.X - minx, cp0.Y - miny, midpt.X - minx, midpt.Y - miny, false);

                  curpt = cp1;
                  fstpt = midpt;
                }
              }
            }

            double lx = fstpt.X;
            double ly = fstpt.Y;

            Point tpt = this.GetPoint(this.PointsCount - 1);
            if (this.ComputeShortLength(false) != 0)
            {
              tpt = this._ShiftPointByShortLength(tpt, false, Point._Origin);
            }
            lx = 0.5 * (lx + tpt.X);
            ly = 0.5 * (ly + tpt.Y);
            sgc.BezierTo(cp1.X - minx, cp1.Y - miny, lx - minx, ly - miny, tpt.X - minx, tpt.Y - miny, false);
          }
          else
          {
            for (int i = 3; i < n; i += 3)  // for each bezier curve
            {
              Point cp1 = this.GetPoint(i - 2);  // control point 1
              if (i + 3 >= n) i = n - 1;  // remaining bezier curve uses fewer points
              Point cp2 = this.GetPoint(i - 1);  // control point 2
              Point p1 = this.GetPoint(i);
              if (i == n - 1 && this.ComputeShortLength(false) != 0)
              {
                p1 = this._ShiftPointByShortLength(p1, false, Point._Origin);
              }
              sgc.BezierTo(cp1.X - minx, cp1.Y - miny, cp2.X - minx, cp2.Y - miny, p1.X - minx, p1.Y - miny, false);
            }
          }
        }
      }
      else
      {  // not bezier and not orthogonal
        Point fpt = this.GetPoint(0);
        Point mpt = fpt;
        double corner = this.ComputeCorner();
        int i = 1;
        int mdist = 0;
        while (i < n)
        {
          // Skips to the furthest collinear point so corners appear only at turns.
          i = this._FurthestPoint(fpt, i, (i > 1));
          Point tpt = this.GetPoint(i);
          if (i >= n - 1)
          {  // reached end of route
            if (fpt != tpt)
            {
              if (this.ComputeShortLength(false) != 0)
              {
                tpt = this._ShiftPointByShortLength(tpt, false, Point._Origin);
              }
              this._AddLine(sgc, -minx, -miny, fpt, tpt, simp);
            }
            else
            {  // no more line segments to output
              // A route that returns to its start is drawn segment by segment.
              if (mdist != 0) break;
              // output each segment from the beginning
              for (i = 1; i < n;)
              {
                mpt = fpt;
                tpt = this.GetPoint(i++);
                this._AddLine(sgc, -minx, -miny, fpt, tpt, simp);
                fpt = tpt;
              }
            }
            break;
          }
          // at point(i) need to add corner to path
          mdist = this._FurthestPoint(tpt, i + 1, (i < n - 3));
          Point next = this.GetPoint(mdist);
          fpt = this._AddLineAndCorner(sgc, -minx, -miny, fpt, tpt, next, fpt, mpt, corner, simp);
          mpt = tpt;
          i = mdist;
        }
      }
      // finish the StreamGeometry
      StreamGeometryContext.FreeStreamGeometryContext(sgc);

      this.ValidGeometry = true;
      return geo;
    }

    // orthogonalBezier support

    private static double _GetDistanceBetweenLinkPoints(double ax, double ay, double bx, double by)
    {
      double x = bx - ax;
      if (double.IsNaN(x) || x == double.PositiveInfinity || x == double.NegativeInfinity)
      {
        return double.NaN;
      }
      if (x < 0)
      {
        x = -x;
      }
      double y = by - ay;
      if (double.IsNaN(y) || y == double.PositiveInfinity || y == double.NegativeInfinity)
      {
        return double.NaN;
      }
      if (y < 0)
      {
        y = -y;
      }
      if (Geo.IsApproxEqual(x, 0.0))
      {
        return y;
      }
      if (Geo.IsApproxEqual(y, 0.0))
      {
        return x;
      }
      return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// Bezier controls for an orthogonal corner, a ratio of each side's length from the corner;
    /// collinear points use the midpoint.
    /// </summary>
    private void _GetOrthogonalBezierControls(Point a, Point b, Point c, double ratio, ref Point cp0, ref Point cp1)
    {
      if (double.IsNaN(ratio))
      {
        ratio = this.Smoothness / 3;
      }
      double ax = a.X;
      double ay = a.Y;
      double bx = b.X;
      double by = b.Y;
      double cx = c.X;
      double cy = c.Y;
      double distAB = ratio * _GetDistanceBetweenLinkPoints(ax, ay, bx, by);
      double distBC = ratio * _GetDistanceBetweenLinkPoints(bx, by, cx, cy);
      if (Geo.IsApproxEqual(ay, by) && Geo.IsApproxEqual(bx, cx))
      {
        if (bx > ax)
        {
          if (cy > by)
          {
            cp0.X = bx - distAB;
            cp0.Y = by - distAB;
            cp1.X = bx + distBC;
            cp1.Y = by + distBC;
          }
          else
          {
            cp0.X = bx - distAB;
            cp0.Y = by + distAB;
            cp1.X = bx + distBC;
            cp1.Y = by - distBC;
          }
        }
        else if (cy > by)
        {
          cp0.X = bx + distAB;
          cp0.Y = by - distAB;
          cp1.X = bx - distBC;
          cp1.Y = by + distBC;
        }
        else
        {
          cp0.X = bx + distAB;
          cp0.Y = by + distAB;
          cp1.X = bx - distBC;
          cp1.Y = by - distBC;
        }
      }
      if (Geo.IsApproxEqual(ax, bx) && Geo.IsApproxEqual(by, cy))
      {
        if (by > ay)
        {
          if (cx > bx)
          {
            cp0.X = bx - distAB;
            cp0.Y = by - distAB;
            cp1.X = bx + distBC;
            cp1.Y = by + distBC;
          }
          else
          {
            cp0.X = bx + distAB;
            cp0.Y = by - distAB;
            cp1.X = bx - distBC;
            cp1.Y = by + distBC;
          }
        }
        else if (cx > bx)
        {
          cp0.X = bx - distAB;
          cp0.Y = by + distAB;
          cp1.X = bx + distBC;
          cp1.Y = by - distBC;
        }
        else
        {
          cp0.X = bx + distAB;
          cp0.Y = by + distAB;
          cp1.X = bx - distBC;
          cp1.Y = by - distBC;
        }
      }
      if ((Geo.IsApproxEqual(ax, bx) && Geo.IsApproxEqual(bx, cx)) || (Geo.IsApproxEqual(ay, by) && Geo.IsApproxEqual(by, cy)))
      {
        double mx = (ax + cx) * 0.5;
        double my = (ay + cy) * 0.5;
        cp0.X = mx;
        cp0.Y = my;
        cp1.X = mx;
        cp1.Y = my;
      }
    }

    // route support

    private Point _ShiftPointByShortLength(Point pt, bool from, Point offset)
    {  // this presumes that fromShort/ToShort are greater than zero
      int n = this.PointsCount;
      if (n < 2) return pt;  // no move
      if (from)
      {
        Point p = this.GetPoint(1);
        double dx = p.X - offset.X;
        double dy = p.Y - offset.Y;
        double dist = _GetDistanceBetweenLinkPoints(pt.X, pt.Y, dx, dy);
        if (dist == 0) return pt;  // no move
        double limitdist = (n == 2) ? dist * 0.5 : dist;
        double shortlength = this.ComputeShortLength(true);
        if (shortlength > limitdist)
        {
          shortlength = limitdist;
        }
        double nx = shortlength * (dx - pt.X) / dist;
        double ny = shortlength * (dy - pt.Y) / dist;
        pt.X += nx;
        pt.Y += ny;
      }
      else
      {  // from == false
        Point p = this.GetPoint(n - 2);
        double dx = p.X - offset.X;
        double dy = p.Y - offset.Y;
        double dist = _GetDistanceBetweenLinkPoints(pt.X, pt.Y, dx, dy);
        if (dist == 0) return pt;  // no move
        double limitdist = (n == 2) ? dist * 0.5 : dist;
        double shortlength = this.ComputeShortLength(false);
        if (shortlength > limitdist)
        {
          shortlength = limitdist;
        }
        double nx = shortlength * (pt.X - dx) / dist;
        double ny = shortlength * (pt.Y - dy) / dist;
        pt.X -= nx;
        pt.Y -= ny;
      }
      return pt;
    }

    /// <summary>
    /// Index of the last point collinear with a and the next distinct point; with oneway, reversals
    /// end the run.
    /// </summary>
    private int _FurthestPoint(Point a, int i, bool oneway)
    {
      int j = this.PointsCount;
      Point b = a;
      while (Geo.IsApproxEqual(a.X, b.X) && Geo.IsApproxEqual(a.Y, b.Y))
      {
        if (i >= j) return j - 1;  // index of last point
        b = this.GetPoint(i++);
      }
      // did not move horizontally nor vertically
      if (!Geo.IsApproxEqual(a.X, b.X) && !Geo.IsApproxEqual(a.Y, b.Y))
      {
        return i - 1;  // return index of last point along that line
      }
      Point c = b;
      while ((Geo.IsApproxEqual(a.X, b.X) && Geo.IsApproxEqual(b.X, c.X) && (!oneway || ((a.Y >= b.Y ? (b.Y >= c.Y) : (b.Y <= c.Y))))) ||
             (Geo.IsApproxEqual(a.Y, b.Y) && Geo.IsApproxEqual(b.Y, c.Y) && (!oneway || ((a.X >= b.X ? (b.X >= c.X) : (b.X <= c.X))))))
      {
        if (i >= j) return j - 1;  // index of last point
        c = this.GetPoint(i++);
      }
      return i - 2;  // return index of last point along that line
    }

    /// <summary>
    /// Line to just before corner b, then a quadratic curve around it; the radius is at most half
    /// of either segment.
    /// </summary>
    private Point _AddLineAndCorner(StreamGeometryContext g, double offx, double offy, Point a, Point b, Point c, Point end, Point origfrom, double corner, bool makeSimplifiedGeo)
    {
      Point temp = new Point(double.NaN, double.NaN);
      if (Geo.IsApprox(a.Y, b.Y) &&
          Geo.IsApprox(b.X, c.X))
      {
        // must reduce corner size to midpoint for small segments
        double dist = Math.Min(corner, Math.Abs(b.X - origfrom.X) / 2);
        corner = Math.Min(dist, Math.Abs(c.Y - b.Y) / 2);
        if (Geo.IsApprox(corner, 0)) // if no diagonal, just continue
        {
          this._AddLine(g, offx, offy, a, b, makeSimplifiedGeo);
          return b;
        }
        double i = b.X;
        double j = b.Y;
        double h = i;
        double k = j;
        if (b.X > a.X)
        {
          i = (b.X - corner);
          if (c.Y > b.Y)
          {
            k = b.Y + corner;
          }
          else
          {
            k = b.Y - corner;
          }
        }
        else
        {
          i = b.X + corner;
          if (c.Y > b.Y)
          {
            k = b.Y + corner;
          }
          else
          {
            k = b.Y - corner;
          }
        }
        this._AddLine(g, offx, offy, a, new Point(i, j), makeSimplifiedGeo);
        g.QuadraticBezierTo(b.X + offx, b.Y + offy, h + offx, k + offy, false);
        temp.X = h;
        temp.Y = k;
      }
      else if (Geo.IsApprox(a.X, b.X) && Geo.IsApprox(b.Y, c.Y))
      {
        // must reduce corner size to midpoint for small segments
        double dist = Math.Min(corner, Math.Abs(b.Y - origfrom.Y) / 2);
        corner = Math.Min(dist, Math.Abs(c.X - b.X) / 2);
        if (Geo.IsApprox(corner, 0)) // if no diagonal, just continue
        {
          this._AddLine(g, offx, offy, a, b, makeSimplifiedGeo);
          return b;
        }
        double i = b.X;
        double j = b.Y;
        double h = i;
        double k = j;
        if (b.Y > a.Y)
        {
          j = (b.Y - corner);
          if (c.X > b.X)
          {
            h = b.X + corner;
          }
          else
          {
            h = b.X - corner;
          }
        }
        else
        {
          j = b.Y + corner;
          if (c.X > b.X)
          {
            h = b.X + corner;
          }
          else
          {
            h = b.X - corner;
          }
        }
        this._AddLine(g, offx, offy, a, new Point(i, j), makeSimplifiedGeo);
        g.QuadraticBezierTo(b.X + offx, b.Y + offy, h + offx, k + offy, false);
        temp.X = h;
        temp.Y = k;
      }
      else
      {
        this._AddLine(g, offx, offy, a, b, makeSimplifiedGeo);
        temp = b;
      }
      return temp;
    }

    /// <summary>
    /// Gets the length of each jump over the length.
    /// </summary>
    /// <returns>The double measuring the end-length of each jump over.</returns>
    protected virtual double ComputeJumpLength()
    {
      return 10;
    }

    /// <summary>
    /// Line to "to", with a jump at each crossing with another jumping link; JumpGap breaks the
    /// figure instead.
    /// </summary>
    private void _AddLine(StreamGeometryContext g, double offx, double offy, Point from, Point to, bool makeSimplifiedGeo)
    {
      // no jumps when making a simplified geometry or when not jumping over other links
      if (makeSimplifiedGeo || !this._JumpsOver())
      {
        g.LineTo(to.X + offx, to.Y + offy, false);
        return;
      }
      double jLength = this.ComputeJumpLength();
      double jLengthHalf = jLength / 2;
      var vec = new List<double>();
      int counter = 0;
      if (this.IsVisible())
      {
        counter = this._GetIntersections(from, to, vec);
      }
      double prevx = from.X;
      double prevy = from.Y;
      if (counter > 0)
      {
        if (Geo.IsApprox(from.Y, to.Y))
        {  // Case 1 : Horizontal Jumps
          if (from.X < to.X)
          {
            int i = 0;
            while (i < counter)
            {
              // Jumps are kept inside the segment; crossings within a jump length merge into one
              // jump.
              double a = Math.Max(from.X, Math.Min(vec[i++] - jLengthHalf, to.X - jLength));
              g.LineTo(a + offx, to.Y + offy, false);
              prevx = a + offx;
              prevy = to.Y + offy;
              double c = Math.Min(a + jLength, to.X);
              while (i < counter)
              {
                double test = vec[i];
                if (test >= c + jLength) break;
                i++;
                c = Math.Min(test + jLengthHalf, to.X);
              }
              double b1 = to.Y - jLength + offy;
              double b = c + offx;
              double d = to.Y + offy;
              if (this.Curve == LinkCurve.JumpGap)
              {
                g.BeginFigure(b, d, false, false, true);
              }
              else
              {
                g.BezierTo(prevx, b1, b, b1, b, d, false);
              }
              prevx = b;
              prevy = d;
            }
          }
          else
          {
            int i = counter - 1;
            while (i >= 0)
            {
              double a = Math.Min(from.X, Math.Max(vec[i--] + jLengthHalf, to.X + jLength));
              g.LineTo(a + offx, to.Y + offy, false);
              prevx = a + offx;
              prevy = to.Y + offy;
              double c = Math.Max(a - jLength, to.X);
              while (i >= 0)
              {
                double test = vec[i];
                if (test <= c - jLength) break;
                i--;
                c = Math.Max(test - jLengthHalf, to.X);
              }
              double b1 = to.Y - jLength + offy;
              double b = c + offx;
              double d = to.Y + offy;
              if (this.Curve == LinkCurve.JumpGap)
              {
                g.BeginFigure(b, d, false, false, true);
              }
              else
              {
                g.BezierTo(prevx, b1, b, b1, b, d, false);
              }
              prevx = b;
              prevy = d;
            }
          }
        }
        else if (Geo.IsApprox(from.X, to.X))
        {  // Case 2 : Vertical Jumps
          if (from.Y < to.Y)
          {
            int i = 0;
            while (i < counter)
            {
              double a = Math.Max(from.Y, Math.Min(vec[i++] - jLengthHalf, to.Y - jLength));
              g.LineTo(to.X + offx, a + offy, false);
              prevx = to.X + offx;
              prevy = a + offy;
              double c = Math.Min(a + jLength, to.Y);
              while (i < counter)
              {
                double test = vec[i];
                if (test >= c + jLength) break;
                i++;
                c = Math.Min(test + jLengthHalf, to.Y);
              }
              double b1 = to.X - jLength + offx;
              double b = to.X + offx;
              double d = c + offy;
              if (this.Curve == LinkCurve.JumpGap)
              {
                g.BeginFigure(b, d, false, false, true);
              }
              else
              {
                g.BezierTo(b1, prevy, b1, d, b, d, false);
              }
              prevx = b;
              prevy = d;
            }
          }
          else
          {
            int i = counter - 1;
            while (i >= 0)
            {
              double a = Math.Min(from.Y, Math.Max(vec[i--] + jLengthHalf, to.Y + jLength));
              g.LineTo(to.X + offx, a + offy, false);
              prevx = to.X + offx;
              prevy = a + offy;
              double c = Math.Max(a - jLength, to.Y);
              while (i >= 0)
              {
                double test = vec[i];
                if (test <= c - jLength) break;
                i--;
                c = Math.Max(test - jLengthHalf, to.Y);
              }
              double b1 = to.X - jLength + offx;
              double b = to.X + offx;
              double d = c + offy;
              if (this.Curve == LinkCurve.JumpGap)
              {
                g.BeginFigure(b, d, false, false, true);
              }
              else
              {
                g.BezierTo(b1, prevy, b1, d, b, d, false);
              }
              prevx = b;
              prevy = d;
            }
          }
        }
      }
      g.LineTo(to.X + offx, to.Y + offy, false);
    }

    /// <summary>
    /// Crossing positions along AB with jumping links below this one, sorted.
    /// </summary>
    private int _GetIntersections(Point A, Point B, List<double> vec)
    {
      Northwoods.Go.Diagram? diagram = this.Diagram;
      if (diagram == null) return 0;
      if (A == B) return 0;
      foreach (Layer layer in diagram.Layers)
      {
        if (layer != null && layer.Visible)
        {
          var oparts = layer.GetOrthoLinksArray();
          int ocount = oparts.Count;
          for (int oi = 0; oi < ocount; oi++)
          {
            Part part = oparts[oi];
            if (part is Link l)
            {
              // Only links before this one in the layer are jumped over.
              if (l == this)
              {  // stop iterating
                if (vec.Count > 0)
                {
                  vec.Sort();
                }
                return vec.Count;
              }
              if (l.IsVisible() && l._JumpsOver())
              {
                Rect b = l.RouteBounds;
                if (b.IsReal() && this.RouteBounds.Intersects(b) && !this.UsesSamePort(l))
                {
                  Shape? s = l.Path;
                  if (s != null && s.IsVisibleElement())
                  {
                    Northwoods.Go.Link._GetIntersections2(A, B, vec, l);
                  }
                }
              }
            }
          }
        }
      }
      if (vec.Count > 0)
      {
        vec.Sort();
      }
      return vec.Count;
    }

    /// <summary>
    /// Collects crossings of AB with each segment of route; points interior to straight runs are
    /// skipped to avoid double counts.
    /// </summary>
    private static void _GetIntersections2(Point A, Point B, List<double> vec, Northwoods.Go.Link route)
    {
      bool o = Geo.IsApprox(A.Y, B.Y);
      int size = route.PointsCount;
      Point ms = route.GetPoint(0);
      Point ds = new Point();
      for (int i = 1; i < size; i++)
      {
        Point es = route.GetPoint(i);
        if (i < size - 1)
        {
          Point fs = route.GetPoint(i + 1);
          if (ms.Y == es.Y && es.Y == fs.Y)
          {
            if (es.X > ms.X && fs.X >= es.X) continue;
            if (es.X < ms.X && fs.X <= es.X) continue;
          }
          else if (ms.X == es.X && es.X == fs.X && ((es.Y > ms.Y && fs.Y >= es.Y) || (es.Y < ms.Y && fs.Y <= es.Y)))
          {
            continue;
          }
        }
        if (Northwoods.Go.Link._GetOrthoSegmentIntersection(A, B, ms, es, ref ds))
        {
          if (o)
            vec.Add(ds.X);
          else
            vec.Add(ds.Y);
        }
        ms = es;
      }
    }

    /// <summary>
    /// Intersection of a horizontal and vertical segment, excluding touches within 0.0001 of the
    /// ends.
    /// </summary>
    private static bool _GetOrthoSegmentIntersection(Point A, Point B, Point C, Point D, ref Point result)
    {
      double Ax = A.X;
      double Ay = A.Y;
      double Bx = B.X;
      double By = B.Y;
      double Cx = C.X;
      double Cy = C.Y;
      double Dx = D.X;
      double Dy = D.Y;
      double EPSILON = 0.0001;

      // points A and B on same horz line, C and D on same vert line
      if (!Geo.IsApprox(Ax, Bx))
      {
        if (Geo.IsApprox(Ay, By) && Geo.IsApprox(Cx, Dx) && (Cx - Math.Min(Ax, Bx) > EPSILON &&
                                                   Math.Max(Ax, Bx) - Cx > EPSILON && Ay - Math.Min(Cy, Dy) > EPSILON &&
                                                     Math.Max(Cy, Dy) - Ay > EPSILON) && !Geo.IsApprox(Cy, Dy))
        {
          result.X = Cx;
          result.Y = Ay;
          return true;
        }
      }
      // points C and D on same horz line, A and B on same vert line
      else if (!Geo.IsApprox(Ay, By) && Geo.IsApprox(Cy, Dy) && (Cy - Math.Min(Ay, By) > EPSILON &&
                                                   Math.Max(Ay, By) - Cy > EPSILON && Ax - Math.Min(Cx, Dx) > EPSILON &&
                                                     Math.Max(Cx, Dx) - Ax > EPSILON) && !Geo.IsApprox(Cx, Dx))
      {
        result.X = Ax;
        result.Y = Cy;
        return true;
      }
      result.X = 0;
      result.Y = 0;
      return false;
    }

    /// <summary>
    /// The first draggable point; stub points of orthogonal or spotted links are not dragged.
    /// </summary>
    [Undocumented]
    public int FirstPickIndex
    {
      get
      {
        if (this.PointsCount <= 2) return 0;
        if (this.IsOrthogonal || !IsSpotUndirected(this.ComputeSpot(true)))
        {
          return 1;
        }
        else
        {
          return 0;
        }
      }
    }

    [Undocumented]
    public int LastPickIndex
    {
      get
      {
        int n = this.PointsCount;
        if (n == 0) return 0;
        if (n <= 2) return n - 1;
        if (this.IsOrthogonal || !IsSpotUndirected(this.ComputeSpot(false)))
        {
          return n - 2;
        }
        else
        {
          return n - 1;
        }
      }
    }

    internal bool _JumpsOver()
    {
      LinkCurve v = this.Curve;
      return (v == LinkCurve.JumpOver || v == LinkCurve.JumpGap);
    }

    /// <summary>
    /// Queues the previous bounds so links crossing the old route redraw their jumps.
    /// </summary>
    private void _InvalidateOtherJumpOversMaybe(bool force)
    {
      if (!force && !this._JumpsOver()) return;
      Northwoods.Go.Diagram? diagram = this.Diagram;
      if (diagram != null && !diagram.AnimationManager.IsTicking && !diagram._DelayedGeometries.ContainsKey(this))
        if (this._PreviousBounds.Width != 0 || this._PreviousBounds.Height != 0)
          diagram._DelayedGeometries[this] = this._PreviousBounds;
    }

    /// <summary>
    /// Invalidates jumping links below this one in its layer and in later layers.
    /// </summary>
    [Undocumented]
    public void InvalidateOtherJumpOvers(Rect prevbounds)
    {
      Layer? mylayer = this.Layer;
      if (mylayer == null || !mylayer.Visible || mylayer.IsTemporary) return;
      Northwoods.Go.Diagram? diagram = mylayer.Diagram;
      if (diagram == null) return;
      if (diagram.AnimationManager.IsTicking) return;
      bool reached = false;
      foreach (Layer layer in diagram.Layers)
      {
        if (layer.Visible)
        {
          if (layer == mylayer)
          {
            reached = true;
            bool below = false;
            var oparts = layer.GetOrthoLinksArray();
            int ocount = oparts.Count;
            for (int oi = 0; oi < ocount; oi++)
            {
              Part part = oparts[oi];
              if (part is Link l)
              {
                if (l == this)
                {
                  below = true;
                }
                else if (below)
                {
                  this._InvalidateJumpOvers(l, prevbounds);
                }
              }
            }
          }
          else if (reached)
          {  // link may jump over something in a layer above this link
            var oparts = layer.GetOrthoLinksArray();
            int ocount = oparts.Count;
            for (int oi = 0; oi < ocount; oi++)
            {
              Part part = oparts[oi];
              if (part is Link l)
              {
                this._InvalidateJumpOvers(l, prevbounds);
              }
            }
          }
        }
      }
    }

    private void _InvalidateJumpOvers(Link? otherlink, Rect prevbounds)
    {
      if (otherlink == null) return;
      if (!otherlink.ValidGeometry) return;
      if (!otherlink.ValidRoute) return;
      if (!otherlink._JumpsOver()) return;
      Rect b = otherlink.RouteBounds;
      if (!b.IsReal()) return;
      if (!this.RouteBounds.Intersects(b) && !prevbounds.Intersects(b)) return;
      // and don't jump over links on other sides of the same port (avoid "jump backs")
      if (this.UsesSamePort(otherlink)) return;
      otherlink.InvalidateGeometry();
    }

    /// <summary>
    /// True when the links share an end point, or without routes, an end node.
    /// </summary>
    internal bool UsesSamePort(Link otherlink)
    {
      int apts = this.PointsCount;
      int bpts = otherlink.PointsCount;
      if (apts > 0 && bpts > 0)
      {
        Point a0 = this.GetPoint(0);
        Point b0 = otherlink.GetPoint(0);
        if (a0.EqualsApprox(b0)) return true;
        Point a1 = this.GetPoint(apts - 1);
        Point b1 = otherlink.GetPoint(bpts - 1);
        if (a1.EqualsApprox(b1)) return true;
        if (a0.EqualsApprox(b1)) return true;
        if (a1.EqualsApprox(b0)) return true;
      }
      else
      {
        if (this.FromNode == otherlink.FromNode) return true;
        if (this.ToNode == otherlink.ToNode) return true;
        if (this.FromNode == otherlink.ToNode) return true;
        if (this.ToNode == otherlink.FromNode) return true;
      }
      return false;
    }


    /// <summary>
    /// (read-only) Gets whether this link is both visible in its own layer and its containing group, if any.
    /// </summary>
    /// <returns>True when the link and any containing group is visible.</returns>
    [Undocumented]
    public override bool IsVisible()
    {
      if (!base.IsVisible()) return false;
      Group? group = this.ContainingGroup;
      bool inPathChildrenDirection = true;
      Diagram? diagram = this.Diagram;
      if (diagram != null)
      {
        inPathChildrenDirection = diagram.IsTreePathToChildren;
      }

      Node? fromNode = this.FromNode;
      if (fromNode != null)
      {
        if (this.IsTreeLink && inPathChildrenDirection && !fromNode.IsTreeExpanded)
          return false;
        if (fromNode == group)
        { // special case for when a Link is a label for Group which is connected to a Node in that Group
          return true;
        }
        for (Node? n = fromNode; n != null; n = n.ContainingGroup)
        {
          if (n.LabeledLink == this)
          {  // Link connecting Node with its own label Node will always be visible
            return true;
          }
        }
        Node? fromVis = fromNode.FindVisibleNode();  // Nodes in collapsed Groups are not visible
        if (fromVis == null) return false;  // subgraph not even in a visible Layer
        if (fromVis == group) return false;
      }

      Node? toNode = this.ToNode;
      if (toNode != null)
      {
        if (this.IsTreeLink && !inPathChildrenDirection && !toNode.IsTreeExpanded)
          return false;
        if (toNode == group)
        {
          return true;
        }
        for (Node? n = toNode; n != null; n = n.ContainingGroup)
        {
          if (n.LabeledLink == this)
          {  // Link connecting Node with its own label Node will always be visible
            return true;
          }
        }
        Node? toVis = toNode.FindVisibleNode();
        if (toVis == null) return false;  // subgraph not even in a visible Layer
        if (toVis == group) return false;
      }

      return true;
    }

    internal override void MadeVisible(bool val)
    {
      base.MadeVisible(val);
      if (val)
      {
        this._InvalidateOtherJumpOversMaybe(false);
      }
      if (this._Bundle != null)
        this._Bundle.Invalidate();
      if (this._LabelNodes != null)
      {
        Set.Enumerator e = this._LabelNodes.GetEnumerator();
        while (e.MoveNext())
          e.Current.MadeVisible(val);
      }
    }


    /// <summary>
    /// Gets or sets the special kind of movement that maintains orthogonality of the route.
    /// </summary>
    public LinkAdjusting Adjusting
    {
      get
      {
        return this._Adjusting;
      }
      set
      {
        LinkAdjusting old = this._Adjusting;
        if (old != value)
        {
          this._Adjusting = value;
          this.RaiseChanged("Adjusting", old, value);
        }
      }
    }

    /// <summary>
    /// Computes the effective adjusting behavior of the link.
    /// </summary>
    public virtual LinkAdjusting ComputeAdjusting()
    {
      // Avoiding links only move ends while animating.
      if (this.IsAvoiding && this.Diagram != null && this.Diagram.AnimationManager.DefaultAnimation.IsAnimating)
      {
        return LinkAdjusting.End;
      }
      return this._Adjusting;
    }

    /// <summary>
    /// Gets or sets the radius of the curves for rounded orthogonal links.
    /// </summary>
    /// <value>
    /// The value is a non-negative distance that indicates the size of the curve for each corner.
    /// </value>
    public double Corner
    {
      get
      {
        return this._Corner;
      }
      set
      {
        double old = this._Corner;
        if (old != value)
        {
          this._Corner = value;
          this.InvalidateGeometry();
          this.RaiseChanged("Corner", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the route drawn for the link.
    /// </summary>
    public LinkCurve Curve
    {
      get
      {
        return this._Curve;
      }
      set
      {
        LinkCurve old = this._Curve;
        if (old != value)
        {
          this._Curve = value;
          this.InvalidateRoute();  // for links within a Layer, invalidates visual tree
          this.InvalidateGeometry();  // for links in temporary layers, or to other Parts
          this._InvalidateOtherJumpOversMaybe((old == LinkCurve.JumpGap || old == LinkCurve.JumpOver || value == LinkCurve.JumpGap || value == LinkCurve.JumpOver));
          this.RaiseChanged("Curve", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets how much the link is extended at the apex.
    /// </summary>
    /// <value>
    /// The default value is <c>NaN</c>, which means that the link has a slight bend, unless it is a self link (perhaps with ports).
    /// Any other value makes a link more (or less) visibly extended at its apex.
    /// In Bezier links it specifies the offset of the control points from the middle of the link.
    /// For self links it specifies the radius of the arc.
    /// The amount used may be different from the value that you set, because if there is an
    /// existing link between the two nodes, this value will change (if it is the default, <c>NaN</c>),
    /// so that multiple links will be separated.
    /// </value>
    public double Curviness
    {
      get
      {
        return this._Curviness;
      }
      set
      {
        double old = this._Curviness;
        if (old != value)
        {
          this._Curviness = value;
          this.InvalidateRoute();
          this.InvalidateGeometry();
          this.RaiseChanged("Curviness", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the algorithm for calculating the route.
    /// </summary>
    public LinkRouting Routing
    {
      get
      {
        return this._Routing;
      }
      set
      {
        LinkRouting old = this._Routing;
        if (old != value)
        {
          this._Routing = value;
          this._EffectiveBezier = null;
          this.InvalidateRoute();
          this._InvalidateOtherJumpOversMaybe((Link.IsOrthogonalRouting(old) || Link.IsOrthogonalRouting(value)));
          this.RaiseChanged("Routing", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets how much the link is shaped when drawn.
    /// </summary>
    /// <value>
    /// The default value is <c>0.5</c>, which determines the smoothness of the path drawn for Bezier links.
    /// Larger values make link curves appear smoother.
    /// To make the links linear, use <c>0</c>.
    /// </value>
    public double Smoothness
    {
      get
      {
        return this._Smoothness;
      }
      set
      {
        double old = this._Smoothness;
        if (old != value)
        {
          this._Smoothness = value;
          this.InvalidateGeometry();
          this.RaiseChanged("Smoothness", old, value);
        }
      }
    }

    // LinkBundle support

    internal void UpdateLinkBundleAdd()
    {
      Node? fromnode = this._FromNode;
      if (fromnode == null) return;
      Node? tonode = this._ToNode;
      if (tonode == null) return;
      if (!double.IsNaN(this.Curviness)) return;
      string fromportid = this._FromPortId;
      string toportid = this._ToPortId;
      List<Link>? blinks = null;
      Link? first = null;
      var li = fromnode._LinksConnected;
      for (int i = li.Count, ii = 0; ii < i; ii++)
      {
        Link l = li[ii];
        if ((l._FromNode == fromnode && l._FromPortId == fromportid && l._ToNode == tonode && l._ToPortId == toportid) ||
            (l._FromNode == tonode && l._FromPortId == toportid && l._ToNode == fromnode && l._ToPortId == fromportid))
        {
          if (first == null)
          {
            first = l;
          }
          else
          {
            if (blinks == null)
            {
              blinks = new List<Link>() { first };
            }
            blinks.Add(l);
          }
        }
      }
      if (blinks != null)
      { // bundle!
        LinkBundle? bundle = fromnode.FindBundle(tonode, fromportid, toportid);
        if (bundle == null)
        {  // create new bundle
          bundle = new LinkBundle(fromnode, fromportid, tonode, toportid);
          fromnode.AddBundle(bundle);
          tonode.AddBundle(bundle);
        }
        bundle.Links = blinks;
        for (int i = 0; i < blinks.Count; i++)
        {
          blinks[i]._Bundle = (bundle);
        }
        bundle.Invalidate();
      }
    }

    /// <summary>
    /// Leaves the bundle unless curviness is set.
    /// </summary>
    internal void UpdateLinkBundleRemove()
    {
      LinkBundle? bundle = this._Bundle;
      if (bundle != null)
      {
        if (!double.IsNaN(this.Curviness)) return;
        this._Bundle = null;
        int idx = bundle.Links.IndexOf(this);
        if (idx >= 0)
        {
          bundle.Links.RemoveAt(idx);
          bundle.Invalidate();
        }
      }
    }

    /// <summary>
    /// (read-only) Gets whether this Part is basically a Link.
    /// </summary>
    /// <remarks>For internal use during layout arranging.</remarks>
    /// <returns>True.</returns>
    [Undocumented]
    public override bool IsLinkLike()
    {
      return true;
    }

    /// <summary>
    /// (read-only) Return the key value for this Link.
    /// </summary>
    /// <remarks>Links are always keyed by their data, and do not have unique keys on their own.</remarks>
    public override object? Key {
      get {
        Diagram? diagram = this.Diagram;
        if (diagram == null) return null;
        if (diagram.Model is ILinkDataModel m)
          return m.GetKeyForLinkData(this.Data);
        return null;
      }
    }

    // build

    [Undocumented]
    public Link Add(params GraphObject?[] elements)
    {
      return this._Add<Northwoods.Go.Link>(elements);
    }

    [Undocumented]
    public Link Add(IEnumerable<GraphObject?> elements)
    {
      return this._Add<Northwoods.Go.Link>(elements);
    }

    [Undocumented]
    public Link Bind(params Northwoods.Go.Models.Binding[] bindings)
    {
      return this._Bind<Northwoods.Go.Link>(bindings);
    }

    [Undocumented]
    public Link Bind(IEnumerable<Northwoods.Go.Models.Binding> bindings)
    {
      return this._Bind<Northwoods.Go.Link>(bindings);
    }

    [Undocumented]
    public Link Bind(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return this._Bind<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link Bind(string prop, TargetConversion conv, SimpleConversion? backconv)
    {
      return this._Bind<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link Bind(string prop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return this._Bind<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link Bind(string prop, SimpleConversion? conv, SimpleConversion backconv)
    {
      return this._Bind<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string prop, TargetConversion? conv, SimpleConversion backconv)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string prop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return this._BindModel<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string prop, TargetConversion conv, SimpleConversion? backconv)
    {
      return this._BindModel<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string prop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return this._BindModel<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string prop, SimpleConversion conv, SimpleConversion backconv)
    {
      return this._BindModel<Northwoods.Go.Link>(prop, prop, conv, backconv);
    }

    [Undocumented]
    public Link BindElement(string prop, TargetConversion? conv = null, BackConversion? backconv = null, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(prop, prop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link BindElement(string prop, TargetConversion conv, SimpleConversion? backconv, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(prop, prop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link BindElement(string prop, SimpleConversion? conv, BackConversion? backconv = null, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(prop, prop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link BindElement(string prop, SimpleConversion? conv, SimpleConversion backconv, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(prop, prop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link Bind(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return this._Bind<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion? backconv)
    {
      return this._Bind<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link Bind(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return this._Bind<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link Bind(string targetprop, string sourceprop, SimpleConversion? conv, SimpleConversion backconv)
    {
      return this._Bind<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv, SimpleConversion backconv)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
    {
      return this._BindTwoWay<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return this._BindModel<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion? backconv)
    {
      return this._BindModel<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return this._BindModel<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
    {
      return this._BindModel<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv);
    }

    [Undocumented]
    public Link BindElement(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion? backconv, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link BindElement(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link BindElement(string targetprop, string sourceprop, SimpleConversion? conv, SimpleConversion backconv, string elementSrcName = "")
    {
      return this._BindElement<Northwoods.Go.Link>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    [Undocumented]
    public Link Set(string propertyname, object? value)
    {
      return this._Set<Northwoods.Go.Link>(propertyname, value);
    }

    [Undocumented]
    public Link Set(Link obj)
    {
      return this._Set<Northwoods.Go.Link>(obj);
    }

    [Undocumented]
    public Link Set(object props)
    {
      return this._Set<Northwoods.Go.Link>(props);
    }

    [Undocumented]
    public Link Apply(Action<Northwoods.Go.Link> func)
    {
      return this._Apply<Northwoods.Go.Link>(func);
    }

    [Undocumented]
    public Link Trigger(params AnimationTrigger[] triggers) {
      return this._Trigger<Link>(triggers);
    }
    [Undocumented]
    public Link Trigger(IEnumerable<AnimationTrigger> triggers) {
      return this._Trigger<Link>(triggers);
    }
    [Undocumented]
    public Link Trigger(string propertyName, (int? duration, Action<Animation>? configure, EasingFunction? easing)? animationSettings = null, StartCondition? startCondition = null) {
      return this._Trigger<Link>(propertyName, animationSettings, startCondition);
    }

  } // end Link

} // end Northwoods.Go
