namespace Northwoods.Go.Tools
{
    /// <summary>
    /// This tool lets the user pan the diagram by dragging with the left mouse button the background (not over any part).
    /// </summary>
    /// <remarks>
    /// <para>
    /// The user can also scroll the diagram using the standard wheel, likely operated via the user's mouse.
    /// </para>
    /// </remarks>
    public class PanningTool : Tool
    {
        /// <summary>
        /// Constructs a PanningTool with the name "Panning".
        /// </summary>
        public PanningTool()
        {
            Name = "Panning";
            _OriginalPosition = default;
            _Bubbles = false;
            // A delegate that stops this tool when called.
            _StopToolOnPan = () => StopTool();
        }

        private Point _OriginalPosition;
        private bool _Bubbles;

        /// <summary>
        /// Determines whether this tool can be started, returning true if conditions are appropriate.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// <para>
        /// Always call this base method (<c>base.CanStart()</c>) when overriding this function,
        /// in order to check for when the tool is explicitly disabled,
        /// and that the tool is enabled for the current diagram.
        /// </para>
        /// </remarks>
        public override bool CanStart()
        {
            if (!IsEnabled)
            {
                return false;
            }

            var diagram = Diagram;

            if (!diagram.AllowHorizontalScroll && !diagram.AllowVerticalScroll)
            {
                return false; // can only start this tool when scrolling is permitted in some direction
            }

            var e = diagram.LastInput;

            if (!e.Left)
            {
                return false; // must use left mouse button to pan
            }

            // The drag-size threshold matters only before the tool starts; once it runs, every
            // move pans.
            if (diagram.CurrentTool != this)
            {
                // don't _have_ to check for IsBeyondDragSize() if this tool is already running
                // This tool can only start when the mouse moves sufficiently
                if (!IsBeyondDragSize()) return false;
            }

            return true; // OK, go ahead and start this tool
        }

        /// <summary>
        /// Start this tool: If <see cref="Bubbles"/> is true, set <see cref="InputEvent.Bubbles"/>,
        /// otherwise capture mouse and set cursor to "move".
        /// </summary>
        public override void DoActivate()
        {
            var diagram = Diagram;

            // In bubbling mode the tool neither captures the mouse nor records a position, so
            // DoCancel would restore whatever was saved last.
            if (_Bubbles)
            {
                diagram.LastInput.Bubbles = true;
            }
            else
            {
                diagram.CurrentCursor = "move";
                diagram.IsMouseCaptured = true;
                _OriginalPosition = diagram.Position; // in case we need to later restore the position
            }

            IsActive = true;
        }

        /// <summary>
        /// Stop this tool: release mouse and set cursor to empty.
        /// </summary>
        public override void DoDeactivate()
        {
            var diagram = Diagram;
            diagram.CurrentCursor = "";
            diagram.IsMouseCaptured = false;

            IsActive = false;
        }

        /// <summary>
        /// Cancel this tool: restore the original position, cancel mouse capture and stop this tool.
        /// </summary>
        public override void DoCancel()
        {
            var diagram = Diagram;
            diagram.Position = _OriginalPosition; // restore the original position
            diagram.IsMouseCaptured = false;
            StopTool();
        }

        /// <summary>
        /// Move the document by changing the <see cref="Diagram.Position"/>.
        /// </summary>
        public override void DoMouseMove()
        {
            Move();
        }

        /// <summary>
        /// Do <see cref="DoMouseMove"/> and stop.
        /// </summary>
        public override void DoMouseUp()
        {
            Move();
            StopTool();
        }

        private void Move()
        {
            var diagram = Diagram;
            if (IsActive && diagram != null)
            {
                if (Bubbles)
                {
                    diagram.LastInput.Bubbles = true;
                }
                else
                {
                    var pos = diagram.Position;
                    var p1 = diagram.FirstInput.DocumentPoint; // where the mouse-down occurred
                    var p2 = diagram.LastInput.DocumentPoint; // where the mouse-up/mouse-move-event occurred
                    // The offset is measured from the mouse-down point in document coordinates.
                    // For example, with the position at (100,100), a press at (50,50) and the
                    // pointer now at (60,45), the new position is (90,105), so the content follows
                    // the pointer.
                    var nx = pos.X + p1.X - p2.X;
                    var ny = pos.Y + p1.Y - p2.Y;
                    // An axis that cannot scroll keeps its current value, so panning stays on the
                    // allowed axis.
                    if (!diagram.AllowHorizontalScroll) nx = pos.X;
                    if (!diagram.AllowVerticalScroll) ny = pos.Y;
                    diagram.Position = new Point(nx, ny);
                }
            }
        }

        /// <summary>
        ///  Gets or sets if any panning causes the <see cref="InputEvent.Bubbles"/> property to be true.
        /// </summary>
        /// <remarks>
        /// The default value is false.
        /// </remarks>
        public bool Bubbles
        {
            get => _Bubbles;
            set => _Bubbles = value;
        }

        /// <summary>
        /// Gets the value of <see cref="Diagram.Position"/> at mouse down, the value to restore when <see cref="DoCancel" /> is called.
        /// </summary>
        public Point OriginalPosition => _OriginalPosition;

        // stops this tool
        private readonly Action _StopToolOnPan;
    }
}
