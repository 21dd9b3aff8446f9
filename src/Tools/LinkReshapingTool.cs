using System;
using System.Collections.Generic;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go.Tools {

  /// <summary>
  /// The LinkReshapingTool class lets users change the route of a Link by dragging one of points
  /// in the link path.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Clicking on a selected link, avoiding the endpoints and the labels and midpoint resegmenting handles,
  /// will start this tool, showing small resizable handles at the vertexes of the link.
  /// Shift-clicking will unselect instead of starting the tool.
  /// You can drag those resize handles to change the route.
  /// Clicking outside the link will end the tool and unselect the link.
  /// </para>
  /// <para>
  /// This tool uses selection <see cref="Adornment" />s named by <see cref="Name" /> that contain
  /// <see cref="GraphObject"/>s that act as the reshape handles to resize their adorned link.
  /// Since links frequently require more handles than resizable objects with <see cref="Part.ResizeObject"/>s,
  /// the <see cref="MakeAdornment(GraphObject)" /> method is designed to create these handles.
  /// </para>
  /// <para>
  /// For each vertex of the link, if the link is orthogonal, a horizontal and a vertical handle
  /// are created, while if the link is non-orthogonal, a single handle for that vertex is created.
  /// Orthogonal links with more than two points will get the appropriate single, horizontal, or vertical handles.
  /// The handles are essentially disconnected and unrelated from the link points; they only
  /// tell the tool what point to reshape and in what direction.
  /// </para>
  /// <para>
  /// The default handle for orthogonal links is an "L" shape designed to drag vertexes either horizontally or vertically.
  /// The default handle for non-orthogonal links is a resizing handle designed to resize in all directions.
  /// You set the handle to be used by setting
  /// <see cref="HandleArchetype" />
  /// (for orthogonal links) or <see cref="MidHandleArchetype" /> (for non-orthogonal links and the first/last reshaping points of orthogonal links).
  /// </para>
  /// <para>
  /// These adornments are created by the tool's <see cref="MakeAdornment(GraphObject)" />
  /// function.
  /// </para>
  /// <para>
  /// This tool resizes the <see cref="Link" />'s points in <see cref="LinkReshapingTool.DoMouseMove()" />.
  /// By default a two-way transaction is started when the tool is activated by mouse-down
  /// and that transaction is ended when the tool is deactivated by mouse-up.
  /// </para>
  /// <para>
  /// This tool is normally modeless and includes support for a modal indication so developers can easily create application modes
  /// that include support for reshaping <see cref="Link"/>s.
  /// You can customize the appearance of resize handles via the
  /// <see cref="HandleArchetype" /> property for orthogonal links
  /// and the <see cref="MidHandleArchetype" /> property for non-orthogonal links - those are used to add handles on the link using
  /// the selection adornment's <see cref="GraphObject.SelectionChild" />.
  /// </para>
  /// </remarks>
  /// @category Tool
  /// @category Reshaping
  public class LinkReshapingTool : Tool {
    /// <summary>
    /// Constructs a LinkReshapingTool with its default handle archetypes.
    /// </summary>
    public LinkReshapingTool() {
        Name = "LinkReshaping";
        _HandleArchetype = new Shape() {
            Figure = "Rectangle",
            DesiredSize = new Size(6, 6),
            Fill = "lightblue",
            Stroke = "dodgerblue",
        };
        _MidHandleArchetype = new Shape() {
            Figure = "Diamond",
            DesiredSize = new Size(8, 8),
            Fill = "lightblue",
            Stroke = "dodgerblue",
            Cursor = "move",
        };
        // This is the merge tolerance in document units, used per axis by the orthogonal checks
        // and as a radius by the non-orthogonal check.
        _ResegmentingDistance = 3;
        _Handle = null;
        _AdornedLink = null;
        _OriginalPoint = null;
        _OriginalPoints = new List<Point>();
    }

    #region --- Internal properties ---

    /// <summary>
    /// These accessors let subclasses read and set the per-handle behavior, which is stored on the
    /// GraphObject itself.
    /// </summary>
    protected ReshapingBehavior GetReshapingBehavior(GraphObject obj) {
      return obj._ReshapingBehavior;
    }
    protected void SetReshapingBehavior(GraphObject obj, ReshapingBehavior behavior) {
      obj._ReshapingBehavior = behavior;
    }

    #endregion // internal properties

    #region --- Public Methods ---

    /// <summary>
    /// This default method determines whether or not to show a reshaping adornment for a <see cref="Link" />.
    /// </summary>
    /// <param name="part"> may be null, or not be a <see cref="Link"/>.</param>
    public override void UpdateAdornments(Part part) {
      if (part == null) return;
      if (!(part is Link)) return;
      Adornment adornment = null;
      if (part.IsSelected && !Diagram.IsReadOnly) {
        Link link = part as Link;
        Shape pathshape = link.Path;
        if (pathshape != null && part.CanReshape()) {
          if (part.ActualBounds.IsReal() && part.IsVisible() &&
              pathshape.ActualBounds.IsReal() && pathshape.IsVisibleElement()) {
            // show an adornment having handles for each vertex, if not already shown
            adornment = part.FindAdornment(Name);
            // The adornment is rebuilt whenever the number of points or the Resegmentable flag
            // differs from when it was made. Otherwise handles would keep SegmentIndex values for
            // a route that no longer exists.
            if (adornment == null || adornment._OldPointsCount != link.PointsCount || adornment._WasResegmentable != link.Resegmentable) {
              adornment = this.MakeAdornment(pathshape);
              if (adornment != null) {
                adornment._OldPointsCount = link.PointsCount;
                adornment._WasResegmentable = link.Resegmentable;
                part.AddAdornment(Name, adornment);
              }
            }
          }
        }
      }
      // remove any adornment if the above conditions didn't set "adornment" to a new Adornment
      if (adornment == null) part.RemoveAdornment(Name);
    }

    /// <summary>
    /// Creates the selection adornment holding the reshaping and resegmenting handles for a link.
    /// </summary>
    /// <param name="pathshape">the path shape of the link to be reshaped.</param>
    [Undocumented]
    public virtual Adornment MakeAdornment(GraphObject pathshape) {
      Link link = pathshape.Part as Link;
      IList<Point> pts = link.Points;
      int len = link.PointsCount;
      bool ortho = link.IsOrthogonal;
      Adornment selelt = null;
      if (pts != null && len > 1) {
        selelt = new Adornment();
        selelt.Type = PanelLayoutLink.Instance;
        int pickfirst = link.FirstPickIndex;
        int picklast = link.LastPickIndex;
        int offset = (ortho ? 1 : 0);

        // setup the Resegmenting handles
        if (link.Resegmentable && link.ComputeCurve() != LinkCurve.Bezier) {
          // For orthogonal links the offset of 1 skips the first and last segments, so no
          // resegmenting handle is offered on the end stubs. Example: pickfirst 1 and picklast 6
          // give handles on segments 2 through 4.
          for (int i = pickfirst + offset; i < picklast - offset; i++) {
            GraphObject handle = MakeResegmentHandle(pathshape, i);
            if (handle != null) {
              handle.SegmentIndex = i;
              handle.SegmentFraction = 0.5;
              // The value 999 marks this handle as a resegmenting handle. DoActivate checks for
              // exactly 999 to decide whether to insert a new bend, so changing it here means
              // changing it there too.
              handle.FromMaxLinks = 999;  // trick this not being a resize handle so it does not interfere with ResizingTool
              selelt.Add(handle);
            }
          }
        }

        // add all but the first and last vertexes, going in order from first to last
        for (int i = pickfirst + 1; i < picklast; i++) {
          GraphObject handle = MakeHandle(pathshape, i);
          if (handle != null) {
            handle.SegmentIndex = i;
            if (i != pickfirst) {
              if (i == pickfirst + 1 && ortho) {  // first point?
                Point pt0 = link.GetPoint(pickfirst);
                Point pt1 = link.GetPoint(pickfirst + 1);
                // When the first two picked points coincide, the route starts with a zero-length
                // piece. The direction is then taken from the point before pickfirst, which
                // requires pickfirst to be at least 1.
                if (Geo.IsApprox(pt0.X, pt1.X) && Geo.IsApprox(pt0.Y, pt1.Y)) {  // RouteStart
                  pt1 = link.GetPoint(pickfirst - 1);
                  if (Geo.IsApprox(pt0.X, pt1.X)) {
                    SetReshapingBehavior(handle, ReshapingBehavior.Vertical);
                    handle.Cursor = "n-resize";
                  }
                  else if (Geo.IsApprox(pt0.Y, pt1.Y)) {
                    SetReshapingBehavior(handle, ReshapingBehavior.Horizontal);
                    handle.Cursor = "w-resize";
                  }
                }
                else if (Geo.IsApprox(pt0.X, pt1.X)) {  // stubbyVert
                  SetReshapingBehavior(handle, ReshapingBehavior.Vertical);
                  handle.Cursor = "n-resize";
                }
                else if (Geo.IsApprox(pt0.Y, pt1.Y)) {  // stubbyHoriz
                  SetReshapingBehavior(handle, ReshapingBehavior.Horizontal);
                  handle.Cursor = "w-resize";
                }
              }
              else if (i == picklast - 1 && ortho) {  // last point?
                Point pt0 = link.GetPoint(picklast - 1);
                Point pt1 = link.GetPoint(picklast);
                // This mirrors the start case: coincident last points mean the direction comes
                // from the point after picklast.
                if (Geo.IsApprox(pt0.X, pt1.X) && Geo.IsApprox(pt0.Y, pt1.Y)) {  // RouteEnd
                  pt0 = link.GetPoint(picklast + 1);
                  if (Geo.IsApprox(pt0.X, pt1.X)) {
                    SetReshapingBehavior(handle, ReshapingBehavior.Vertical);
                    handle.Cursor = "n-resize";
                  }
                  else if (Geo.IsApprox(pt0.Y, pt1.Y)) {
                    SetReshapingBehavior(handle, ReshapingBehavior.Horizontal);
                    handle.Cursor = "w-resize";
                  }
                }
                else if (Geo.IsApprox(pt0.X, pt1.X)) {  // stubbyVert
                  SetReshapingBehavior(handle, ReshapingBehavior.Vertical);
                  handle.Cursor = "n-resize";
                }
                else if (Geo.IsApprox(pt0.Y, pt1.Y)) {  // stubbyHoriz
                  SetReshapingBehavior(handle, ReshapingBehavior.Horizontal);
                  handle.Cursor = "w-resize";
                }
              }
              else if (i != picklast) {
                // Interior vertexes of orthogonal links and every vertex of non-orthogonal links
                // may move freely. Reshape keeps orthogonal links right-angled.
                SetReshapingBehavior(handle, ReshapingBehavior.All);
                handle.Cursor = "move";
              }
            }
            selelt.Add(handle);
          }
        }
        selelt.AdornedElement = pathshape;
      }
      return selelt;
    }

    /// <summary>
    /// Creates a reshaping handle for a vertex of the link by copying the <see cref="HandleArchetype"/>.
    /// </summary>
    /// <param name="pathshape">the path shape of the link.</param>
    /// <param name="idx">the index of the link point.</param>
    [Undocumented]
    public virtual GraphObject MakeHandle(GraphObject pathshape, double idx) {
      // A null archetype yields no handle, and MakeAdornment then skips that vertex.
      GraphObject handle = this.HandleArchetype;
      if (handle == null) return null;
      return handle.Copy();
    }

    public GraphObject HandleArchetype { get { return _HandleArchetype; } set { _HandleArchetype = value; } }

    /// <summary>
    /// Creates a resegmenting handle for a segment of the link by copying the <see cref="MidHandleArchetype"/>.
    /// </summary>
    /// <param name="pathshape">the path shape of the link.</param>
    /// <param name="idx">the index of the link segment.</param>
    [Undocumented]
    public virtual GraphObject MakeResegmentHandle(GraphObject pathshape, double idx) {
      // A null archetype means no resegmenting handles are created.
      GraphObject handle = this.MidHandleArchetype;
      if (handle == null) return null;
      return handle.Copy();
    }

    public GraphObject MidHandleArchetype { get { return _MidHandleArchetype; } set { _MidHandleArchetype = value; } }

    #endregion //  Public Methods

    #region --- Protected Properties ---

    /// <summary>
    /// This property is the <see cref="GraphObject"/> that the user clicked to start reshaping; it must be an object in an <see cref="Adornment"/>.
    /// </summary>
    public GraphObject Handle {
      get {
        return _Handle;
      }
      set {
        // A handle outside an Adornment is only reported. It is still assigned.
        if (value != null && !(value.Part is Adornment)) Trace.Error("new handle is not in an Adornment: " + value);
        _Handle = value;
      }
    }

    /// <summary>
    /// A read-only property that returns the <see cref="Link"/> that this tool is currently reshaping.
    /// </summary>
    public Link AdornedLink { get { return _AdornedLink; } }

    #endregion //  Protected Properties

    #region --- Overriding Tool Methods ---

    #region ### Commands

    /// <summary>
    /// This implementation of <see cref="Tool.CanStart()" /> returns true if there is
    /// a handle of this tool at the mouse-down point.
    /// </summary>
    public override bool CanStart() {
      if (!IsEnabled) return false;
      Diagram diagram = Diagram;
      if (diagram.IsReadOnly) return false;
      if (!diagram.AllowReshape) return false;
      // Reshaping starts only with the left button, and only when a handle of this tool lies under
      // the first mouse-down point.
      if (!diagram.LastInput.Left) return false;
      return FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name) != null;
    }

    /// <summary>
    /// This implementation of <see cref="Tool.DoActivate()" /> starts the transaction named
    /// <see cref="Tool.Name"/> (if one does not exist),
    /// and sets the <see cref="AdornedLink"/> and remembers its route point.
    /// </summary>
    public override void DoActivate() {
      Diagram diagram = Diagram;
      // A caller may set Handle before activation. Only when it is unset is the handle searched
      // for at the mouse-down point.
      if (Handle == null) Handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name);
      if (Handle == null) return;
      Link link = (Handle.Part as Adornment).AdornedPart as Link;
      if (link == null) return;
      _AdornedLink = link;
      Diagram.IsMouseCaptured = true;
      StartTransaction(Name);
      //if the link is resegmentable we must add the new point;
      if (link.Resegmentable && Handle.FromMaxLinks == 999) {
        List<Point> copypts = new List<Point>(link.Points);
        Point reseg_pt = GetResegmentingPoint();
        // add the new point and resegment the link
        copypts.Insert((int)Handle.SegmentIndex + 1, reseg_pt);
        // For orthogonal links the point is inserted twice, giving two coincident points joined by
        // a zero-length segment. Dragging one of them then opens a right-angled step instead of a
        // slanted bend.
        if (link.IsOrthogonal) copypts.Insert((int)Handle.SegmentIndex + 1, reseg_pt); // but if the link is orthogonal we add again
        link.Points = copypts;
        link.InvalidateAdornments();
        link.UpdateAdornments();
        // tool's handle may have changed after UpdateAdornments
        Handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name);
        // If no handle is found after resegmenting, the transaction already started is stopped
        // through DoDeactivate and the tool never becomes active.
        if (Handle == null) { DoDeactivate(); return; }
      }
      // remember the route point
      if (Handle.SegmentIndex >= 0 && Handle.SegmentIndex < link.PointsCount)
        _OriginalPoint = link.GetPoint((int)Handle.SegmentIndex);

      // This snapshot is taken after any resegmenting points were inserted. DoCancel and the
      // link-reshaped event both use this list.
      _OriginalPoints = new List<Point>(link.Points);

      IsActive = true;
    }

    /// <summary>
    /// This implementation of <see cref="Tool.DoDeactivate()" /> resets the
    /// <see cref="Handle"/> and <see cref="AdornedLink"/> and calls
    /// <see cref="Tool.StopTransaction()"/>.
    /// </summary>
    public override void DoDeactivate() {
      StopTransaction();
      // don't keep the Handle referenced
      Handle = null;
      _AdornedLink = null;
      Diagram.IsMouseCaptured = false;
      IsActive = false;
    }

    public override bool StopTransaction() {
      Diagram diagram = Diagram;
      bool result = base.StopTransaction();
      // Must remove any remnant empty UndoState made by other tools.
      if (result && diagram.UndoManager.TransactionToUndo != null) {
        diagram.UndoManager.TransactionToUndo.Optimize();
      }
      return result;
    }

    /// <summary>
    /// This implementation of <see cref="Tool.DoCancel()" /> calls <see cref="Tool.StopTool()" />
    /// after setting the link's points back to the original ones.
    /// </summary>
    public override void DoCancel() {
      // restore original route points
      Link link = AdornedLink;
      if (link != null) {
        // The saved list itself is assigned back to the link rather than a copy of it.
        link.Points = _OriginalPoints;
      }
      StopTool();
    }

    /// <summary>
    /// Returns the document point at which a new point is inserted when resegmenting,
    /// which is the center of the <see cref="Handle"/>.
    /// </summary>
    [Undocumented]
    protected virtual Point GetResegmentingPoint() {
      return Handle.GetDocumentPoint(Spot.Center);
    }

    #endregion //  Commands

    #region ### MouseEvents

    /// <summary>
    /// This implementation of <see cref="Tool.DoMouseMove()" /> computes
    /// the new point for the adorned link's route
    /// and calls <see cref="Reshape(Point)" />.
    /// </summary>
    public override void DoMouseMove() {
      Diagram diagram = Diagram;
      if (IsActive) {
        Point newPoint = ComputeReshape(diagram.LastInput.DocumentPoint);
        Reshape(newPoint);
      }
    }

    /// <summary>
    /// This implementation of <see cref="Tool.DoMouseUp()" />
    /// reshapes the link, removes resegmented points that have been straightened again,
    /// sets the <see cref="Tool.TransactionResult"/> to the <see cref="Tool.Name" />,
    /// raises the link-reshaped event
    /// and calls <see cref="Tool.StopTool()" />.
    /// </summary>
    public override void DoMouseUp() {
      Diagram diagram = Diagram;
      if (IsActive) {
        Point newPoint = ComputeReshape(diagram.LastInput.DocumentPoint);
        Reshape(newPoint);

        // we may have made the link not resegmentable: if near the midpoint handle
        // we check the link and its points to see if the link has reverted to straight-line
        // all perpendicular lines of the link. If so we delete the mid point
        Link link = AdornedLink;

        // The merge step only runs for resegmentable links, since only those can gain extra bends
        // through this tool.
        if (link != null && link.Resegmentable) {
          // get the edited point;
          int eidx = (int)Handle.SegmentIndex;
          Point prev = link.GetPoint(eidx - 1);
          Point pointmid = link.GetPoint(eidx);
          Point next = link.GetPoint(eidx + 1);

          if (link.IsOrthogonal) {
            //the point to check if needs resegmentation
            if (eidx > link.FirstPickIndex + 1 && eidx < link.LastPickIndex - 1) {
              //check from [eidx-2] to [eidx+1] (which includes the midpoint) if it creates a line
              Point prev2 = link.GetPoint(eidx - 2);
              bool joined = false;
              // A merge happens only when the dragged point has been brought back within
              // ResegmentingDistance of a neighbor on both axes, and all four points lie on one
              // horizontal or vertical line.
              if (IsWithinResegmentingDistance(prev, pointmid)) {
                if (IsInLineOrtho(prev2, prev, pointmid, next, true) || IsInLineOrtho(prev2, prev, pointmid, next, false)) {
                  List<Point> pts = new List<Point>(link.Points);
                  // join the points that belong to the line:
                  if (IsInLineOrtho(prev2, prev, pointmid, next, true)) {//horizontal join;
                    // The surviving ends are snapped to the average coordinate so the joined
                    // segment is exactly straight. Example: prev2.Y 10 and next.Y 14 give 12 for
                    // both.
                    pts[eidx - 2] = new Point(prev2.X, (next.Y + prev2.Y) / 2);
                    pts[eidx + 1] = new Point(next.X, (next.Y + prev2.Y) / 2);
                  }
                  else {//vertical join
                    pts[eidx - 2] = new Point((next.X + prev2.X) / 2, prev2.Y);
                    pts[eidx + 1] = new Point((next.X + prev2.X) / 2, next.Y);
                  }
                  //remove the midpoint that does not make sense anymore
                  pts.RemoveAt(eidx);
                  pts.RemoveAt(eidx - 1);
                  link.Points = pts;
                  link.InvalidateAdornments();

                  //all done;
                  joined = true;
                }
              }

              if (!joined) {
                // prev2 is reused here to hold the point after next, so the same merge can be
                // checked on the other side.
                prev2 = link.GetPoint(eidx + 2);

                if (IsWithinResegmentingDistance(next, pointmid)) {
                  if (IsInLineOrtho(prev, pointmid, next, prev2, true) || IsInLineOrtho(prev, pointmid, next, prev2, false)) {
                    List<Point> pts = new List<Point>(link.Points);
                    // join the points that belong to the line:
                    if (IsInLineOrtho(prev, pointmid, next, prev2, true)) {//horizontal join;
                      pts[eidx - 1] = new Point(prev.X, (prev.Y + prev2.Y) / 2);
                      pts[eidx + 2] = new Point(prev2.X, (prev.Y + prev2.Y) / 2);
                    }
                    else {//vertical join
                      pts[eidx - 1] = new Point((prev.X + prev2.X) / 2, prev.Y);
                      pts[eidx + 2] = new Point((prev.X + prev2.X) / 2, prev2.Y);
                    }
                    //remove the midpoint that does not make sense anymore
                    pts.RemoveAt(eidx + 1);
                    pts.RemoveAt(eidx);
                    link.Points = pts;
                    link.InvalidateAdornments();
                  }
                }
              }
            }

          }
          else {//non-orthogonal
                // then the check is much simpler, just check if the midpoint is withing X distance of the line (from prev to next)...
            Point ptOUT;
            // Squared distances are compared to avoid a square root. With the default distance of
            // 3, the test is a squared distance under 9.
            if (Geo.NearestPointOnLine(prev.X, prev.Y, next.X, next.Y, pointmid.X, pointmid.Y, out ptOUT) && ptOUT.DistanceSquared(pointmid) < ResegmentingDistance * ResegmentingDistance) {
              List<Point> pts = new List<Point>(link.Points);
              // join the points that belong to the line:
              pts.RemoveAt(eidx);
              link.Points = pts;
              link.InvalidateAdornments();
            }
          }
        }

        diagram.InvalidateDocumentBounds();
        // Setting TransactionResult makes StopTransaction commit the transaction instead of
        // rolling it back.
        TransactionResult = Name;  // this tool made a change worthy of a transaction
        diagram.RaiseLinkReshaped(AdornedLink, _OriginalPoints);
      }
      StopTool();
    }
    private protected bool IsWithinResegmentingDistance(Point p1, Point p2) {
      // This is a per-axis box test, not a circular distance. Both |dx| and |dy| must be under the
      // limit, so the strict less-than means a limit of 0 never matches.
      return (Math.Abs(p1.X - p2.X) < ResegmentingDistance && Math.Abs(p1.Y - p2.Y) < ResegmentingDistance);
    }

    private protected bool IsInLineOrtho(Point a, Point b, Point c, Point d, bool horiz) {
      if (horiz) {
        // All three consecutive differences must be under the limit. The points may still drift,
        // by up to three times the limit in total.
        return (Math.Abs(a.Y - b.Y) < ResegmentingDistance && Math.Abs(b.Y - c.Y) < ResegmentingDistance && Math.Abs(c.Y - d.Y) < ResegmentingDistance);
      }
      else {
        return (Math.Abs(a.X - b.X) < ResegmentingDistance && Math.Abs(b.X - c.X) < ResegmentingDistance && Math.Abs(c.X - d.X) < ResegmentingDistance);
      }
    }

    #endregion // MouseEvents

    #endregion // Overriding Tool Methods

    #region --- Public/Internal Properties ---

    /// <summary>
    /// This property is used as the closest distance in order for a resegmenting handle to be automatically removed
    /// </summary>
    public double ResegmentingDistance  {
      get {
        return _ResegmentingDistance;
      }
      set {
        _ResegmentingDistance = value;
      }
    }


    #region ### Reshaping

    /// <summary>
    /// This method makes the adorned link, now stored in <see cref="AdornedLink"/>,
    /// change it shape in a well defined way.
    /// </summary>
    /// <remarks>
    /// The <paramref name="newPoint"/> is where the mouse has been dragged to get to. It may be deep inside
    /// this link if the user clicks/drags on an interior segment.
    /// This function uses the reshaping behavior of the <see cref="Handle"/> to decide which coordinates change.
    /// </remarks>
    /// <param name="newPoint">new document point of the point specified by the tool's <see cref="Handle"/>.</param>
    public virtual void Reshape(Point newPoint) {
      Link link = AdornedLink;
      // The point changes are bracketed by StartRoute and CommitRoute so the route is committed
      // once per reshape rather than after every SetPoint.
      link.StartRoute();
      int shandle = (int)Handle.SegmentIndex;
      ReshapingBehavior behavior = GetReshapingBehavior(Handle);

      if (link.IsOrthogonal) {
        if (shandle == link.FirstPickIndex + 1) {
          // first real point being dragged: always behavior1 or behavior2
          int pidx = link.FirstPickIndex + 1;
          if (behavior == ReshapingBehavior.Vertical) {
            // change the Y coordinate of the next point in the route to keep the first segment orthogonal to the first segment
            link.SetPoint(pidx, link.GetPoint(pidx - 1).X, newPoint.Y);
            // (change the X coordinate of the next point in the route to keep the orthogonality)
            link.SetPoint(pidx + 1, link.GetPoint(pidx + 2).X, newPoint.Y);
          }
          else if (behavior == ReshapingBehavior.Horizontal) {
            // change the X coordinate of the next point in the route to keep the first segment orthogonal to the first segment
            link.SetPoint(pidx, newPoint.X, link.GetPoint(pidx - 1).Y);
            // (change the Y coordinate of the next point in the route to keep the orthogonality)
            link.SetPoint(pidx + 1, newPoint.X, link.GetPoint(pidx + 2).Y);
          }
        }
        else if (shandle == link.LastPickIndex - 1) {
          // last real point being dragged: always behavior1 or behavior2
          int pidx = link.LastPickIndex - 1;
          if (behavior == ReshapingBehavior.Vertical) {
            // change the Y coordinate of the previous point in the route to keep the last segment orthogonal to the last segment
            link.SetPoint(pidx - 1, link.GetPoint(pidx - 2).X, newPoint.Y);
            // (change the X coordinate of the previous point in the route to keep the orthogonality)
            link.SetPoint(pidx, link.GetPoint(pidx + 1).X, newPoint.Y);
          }
          else if (behavior == ReshapingBehavior.Horizontal) {
            // change the X coordinate of the previous point in the route to keep the last segment orthogonal to the last segment
            link.SetPoint(pidx - 1, newPoint.X, link.GetPoint(pidx - 2).Y);
            // (change the Y coordinate of the previous point in the route to keep the orthogonality)
            link.SetPoint(pidx, newPoint.X, link.GetPoint(pidx + 1).Y);
          }
        }
        else {
          int idx = shandle;  // save index

          Point p = link.GetPoint(idx);
          Point prev = link.GetPoint(idx - 1);
          Point next = link.GetPoint(idx + 1);
          // The dragged point is a corner: vertical from prev and horizontal to next. Each
          // neighbor is moved or split so both segments remain axis-aligned after the drag.
          if (Geo.IsApprox(prev.X, p.X) && Geo.IsApprox(p.Y, next.Y)) { // these two segments form an angle
            if (Geo.IsApprox(prev.X, link.GetPoint(idx - 2).X) && !Geo.IsApprox(prev.Y, link.GetPoint(idx - 2).Y)) {
              // since the segment on the left/top is already orthogonal, let's skip over it
              link.InsertPoint(idx, newPoint.X, prev.Y);
              shandle++;
              idx++;
            }
            else {
              link.SetPoint(idx - 1, newPoint.X, prev.Y);
            }
            if (Geo.IsApprox(next.Y, link.GetPoint(idx + 2).Y) && !Geo.IsApprox(next.X, link.GetPoint(idx + 2).X)) {
              // since the segment on the right/bottom is already orthogonal, let's skip over it
              link.InsertPoint(idx + 1, next.X, newPoint.Y);
            }
            else {
              link.SetPoint(idx + 1, next.X, newPoint.Y);
            }
          }
          else if (Geo.IsApprox(prev.Y, p.Y) && Geo.IsApprox(p.X, next.X)) {
            if (Geo.IsApprox(prev.Y, link.GetPoint(idx - 2).Y) && !Geo.IsApprox(prev.X, link.GetPoint(idx - 2).X)) {
              link.InsertPoint(idx, prev.X, newPoint.Y);
              shandle++;
              idx++;
            }
            else {
              link.SetPoint(idx - 1, prev.X, newPoint.Y);
            }
            if (Geo.IsApprox(next.X, link.GetPoint(idx + 2).X) && !Geo.IsApprox(next.Y, link.GetPoint(idx + 2).Y)) {
              link.InsertPoint(idx + 1, newPoint.X, next.Y);
            }
            else {
              link.SetPoint(idx + 1, newPoint.X, next.Y);
            }
          }
          else if (Geo.IsApprox(prev.X, p.X) && Geo.IsApprox(p.X, next.X)) {
            if (Geo.IsApprox(prev.X, link.GetPoint(idx - 2).X) && !Geo.IsApprox(prev.Y, link.GetPoint(idx - 2).Y)) {
              link.InsertPoint(idx, newPoint.X, prev.Y);
              shandle++;
              idx++;
            }
            else {
              link.SetPoint(idx - 1, newPoint.X, prev.Y);
            }
            if (Geo.IsApprox(next.X, link.GetPoint(idx + 2).X) && !Geo.IsApprox(next.Y, link.GetPoint(idx + 2).Y)) {
              link.InsertPoint(idx + 1, newPoint.X, next.Y);
            }
            else {
              link.SetPoint(idx + 1, newPoint.X, next.Y);
            }
          }
          else if (Geo.IsApprox(prev.Y, p.Y) && Geo.IsApprox(p.Y, next.Y)) {
            if (Geo.IsApprox(prev.Y, link.GetPoint(idx - 2).Y) && !Geo.IsApprox(prev.X, link.GetPoint(idx - 2).X)) {
              link.InsertPoint(idx, prev.X, newPoint.Y);
              shandle++;
              idx++;
            }
            else {
              link.SetPoint(idx - 1, prev.X, newPoint.Y);
            }
            if (Geo.IsApprox(next.Y, link.GetPoint(idx + 2).Y) && !Geo.IsApprox(next.X, link.GetPoint(idx + 2).X)) {
              link.InsertPoint(idx + 1, next.X, newPoint.Y);
            }
            else {
              link.SetPoint(idx + 1, next.X, newPoint.Y);
            }
          }
          // change the X and Y coordinates of this Point
          Handle.SegmentIndex = shandle;
          link.SetPoint(shandle, newPoint.X, newPoint.Y);
        }
      }
      else {  // non-orthogonal
              // The moving of the mouse determines where the point is actually going to be.
        link.SetPoint(shandle, newPoint.X, newPoint.Y);

        // Now, check if any of the end points is connected to a port, and needs to be readjusted in order to point at
        // some edge of the port.
        Node fromnode = link.FromNode;
        GraphObject fromport = link.FromPort;


        if (fromnode != null) {
          Node fromVis = fromnode.FindVisibleNode();
          // If the node is hidden inside a collapsed group, the visible node and its port stand in
          // for it.
          if (fromVis != null && fromVis != fromnode) {
            fromnode = fromVis;
            fromport = fromnode.Port;
          }
        }
        // Only when the second point moves is the start recomputed. It is recomputed only when the
        // from spot is unspecified, so the end keeps aiming at the port's edge toward the new
        // point.
        if (shandle == 1) {
          if (link.ComputeSpot(true, fromport).IsNoSpot()) {
            Point fromcen = fromport.GetDocumentPoint(Spot.Center);
            Point frompt = link.GetLinkPointFromPoint(fromnode, fromport, fromcen, newPoint, true);
            link.SetPoint(0, frompt.X, frompt.Y);
          }
        }

        Node tonode = link.ToNode;
        GraphObject toport = link.ToPort;
        if (tonode != null) {
          Node toVis = tonode.FindVisibleNode();
          if (toVis != null && toVis != tonode) {
            tonode = toVis;
            toport = tonode.Port;
          }
        }
        // This mirrors the start case for the point next to the last one.
        if (shandle == link.PointsCount - 2) {
          if (link.ComputeSpot(false, toport).IsNoSpot()) {
            Point tocen = toport.GetDocumentPoint(Spot.Center);
            Point topt = link.GetLinkPointFromPoint(tonode, toport, tocen, newPoint, false);
            link.SetPoint(link.PointsCount - 1, topt.X, topt.Y);
          }
        }
      }
      link.CommitRoute();
    }

    /// <summary>
    /// Compute based on the handle with which the user reshaped the link,
    /// taking into account the handle's reshaping behavior.
    /// </summary>
    /// <param name="p"> a fresh point from mouse-move event.</param>
    public virtual Point ComputeReshape(Point p) {
      Link link = AdornedLink;
      int shandle = (int)Handle.SegmentIndex;
      // A Vertical handle keeps its current X and takes only the mouse Y; Horizontal does the
      // reverse. Example: a point at (50,20) with the mouse at (80,35) gives (50,35) for Vertical.
      switch (GetReshapingBehavior(Handle)) {
        case ReshapingBehavior.All:
          return p;
        case ReshapingBehavior.Vertical:
          Point pv = link.GetPoint(shandle);
          return new Point(pv.X, p.Y);
        case ReshapingBehavior.Horizontal:
          Point ph = link.GetPoint(shandle);
          return new Point(p.X, ph.Y);
        case ReshapingBehavior.None:
        default:
          // no changes whatsoever
          return link.GetPoint(shandle);
      }
    }

    /// <summary>
    /// This read-only property returns the original document point for the adorned link when the tool started.
    /// </summary>
    public Point? OriginalPoint {
      get {
        return _OriginalPoint;
      }
    }


    /// <summary>
    /// This read-only property returns the original document points for the adorned link when the tool started.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<Point> OriginalPoints {
      get {
        return _OriginalPoints;
      }
    }

    #endregion // Reshaping
    #endregion //  Public/internal properties

    #region --- Private Fields ---

    private GraphObject _HandleArchetype;
    private GraphObject _MidHandleArchetype;
    private double _ResegmentingDistance;
    private GraphObject _Handle;
    private Link _AdornedLink;
    private Point? _OriginalPoint;
    private List<Point> _OriginalPoints;
    #endregion //  Private fields
  }
}
