using global::Avalonia;

namespace Northwoods.Go.Tools
{
    /// <summary>
    /// This tool is normally always running in the background and does not appear in the
    /// MouseDownTools or MouseUpTools or ModalTools collections.
    /// The tool acts as a Panel's ActionTool and manages various controllers.
    /// </summary>
    public class ActionTool : Tool
    {
        /// <summary>
        /// Constructs an ActionTool with the name "Action".
        /// </summary>
        public ActionTool()
        {
            Name = "Action";

            _ActElt = null;
        }

        /// <summary>
        /// Remembered by CanStart so later mouse events reach the same element even when the
        /// pointer has moved off it; cleared again in DoStop.
        /// </summary>
        private GraphObject? _ActElt;

        /// <summary>
        /// Decide whether to try to start this tool.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// <para>
        /// Always call this base method (<c>base.CanStart()</c>) when overriding this function,
        /// in order to check for when the tool is explicitly disabled.
        /// </para>
        /// </remarks>
        public override bool CanStart()
        {
            if (!IsEnabled)
            {
                return false;
            }

            var diagram = Diagram;
            var e = diagram.LastInput;

            // get topmost actionable object at mouse-down point
            var obj = diagram.FindElementAt(e.DocumentPoint, x =>
            {
                while (x.Panel != null)
                {
                    if (x.IsActionable)
                    {
                        return x;
                    }

                    x = x.Panel;
                }

                return x;
            });

            if (obj != null)
            {
                // The topmost hit may be a plain part rather than an actionable element; in that
                // case the tool does not start, and tools behind it may handle the event.
                if (!obj.IsActionable)
                {
                    return false;
                }

                _ActElt = obj;

                // Records the innermost element under the pointer, not the actionable ancestor, as
                // the element for enter/leave tracking.
                diagram._CurrentEnterLeaveElement =
                    diagram.FindElementAt(e.DocumentPoint, null,
                        null);

                return true;
            }

            return false;
        }

        /// <summary>
        /// For mouse down behavior, call CanStart and maybe DoActivate.
        /// </summary>
        public override void DoMouseDown()
        {
            if (!IsActive)
            {
                if (CanStart())
                {
                    DoActivate();
                }
            }
            else
            {
                // The first mouse-down only activates the tool; ActionDown is raised here, on a
                // later mouse-down while the tool is still active.
                var e = Diagram.LastInput;
                var obj = _ActElt; // ActionTools can be shared by many parts and panels, so remember target.
                if (obj == null)
                {
                    return;
                }

                e.TargetElement = obj;
                if (obj.ActionDown != null)
                {
                    obj.ActionDown(e, obj);
                }
            }
        }

        /// <summary>
        /// For mouse move behavior, raise the ActionMove event at the mouse point.
        /// </summary>
        public override void DoMouseMove()
        {
            if (IsActive)
            {
                var e = Diagram.LastInput;
                var obj = _ActElt; // ActionTools can be shared by many parts and panels, so remember target.
                if (obj == null)
                {
                    return;
                }

                e.TargetElement = obj;
                if (obj.ActionMove != null)
                {
                    obj.ActionMove(e, obj);
                }
            }
        }

        /// <summary>
        /// For mouse up behavior, raise the ActionUp event at the mouse point.
        /// </summary>
        public override void DoMouseUp()
        {
            if (IsActive)
            {
                var e = Diagram.LastInput;
                var curobj = _ActElt; // ActionTools can be shared by many parts and panels, so remember target.
                if (curobj == null)
                {
                    return;
                }

                e.TargetElement = curobj;
                if (curobj.ActionUp != null)
                {
                    curobj.ActionUp(e, curobj);
                }

                // The click is raised only if the actionable element found at the mouse-up point
                // is the same element that was pressed; releasing over another element does not
                // count as a click on it.
                StandardMouseClick(x =>
                    {
                        while (x.Panel != null)
                        {
                            if (x.IsActionable)
                            {
                                if (x == curobj)
                                {
                                    return x;
                                }
                            }

                            x = x.Panel;
                        }

                        return x;
                    }, x => { return x == curobj; }
                );
            }

            // Runs even when the tool is not active, so DoStop always clears the remembered
            // element.
            StopTool();
        }

        /// <summary>
        /// Cancel the current action or click, due to an incomplete touch-and-hold or when the "Esc" key is pressed.
        /// </summary>
        public override void DoCancel()
        {
            var e = Diagram.LastInput;
            var obj = _ActElt; // ActionTools can be shared by many parts and panels, so remember target.
            if (obj == null)
            {
                // Without a remembered target there is nothing to notify.
                StopTool();
                return;
            }

            e.TargetElement = obj;
            if (obj.ActionCancel != null)
            {
                obj.ActionCancel(e, obj);
            }

            StopTool();
        }

        /// <summary>
        /// Clear the remembered target element.
        /// </summary>
        [Undocumented]
        public override void DoStop()
        {
            _ActElt = null;
        }
    }
}
