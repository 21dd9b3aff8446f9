using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;

namespace Northwoods.Go.Tools {

  // A DraggingTool supports the moving and copying of the Parts in the selection.
  // It handles drag-and-drop either internal or external to the diagram.
  //
  // This tool is normally started when a mouse-move event occurs within the bounds of a draggable Part.
  // In order to determine this, this tool calls <see cref="Part.CanMove"/> or <see cref="Part.CanCopy"/>.
  // If either of those predicates returns true, this tool will be able to start running
  // if it is also the diagram's `CurrentTool` and the diagram allows moving or copying all the selected objects.
  public class DraggingTool : Tool {

    public DraggingTool() : base() {
      Name = "Dragging";
    }

    // ---- properties

    // This read/write property determines whether the dragging tool treats the Control key
    // as a request to copy the dragged parts instead of moving them.
    // <p>
    // This defaults to true.
    // Modifying this property does not raise any events.
    private bool _IsCopyEnabled = true;
    public bool IsCopyEnabled {
      get { return _IsCopyEnabled; }
      set { _IsCopyEnabled = value; }
    }
    // A read/write property that controls whether copying will extend any effective collection of Parts.
    // If true, the copied parts are the dragged parts; otherwise only the selection is copied.
    private bool _CopiesEffectiveCollection = true;
    public bool CopiesEffectiveCollection {
      get { return _CopiesEffectiveCollection; }
      set { _CopiesEffectiveCollection = value; }
    }
    // A read-write property that holds properties that control dragging.
    private DraggingOptions _DragOptions = new DraggingOptions();
    public DraggingOptions DragOptions {
      get { return _DragOptions; }
      set { _DragOptions = value; }
    }
    // A read/write property that controls whether a drag is limited to positions that align
    // with the GridSnapCellSize and GridSnapCellSpot.
    public bool IsGridSnapEnabled {
      get { return DragOptions.IsGridSnapEnabled; }
      set { DragOptions.IsGridSnapEnabled = value; }
    }
    // A read-write property that controls whether complex link routes are computed
    // while the drag is ongoing or only after the drag has completed.
    // The default value is true.
    private bool _IsComplexRoutingRealtime = true;
    public bool IsComplexRoutingRealtime {
      get { return _IsComplexRoutingRealtime; }
      set { _IsComplexRoutingRealtime = value; }
    }
    // A read/write property that controls whether the grid snapping takes effect during dragging or just when mouse-up.
    public bool IsGridSnapRealtime {
      get { return DragOptions.IsGridSnapRealtime; }
      set { DragOptions.IsGridSnapRealtime = value; }
    }
    // A read/write property that specifies the Size of each cell when GridSnapping is enabled.
    public Size GridSnapCellSize {
      get { return DragOptions.GridSnapCellSize; }
      set {
        if (DragOptions.GridSnapCellSize != value) {
          DragOptions.GridSnapCellSize = value;
        }
      }
    }
    // A read/write property that specifies which Spot in each grid cell to use as the point for snapping to.
    public Spot GridSnapCellSpot {
      get { return DragOptions.GridSnapCellSpot; }
      set {
        if (DragOptions.GridSnapCellSpot != value) {
          DragOptions.GridSnapCellSpot = value;
        }
      }
    }
    // A read/write property that specifies a fixed document point for the focus/orgin of the grid.
    public Point GridSnapOrigin {
      get { return DragOptions.GridSnapOrigin; }
      set {
        if (DragOptions.GridSnapOrigin != value) {
          DragOptions.GridSnapOrigin = value;
        }
      }
    }
    // If this is true, it is possible to drag a link by itself, perhaps causing it to relink to a different node.
    public bool DragsLink {
      get { return DragOptions.DragsLink; }
      set { DragOptions.DragsLink = value; }
    }
    // If this is true, it is possible to drag an parent/child tree by itself, independently of any other or surrounding nodes and links.
    public bool DragsTree {
      get { return DragOptions.DragsTree; }
      set { DragOptions.DragsTree = value; }
    }
    // This read/write property specifies the name of the cursor to show when a dragged object will be added by a mouse-up.
    // This defaults to "copy".
    private string _CopyCursor = "copy";
    public string CopyCursor {
      get { return _CopyCursor; }
      set { _CopyCursor = value; }
    }
    // This read/write property specifies the name of the cursor to show when dragging something around the diagram will move it.
    // This defaults to the empty string, which shows the default cursor.
    private string _MoveCursor = "";
    public string MoveCursor {
      get { return _MoveCursor; }
      set { _MoveCursor = value; }
    }
    // This read/write property specifies the name of the cursor to show when the mouse is about to be released but that action would not drop anything.
    // This defaults to "no-drop".
    private string _NodropCursor = "no-drop";
    public string NodropCursor {
      get { return _NodropCursor; }
      set { _NodropCursor = value; }
    }

    // ---- methods & internal variables

    // This read/write property holds onto the first Part that is being dragged.
    private Part _CurrentPart;
    public Part CurrentPart {
      get { return _CurrentPart; }
      set { _CurrentPart = value; }
    }
    // This read/write property holds the map of copied parts (if any)
    // if Copies or DragOuts are being done.
    // The keys are the copied parts (including links) and the values are
    // DraggingInfo instances holding the current LOCATION of the corresponding part.
    private IDictionary<Part, DraggingInfo> _CopiedParts;
    public IDictionary<Part, DraggingInfo> CopiedParts {
      get { return _CopiedParts; }
      set { _CopiedParts = value; }
    }
    // This read/write property holds the map of parts being dragged or copied.
    // The keys are the parts (including links) and the values are
    // DraggingInfo instances holding the starting LOCATION of the corresponding part.
    private IDictionary<Part, DraggingInfo> _DraggedParts;
    public IDictionary<Part, DraggingInfo> DraggedParts {
      get { return _DraggedParts; }
      set { _DraggedParts = value; }
    }
    // A read-only property that returns any copied parts (if Copies or DragOuts are being perfromed) or the dragged parts.
    // This normally includes the values in the <see cref="DraggedParts"/> property.
    [Undocumented]
    public IEnumerable<Part> DraggingParts {
      get {
        if (CopiedParts != null) {
          return new HashSet<Part>(CopiedParts.Keys);
        }
        if (DraggedParts != null) {
          return new HashSet<Part>(DraggedParts.Keys);
        }
        return _EmptySet;
      }
    }
    private readonly IEnumerable<Part> _EmptySet = Enumerable.Empty<Part>();

    // ---- dragging a link

    // A non-public read-only property that returns any Link that was found to be dragged at the beginning
    // of the drag.
    internal Link DraggedLink {
      get { return Diagram.DraggedLink; }
      set { Diagram.DraggedLink = value; }
    }

    // The RelinkingTool used to reconnect a dragged link.
    private RelinkingTool _RelinkingTool;

    // ---- internal variables

    // This non-public read/write property says whether the user is trying to drag-out dragged or copied parts,
    // in preparation for moving dragged or copied parts to another diagram.
    private bool _IsDragOutStarted;
    internal bool IsDragOutStarted {
      get { return _IsDragOutStarted; }
      set { _IsDragOutStarted = value; }
    }

    // Whether the dragged parts have been dropped.
    private bool _Dropped;
    // The element that the mouse was last dragged over.
    private GraphObject _LastElement;
    // The diagram's position at the start of the drag.
    private Point _StartPanelPoint = new Point(double.NaN, double.NaN);
    // The elements, from innermost outward, that the mouse is currently dragging over.
    private readonly List<GraphObject> _DragOverStack = new List<GraphObject>();

    // ---- properties
    // A read/write property that holds the document point at which dragging or copying during mouse-down
    // started or the last mouse-move.
    private Point _StartPoint;
    public Point StartPoint {
      get { return _StartPoint; }
      set {
        if (_StartPoint != value) {
          _StartPoint = value;
        }
      }
    }
    // This read/write property specifies how long the it takes for a touch outside a Part to initiate a rubber-band selection.
    private TimeSpan _Delay = TimeSpan.FromMilliseconds(100);
    public TimeSpan Delay {
      get { return _Delay; }
      set { _Delay = value; }
    }

    // Remembers the layout's IsRealtime value, to be restored when the tool is deactivated.
    private bool? _WasLayoutRealtime = true;

    // A non-public property that holds a List of DraggingTools that have been used in SimulatedDragEnters and SimulatedDragOvers,
    // which need to be cleaned up at SimulatedDragLeaves and at deactivation.
    internal static List<DraggingTool> _DraggedOverTools = new List<DraggingTool>();

    internal static DraggingTool? _Source = null; // non-null: the (dragging) tool that started a drag-out.
    internal static Diagram? _CurrentDiagram = null; // non-null: the diagram that has most recently been dragged over by a drag-out.

    // ---- internal mouse-event methods

    // see if any part should start dragging
    public override bool CanStart() {
      if (!IsEnabled) return false;
      var diagram = Diagram;
      if (diagram.IsReadOnly && !diagram.AllowDragOut) return false;
      if (!diagram.AllowMove && !diagram.AllowCopy && !diagram.AllowDragOut) return false;
      if (!diagram.AllowSelect) return false;
      var e = diagram.LastInput;
      if (!e.Left) return false;  // handle only left button
      if (diagram.CurrentTool != this) {  // if !isBeyondDragSize, don't start yet
        // If another tool is current, this tool waits until the pointer has moved beyond the drag
        // size, so a plain click is not turned into a drag.
        if (!IsBeyondDragSize()) return false;
        // not too soon, for touches -- to allow for tap-press
        if (e.IsTouchEvent && e.Timestamp - diagram.FirstInput.Timestamp < Delay) return false;
      }
      // also check to see if some Part can indeed be dragged at the starting point; if not, don't start dragging
      return (FindDraggablePart() != null);
    }

    // This method returns the Part that can be dragged at the current diagram's FirstInput.DocumentPoint.
    public virtual Part? FindDraggablePart() {
      var diagram = Diagram;
      Part? part = diagram.FindPartAt(diagram.FirstInput.DocumentPoint);
      while (part != null && !part.CanSelect()) part = part.ContainingGroup;
      if (part != null) {
        if (part.CanMove() || part.CanCopy()) return part;
      }
      return null;
    }

    // this takes care of selecting, resetting CurrentPart, and calling RaiseChangingSelection and RaiseChangedSelection
    public override void StandardMouseSelect() {
      var diagram = Diagram;
      if (!diagram.AllowSelect) return;
      Part? part = diagram.FindPartAt(diagram.FirstInput.DocumentPoint);
      if (part == null) return;
      // maybe drag a single selected member of the selection of one of its containing groups
      while (part != null && !part.CanSelect()) part = part.ContainingGroup;
      CurrentPart = part;
      if (CurrentPart != null && !CurrentPart.IsSelected) {
        diagram.RaiseChangingSelection(diagram.Selection);
        var e = diagram.LastInput;
        if (!e.Control && !e.Shift) diagram.ClearSelection(true);
        CurrentPart.IsSelected = true;
        diagram.RaiseChangedSelection(diagram.Selection);
      }
    }

    // While active this tool captures mouse events and ensures that the dragged parts move with the mouse.
    public override void DoActivate() {
      var diagram = Diagram;
      _LastElement = null;
      if (CurrentPart == null) StandardMouseSelect();
      // non-null CurrentPart means it's a draggable Part
      var part = CurrentPart;
      if (part == null || (!part.CanMove() && !part.CanCopy())) return;
      diagram.CacheGroupExternalLinks(true);
      _Source = null;
      IsActive = true;
      _StartPanelPoint = diagram.Position;
      _CheckForDraggedLink(diagram.Selection);
      // when not dragging across diagrams, restart this list
      _DragOverStack.Clear();
      diagram.AnimationManager.StopAnimation(false);
      DraggedParts = ComputeEffectiveCollection(diagram.Selection, DragOptions);
      // The layout's real-time setting is saved here and restored in DoDeactivate; this pair must
      // stay matched or layouts stay switched off after the drag.
      _WasLayoutRealtime = Diagram.Layout.IsRealtime;
      Diagram.Layout.IsRealtime = false;  // don't do any layouts during the drag
      diagram.SkipsBoundsUpdates = true;
      {
        // if we might have to do expensive anti-aliasing, due to numerous/large shapes with costly rendering,
        // set temporaryPixelRatio to 1 to avoid performance hit
        var tempPixelRatioHint = diagram.GetRenderingHint("temporaryPixelRatio");
        // The temporary pixel ratio is enabled only when the rendering hint is set and the average
        // time per frame is above 30, so fast diagrams keep full-resolution rendering during the
        // drag.
        if (tempPixelRatioHint is bool b && b && diagram.AvgSpf > 30) {
          diagram.EnableTempPixelRatio();
        }
      }
      // Routing of the dragged links is suspended for the whole drag and resumed in DoDeactivate,
      // which also copes with a null DraggedParts.
      diagram._SuspendRouting(DraggedParts);
      StartTransaction("Drag");
      StartPoint = diagram.FirstInput.DocumentPoint;
      diagram.IsMouseCaptured = true;
      if (diagram.AllowDragOut) {
        // A drag-out makes this tool the static _Source and sets _CurrentDiagram before anything
        // else happens, so the simulated events in other diagrams can find it.
        DoDragOut();
      }
    }
    
    // Determine whether any of the selected parts can be dragged or whether an existing Link is to be dragged.
    private void _CheckForDraggedLink(IEnumerable<Part> parts) {
      if (DragsLink) {
        var diagram = Diagram;
        if (!diagram.AllowRelink) return;
        // Only a single selected Link in a graph-links model can be relinked by dragging; any
        // other selection clears DraggedLink and the relinking tool.
        if (diagram.Model is IGraphLinksModel && parts.Count() == 1 && parts.First() is Link) {
          DraggedLink = parts.First() as Link;
          if (DraggedLink.CanRelinkFrom() && DraggedLink.CanRelinkTo()) {
            // hide the regular link adornment while relinking
            DraggedLink.ClearAdornments();
          }
          _RelinkingTool = diagram.ToolManager.FindTool("Relinking") as RelinkingTool;
          // If the tool manager has no "Relinking" tool, a private RelinkingTool is made so that
          // ports can still be found and validated.
          if (_RelinkingTool == null) _RelinkingTool = new RelinkingTool { Diagram = diagram };
          _RelinkingTool.OriginalLink = DraggedLink;  // MouseMove calls DoMouseMoveOnOriginalLink as needed
        } else {
          DraggedLink = null;
          _RelinkingTool = null;
        }
      }
    }

    // Find all of the parts that this tool might want to move or copy.
    // The result may include Links as well as Nodes.
    // This is computed by the diagram's CommandHandler using the given options.
    public virtual IDictionary<Part, DraggingInfo> ComputeEffectiveCollection(IEnumerable<Part> parts, DraggingOptions options) {
      return Diagram.CommandHandler.ComputeEffectiveCollection(parts, options);
    }

    // Constructs a new DraggingInfo holding the given point.
    private DraggingInfo _NewDraggingInfo(Point? p = null) {
      if (p.HasValue) {
        var point = p.GetValueOrDefault();
        if (IsGridSnapEnabled) {
          // With grid snapping on, each coordinate is rounded to three decimal places, e.g.
          // 10.12345 becomes 10.123, so tiny floating-point errors do not move a part into the
          // neighbouring grid cell.
          return new DraggingInfo(new Point(Math.Round(point.X * 1000) / 1000, Math.Round(point.Y * 1000) / 1000));
        }
        return new DraggingInfo(point);
      }
      return new DraggingInfo(Point._Origin);
    }

    private static Rect ComputeLocations(IEnumerable<Part> nodes) {
      double minx = double.PositiveInfinity;
      double miny = minx;
      double maxx = double.NegativeInfinity;
      double maxy = maxx;
      foreach (var n in nodes) {
        if (!n.IsVisible()) continue;
        Point pos = n.Location;
        double px = pos.X;
        double py = pos.Y;
        // Nodes with a NaN location coordinate are skipped so that they cannot spoil the bounds.
        if (double.IsNaN(px) || double.IsNaN(py)) continue;
        if (px < minx) minx = px;
        if (py < miny) miny = py;
        if (px > maxx) maxx = px;
        if (py > maxy) maxy = py;
      }
      // If no node is visible with a real location, an empty rectangle at the origin is returned
      // instead of an infinite one.
      if (minx == double.PositiveInfinity) return new Rect(0, 0, 0, 0);
      return new Rect(minx, miny, maxx - minx, maxy - miny);
    }

    public override void DoDeactivate() {
      IsActive = false;
      var diagram = Diagram;
      diagram.Layout.IsRealtime = _WasLayoutRealtime;
      diagram.CacheGroupExternalLinks(false);
      // Reduce memory footprint by not caching these Parts after finishing or canceling a drag.
      // This happens even if somehow DoDeactivate is called when the tool is not active.
      diagram.StopAutoScroll();
      _StopEnterLeave();
      diagram._ResumeRouting(DraggedParts); // handles null argument too
      _LastElement = null;
      CurrentPart = null;
      DraggedParts = null;
      IsDragOutStarted = false;
      _Dropped = false;
      CleanUpDraggingTool();
      _CleanUpDraggedLink();
      _StartPanelPoint = new Point(double.NaN, double.NaN);
      if (_CurrentDiagram != null) {
        _CurrentDiagram.CurrentCursor = "";
      }
      _CurrentDiagram = null;
      _Source = null;
      // Copies left over from a control-drag-out that was never dropped are removed here; this
      // runs after _Source has been cleared.
      RemoveCopies(); // control-drag-out was not dropped
      diagram.IsMouseCaptured = false;
      diagram.CurrentCursor = "";
      diagram.SkipsBoundsUpdates = false;
      StopTransaction();
      diagram.DisableTempPixelRatio(true);
    }

    // Overridden to also optimize the transaction.
    public override bool StopTransaction() {
      var diagram = Diagram;
      var done = base.StopTransaction();
      if (done && diagram.UndoManager.TransactionToUndo != null) {
        // Optimizing the committed transaction merges the many per-mouse-move changes to the same
        // properties, so a single drag is undone as one compact step.
        diagram.UndoManager.TransactionToUndo.Optimize();
      }
      return done;
    }

    // make it so that nothing is still highlighted
    private void _StopEnterLeave() {
      var diagram = Diagram;
      var oldskips = diagram.SkipsUndoManager;
      // Drag-leave handlers called during cleanup may change the model, so those changes are kept
      // out of the undo history.
      diagram.SkipsUndoManager = true;
      var e = diagram.LastInput;
      EnterDragOverStack(e, null);
      diagram.SkipsUndoManager = oldskips;
      _DragOverStack.Clear();
    }

    internal void _SourceCancel() {
      RemoveCopies(); // This tool set the drag-source's dragged ("dragging") objects' positions
      // This is called on the source tool while another diagram is the one being dragged over;
      // calling StopTool here would end the whole drag-out.
      _RestoreOriginalLocations();  // But do not StopTool(), because this tool is NOT the current tool
      var diagram = Diagram;
      if (_StartPanelPoint.IsReal()) diagram.Position = _StartPanelPoint;
      diagram.StopAutoScroll();
    }

    public override void DoCancel() {
      RemoveCopies();
      _RestoreOriginalLocations();
      var diagram = Diagram;
      if (_StartPanelPoint.IsReal()) diagram.Position = _StartPanelPoint;
      StopTool();
    }

    // While this tool is active, typing the Escape (short = "ESCAPE") key aborts the drag and reverts to the state
    // before the tool started.
    public override void DoKeyDown() {
      var diagram = Diagram;
      var e = diagram.LastInput;
      if (!IsActive) return;
      if (e.Key == "ESCAPE") {
        DoCancel();
      } else if (e.Key != diagram.PreviousInput.Key) {
        // A modifier key that toggles, such as Control, can switch between copying and moving
        // without any pointer motion, so the drag is reevaluated; repeats of the same key are
        // ignored.
        DoMouseMove();  // for any non-Escape key, update any cursor or selection adornment
      }
    }

    public override void DoKeyUp() {
      if (!IsActive) return;
      DoMouseMove();  // update any cursor or selection adornment
    }

    // ---- copying

    // Make temporary or undoable copies of the dragged parts, positioned where the originals are.
    private void AddCopies(bool undoable) {
      if (CopiedParts != null) return;
      var diagram = Diagram;
      if (undoable) {
        if (diagram.IsReadOnly || diagram.IsModelReadOnly) return;
      }
      if (DraggedParts == null) return;
      var um = diagram.UndoManager;
      if (um.IsEnabled && um.IsInTransaction) {
        if (um.CurrentTransaction != null && um.CurrentTransaction.Changes.Count > 0) {
          // Location changes already recorded in this transaction belong to the move that is being
          // abandoned, so the transaction is rolled back and reopened before copies are made;
          // otherwise undoing the copy would also replay the partial move.
          diagram.UndoManager.RollbackTransaction();
          diagram.StartTransaction("Drag");
        }
      } else {
        // With no undoable transaction to roll back, the originals are put back by hand so that
        // the copies start where the originals were before the drag.
        _RestoreOriginalLocations();
      }
      // Temporary copies made during a mouse-move are neither recorded for undo nor placed in the
      // model's normal layers; only the copies made at mouse-up (undoable = true) become real
      // changes.
      diagram.SkipsUndoManager = !undoable;
      diagram.PartManager.AddsToTemporaryLayer = !undoable;
      // Resetting StartPoint to the mouse-down point makes the next MoveCollection offset the
      // copies by the whole drag distance, since they were just placed at the originals'
      // locations.
      StartPoint = diagram.FirstInput.DocumentPoint;
      IEnumerable<Part> coll = diagram.Selection;
      if (CopiesEffectiveCollection) coll = DraggedParts.Keys;
      var copies = diagram.CopyParts(coll, diagram, true);
      var map = new Dictionary<Part, DraggingInfo>();
      foreach (var kvp in DraggedParts) {
        var part = kvp.Key;
        if (part.IsNodeLike() && part.CanCopy()) {
          // Every dragged part was passed to CopyParts when CopiesEffectiveCollection is true;
          // when it is false only the selection was copied, so the dictionary returned by
          // CopyParts may not hold the part.
          copies.TryGetValue(part, out var copy);
          if (copy != null) {
            copy.Location = part.Location;
            copy.EnsureBounds();
            map[copy] = _NewDraggingInfo(copy.Location);
          }
        }
      }
      foreach (var kvp in copies) {
        var copy = kvp.Value;
        if (copy is Link && copy.CanCopy()) {
          // Link entries hold an offset rather than a location, so a copied link starts at the
          // zero offset.
          map[copy] = _NewDraggingInfo();
        }
      }
      CopiedParts = map;
      _CheckForDraggedLink(map.Keys);
      if (DraggedLink != null) {
        var link = DraggedLink;
        var r = link.RouteBounds;
        // A single copied link is recentred on the start point: its route-bounds centre is moved
        // onto StartPoint, e.g. a route centred at (50,50) with StartPoint (80,60) is shifted by
        // (30,10).
        link.MovePoints(StartPoint.X - (r.X + r.Width / 2), StartPoint.Y - (r.Y + r.Height / 2));
      }
      DoUpdateCursor(null);
    }

    // Remove any copies made by AddCopies.
    private void RemoveCopies() {
      var diagram = Diagram;
      if (CopiedParts != null) {
        diagram.RemoveParts(CopiedParts.Keys, false);
        CopiedParts = null;
        if (DraggedParts != null) {
          foreach (var kvp in DraggedParts) {
            // Link values in DraggedParts are offsets accumulated while moving; once the copies
            // are gone the originals are no longer displaced, so those offsets are reset to zero.
            if (kvp.Key is Link) kvp.Value.Point = new Point(0, 0);
          }
        }
        DoUpdateCursor(null);
      }
      // These two flags are reset even when there were no copies, so every exit from copy mode
      // leaves undo recording and normal layering switched back on.
      diagram.SkipsUndoManager = false;
      diagram.PartManager.AddsToTemporaryLayer = false;
      StartPoint = diagram.FirstInput.DocumentPoint;
    }

    private void _CleanUpDraggedLink() {
      if (DraggedLink != null) {
        if (DragsLink && _RelinkingTool != null) {
          _RelinkingTool.StopDraggingMouseMove();
          _RelinkingTool.OriginalLink = null;
        }
        DraggedLink = null;
        _RelinkingTool = null;
      }
    }

    // Move the given parts by the distance the mouse has moved since StartPoint.
    private void MoveCollection(IDictionary<Part, DraggingInfo> parts, bool check) {
      var diagram = Diagram;
      var start = StartPoint;
      var pt = diagram.LastInput.DocumentPoint;
      MoveParts(parts, pt.Subtract(start), check);
      var tempPixelRatioHint = diagram.GetRenderingHint("temporaryPixelRatio");
      if (tempPixelRatioHint is bool b && b && !diagram._TempPixelRatio.HasValue && diagram.AvgSpf > 30) {
        diagram.EnableTempPixelRatio();
        diagram.RedrawLater();
      }
    }

    // Move a collection of Parts by a given offset.
    public virtual void MoveParts(IDictionary<Part, DraggingInfo> parts, Point offset, bool check = false) {
      var diagram = Diagram;
      if (diagram != null) {
        diagram.MoveParts2(parts, offset, DragOptions, check);
      }
    }

    // Put the dragged parts back where they were when the drag started.
    private void _RestoreOriginalLocations() {
      if (DraggedParts == null) return;
      var diagram = Diagram;
      foreach (var kvp in DraggedParts) {
        var part = kvp.Key;
        if (part.IsNodeLike()) part.Location = kvp.Value.Point;
      }
      foreach (var kvp in DraggedParts) {
        var part = kvp.Key;
        if (part is Link link && link.SuspendsRouting) {
          var offset = kvp.Value.Point;
          // The link's entry is reset to a zero offset at the same time that the accumulated
          // offset is undone, so a later restore does not move the link a second time.
          DraggedParts[part] = _NewDraggingInfo();
          link.MovePoints(-offset.X, -offset.Y);
        }
      }
      // Forces the restored locations to be applied at once, so a cancel or a switch to copy mode
      // is shown without waiting for the next update.
      diagram.Immediate();
    }

    // ---- dragging over and dropping onto elements

    // True if the element should be ignored when looking for what is being dragged over.
    private bool _IsDraggedElement(GraphObject obj) {
      if (obj == null) return true;
      var part = obj.Part;
      if (part == null) return true;
      if (part is Adornment) return true;
      if (part.Layer.IsTemporary) return true;
      if (DraggedParts != null && DraggedParts.ContainsKey(part)) return true;
      if (CopiedParts != null && CopiedParts.ContainsKey(part)) return true;
      return false;
    }

    private void InternalDragOver(Point pt) {
      var diagram = Diagram;
      if (DragsLink) {
        if (DraggedLink != null) {
          // The dragged link is detached from both ends on each move so that the nearest valid
          // ports can be found again from its current end points.
          DraggedLink.FromNode = null;
          DraggedLink.ToNode = null;
        }
        _UpdateDraggedLinkOverPorts(false);
      }
      var elt = FindDragOverElement(pt);
      var e = diagram.LastInput;
      e.TargetElement = elt;
      DoUpdateCursor(elt);
      var oldskips = diagram.SkipsUndoManager;
      var called = false;
      try {
        diagram.SkipsUndoManager = true;
        called = EnterDragOverStack(e, elt);
        // An event handler may have stopped the tool; when it is inactive and there is no drag-out
        // source, the remaining steps are skipped.
        if (!IsActive && _Source == null) return;
        var part = elt?.Part;
        // The diagram-level drag-over handler runs when nothing is under the pointer, or, when the
        // diagram handles drag-drop for top-level parts, when a top-level non-group part is under
        // it.
        if (part == null || (diagram.HandlesDragDropForTopLevelParts && part.IsTopLevel && !(part is Group))) {
          var dragOver = diagram.MouseDragOver;
          if (dragOver != null) {
            dragOver(e);
            called = true;
          }
        }
        if (!IsActive && _Source == null) return;
        DoDragOver(pt, elt);
        if (!IsActive && _Source == null) return;
      } finally {
        diagram.SkipsUndoManager = oldskips;
        // Immediate runs only when a handler was called, because only then may visible state have
        // changed.
        if (called) diagram.Immediate();
      }
      _LastElement = elt;
      if (!diagram.IsReadOnly) {
        if (diagram.AllowMove || diagram.AllowCopy) {
          if (diagram.AllowHorizontalScroll || diagram.AllowVerticalScroll) {
            diagram.DoAutoScroll(e.ViewPoint);
          }
        }
      }
    }

    // Find the element at the given point that is not being dragged.
    [Undocumented]
    protected virtual GraphObject FindDragOverElement(Point pt) {
      return Diagram.FindElementAtNoTemp<GraphObject>(pt, null, o => !_IsDraggedElement(o));
    }

    internal override void DoUpdateCursor(GraphObject obj) {
      var diagram = Diagram;
      if (obj == null || _LastElement != obj) {
        // When the current tool is not active the copy cursor is shown, so a drag coming in from
        // another diagram shows "copy".
        if (!Diagram.CurrentTool.IsActive || MayCopy()) {
          diagram.CurrentCursor = CopyCursor;
        } else if (MayMove()) {
          diagram.CurrentCursor = MoveCursor;
        } else if (MayDragOut()) {
          diagram.CurrentCursor = NodropCursor;
        }
      }
    }

    // Call MouseDragLeave on the elements that are no longer dragged over and
    // MouseDragEnter on the new element and its containing panels and groups.
    // Returns true if any event handler was called.
    private bool EnterDragOverStack(InputEvent e, GraphObject curr) {
      var called = false;
      var count = _DragOverStack.Count;
      var prev = count > 0 ? _DragOverStack[0] : null;
      // The stack runs from the innermost element outward, so comparing only its first entry is
      // enough to tell whether the element under the pointer has changed.
      if (curr == prev) return false;
      e.Handled = false;
      for (var i = 0; i < count; i++) {
        var left = _DragOverStack[i];
        var leave = left.MouseDragLeave;
        if (leave != null) {
          leave(e, left, curr);
          called = true;
          // A handler that sets Handled stops the event from bubbling out to the enclosing panels
          // and groups.
          if (e.Handled) break;
        }
      }
      _DragOverStack.Clear();
      // A leave handler may have ended the tool, so no enter events are raised after that.
      if (!IsActive && _Source == null) return called;
      if (curr == null) return called;
      e.Handled = false;
      for (var obj = curr; obj != null; obj = FindPanelOrGroup(obj)) {
        _DragOverStack.Add(obj);
      }
      count = _DragOverStack.Count;
      for (var i = 0; i < count; i++) {
        var entered = _DragOverStack[i];
        var enter = entered.MouseDragEnter;
        if (enter != null) {
          enter(e, entered, prev);
          called = true;
          if (e.Handled) break;
        }
      }
      return called;
    }

    internal static bool IsInPanelOrGroup(GraphObject obj, GraphObject panel) {
      if (obj == null) return false;
      if (obj == panel) return true;
      if (obj.IsContainedBy(panel)) return true;
      // A group that handles drag-drop for its members counts as containing any member part, not
      // only its own visual children.
      if (panel is Group group && !(obj is Group) && group.HandlesDragDropForMembers && obj.Part.IsMemberOf(group)) return true;
      return false;
    }

    private static Panel FindPanelOrGroup(GraphObject obj) {
      var panel = obj.Panel;
      if (panel != null) return panel;
      // Only non-group parts climb to their containing group here, and only when that group
      // handles drag-drop for its members.
      if (obj is Part part && !(obj is Group)) {
        var group = part.ContainingGroup;
        if (group != null && group.HandlesDragDropForMembers) return group;
      }
      return null;
    }

    // Find the nearest valid port within the relinking tool's PortGravity.
    private GraphObject _FindClosestValidPort(Point p, bool toend) {
      var tool = _RelinkingTool;
      if (tool == null) return null;
      var gravity = tool.PortGravity;
      var ports = Diagram.FindElementsNear(p, gravity, (GraphObject obj) => tool.FindValidLinkablePort(obj, toend), null, true, null);
      var bestDist = double.PositiveInfinity;
      GraphObject best = null;
      foreach (var port in ports) {
        if (port.Part == null) continue;
        var center = port.GetDocumentPoint(Spot.Center);
        // Squared distances are enough to pick the closest port and avoid taking a square root.
        var dist = p.DistanceSquared(center);
        if (dist < bestDist) {
          best = port;
          bestDist = dist;
        }
      }
      return best;
    }

    private void _UpdateDraggedLinkOverPorts(bool commit) {
      var link = DraggedLink;
      if (link == null) return;
      // A link needs at least two points to have both a from end and a to end.
      if (link.PointsCount < 2) return;
      var diagram = Diagram;
      if (diagram.IsReadOnly) return;
      var tool = _RelinkingTool;
      if (tool == null) return;
      GraphObject fromPort = null;
      Node fromNode = null;
      if (link.FromNode == null) {
        fromPort = _FindClosestValidPort(link.GetPoint(0), false);
        if (fromPort != null) fromNode = fromPort.Part as Node;
      }
      GraphObject toPort = null;
      Node toNode = null;
      if (link.ToNode == null) {
        toPort = _FindClosestValidPort(link.GetPoint(link.PointsCount - 1), true);
        if (toPort != null) toNode = toPort.Part as Node;
      }
      // With no port found near an end, null is checked for that end, so an invalid pair clears
      // the relinking tool's feedback instead of keeping stale targets.
      if (tool.IsValidLink(fromNode, fromPort, toNode, toPort)) {
        if (commit) {
          link.DefaultFromPoint = link.GetPoint(0);
          link.DefaultToPoint = link.GetPoint(link.PointsCount - 1);
          link.SuspendsRouting = false;
          link.FromNode = fromNode;
          if (fromPort != null) link.FromPortId = fromPort.PortId;
          link.ToNode = toNode;
          if (toPort != null) link.ToPortId = toPort.PortId;
          // LinkRelinked is raised separately for each end that actually changed, compared with
          // the ports saved by the diagram before the drag.
          if (link.FromPort != diagram.OldFromPort) diagram.RaiseLinkRelinked(link, diagram.OldFromPort);
          if (link.ToPort != diagram.OldToPort) diagram.RaiseLinkRelinked(link, diagram.OldToPort);
        } else {
          tool.DoDraggingMouseMove(fromNode, fromPort, toNode, toPort);
        }
      } else {
        tool.DoDraggingMouseMove(null, null, null, null);
      }
    }

    // Called while dragging over the given point and element; does nothing by default.
    public virtual void DoDragOver(Point pt, GraphObject obj) {
    }

    private void InternalDropOnto(Point pt) {
      var diagram = Diagram;
      if (DragsLink) _UpdateDraggedLinkOverPorts(true);
      _StopEnterLeave();
      var elt = FindDragOverElement(pt);
      var e = diagram.LastInput;
      e.TargetElement = elt;
      if (elt != null) {
        e.Handled = false;
        for (var obj = elt; obj != null; obj = FindPanelOrGroup(obj)) {
          var drop = obj.MouseDrop;
          if (drop != null) {
            drop(e, obj);
            if (e.Handled) break;
          }
          // The diagram's own drop handler may also run for each object on the bubbling path, but
          // only when the diagram handles drag-drop for top-level parts and the part is top-level
          // and not a group.
          MaybeDiagramMouseDrop(e, obj);
        }
      } else {
        diagram.MouseDrop?.Invoke(e);
      }
      if (!IsActive && _Source == null) return;
      var parts = CopiedParts;
      if (parts == null) parts = DraggedParts;
      foreach (var kvp in parts) {
        if (kvp.Key is Node node) {
          foreach (var link in node.LinksConnected) {
            // Links connected to dropped nodes are routed again from here on, including links that
            // go outside the dragged set.
            link.SuspendsRouting = false;
          }
        }
      }
      DoDropOnto(pt, elt);
      if (!IsActive && _Source == null) return;
      foreach (var part in diagram.Selection) {
        if (part is Node node) InvalidateAvoidsNodesLinks(diagram, node);
      }
    }

    private void MaybeDiagramMouseDrop(InputEvent e, GraphObject obj) {
      var diagram = Diagram;
      var part = obj.Part;
      if (diagram.HandlesDragDropForTopLevelParts && part.IsTopLevel && !(part is Group)) {
        diagram.MouseDrop?.Invoke(e);
      }
    }

    // Reroute any avoiding links that cross the dropped node.
    private void InvalidateAvoidsNodesLinks(Diagram diagram, Node node) {
      var inView = false;
      var r = node.GetAvoidableRect();
      if (diagram.ViewportBounds.Contains(r)) inView = true;
      // The viewport test only selects how the search below is done; links whose route crosses the
      // node's avoidable area are collected either way.
      var links = diagram.FindElementsIn2<Part, ICollection<Part>>(r, x => x.Part, p => p is Link, true, p => p is Link, inView, null);
      if (links.Count == 0) return;
      foreach (var part in links) {
        var link = part as Link;
        // Links that belong to the node itself are left alone; only avoiding links from elsewhere
        // are rerouted around it.
        if (!link.IsMemberOf(node) && link.IsAvoiding) {
          link.InvalidateRoute();
        }
      }
    }

    // Called when dropping onto the given point and element; does nothing by default.
    public virtual void DoDropOnto(Point pt, GraphObject obj) {
    }

    // While this <see cref="DraggingTool"/> is active, this updates the positions of the dragged parts
    // to follow the mouse point.
    public override void DoMouseMove() {
      if (!IsActive) return;
      var diagram = Diagram;
      var evt = diagram.LastInput;
      // While a drag-out is in progress, mouse-moves are passed to the diagram under the pointer,
      // and this diagram's parts are not moved here.
      if (SimulatedMouseMove(evt, evt.DocumentPoint, evt.TargetDiagram)) return;
      if (CurrentPart != null && DraggedParts != null) {
        if (MayCopy()) {
          AddCopies(false);
          // Routing of the temporary copies is suspended only for the length of this one move, so
          // their links follow the nodes after each step.
          diagram._SuspendRouting(CopiedParts);
          MoveCollection(CopiedParts, false);
          diagram._ResumeRouting(CopiedParts);
        } else if (MayMove()) {
          RemoveCopies(); // if dragging or dragging out, remove any copies from before
          MoveCollection(DraggedParts, true);
        } else if (MayDragOut()) {
          // if dragging out (i.e. not trying to move), copy
          AddCopies(false);
          MoveCollection(CopiedParts, false);
        } else {
          RemoveCopies();
        }
        InternalDragOver(diagram.LastInput.DocumentPoint);
      }
    }

    // This is called when the primary mouse button changes from down to up
    // while this tool is running.
    public override void DoMouseUp() {
      if (!IsActive) return;
      var diagram = Diagram;
      var evt = diagram.LastInput;
      if (SimulatedMouseUp(evt, evt.DocumentPoint, evt.TargetDiagram)) return;
      var wasMovedToOtherDiagram = false;
      var isCopy = MayCopy();
      // The temporary copies are replaced by undoable ones at mouse-up, so only the final copy
      // enters the undo history and the model.
      if (isCopy && CopiedParts != null) {
        RemoveCopies();
        AddCopies(true);
        diagram._SuspendRouting(CopiedParts);
        MoveCollection(CopiedParts, false);
        diagram._ResumeRouting(CopiedParts);
        if (CopiedParts != null) {
          diagram.RaiseChangingSelection(diagram.Selection);
          diagram.ClearSelection(true);
          foreach (var p in CopiedParts) {
            p.Key.IsSelected = true;
          }
        }
      } else {
        wasMovedToOtherDiagram = true;
        RemoveCopies();
        // if this tool no longer has a Part being moved, do not bother to move its Parts here
        if (MayMove()) {
          MoveCollection(DraggedParts, true);
          InternalDragOver(diagram.LastInput.DocumentPoint);
        }
      }
      _Dropped = true;
      InternalDropOnto(diagram.LastInput.DocumentPoint);
      if (IsActive) {
        // The keys are saved before CopiedParts is cleared, because the selection-copied and
        // selection-moved events are raised after that.
        var copiedObjects = isCopy ? CopiedParts.Keys : DraggedParts.Keys;  // save it until after the dragging anyway says they were copied
        CopiedParts = null;
        if (wasMovedToOtherDiagram) _MaybeUpdateContainingGroups();
        diagram.InvalidateDocumentBounds();
        diagram._ResumeRouting(DraggedParts);
        TransactionResult = isCopy ? "Copy" : "Move";
        if (isCopy) diagram.RaiseSelectionCopied(copiedObjects);
        else diagram.RaiseSelectionMoved(copiedObjects);
      }
      StopTool();
      if (isCopy) {
        // The changed-selection event comes after StopTool, so that handlers see the copied parts
        // selected and the transaction finished.
        diagram.RaiseChangedSelection(diagram.Selection);
      }
    }

    // ---- simulated mouse events

    // When another diagram thinks it might want to receive a drop from this tool (in InternalDragOver),
    // this method can be called instead of DoMouseMove.
    [Undocumented]
    public bool SimulatedMouseMove(InputEvent? e, Point modelpt, Diagram? overdiag) {
      if (DraggingTool._Source == null) return false;
      var srcdiag = DraggingTool._Source.Diagram;
      var previousdiag = DraggingTool._CurrentDiagram;
      // Changing diagrams raises a leave on the diagram left behind and an enter on the new one;
      // the source diagram never gets these simulated events.
      if (overdiag != previousdiag) {
        if (previousdiag != null && previousdiag != srcdiag) {
          previousdiag.StopAutoScroll();  // just in case, shouldn't be needed
          DraggingTool._Source.IsDragOutStarted = false;  // in case another drag-out occurred after this one left and came back
          if (previousdiag.ToolManager.FindTool("Dragging") is DraggingTool draggingTool) {
            draggingTool.DoSimulatedDragLeave();
          }
        }
        DraggingTool._CurrentDiagram = overdiag;
        if (overdiag != null && overdiag != srcdiag) {
          // The source's parts return to their original places while another diagram shows the
          // copies.
          DraggingTool._Source._SourceCancel();
          if (overdiag.ToolManager.FindTool("Dragging") is DraggingTool draggingTool) {
            draggingTool.RememberDraggingTool();
            draggingTool.DoSimulatedDragEnter();
          }
        }
        DoUpdateCursor(null);
      }
      // Returning false lets the source diagram handle the move itself when the pointer is outside
      // every diagram, back over the source, or over a diagram that refuses drops.
      if (overdiag == null || overdiag == srcdiag ||
          !overdiag.AllowDrop || overdiag.IsReadOnly || !overdiag.AllowInsert) return false;
      if (overdiag.ToolManager.FindTool("Dragging") is DraggingTool t) {
        var p = modelpt;
        if (e != null) p = overdiag.GetMouse(e);
        overdiag.LastInput.DocumentPoint = p;
        overdiag.LastInput.ViewPoint = overdiag.TransformDocToView(p);
        // The target diagram's input is marked as a move, with neither button going down nor up,
        // before its tool handles the drag-over.
        overdiag.LastInput.Down = false;
        overdiag.LastInput.Up = false;
        t.DoSimulatedDragOver(); // finally, make something happen on the other canvas
      }
      return true;
    }

    // When another diagram thinks it might want to receive a drop from this tool (in InternalDragOver),
    // this method can be called instead of DoMouseUp.
    [Undocumented]
    public bool SimulatedMouseUp(InputEvent? e, Point modelpt, Diagram? curdiag) {
      if (DraggingTool._Source == null) return false;
      var previousdiag = DraggingTool._CurrentDiagram;
      var srcdiag = DraggingTool._Source.Diagram;
      if (curdiag == null) {
        // A mouse-up outside every diagram cancels the source drag entirely.
        DraggingTool._Source.DoCancel();
        return true;
      }
      if (curdiag != previousdiag) {
        if (previousdiag != null && previousdiag != srcdiag) {
          if (previousdiag.ToolManager.FindTool("Dragging") is DraggingTool t1) {
            previousdiag.StopAutoScroll();  // just in case, shouldn't be needed
            DraggingTool._Source.IsDragOutStarted = false;  // in case another drag-out occurred after this one left and came back
            t1.DoSimulatedDragLeave();
            // Releasing after moving from one foreign diagram straight onto another only raises
            // the leave; the drop is not done on this event.
            return false; // do not actually drop this time
          }
        }
        DraggingTool._CurrentDiagram = curdiag;
        if (curdiag.ToolManager.FindTool("Dragging") is DraggingTool t2) {
          DraggingTool._Source._SourceCancel();
          t2.RememberDraggingTool();
          t2.DoSimulatedDragEnter();
        }
      }
      if (curdiag != this.Diagram) {
        var p = modelpt;
        if (e != null && e.Event != null) p = curdiag.GetMouse(e);
        curdiag.LastInput.DocumentPoint = p;
        curdiag.LastInput.ViewPoint = curdiag.TransformDocToView(p);
        curdiag.LastInput.Down = false;
        curdiag.LastInput.Up = true;
        if (curdiag.ToolManager.FindTool("Dragging") is DraggingTool t) {
          t.DoSimulatedDrop();
        }
        var s = DraggingTool._Source;  // finish the source tool
        if (s != null) {
          var copy = s.MayCopy();
          s.TransactionResult = copy ? "Copy" : "Move";
          // The source tool finishes with a result of "Copy" or "Move" that follows its own
          // Control-key state, after the target has made its copies.
          s.StopTool();
        }
        return true;
      }
      return false;
    }

    // ---- write-access methods

    // If dropping in a more specific group context that uses member placeholders,
    // need to invalidate any Group Placeholders in the original context where objects were dragged from.
    private void _MaybeUpdateContainingGroups() {
      // Only a move can leave a former containing group's placeholder stale; copies never leave
      // their group, so there is nothing to invalidate when DraggedParts is null.
      if (DraggedParts == null) return;  // if Copied = true, should not call this method
      foreach (var kvp in DraggedParts) {
        var part = kvp.Key;
        if (part is Node) {
          var cg = part.ContainingGroup;
          if (cg != null && cg.Placeholder != null && !DraggedParts.ContainsKey(cg)) {
            cg.Placeholder.InvalidateMeasure();
          }
        }
      }
    }
    // Determine whether the diagram or tool is currently in a state in which this tool would want to add copies.
    // This should be independent of whether there is a mouse-move event -- the command-handler may be calling this method.
    public virtual bool MayCopy() {
      if (!IsCopyEnabled) return false;
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly || !diagram.AllowInsert || !diagram.AllowCopy) return false;
      // Copying needs the Control key to be held on the latest input, so releasing Control in the
      // middle of a drag switches back to moving.
      if (!diagram.LastInput.Control) return false;
      // could also check DraggingTool.CurrentPart.CanCopy(), but that is checked in AddCopies
      foreach (var part in diagram.Selection) {
        if (part.CanCopy()) return true;
      }
      if (DraggedLink != null && DragsLink && DraggedLink.CanCopy()) return true;
      return false;
    }

    // It is separate from MayCopy and MayMove because it does not check IsReadOnly.
    internal virtual bool MayDragOut() {
      if (!IsCopyEnabled) return false;
      var diagram = Diagram;
      if (!diagram.AllowDragOut || !diagram.AllowCopy) return false;
      // A drag-out copy is shown only when moving is not allowed; otherwise a normal move wins.
      if (diagram.AllowMove) return false;
      // could also check DraggingTool.CurrentPart.CanCopy(), but that is checked in AddCopies
      foreach (var part in diagram.Selection) {
        if (part.CanCopy()) return true;
      }
      if (DraggedLink != null && DragsLink && DraggedLink.CanCopy()) return true;
      return false;
    }

    // Determine whether the diagram or tool is currently in a state in which this tool would want to move the initially selected objects.
    // This should be independent of whether there is a mouse-move event -- the command-handler may be calling this method.
    public virtual bool MayMove() {
      var diagram = Diagram;
      if (diagram.IsReadOnly || !diagram.AllowMove) return false;
      // could also check DraggingTool.CurrentPart.CanMove(), but that is checked in AddCopies/MoveCollection
      foreach (var part in diagram.Selection) {
        if (part.CanMove()) return true;
      }
      if (DraggedLink != null && DragsLink && DraggedLink.CanMove()) return true;
      return false;
    }

    // ---- dragging between diagrams

    internal void RememberDraggingTool() {
      if (!_DraggedOverTools.Contains(this)) {
        _DraggedOverTools.Add(this);
      }
    }

    internal static void CleanUpDraggingTool() {
      if (_DraggedOverTools.Count > 0) {
        var tools = _DraggedOverTools;
        // The count is read once, so tools added to the list while it is being cleaned are not
        // visited before Clear.
        for (int n = tools.Count, i = 0; i < n; i++) {
          var tool = tools[i];
          tool._CleanUpDraggedLink();
          tool.RemoveCopies();
          tool._StopEnterLeave();
          tool.Diagram.StopAutoScroll();
        }
        tools.Clear();
      }
    }

    internal Rect? ComputeBorder(Group g, Rect savedBounds) {
      // While a drag is not yet dropped, a group that is not itself dragged keeps its saved bounds
      // instead of resizing as its members pass through it.
      if (!_Dropped && DraggedParts != null && !DraggedParts.ContainsKey(g)) {
        return savedBounds;
      }
      return null;
    }

    // Whether this diagram can accept parts dragged from the source tool's diagram.
    internal virtual bool MayDragIn() {
      var diagram = Diagram;
      if (!diagram.AllowDrop || diagram.IsReadOnly || diagram.IsModelReadOnly || !diagram.AllowInsert) return false;
      var source = _Source;
      // Drops are accepted only from a source whose model has the same DataFormat, so copied data
      // stays within one data format.
      if (source == null || source.Diagram.Model.DataFormat != diagram.Model.DataFormat) return false;
      return true;
    }

    internal virtual void DoSimulatedDragEnter() {
      if (!MayDragIn()) return;
      var diagram = Diagram;
      diagram.AnimationManager.StopAnimation(false);
      diagram.Immediate();
      // Animation is stopped again after Immediate, because that update may have started a new
      // one.
      diagram.AnimationManager.StopAnimation(false);
      var source = _Source;
      if (source != null) {
        source.Diagram.SkipsBoundsUpdates = false;
      }
      DoUpdateCursor(null);
    }

    internal virtual void DoSimulatedDragLeave() {
      var source = _Source;
      if (source != null) {
        source.DoSimulatedDragOut();
      }
      DoCancel();
    }

    internal virtual void DoSimulatedDragOver() {
      var diagram = Diagram;
      diagram.AnimationManager._AvoidTriggers = true;
      var source = _Source;
      if (source != null && source.DraggedParts != null) {
        if (!MayDragIn()) return;
        // Copies in this diagram are made from the source tool's dragged parts, not from this
        // diagram's selection.
        AddCopiesSim(new HashSet<Part>(source.DraggedParts.Keys), false, diagram.FirstInput);
        MoveCollection(CopiedParts, false);
        InternalDragOver(diagram.LastInput.DocumentPoint);
      }
      diagram.AnimationManager._AvoidTriggers = false;
    }

    internal virtual void DoSimulatedDrop() {
      var diagram = Diagram;
      var source = _Source;
      if (source != null) {
        var sourceDiagram = source.Diagram;
        source._Dropped = true;
        RemoveCopies();
        if (!MayDragIn()) return;
        diagram.AnimationManager._AvoidTriggers = true;
        diagram.RaiseChangingSelection(diagram.Selection);
        StartTransaction("Drop");
        AddCopiesSim(new HashSet<Part>(source.DraggedParts.Keys), true, diagram.LastInput);
        MoveCollection(CopiedParts, false);
        if (CopiedParts != null) {
          diagram.ClearSelection(true);
          foreach (var kvp in CopiedParts) {
            kvp.Key.IsSelected = true;
          }
        }
        InternalDropOnto(diagram.LastInput.DocumentPoint);
        diagram.InvalidateDocumentBounds();
        IReadOnlyCollection<Part> dropped = diagram.Selection;
        if (CopiedParts != null) {
          TransactionResult = "ExternalCopy";
        } else {
          // When no copies were made, the dropped-elements event is given an empty set rather than
          // a selection left from earlier.
          dropped = new HashSet<Part>();
        }
        CopiedParts = null;
        diagram.DoFocus();
        diagram.RaiseExternalElementsDropped(dropped, sourceDiagram);
        StopTransaction();
        diagram.RaiseChangedSelection(diagram.Selection);
      }
      diagram.AnimationManager._AvoidTriggers = false;
    }

    // Make copies in this diagram of parts from another diagram, centered at the start event's point.
    private void AddCopiesSim(HashSet<Part> originals, bool undoable, InputEvent startEvt) {
      if (CopiedParts != null) return;
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return;
      diagram.SkipsUndoManager = !undoable;
      diagram.PartManager.AddsToTemporaryLayer = !undoable;
      StartPoint = startEvt.DocumentPoint;
      var copies = diagram.CopyParts(originals, diagram, true);
      // Copies are placed relative to the centre of the originals' locations, e.g. originals at
      // (0,0) and (100,40) have centre (50,20), so with StartPoint (300,300) they land at
      // (250,280) and (350,320).
      var bounds = ComputeLocations(originals);
      var cx = bounds.X + bounds.Width / 2;
      var cy = bounds.Y + bounds.Height / 2;
      var start = _StartPoint;
      var map = new Dictionary<Part, DraggingInfo>();
      foreach (var part in originals) {
        if (part is Link link && link.CanCopy() && copies.TryGetValue(link, out var copy)) {
          if (copy is Link linkCopy) {
            // The copied link takes its route from the original and is shifted by the same centre
            // offset as the nodes, with routing suspended so that the route is kept while
            // dragging.
            linkCopy.Points = link.Points;
            linkCopy.MovePoints(start.X - cx, start.Y - cy);
            linkCopy.SuspendsRouting = true;
            map[linkCopy] = _NewDraggingInfo();
          }
        }
      }
      foreach (var part in originals) {
        if (part.IsNodeLike() && part.CanCopy() && copies.TryGetValue(part, out var copy)) {
          var loc = part.Location;
          var newLoc = new Point(start.X - (cx - loc.X), start.Y - (cy - loc.Y));
          copy.Location = newLoc;
          copy.EnsureBounds();
          map[copy] = _NewDraggingInfo(newLoc);
        }
      }
      CopiedParts = map;
      _CheckForDraggedLink(map.Keys);
      if (DraggedLink != null) {
        var link = DraggedLink;
        var r = link.RouteBounds;
        link.MovePoints(StartPoint.X - (r.X + r.Width / 2), StartPoint.Y - (r.Y + r.Height / 2));
      }
      DoUpdateCursor(null);
    }

    // Start a drag-out from this diagram.
    private void DoDragOut() {
      IsDragOutStarted = true;
      _Dropped = false;
      _Source = this;
      _CurrentDiagram = Diagram;
      DoSimulatedDragOut();
      // DoDragDrop is started only after the static source state is set, because events from other
      // diagrams read that state.
      Diagram.DoDragDrop();
    }

    internal virtual void DoSimulatedDragOut() {
      var diagram = Diagram;
      diagram.SkipsBoundsUpdates = false;
      if (!MayCopy() && !MayMove()) {
        diagram.CurrentCursor = NodropCursor;
      } else {
        diagram.CurrentCursor = "";
      }
      _LastElement = null;
    }
  }
}
