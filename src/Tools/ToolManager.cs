/*
 * ToolManager dispatches diagram input to three ordered lists of tools, for mouse-down, mouse-move
 * and mouse-up. For each event it picks the first tool whose CanStart returns true, makes it the
 * diagram's CurrentTool and passes the event to it. When no mouse-down tool starts, the manager
 * activates itself. It then runs wait-after timers, which drive hover and hold callbacks, tooltips
 * and, for touch, a synthesized button-2 mouse-up. ShowToolTip, HideToolTip, UpdateAdornments and
 * DoCurrentElementChanged share the tooltip state: the current tooltip, its adorned Part and the
 * auto-hide cancellation source. Tools are stored by Name, and the typed properties at the end
 * look them up and replace them through FindTool and ReplaceStandardTool.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Northwoods.Go;
using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

/// <summary>
/// This <see cref="Tool"/> is responsible for all input events.
/// It has a collection of mouse-down/move/up tools, and invokes the appropriate ones as each corresponding event occurs.
/// </summary>
public class ToolManager : Tool {
  /// <summary>
  /// Sets the defaults: 850 ms hover and hold delays, a 2x2 drag size, 5000 ms tooltip duration,
  /// wheel scrolling and gesture zooming. The tool lists start empty until InitializeStandardTools
  /// fills them.
  /// </summary>
  public ToolManager() {
    Name = "ToolManager";
    MouseDownTools = new List<Tool>();
    MouseMoveTools = new List<Tool>();
    MouseUpTools = new List<Tool>();
    _HoverDelay = 850;
    _HoldDelay = 850;
    _DragSize = new Size(2, 2);
    _ToolTipDuration = 5000;
    _MouseWheelBehavior = WheelMode.Scroll;
    _GestureBehavior = GestureMode.Zoom;
    _CurrentToolTip = null;
    _CurrentToolTipPart = null;
  }

  private double _HoverDelay;
  private double _HoldDelay;
  private Size _DragSize;
  private double _ToolTipDuration;
  private WheelMode _MouseWheelBehavior;
  private GestureMode _GestureBehavior;
  /// <summary>
  /// Non-null only while an auto-hide timeout scheduled by ShowToolTip is pending; ShowToolTip and
  /// HideToolTip both cancel it and set it back to null.
  /// </summary>
  private CancellationTokenSource? _ToolTipCTS;
  private IShowHidable? _CurrentToolTip;
  /// <summary>
  /// Kept in step by the CurrentToolTip setter: it holds the adorned Part when the tooltip is an
  /// Adornment, otherwise null. UpdateAdornments compares its argument against it.
  /// </summary>
  private Part? _CurrentToolTipPart;

  public WheelMode MouseWheelBehavior {
    get => _MouseWheelBehavior;
    set => _MouseWheelBehavior = value;
  }

  public GestureMode GestureBehavior {
    get => _GestureBehavior;
    set => _GestureBehavior = value;
  }

  /// <summary>
  /// Initialize standard modes for this ToolManager.
  /// </summary>
  public virtual void InitializeStandardTools() {
    // Order within each list matters, because dispatch takes the first tool that can start; for
    // example, Action is tried before Resizing on mouse-down. If a name already exists in any
    // list, ReplaceStandardTool replaces it in place, even in a different list, instead of
    // appending.
    ReplaceStandardTool("Action", new ActionTool(), MouseDownTools);
    ReplaceStandardTool("Relinking", new RelinkingTool(), MouseDownTools);
    ReplaceStandardTool("LinkReshaping", new LinkReshapingTool(), MouseDownTools);
    ReplaceStandardTool("Rotating", new RotatingTool(), MouseDownTools);
    ReplaceStandardTool("Resizing", new ResizingTool(), MouseDownTools);

    ReplaceStandardTool("Linking", new LinkingTool(), MouseMoveTools);
    ReplaceStandardTool("Dragging", new DraggingTool(), MouseMoveTools);
    ReplaceStandardTool("DragSelecting", new DragSelectingTool(), MouseMoveTools);
    ReplaceStandardTool("Panning", new PanningTool(), MouseMoveTools);

    ReplaceStandardTool("ContextMenu", new ContextMenuTool(), MouseUpTools);
    ReplaceStandardTool("TextEditing", new TextEditingTool(), MouseUpTools);
    ReplaceStandardTool("ClickCreating", new ClickCreatingTool(), MouseUpTools);
    ReplaceStandardTool("ClickSelecting", new ClickSelectingTool(), MouseUpTools);
  }

  [Undocumented]
  public override void UpdateAdornments(Part? part) {
    var curtip = this.CurrentToolTip;
    if (curtip is Adornment ad && this._CurrentToolTipPart == part) {
      var obj = ad.AdornedElement;
      if (part != null ? obj.Part == part : obj == null) {
        this.ShowToolTip(curtip, obj);
      }
      else {
        this.HideToolTip();
      }
    }
  }

  /// <summary>
  /// Handle a mouse down by trying the various mouse-down tools.
  /// </summary>
  public override void DoMouseDown() {
    var diagram = this.Diagram;
    var e = diagram.LastInput;
    // Under GestureMode.Cancel, touch events are stopped from bubbling.
    if (e.IsTouchEvent && this.GestureBehavior == GestureMode.Cancel) {
      e.Bubbles = false;
    }
    // Multi-touch cancels any pending wait-after timer. None lets the event bubble and Cancel
    // swallows it. Otherwise a pinch zoom starts if the current tool allows it; if not, normal
    // dispatch continues.
    if (e.IsMultiTouch) {
      this.CancelWaitAfter();
      if (this.GestureBehavior == GestureMode.None) {
        e.Bubbles = true;
        return;
      }
      if (this.GestureBehavior == GestureMode.Cancel) {
        return;
      }
      if (diagram.CurrentTool.CanStartMultiTouch()) {
        diagram.CurrentTool.StandardPinchZoomStart();
        return;
      }
    }
    var oldUndoManager = diagram.UndoManager;
    // Logs a warning when a transaction is still open as a new mouse-down begins, but only when
    // ChecksTransactionLevel is set.
    if (oldUndoManager.ChecksTransactionLevel && oldUndoManager.TransactionLevel != 0) {
      Trace.Debug("WARNING: In ToolManager.DoMouseDown: UndoManager.TransactionLevel is not zero");
    }
    var count = this.MouseDownTools.Count;
    for (var i = 0; i < count; i++) {
      var tool = this.MouseDownTools[i];
      // Each tool receives this diagram before CanStart, so the check runs against the right
      // diagram.
      tool.Diagram = this.Diagram;
      if (tool.CanStart()) {
        diagram.DoFocus();
        diagram.CurrentTool = tool;
        // Activation and the event go only to a tool that actually became current. The method
        // returns either way, so no later tool in the list is tried.
        if (diagram.CurrentTool == tool) {
          if (!tool.IsActive) tool.DoActivate();
          tool.DoMouseDown();
        }
        return;
      }
    }
    // Button 1 with no tool starting toggles the wheel mode: Zoom becomes Scroll, Scroll becomes
    // Zoom; None stays None.
    if (diagram.LastInput.Button == 1) {
      if (this.MouseWheelBehavior == WheelMode.Zoom) {
        this.MouseWheelBehavior = WheelMode.Scroll;
      }
      else if (this.MouseWheelBehavior == WheelMode.Scroll) {
        this.MouseWheelBehavior = WheelMode.Zoom;
      }
    }
    // No tool started, so the manager becomes active, which lets DoMouseMove and DoMouseUp try
    // their lists. The hold timer then starts with HoldDelay.
    this.DoActivate();
    this.StandardWaitAfter(this._HoldDelay, e);
  }

  /// <summary>
  /// Handle a mouse move event by trying the various mouse-move tools.
  /// </summary>
  public override void DoMouseMove() {
    var diagram = this.Diagram;
    var e = diagram.LastInput;
    if (e.IsMultiTouch) {
      if (this.GestureBehavior == GestureMode.None) {
        e.Bubbles = true;
        return;
      }
      if (this.GestureBehavior == GestureMode.Cancel) {
        return;
      }
      if (diagram.CurrentTool.CanStartMultiTouch()) {
        diagram.CurrentTool.StandardPinchZoomMove();
        return;
      }
    }
    // Move tools are tried only while the manager is active, that is, after a mouse-down no down
    // tool claimed. Plain moves go straight to hover handling.
    if (this.IsActive) {
      var count = this.MouseMoveTools.Count;
      for (var i = 0; i < count; i++) {
        var tool = this.MouseMoveTools[i];
        tool.Diagram = this.Diagram;
        if (tool.CanStart()) {
          diagram.DoFocus();
          diagram.CurrentTool = tool;
          if (diagram.CurrentTool == tool) {
            if (!tool.IsActive) tool.DoActivate();
            tool.DoMouseMove();
          }
          return;
        }
      }
    }
    this.StandardMouseActivity(diagram);
    var evt = e.Event;
  }

  internal void StandardMouseActivity(Diagram diagram) {
    this.StandardMouseOver();
    // The wait timer restarts only when IsBeyondDragSize reports movement, so small jitter does
    // not postpone it. The delay is HoldDelay while active and HoverDelay otherwise.
    if (this.IsBeyondDragSize()) {
      this.StandardWaitAfter(this.IsActive ? this.HoldDelay : this.HoverDelay, diagram.LastInput);
    }
  }

  internal override void DoCurrentElementChanged(GraphObject? prev, GraphObject? curr) {
    var curtip = this.CurrentToolTip;
    if (curtip == null) return;
    // Moving onto the tooltip adornment or anything inside it keeps the tooltip open. Any other
    // change, including to null, hides it.
    if (curr != null && curtip is Adornment ad && (curr == ad || curr.IsContainedBy(ad))) return;
    this.HideToolTip();
  }

  public override void DoWaitAfter(InputEvent ievent) {
    var diagram = this.Diagram;
    if (diagram._Canvas == null) return;
    this.DoMouseHover();
    // Tooltips are considered only while the manager is inactive.
    if (!this.IsActive) {
      this.DoToolTip();
    }
    // An unhandled touch hold is turned into a copy of the event with Button and Buttons set to 2.
    // The copy becomes LastInput, TapHeld is set and a mouse-up is dispatched, so mouse-up tools
    // see it as a right-button release.
    if (ievent.IsTouchEvent && !diagram.LastInput.Handled) {
      var e = new InputEvent(ievent) { Button = 2, Buttons = 2 };
      diagram.LastInput = e;
      diagram.TapHeld = true;
      diagram.DoMouseUp();
    }
  }

  public virtual void DoMouseHover() {
    var diagram = this.Diagram;
    var e = diagram.LastInput;
    // The hit-test result is cached on the event, so DoToolTip can reuse it for the same input.
    if (e.TargetElement == null) {
      e.TargetElement = diagram.FindElementAt(e.DocumentPoint);
    }
    var obj = e.TargetElement;
    if (obj != null) {
      e.Handled = false;
      // Handled is reset, then MouseHold (while active) or MouseHover runs on the element and each
      // containing Panel in turn, stopping at the first handler that sets Handled. Empty space
      // uses the diagram-level handler.
      while (obj != null) {
        var def = this.IsActive ? obj.MouseHold : obj.MouseHover;
        def?.Invoke(e, obj);
        if (e.Handled) break;
        obj = obj.Panel;
      }
    }
    else {
      var def = this.IsActive ? diagram.MouseHold : diagram.MouseHover;
      def?.Invoke(e);
    }
  }

  public virtual void DoToolTip() {
    var diagram = this.Diagram;
    var e = diagram.LastInput;
    if (e.TargetElement == null) {
      e.TargetElement = diagram.FindElementAt(e.DocumentPoint);
    }
    var obj = e.TargetElement;
    if (obj != null) {
      var curtip = this.CurrentToolTip as Adornment;
      // The pointer is over the current tooltip itself, so it stays unchanged.
      if (curtip != null && (obj == curtip || obj.IsContainedBy(curtip))) return;
      // The nearest element up the Panel chain that has a ToolTip wins. If none has one, any
      // current tooltip is hidden. Background uses diagram.ToolTip with a null element.
      while (obj != null) {
        var def = obj.ToolTip;
        if (def != null) {
          this.ShowToolTip(def, obj);
          return;
        }
        obj = obj.Panel;
      }
      this.HideToolTip();
    }
    else {
      var def = diagram.ToolTip;
      if (def != null) {
        this.ShowToolTip(def, null);
      }
      else {
        this.HideToolTip();
      }
    }
  }

  public virtual void ShowToolTip(IShowHidable tooltip, GraphObject? obj) {
    var diagram = this.Diagram;
    // A different tooltip hides the old one first. The same tooltip is shown again, which
    // repositions it.
    if (tooltip != this.CurrentToolTip) {
      this.HideToolTip();
    }
    if (tooltip != null) {
      tooltip.Show(obj, diagram, this);
      if (tooltip is Adornment ad) {
        this.PositionToolTip(ad, obj);
      }
    }
    this.CurrentToolTip = tooltip;
    // Any earlier timeout is cancelled, so the duration counts from this show. For example, with
    // 5000, a tooltip reshown at 3 s stays until 8 s.
    if (this._ToolTipCTS != null) {
      Util.ClearTimeout(_ToolTipCTS);
      this._ToolTipCTS = null;
    }
    var duration = this._ToolTipDuration;
    // A duration of zero, below zero or infinity schedules no timeout, so the tooltip stays until
    // it is hidden explicitly.
    if (duration > 0 && !double.IsInfinity(duration)) {
      var tool = this;
      this._ToolTipCTS = Util.SetTimeout(() => {
        tool.HideToolTip();
      }, (int)duration, diagram);
    }
  }

  public virtual void PositionToolTip(Adornment tooltip, GraphObject? obj) {
    // Tooltips containing a Placeholder are left where they are.
    if (tooltip.Placeholder != null) return;
    var diagram = this.Diagram;
    var mousePt = diagram.LastInput.DocumentPoint;
    var tooltipsize = tooltip.MeasuredBounds;
    var viewb = diagram.ViewportBounds;
    // Offsets are divided by Scale, so they stay at constant screen pixels. Example: Scale 2,
    // width 100, X 950 and viewport right 1000 gives 950+100>1000, so X becomes
    // 950-(100+2.5)=847.5. Below the pointer uses a 20/Scale gap; if that would cross the bottom,
    // the tooltip goes above with 5/Scale.
    if (diagram.LastInput.IsTouchEvent) {
      mousePt.X -= tooltipsize.Width;
    }
    if (mousePt.X + tooltipsize.Width > viewb.Right) {
      mousePt.X -= tooltipsize.Width + (5 / diagram.Scale);
    }
    if (mousePt.X < viewb.X) {
      mousePt.X = viewb.X;
    }
    if ((mousePt.Y + (20 / diagram.Scale) + tooltipsize.Height > viewb.Bottom)) {
      mousePt.Y -= tooltipsize.Height + (5 / diagram.Scale);
    }
    else {
      mousePt.Y += 20 / diagram.Scale;
    }
    if (mousePt.Y < viewb.Y) {
      mousePt.Y = viewb.Y;
    }
    tooltip.Position = mousePt;
  }

  public virtual void HideToolTip() {
    // The timer is cleared first, so a pending timeout cannot fire after this hide. Calling this
    // with no tooltip shown is harmless.
    if (this._ToolTipCTS != null) {
      Util.ClearTimeout(_ToolTipCTS);
      this._ToolTipCTS = null;
    }
    var tip = this.CurrentToolTip;
    if (tip == null) return;
    tip.Hide(this.Diagram, this);
    this.CurrentToolTip = null;
  }

  public IShowHidable? CurrentToolTip {
    get => this._CurrentToolTip;
    internal set {
      this._CurrentToolTip = value;
      this._CurrentToolTipPart = value is Adornment a ? a.AdornedPart : null;
    }
  }

  /// <summary>
  /// Handle a mouse up event by trying the various mouse-up tools.
  /// </summary>
  public override void DoMouseUp() {
    var diagram = this.Diagram;
    // Every mouse-up cancels the pending hover or hold timer. If no up tool starts, the manager
    // focuses the diagram and deactivates, ending the gesture.
    this.CancelWaitAfter();
    if (this.IsActive) {
      var count = this.MouseUpTools.Count;
      for (var i = 0; i < count; i++) {
        var tool = this.MouseUpTools[i];
        tool.Diagram = this.Diagram;
        if (tool.CanStart()) {
          diagram.DoFocus();
          diagram.CurrentTool = tool;
          if (diagram.CurrentTool == tool) {
            if (!tool.IsActive) tool.DoActivate();
            tool.DoMouseUp();
          }
          return;
        }
      }
    }
    diagram.DoFocus();
    this.DoDeactivate();
  }

  public override void DoMouseWheel() {
    this.StandardMouseWheel();
  }

  /// <summary>
  /// Pass KeyDown evnt to CommandHandler, which usually handles scrolling for arrow keys.
  /// </summary>
  public override void DoKeyDown() {
    var diagram = this.Diagram;
    if (diagram.CommandHandler != null) {
      diagram.CommandHandler.DoKeyDown();
    }
  }

  /// <summary>
  /// Pass KeyUp event to CommandHandler, which usually handles command keys.
  /// </summary>
  public override void DoKeyUp() {
    var diagram = this.Diagram;
    if (diagram.CommandHandler != null) {
      diagram.CommandHandler.DoKeyUp();
    }
  }

  /// <summary>
  /// Find a tool by looking at all of the lists of tools.
  /// </summary>
  /// <param name="name">Normally the same as <see cref="Tool.Name"/> property.</param>
  public virtual Tool? FindTool(string? name) {
    // Searches the down, move and up lists in that order and returns the first Name match, so a
    // duplicate later in the order is never found.
    var count = this.MouseDownTools.Count;
    for (var i = 0; i < count; i++) {
      var t = this.MouseDownTools[i];
      if (t.Name == name) return t;
    }
    count = this.MouseMoveTools.Count;
    for (var i = 0; i < count; i++) {
      var t = this.MouseMoveTools[i];
      if (t.Name == name) return t;
    }
    count = this.MouseUpTools.Count;
    for (var i = 0; i < count; i++) {
      var t = this.MouseUpTools[i];
      if (t.Name == name) return t;
    }
    return null;
  }

  /// <summary>
  /// Replace the tool that is currently in one of the collections of tools.
  /// </summary>
  /// <param name="name">Normally the same as <see cref="Tool.Name"/> property.</param>
  /// <param name="newtool">The new tool to be put into a collection.</param>
  /// <returns>The old tool that used to be in the collection.</returns>
  public virtual Tool? ReplaceTool(string? name, Tool? newtool) {
    // The new tool gets the diagram even when no match is found, in which case nothing is
    // inserted. A match is replaced at its position, or removed when newtool is null, and the old
    // tool is returned.
    if (newtool != null) newtool.Diagram = this.Diagram;
    var count = this.MouseDownTools.Count;
    for (var i = 0; i < count; i++) {
      var t = this.MouseDownTools[i];
      if (t.Name == name) {
        if (newtool != null) this.MouseDownTools[i] = newtool;
        else this.MouseDownTools.RemoveAt(i);
        return t;
      }
    }
    count = this.MouseMoveTools.Count;
    for (var i = 0; i < count; i++) {
      var t = this.MouseMoveTools[i];
      if (t.Name == name) {
        if (newtool != null) this.MouseMoveTools[i] = newtool;
        else this.MouseMoveTools.RemoveAt(i);
        return t;
      }
    }
    count = this.MouseUpTools.Count;
    for (var i = 0; i < count; i++) {
      var t = this.MouseUpTools[i];
      if (t.Name == name) {
        if (newtool != null) this.MouseUpTools[i] = newtool;
        else this.MouseUpTools.RemoveAt(i);
        return t;
      }
    }
    return null;
  }

  [Undocumented]
  public void ReplaceStandardTool(string name, Tool? newtool, IList<Tool> list) {
    // Giving newtool the standard name lets FindTool and the typed properties find it. The tool is
    // appended to list only when the name is absent; a null tool with an absent name does nothing.
    if (newtool != null) {
      newtool.Name = name;
      newtool.Diagram = this.Diagram;
    }
    if (this.FindTool(name) != null) {
      this.ReplaceTool(name, newtool);
    }
    else {
      if (newtool != null) list.Add(newtool);
    }
  }

  /// <summary>
  /// Gets a list of mouse-down tools.
  /// </summary>
  public IList<Tool> MouseDownTools { get; internal set; }
  /// <summary>
  /// Gets a list of mouse-move tools.
  /// </summary>
  public IList<Tool> MouseMoveTools { get; internal set; }
  /// <summary>
  /// Gets a list of mouse-up tools.
  /// </summary>
  public IList<Tool> MouseUpTools { get; internal set; }

  /// <summary>
  /// Gets or sets the time interval in milliseconds between successive updates of tooltips.
  /// </summary>
  /// <value>Default timeout interval is 850ms (0.85 seconds)</value>
  public double HoverDelay {
    get => this._HoverDelay;
    set => this._HoverDelay = value;
  }

  /// <summary>
  /// Gets or sets the time interval (in milliseconds) for determining a mouse-hold event (e.g. for invoking a context menu).
  /// </summary>
  /// <value>Default timeout interval is 850ms (0.85 seconds)</value>
  public double HoldDelay {
    get => this._HoldDelay;
    set => this._HoldDelay = value;
  }

  /// <summary>
  /// Gets or sets the <see cref="Size"/> computed in document coordinates of the cursor for the mouse.
  /// </summary>
  /// <value>Default size is (2, 2).</value>
  public Size DragSize {
    get => this._DragSize;
    set => this._DragSize = value;
  }

  /// <summary>
  /// Gets or sets the time interval in milliseconds that a ToolTip stays visible.
  /// </summary>
  /// <value>Default duration is 5000ms (5 seconds)</value>
  public double ToolTipDuration {
    get => this._ToolTipDuration;
    set => this._ToolTipDuration = value;
  }

  /// <summary>
  /// Standard behavior for <see cref="ToolManager"/> when invoking <c>DoCancel</c>
  /// does not cancel any activated tool; instead, this invokes
  /// <see cref="DraggingTool.DoCancel"/> so that any ongoing dragging can be canceled.
  /// </summary>
  [Undocumented]
  public override void DoCancel() {
    // Cancels the dragging tool held in DraggingTool._Source, if any, before the base cancel.
    Northwoods.Go.Tools.DraggingTool._Source?.DoCancel();
    base.DoCancel();
  }

  // The standard tools, by name:

  public ActionTool? ActionTool {
    get => this.FindTool("Action") as ActionTool;
    set => this.ReplaceStandardTool("Action", value, this.MouseDownTools);
  }
  public RelinkingTool? RelinkingTool {
    get => this.FindTool("Relinking") as RelinkingTool;
    set => this.ReplaceStandardTool("Relinking", value, this.MouseDownTools);
  }
  public LinkReshapingTool? LinkReshapingTool {
    get => this.FindTool("LinkReshaping") as LinkReshapingTool;
    set => this.ReplaceStandardTool("LinkReshaping", value, this.MouseDownTools);
  }
  public ResizingTool? ResizingTool {
    get => this.FindTool("Resizing") as ResizingTool;
    set => this.ReplaceStandardTool("Resizing", value, this.MouseDownTools);
  }
  public RotatingTool? RotatingTool {
    get => this.FindTool("Rotating") as RotatingTool;
    set => this.ReplaceStandardTool("Rotating", value, this.MouseDownTools);
  }

  public LinkingTool? LinkingTool {
    get => this.FindTool("Linking") as LinkingTool;
    set => this.ReplaceStandardTool("Linking", value, this.MouseMoveTools);
  }
  public DraggingTool? DraggingTool {
    get => this.FindTool("Dragging") as DraggingTool;
    set => this.ReplaceStandardTool("Dragging", value, this.MouseMoveTools);
  }
  public DragSelectingTool? DragSelectingTool {
    get => this.FindTool("DragSelecting") as DragSelectingTool;
    set => this.ReplaceStandardTool("DragSelecting", value, this.MouseMoveTools);
  }
  public PanningTool? PanningTool {
    get => this.FindTool("Panning") as PanningTool;
    set => this.ReplaceStandardTool("Panning", value, this.MouseMoveTools);
  }

  public ContextMenuTool? ContextMenuTool {
    get => this.FindTool("ContextMenu") as ContextMenuTool;
    set => this.ReplaceStandardTool("ContextMenu", value, this.MouseUpTools);
  }
  public TextEditingTool? TextEditingTool {
    get => this.FindTool("TextEditing") as TextEditingTool;
    set => this.ReplaceStandardTool("TextEditing", value, this.MouseUpTools);
  }
  public ClickCreatingTool? ClickCreatingTool {
    get => this.FindTool("ClickCreating") as ClickCreatingTool;
    set => this.ReplaceStandardTool("ClickCreating", value, this.MouseUpTools);
  }
  public ClickSelectingTool? ClickSelectingTool {
    get => this.FindTool("ClickSelecting") as ClickSelectingTool;
    set => this.ReplaceStandardTool("ClickSelecting", value, this.MouseUpTools);
  }
}
