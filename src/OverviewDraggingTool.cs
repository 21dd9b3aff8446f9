using Avalonia;
using Avalonia.Input;
using Northwoods.Go.Tools;
using System.Collections.Generic;

namespace Northwoods.Go;

/// <summary>
/// This is a very specialized tool that only applies to instances of <see cref="Overview"/>, such as `Parent.Overview`.
/// This tool handles scrolling of the document in the observed <see cref="Diagram"/>,
/// when the pointer is dragging the overview's "box" Part to a new location in the overview.
/// </summary>
internal class OverviewDraggingTool : DraggingTool
{
    private Point? _Offset;

    public OverviewDraggingTool() : base()
    {
        _Offset = null;
    }

    /// <summary>
    /// Overrides <see cref="DraggingTool.CanStart()"/> to ensure that the overview's
    /// <see cref="Diagram"/> refers to an <see cref="Overview"/> with its <see cref="Overview.AllowMove"/>
    /// and <see cref="Overview.AllowSelect"/> being true.
    /// 
    /// Also, if there is an observed <see cref="Diagram"/>:
    /// when the mouse-down event is inside the document area, the tool becomes disabled for the rest of that
    /// mouse sequence, deferring to the <see cref="PanningTool"/>.
    /// But when the event is in the "box" (see <see cref="Overview.Box"/>) and there is some draggable Part, it goes ahead
    /// and starts a drag on the content Part's in the document as usual.
    /// </summary>
    public override bool CanStart()
    {
        if (!IsEnabled)
            return false;
        var overview = Diagram as Overview;
        if (overview == null)
            return false;
        if (!overview.AllowMove)
            return false;
        if (!overview.AllowSelect)
            return false;
        var observed = overview.Observed;
        if (observed == null)
            return false;
        var evt = overview.LastInput;
        if (!evt.Left)
            return false;
        if (overview.CurrentTool != this)
        {
            // Only before this tool is running must the pointer pass the drag threshold and a
            // touch outlast Delay; once running, every move is accepted.
            if (!IsBeyondDragSize())
                return false;
            if (evt.IsTouchEvent && evt.Timestamp - overview.FirstInput.Timestamp < Delay)
                return false;
        }
        if (FindDraggablePart() == null)
        {  // if nothing to drag in the observed Diagram, center the viewport on that point
            // With nothing draggable, the viewport is centered on the pressed point: a 400x300
            // viewport and press at 500,500 give position 300,350, with offset 200,150 kept for
            // later moves.
            var viewb = observed.ViewportBounds;
            var offset = new Point(viewb.Width / 2, viewb.Height / 2);
            _Offset = offset;
            var p = overview.FirstInput.DocumentPoint;
            observed.Position = new Point(p.X - offset.X, p.Y - offset.Y);
        }
        return true;
    }

    /// <summary>
    /// Overrides <see cref="DraggingTool.DoActivate()"/> to set this tool's
    /// state variables.  Make sure you call the base method.
    /// </summary>
    public override void DoActivate()
    {
        // DoActivate clears the offset set here in CanStart, so MoveParts recomputes it from the
        // box on the first move.
        _Offset = null;
        base.DoActivate();
    }

    // override to show special cursor while dragging overview box
    internal override void DoUpdateCursor(GraphObject obj)
    {
        var overview = Diagram as Overview;
        // Overview is assumed non-null here because CanStart only returns true for an Overview.
        var box = overview!.Box;
        if (box != null && box.Cursor != "")
            overview.CurrentCursor = box.Cursor;
    }

    // override mouse moves to scroll document in observed Diagram,
    // but only if "box" was being dragged
    public override void MoveParts(IDictionary<Part, DraggingInfo> parts, Point offset, bool check = false)
    {
        var overview = Diagram as Overview;
        var observed = overview!.Observed;
        if (observed == null)
            return;
        var box = overview.Box;
        if (box == null)
            return;
        // if dragging a box in an overview, cause the scroll to move
        if (!_Offset.HasValue)
        {
            // The offset is computed once per drag from the first mouse-down point relative to the
            // observed viewport position, then reused for every later move.
            var doc = overview.FirstInput.DocumentPoint;
            var bloc = observed.Position;
            _Offset = new Point(doc.X - bloc.X, doc.Y - bloc.Y);
        }
        var p = overview.LastInput.DocumentPoint;
        // The observed viewport follows the pointer minus the stored grab offset, so the box keeps
        // its grab point under the pointer; e.g. grabbed 20,10 inside the box, pointer at 300,200
        // gives position 280,190.
        observed.Position = new Point(p.X - _Offset.Value.X, p.Y - _Offset.Value.Y);
    }
}
