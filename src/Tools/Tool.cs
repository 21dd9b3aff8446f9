using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Northwoods.Go.Tools
{
    /// <summary>
    /// This is the abstract base class for all mouse tools that run in a <see cref="Diagram"/>.
    /// </summary>
    public abstract class Tool
    {
        /// <summary>
        /// Constructs a Tool not in any <see cref="Northwoods.Go.Tools.ToolManager"/>.
        /// </summary>
        public Tool()
        {
            // The tool attaches to the most recently created diagram. Assign Diagram explicitly
            // when the tool is used with a different one.
            Diagram = Diagram.GetLastDiagram();
            Name = "";
            IsEnabled = true;
            IsActive = false;
            TransactionResult = null;
            _ToolEvent = new InputEvent();
        }

        /// <summary>
        /// Gets or sets the <see cref="Diagram"/> in which this tool is able to operate.
        /// </summary>
        public Diagram Diagram { get; set; }

        /// <summary>
        /// Returns the tool name or the class name plus " Tool".
        /// </summary>
        /// <returns>The tool name followed by " Tool", or the class name if the tool has no name.</returns>
        [Undocumented]
        public override string ToString()
        {
            // An empty Name falls back to the runtime class name, without the " Tool" suffix.
            if (Name != "")
            {
                return Name + " Tool";
            }

            return this.GetType().Name;
        }

        /// <summary>
        /// This method may be overridden to update the adornments of the given <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// By default this does nothing.
        /// </remarks>
        /// <param name="part">A <see cref="Part"/>, which may be null.</param>
        public virtual void UpdateAdornments(Part part) {}

        /// <summary>
        /// A predicate that returns whether or not this tool will be considered for starting,
        /// which means that <see cref="IsEnabled"/> must be true.
        /// </summary>
        /// <returns>A value indicating whether or not this tool can start.</returns>
        public virtual bool CanStart()
        {
            return IsEnabled;
        }

        /// <summary>
        /// This method gives this tool a chance to start up.
        /// By default this does nothing.
        /// </summary>
        public virtual void DoStart() {}

        /// <summary>
        /// This method is called by <see cref="Tool.DoMouseDown"/> to activate this tool.
        /// </summary>
        /// <remarks>
        /// This method sets <see cref="IsActive"/> to true.
        /// </remarks>
        public virtual void DoActivate()
        {
            this.IsActive = true;
        }

        /// <summary>
        /// This method is called when this tool is not the current tool any more.
        /// </summary>
        /// <remarks>
        /// This method sets <see cref="IsActive"/> to false.
        /// </remarks>
        public virtual void DoDeactivate()
        {
            this.IsActive = false;
        }

        /// <summary>
        /// This method is called by the standard mouse-event behavior to complete the tool's operation.
        /// By default this does nothing.
        /// </summary>
        public virtual void DoStop() {}

        /// <summary>
        /// This method is called by the standard mouse-event behavior to abort the tool's operation,
        /// and changes the tool's state to be inactive.
        /// </summary>
        public virtual void DoCancel()
        {
            // Clearing TransactionResult before stopping makes a later StopTransaction roll back
            // instead of commit.
            this.TransactionResult = null;
            StopTool();
        }

        /// <summary>
        /// Stops this tool.
        /// </summary>
        /// <remarks>
        /// If the diagram's <see cref="Diagram.CurrentTool"/> is this tool,
        /// this sets the <see cref="Diagram.CurrentTool"/> to null and resets the diagram's current cursor.
        /// Otherwise this method does nothing.
        /// </remarks>
        public virtual void StopTool()
        {
            Diagram diagram = this.Diagram;
            // Stopping a tool that is not current does nothing, so stray calls cannot clear
            // another tool.
            if (diagram.CurrentTool == this)
            {
                diagram.CurrentTool = null;
                diagram.CurrentCursor = "";
            }
        }

        /// <summary>
        /// This method starts the tool if possible.
        /// </summary>
        /// <remarks>
        /// If this tool is not active and <see cref="CanStart"/> returns true, this calls <see cref="DoActivate" />.
        /// This is typically not overridden, but instead you override <see cref="DoActivate" />.
        /// </remarks>
        public virtual void DoMouseDown()
        {
            if (!IsActive && CanStart())
            {
                DoActivate();
            }
        }

        /// <summary>
        /// This method implements the standard behavior for mouse-move events.
        /// </summary>
        /// <remarks>
        /// By default this does nothing.
        /// </remarks>
        public virtual void DoMouseMove() {}

        /// <summary>
        /// This method implements the standard behavior for mouse-up events.
        /// </summary>
        public virtual void DoMouseUp()
        {
            StopTool();
        }

        /// <summary>
        /// This method implements the standard behavior for mouse-wheel events.
        /// </summary>
        public virtual void DoMouseWheel() {}

        /// <summary>
        /// This predicate returns whether the mouse has moved sufficiently from
        /// the start point, as determined by the tool manager's drag size.
        /// </summary>
        /// <param name="first">The first point in view coordinates; defaults to the first input's view point.</param>
        /// <param name="last">The last point in view coordinates; defaults to the last input's view point.</param>
        /// <returns>true if the distance exceeds the drag size in either direction.</returns>
        public virtual bool IsBeyondDragSize(Point? first = null, Point? last = null)
        {
            Diagram diagram = Diagram;
            first ??= diagram.FirstInput.ViewPoint;
            last ??= diagram.LastInput.ViewPoint;
            Size sz = diagram.ToolManager.DragSize;
            double w = sz.Width;
            double h = sz.Height;
            if (diagram.FirstInput.IsTouchEvent)
            {
                // Touch input gets an extra 6 view units of tolerance in each direction, because
                // fingers jitter more than a mouse. For example, a DragSize of 2x2 becomes 8x8.
                w += 6;
                h += 6;
            }
            // The test is strictly greater than, in either axis. A move of exactly the drag size
            // does not count as a drag.
            return (Math.Abs(last.Value.X - first.Value.X) > w || Math.Abs(last.Value.Y - first.Value.Y) > h);
        }

        #region Multi-Touch
        /// <summary>
        /// This predicate is checked before multi-touch, pinch-zooming begins with a two-finger gesture.
        /// </summary>
        /// <returns>true if the gesture should begin.</returns>
        public virtual bool CanStartMultiTouch()
        {
            return true;
        }

        /// <summary>
        /// This method implements the standard behavior when starting a two-finger MultiTouch gesture
        /// to begin pinch-zooming when the diagram allows this.
        /// </summary>
        public virtual void StandardPinchZoomStart()
        {
            Diagram diagram = Diagram;
            InputEvent evt = diagram.LastInput;
            Point p0 = evt.GetMultiTouchViewPoint(0, new Point(double.NaN, double.NaN));
            Point p1 = evt.GetMultiTouchViewPoint(1, new Point(double.NaN, double.NaN));
            // GetMultiTouchViewPoint yields NaN when that finger is absent. Without two real
            // points there is no gesture, and nothing is cancelled.
            if (!p0.IsReal() || !p1.IsReal()) return;
            // Starting a pinch cancels whatever this tool was doing, so a two-finger gesture never
            // continues a one-finger operation.
            DoCancel();
            if ((bool)diagram.GetInputOption("hasGestureZoom"))
            {
                diagram._OrigScale = diagram.Scale;
                double dx = (p1.X - p0.X);
                double dy = (p1.Y - p0.Y);
                double startDist = Math.Sqrt(dx * dx + dy * dy);
                diagram._StartDist = startDist;
                evt.Bubbles = false;
            }
        }

        /// <summary>
        /// This method implements the standard behavior when doing a zoom pinch gesture
        /// using a two-finger MultiTouch gesture.
        /// </summary>
        public virtual void StandardPinchZoomMove()
        {
            Diagram diagram = Diagram;
            InputEvent evt = diagram.LastInput;
            Point p0 = evt.GetMultiTouchViewPoint(0, new Point(double.NaN, double.NaN));
            Point p1 = evt.GetMultiTouchViewPoint(1, new Point(double.NaN, double.NaN));
            if (!p0.IsReal() || !p1.IsReal()) return;
            // The move handler also cancels this tool. A tool that somehow started during the
            // gesture is stopped on each pinch move.
            DoCancel();
            if ((bool)diagram.GetInputOption("hasGestureZoom"))
            {
                double dx = (p1.X - p0.X);
                double dy = (p1.Y - p0.Y);
                double currentDist = Math.Sqrt(dx * dx + dy * dy);
                // The scale is always computed from the scale and finger distance captured at
                // gesture start, not from the previous move. This keeps the zoom from compounding
                // error. For example, start at 100 apart with scale 1, now 150 apart: the factor
                // is 1.5 and the new scale is 1.5.
                double factor = currentDist / diagram._StartDist;
                Point center = new Point(((Math.Min(p1.X, p0.X) + Math.Max(p1.X, p0.X)) / 2), ((Math.Min(p1.Y, p0.Y) + Math.Max(p1.Y, p0.Y)) / 2));
                double newzoom = diagram._OrigScale * factor;
                CommandHandler ch = diagram.CommandHandler;
                if (newzoom != diagram.Scale && ch.CanResetZoom(newzoom))
                {
                    // The zoom point is set temporarily to the midpoint between the fingers, so
                    // zooming stays anchored there. The caller's zoom point is then restored.
                    Point pt = diagram.ZoomPoint;
                    diagram.ZoomPoint = center;
                    ch.ResetZoom(newzoom);
                    diagram.ZoomPoint = pt;
                }
                evt.Bubbles = false;
            }
        }
        #endregion

        #region KeyDown and UP
        /// <summary>
        /// This method implements the standard behavior for key-down events.
        /// </summary>
        /// <remarks>
        /// By default this calls <see cref="DoCancel"/> when the Escape key is pressed.
        /// </remarks>
        public virtual void DoKeyDown()
        {
            if (Diagram.LastInput.Key == "ESCAPE")
            {
                DoCancel();
            }
        }

        /// <summary>
        /// This method is called when a key is released while this tool is running.
        /// By default this does nothing.
        /// </summary>
        public virtual void DoKeyUp() {}
        #endregion KeyDown and UP

        #region Transactions

        /// <summary>
        /// Calls <see cref="Diagram.StartTransaction"/> with the tool's name.
        /// </summary>
        /// <param name="tname">The transaction name; defaults to the tool's <see cref="Name"/>.</param>
        /// <returns>The result of <see cref="Diagram.StartTransaction"/>.</returns>
        public bool StartTransaction(string? tname = null)
        {
            tname ??= Name;
            // Clearing the result at the start means the transaction rolls back unless the tool
            // sets a result before StopTransaction.
            TransactionResult = null;
            return Diagram.StartTransaction(tname);
        }

        /// <summary>
        /// Call this to end the current transaction.
        /// </summary>
        /// <remarks>
        /// This is typically called by overrides of <see cref="DoStop"/>.
        /// It calls <see cref="Diagram.CommitTransaction"/> with the tool's <see cref="TransactionResult"/>
        /// or <see cref="Diagram.RollbackTransaction"/> if the tool's <see cref="TransactionResult"/> is null.
        /// </remarks>
        public virtual bool StopTransaction()
        {
            Diagram diagram = Diagram;
            if (TransactionResult == null)
            {
                return diagram.RollbackTransaction();
            }
            else
            {
                return diagram.CommitTransaction(TransactionResult);
            }
        }
        #endregion

        #region Click events

        /// <summary>
        /// This method implements the standard behavior for mouse-down events
        /// that should just change the selection based on what the user clicked on.
        /// </summary>
        /// <remarks>
        /// <para class="boxread">
        /// This method uses <see cref="Diagram.AllowSelect"/> to decide whether to do anything.
        /// </para>
        /// </remarks>
        public virtual void StandardMouseSelect()
        {
            Diagram diagram = this.Diagram;
            if (!diagram.AllowSelect) return;
            InputEvent evt = diagram.LastInput;
            Part? p = diagram.FindPartAt(evt.DocumentPoint, false);

            if (p != null)
            {
                // Meta or Control toggles the selection of the nearest selectable part, climbing
                // containing groups. The changing and changed notifications bracket the change
                // even when nothing selectable is found.
                if (evt.Meta || evt.Control)
                {
                    diagram.RaiseChangingSelection(diagram.Selection, null);

                    Part? part1 = p;
                    while (part1 != null && !part1.CanSelect())
                    {
                        part1 = part1.ContainingGroup;
                    }
                    if (part1 != null)
                    {
                        part1.IsSelected = !part1.IsSelected;
                    }

                    diagram.RaiseChangedSelection(diagram.Selection, null);
                    return;
                }

                // Shift only adds to the selection. Shift-clicking an already selected part leaves
                // the selection unchanged.
                if (evt.Shift)
                {
                    if (!p.IsSelected)
                    {
                        diagram.RaiseChangingSelection(diagram.Selection, null);

                        Part? part2 = p;
                        while (part2 != null && !part2.CanSelect())
                        {
                            part2 = part2.ContainingGroup;
                        }
                        if (part2 != null)
                        {
                            part2.IsSelected = true;
                        }

                        diagram.RaiseChangedSelection(diagram.Selection, null);
                        return;
                    }
                }
                else
                {
                    // A plain click on an already selected part keeps the current multi-selection,
                    // so the user can drag it.
                    if (!p.IsSelected)
                    {
                        Part? part1 = p;
                        while (part1 != null && !part1.CanSelect())
                        {
                            part1 = part1.ContainingGroup;
                        }
                        if (part1 != null)
                        {
                            diagram.Select(part1);
                            return;
                        }
                    }
                }
            }
            else // didn't click on a part
            {
                // Only an unmodified left click on empty space clears the selection. Right clicks
                // and modified clicks on the background keep it.
                if (evt.Left && !evt.Meta && !evt.Control && !evt.Shift)
                {
                    diagram.ClearSelection(false);
                    return;
                }
            }
        }

        /// <summary>
        /// This method implements the standard behavior for mouse-up events that detects clicks,
        /// including double-clicks, and triple-clicks.
        /// </summary>
        /// <param name="navig">An optional expression for finding a particular link.</param>
        /// <param name="pred">An optional predicate for considering which object to consider for the click.</param>
        /// <returns>Whether the click was handled.</returns>
        public virtual bool StandardMouseClick(Func<GraphObject, GraphObject>? navig, Predicate<GraphObject>? pred)
        {
            Diagram diagram = this.Diagram;
            InputEvent evt = diagram.LastInput;
            GraphObject? curobj = diagram.FindElementAt(evt.DocumentPoint, navig, pred);
            evt.TargetElement = curobj;
            _StandardClick(curobj, evt, diagram);
            return evt.Handled;
        }

        /// <summary>
        /// This method implements the standard behavior for mouse-up events that detects clicks,
        /// including double-clicks, and triple-clicks.
        /// </summary>
        /// <param name="navig">An optional expression for finding a particular link.</param>
        /// <returns>Whether the click was handled.</returns>
        public virtual bool StandardMouseClick(Func<GraphObject, GraphObject>? navig = null)
        {
            // Parts in temporary layers, such as adornments, are excluded from the default click
            // hit test.
            return StandardMouseClick(navig, x => !x.Layer.IsTemporary);
        }

        internal void _StandardClick(GraphObject? curobj, InputEvent e, Diagram diagram)
        {
            e.Handled = false;

            // A click on a disabled element raises no diagram event and calls no handler. Handled
            // stays false.
            if (curobj != null && !curobj.IsEnabledElement()) return;

            // ClickCount 3 or more with the left button is reported as a single click. A right
            // button with ClickCount other than 1, or any other button, gets type 0, and no
            // handler runs.
            int clickType;   // 1 = single, 2 = double, 3 = context
            if (e.Left && e.ClickCount == 1) { clickType = 1; }
            else if (e.Left && e.ClickCount == 2) { clickType = 2; }
            else if (e.Left) { clickType = 1; }
            else if (e.Right && e.ClickCount == 1) { clickType = 3; }
            else { clickType = 0; };

            if (curobj != null)
            {
                switch (clickType)
                {
                    case 1: diagram.RaiseElementSingleClicked(curobj); break;
                    case 2: diagram.RaiseElementDoubleClicked(curobj); break;
                    case 3: diagram.RaiseElementContextClicked(curobj); break;
                    default: break;
                }
            }
            else
            {  // Nothing there
                switch (clickType)
                {
                    case 1: diagram.RaiseBackgroundSingleClicked(); break;
                    case 2: diagram.RaiseBackgroundDoubleClicked(); break;
                    case 3: diagram.RaiseBackgroundContextClicked(); break;
                }
            }

            if (curobj != null)
            {
                for (; curobj != null; curobj = curobj.Panel)
                {
                    Action<InputEvent, GraphObject>? htg = null;  // HandlingToGo
                    switch (clickType)
                    {
                        case 1: htg = curobj.Click; break;
                        // With no DoubleClick handler, a double click falls back to the Click
                        // handler on the same element.
                        case 2: htg = curobj.DoubleClick ?? curobj.Click; break;
                        case 3: htg = curobj.ContextClick; break;
                        default: break;
                    }
                    if (htg != null)
                    {  // Call on each object from innermost to outermost
                        // Handlers run from the innermost element out through its containing
                        // panels. Any handler can set Handled to stop the outer ones.
                        htg(e, curobj);
                        if (e.Handled) break;
                    }
                }
                // An element hit never reaches the diagram-level Click handlers, even if no
                // element handler ran.
                return;
            }

            // Diagram event handler
            Action<InputEvent>? handlingToGo = null;  // HandlingToGo
            switch (clickType)
            {
                case 1:
                    handlingToGo = diagram.Click;
                    break;
                case 2:
                    // As with elements, a background double click falls back to the diagram Click
                    // handler.
                    handlingToGo = diagram.DoubleClick ?? diagram.Click;
                    break;
                case 3:
                    handlingToGo = diagram.ContextClick;
                    break;
                default: break;
            }
            if (handlingToGo != null)
            {
                handlingToGo(e);
            }
        }

        /// <summary>
        /// This helps do the <see cref="GraphObject.MouseEnter"/> and <see cref="GraphObject.MouseLeave"/>
        /// events, as well as <see cref="GraphObject.MouseOver"/>,
        /// and also needed for caching the element that is under the mouse.
        /// </summary>
        /// <remarks>
        /// <para class="boxread">
        /// The standard behavior is to call <see cref="Diagram.FindElementAt"/>,
        /// passing it the document point as given by <see cref="Northwoods.Go.InputEvent.DocumentPoint"/>
        /// property of the <see cref="Diagram.LastInput"/>.
        /// </para>
        /// <para class="boxread">
        /// You should define a <see cref="GraphObject.MouseEnter" /> event handler
        /// rather than re-implementing this method.
        /// </para>
        /// </remarks>
        public virtual void StandardMouseOver()
        {
            Diagram diagram = this.Diagram;
            InputEvent evt = diagram.LastInput;
            // Hover processing is skipped while an animation is pending. Element positions may not
            // be final yet, so the hit test could be wrong.
            if (diagram.AnimationManager._PendingAnimation == true) return;
            bool saveskips = diagram.SkipsUndoManager;
            // Hover handlers may change properties. Suppressing undo recording keeps those changes
            // out of the undo history, and the saved value is restored at the end of the method.
            diagram.SkipsUndoManager = true;
            GraphObject? curobj = null;
            if (diagram.ViewportBounds.Contains(evt.DocumentPoint)) 
                curobj = diagram.FindElementAt(evt.DocumentPoint, null, null);
            // Pointer-cancel or leave events mean the pointer is no longer over anything. Forcing
            // null makes every element currently entered receive MouseLeave.
            if (evt.EventType == "pointercancel" || evt.EventType == "pointerleave" || evt.EventType == "mouseleave")
                curobj = null;
            evt.TargetElement = curobj;

            bool changed = false;
            if (curobj != diagram._CurrentEnterLeaveElement)
            {
                GraphObject? prevparent = diagram._CurrentEnterLeaveElement;
                GraphObject? hit = prevparent;
                diagram._CurrentEnterLeaveElement = curobj;
                DoCurrentElementChanged(prevparent, curobj);

                // for any leaving objects
                evt.Handled = false;
                for (; prevparent != null; prevparent = prevparent.Panel) {
                if (prevparent.MouseLeave != null)
                {
                        // Stop at the first ancestor that still contains the new element, because
                        // the pointer has not left it. Only the panels actually exited get
                        // MouseLeave.
                        if ((curobj == prevparent) || (curobj != null && curobj.IsContainedBy(prevparent))) break;
                        prevparent.MouseLeave(evt, prevparent, curobj);
                        changed = true;
                        if (evt.Handled) break;
                    }
                }
                // Restore the old element from the saved copy, because the leave loop walked
                // prevparent up to null. The enter loop needs the original to test containment.
                prevparent = hit;

                // forany entering objects
                evt.Handled = false;
                for (; curobj != null; curobj = curobj.Panel) {
                    if (curobj.MouseEnter != null)
                    {
                        // Stop at the first ancestor that was already under the pointer, because
                        // the pointer never left it. Moving from a child to its parent panel fires
                        // no MouseEnter on the parent.
                        if ((prevparent == curobj) || (prevparent != null && prevparent.IsContainedBy(curobj))) break;
                        curobj.MouseEnter(evt, curobj, prevparent);
                        changed = true;
                        if (evt.Handled) break;
                    }
                }
                // Reload the new element, because the enter loop walked curobj up to null. The
                // cursor and MouseOver steps below need the innermost element again.
                curobj = diagram._CurrentEnterLeaveElement;
            }

            if (curobj != null)
            {
                // always call these, maybe several times if they haven't handled it
                GraphObject? curobj2 = curobj;
                string newcursor = "";

                for (; curobj2 != null; curobj2 = curobj2.Panel)
                {
                    newcursor = curobj2.Cursor;
                    if (newcursor != "") break;  // stop going up at first cursor that is specified
                }

                diagram.CurrentCursor = newcursor;

                evt.Handled = false;
                curobj2 = curobj;
                for (; curobj2 != null; curobj2 = curobj2.Panel) {
                    if (curobj2.MouseOver != null)
                    {
                        curobj2.MouseOver(evt, curobj2);
                        changed = true;
                        if (evt.Handled) break;
                    }
                }
            }
            else
            {
                this.DoUpdateCursor(null);

                if (diagram.MouseOver != null)
                {
                    diagram.MouseOver(evt);
                    changed = true;
                }
            }

            if (changed) diagram.RequestUpdate(false);

            diagram.SkipsUndoManager = saveskips;
        }

        internal virtual void DoUpdateCursor(GraphObject? obj)
        {
            Diagram? diagram = this.Diagram;
            if (diagram != null)
            {
                diagram.CurrentCursor = "";
            }
        }

        internal virtual void DoCurrentElementChanged(GraphObject? prev, GraphObject? curr) { }

        #endregion Click events

        #region Wheel event

        public virtual void StandardMouseWheel()
        {
            Diagram diagram = this.Diagram;
            InputEvent evt = diagram.LastInput;
            double delta = evt.Delta;
            if (delta == 0) return;
            // Wheel input is ignored until the document bounds are real, because scrolling or
            // zooming against NaN bounds would be meaningless.
            if (!diagram.DocumentBounds.IsReal()) return;

            CommandHandler? cmdhandler = diagram.CommandHandler;
            WheelMode wheelmode = diagram.ToolManager.MouseWheelBehavior;

            if (cmdhandler != null && (
                  (wheelmode == WheelMode.Zoom && !evt.Shift) ||
                  (wheelmode == WheelMode.Default && evt.Control))) {
                // zoom in or out using the command handler
                if (delta > 0 ? cmdhandler.CanIncreaseZoom() : cmdhandler.CanDecreaseZoom())
                {
                    // Zooming is anchored temporarily at the pointer's view point. The previous
                    // zoom point is restored afterwards.
                    Point pt = diagram.ZoomPoint;
                    diagram.ZoomPoint = diagram.LastInput.ViewPoint;
                    if (delta > 0) {
                        cmdhandler.IncreaseZoom();
                    } else {
                        cmdhandler.DecreaseZoom();
                    }
                    diagram.ZoomPoint = pt;
                }
                evt.Bubbles = false;
            }
            else if ((wheelmode == WheelMode.Zoom && evt.Shift) ||   // scroll
              (wheelmode == WheelMode.Default && !evt.Control))
            {
                Point oldpos = diagram.Position;

                int deltaMode = evt.DeltaMode;
                double dX = evt.DeltaX;
                double dY = evt.DeltaY;
                string units = "pixel";

                // Shift forces the single-delta path even when separate X and Y deltas exist, so
                // that Shift can mean horizontal scrolling.
                if ((dX != 0 || dY != 0) && !evt.Shift)
                {  // there are actual deltaX and deltaY values -- use them
                    switch (deltaMode)
                    {
                        case 0: units = "pixel"; break;  //  WheelEvent.DOM_DELTA_PIXEL
                        case 1: units = "line"; break;  //  WheelEvent.DOM_DELTA_LINE
                        case 2: units = "page"; break;  //  WheelEvent.DOM_DELTA_PAGE
                        default: units = "pixel"; break;
                    }
                    // scroll the diagram horizontally by the amount specified by deltaX, if any
                    if (dX != 0 && diagram.AllowHorizontalScroll)
                    {
                        double OSLC = diagram.ScrollHorizontalLineChange;
                        // The raw delta is scaled by the line change over 16. For example, a dY of
                        // 32 with a line change of 16 scrolls 32 units.
                        dX = dX * OSLC / 16;
                        diagram.Scroll(units, (dX > 0) ? "right" : "left", Math.Abs(dX));
                    }
                    // likewise scroll vertically using the deltaY value
                    if (dY != 0 && diagram.AllowVerticalScroll)
                    {
                        double OSLC = diagram.ScrollVerticalLineChange;
                        dY = dY * OSLC / 16;
                        diagram.Scroll(units, (dY > 0) ? "down" : "up", Math.Abs(dY));
                    }
                }
                else
                {  // use delta value
                    if (!evt.Shift && diagram.AllowVerticalScroll)
                    {
                        // The single-delta path scrolls three line changes per notch. A positive
                        // delta scrolls up, or left when Shift is held, which is opposite to the
                        // positive-means-down convention of DeltaY.
                        delta = delta * 3 * diagram.ScrollVerticalLineChange;
                        diagram.Scroll(units, (delta > 0) ? "up" : "down", Math.Abs(delta));
                    }
                    else if (evt.Shift && diagram.AllowHorizontalScroll)
                    {
                        delta = delta * 3 * diagram.ScrollHorizontalLineChange;
                        diagram.Scroll(units, (delta > 0) ? "left" : "right", Math.Abs(delta));
                    }
                }

                this.DoWheelChange(diagram, oldpos, evt);
            }
        }

        [Undocumented]
        public virtual void DoWheelChange(Diagram diagram, Point oldpos, InputEvent e)
        {
            // The event bubbles on to the host only when the diagram did not actually move, for
            // example at a scroll limit. This lets the enclosing page scroll instead.
            if (!diagram.Position.Equals(oldpos)) { e.Bubbles = false; }
        }

        #endregion Wheel event


        #region Timed event

        // event instance reused when cloning the input for the wait-after delay
        private InputEvent _ToolEvent;
        private CancellationTokenSource _WaitAfterCTS;

        /// <summary>
        /// This method schedules a call to <see cref="DoWaitAfter"/> after a delay.
        /// </summary>
        /// <remarks>
        /// It cancels any pending wait-after delay by calling <see cref="CancelWaitAfter"/>,
        /// then starts a time-out that calls <see cref="DoWaitAfter"/> with a clone of the event.
        /// </remarks>
        /// <param name="delay">An amount of time expressed in milliseconds.</param>
        /// <param name="e">The <see cref="InputEvent"/> associated with the original event;
        /// defaults to the diagram's <see cref="Diagram.LastInput"/>.</param>
        public virtual void StandardWaitAfter(double delay, InputEvent? e = null) {
            e ??= this.Diagram.LastInput;
            // Only one wait-after timer is pending at a time. Rescheduling replaces the earlier
            // one.
            CancelWaitAfter();
            Tool self = this;
            // The input is cloned into the reused _ToolEvent instance. The delayed callback sees
            // the state at scheduling time, not whatever LastInput has become since. Each call
            // overwrites that same instance.
            InputEvent e2 = e.Clone(_ToolEvent);
            _WaitAfterCTS = Util.SetTimeout(() => self.DoWaitAfter(e2), (int)delay, this.Diagram);
        }

        /// <summary>
        /// Cancels any pending wait-after delay started by <see cref="StandardWaitAfter"/>.
        /// </summary>
        public virtual void CancelWaitAfter() {
            if (this._WaitAfterCTS != null) {
                Util.ClearTimeout(this._WaitAfterCTS);
                // After clearing, the field is null again, so a repeated cancel does nothing.
                this._WaitAfterCTS = null!;
            }
        }

        /// <summary>
        /// This method is called after a wait-after delay started by <see cref="StandardWaitAfter"/>.
        /// </summary>
        /// <remarks>
        /// By default this does nothing.
        /// </remarks>
        /// <param name="e">The <see cref="InputEvent"/> associated with the original event.
        /// It has been cloned.</param>
        public virtual void DoWaitAfter(InputEvent e) {}

        #endregion Timeout Event


        /// <summary>
        /// A convenience method that searches for an element inside an <see cref="Adornment"/>
        /// at the given point whose <see cref="Part"/> has the desired category.
        /// </summary>
        /// <returns>A <see cref="GraphObject"/>, which may be null.</returns>
        /// <param name="p">A point in model coordinates.</param>
        /// <param name="category">The category that the element's <see cref="GraphObject.Part"/> must have.</param>
        public virtual GraphObject? FindToolHandleAt(Point p, string category)
        {
            GraphObject? obj = this.Diagram.FindElementAt(p, x => {
                // Each hit element is mapped to its ancestor whose panel is an Adornment. Hits
                // outside any adornment map to null.
                while (x != null && !(x.Panel is Adornment))
                    x = x.Panel;
                return x;
            });
            if (obj == null)
                return null;
            // Requires the found element to have a Part, which holds for elements inside an
            // Adornment.
            if (obj.Part!.Category == category)
                return obj;
            return null;
        }

        /// <summary>
        /// Gets or sets the name of this tool.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Gets or sets whether this tool is enabled.
        /// </summary>
        /// <remarks>
        /// This is a necessary condition for the tool to be considered valid (see the <see cref="CanStart"/> method).
        /// </remarks>
        public virtual bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether this tool has been activated.
        /// </summary>
        /// <remarks>
        /// This property is usually set to true and false by the <see cref="DoActivate"/>
        /// and <see cref="DoDeactivate"/>
        /// methods respectively.
        /// </remarks>
        public virtual bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the name of the transaction to commit in <see cref="StopTransaction"/>;
        /// if null, the transaction is rolled back.
        /// </summary>
        public virtual string? TransactionResult { get; set; }
    }
} // namespace
