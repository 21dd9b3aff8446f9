namespace Northwoods.Go.Tools
{
    /// <summary>
    /// This tool lets the user select a set of <see cref="Part"/>s by rubber-band selection,
    /// by dragging a frame around the parts to be selected.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the mouse button is released, the parts that were either completely enclosed in the selection rectangle
    /// or at least partially enclosed (if <see cref="IsPartialInclusion"/> is true) are selected.
    /// If <see cref="Tool.IsActive"/> is false, no selection band was drawn.
    /// </para>
    /// <para>
    /// The default user interface for dragging a selection region is mouse move while the
    /// left mouse button is held down.
    /// </para>
    /// <para>
    /// You can use the keyboard modifier keys to change what <see cref="Diagram.Selection"/> is.
    /// Normally the selection is cleared before the band-drag selection is applied.
    /// If you hold down the Shift key, the whole selection is not cleared first.
    /// Instead <see cref="Part.IsSelected"/> is set to true on every <see cref="Part"/>
    /// that intersects the rubber band selection rectangle.
    /// </para>
    /// <para>
    /// If you hold down the Control or Meta keys, <see cref="Part.IsSelected"/> is toggled on every <see cref="Part"/>
    /// that intersects the rubber band selection rectangle.
    /// If you also hold down the Shift key, <see cref="Part.IsSelected"/> is cleared on every <see cref="Part"/> that intersects the
    /// rubber band selection rectangle.
    /// </para>
    /// <para>
    /// The selection band is drawn using a temporary <see cref="Part"/>, the <see cref="Box"/>.
    /// The <see cref="Part"/> that represents this selection region can be customized, if you don't like the default appearance.
    /// </para>
    /// </remarks>
    public class DragSelectingTool : Tool
    {
        /// <summary>
        /// Constructs a DragSelectingTool with the name "DragSelecting".
        /// </summary>
        public DragSelectingTool()
        {

            Name = "DragSelecting";

            // The pointer must stay down about 175 ms before a drag counts as band selection;
            // quicker drags are left to other tools.
            _Delay = TimeSpan.FromMilliseconds(175);
            _IsPartialInclusion = false;

            Box = new Part
            {
                LayerName = "Tool",
                Selectable = false,
            };

            var shape = new Shape
            {
                Name = "SHAPE",
                Figure = "Rectangle",
                Fill = (string?)null,
                Stroke = "magenta"
            };

            Box.Add(shape);
        }

        private TimeSpan _Delay;
        private bool _IsPartialInclusion;

        /// <summary>
        /// Gets or sets the delay before drag selection begins.
        /// </summary>
        /// <remarks>
        /// Setting this to <see cref="TimeSpan.MaxValue"/> effectively prevents this tool
        /// from ever starting, since all mouse events, including ones that could
        /// be recognized as a click or a quick drag, occur within that delay.
        /// </remarks>
        public TimeSpan Delay
        {
            get => _Delay;
            set => _Delay = value;
        }

        /// <summary>
        /// Gets or sets if parts must be completely within the selection band region,
        /// or if they just have to intersect with the selection band.
        /// </summary>
        /// <remarks>
        /// The default value is false.
        /// </remarks>
        public bool IsPartialInclusion
        {
            get => _IsPartialInclusion;
            set => _IsPartialInclusion = value;
        }

        /// <summary>
        /// Gets or sets the part that is used to draw the selection band.
        /// </summary>
        /// <remarks>
        /// By default this is a <see cref="Part"/> that surrounds a <see cref="Shape"/> named <c>SHAPE</c>,
        /// which is shaped like a magenta rectangle with the <see cref="Shape.Fill"/> set to null.
        /// You can provide your own Part instance to have this band rectangle look different.
        /// </remarks>
        public Part? Box { get; set; }

        /// <summary>
        /// Decide whether to try to start this tool.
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
            if (!diagram.AllowSelect)
            {
                return false;
            }

            var e = diagram.LastInput;
            if (!e.Left)
            {
                return false; // non-left button cannot be used
            }

            // The movement, delay and empty-background checks apply only before the tool is
            // running; once it is current, further moves keep it going.
            if (diagram.CurrentTool != this)
            { // wait until User moves mouse a bit to start this Tool
                // This tool can only start when the mouse moves sufficiently
                if (!IsBeyondDragSize()) return false;
                // This tool can only start when the mouse has stayed put a while
                if (e.Timestamp - diagram.FirstInput.Timestamp < Delay) return false;

                // Find the objects under the mouse
                var start = diagram.FindPartAt(e.DocumentPoint, true); // this must find no part to start a rubber band selection

                // Mouse must not be over any selectable part
                if (start != null) return false; // there's a part there, so don't start band-selection
            }

            return true; // OK, go ahead and start the DragSelectTool
        }

        /// <summary>
        /// Start this tool, but first install <see cref="Box"/> as a temporary <see cref="Part"/>.
        /// </summary>
        public override void DoActivate()
        {
            var diagram = Diagram;
            IsActive = true;
            diagram.IsMouseCaptured = true;
            // Adding and resizing the band must not be recorded as undoable changes; DoDeactivate
            // turns recording back on.
            diagram.SkipsUndoManager = true;
            diagram.Add(Box);
            // Draws the band right away at the current pointer position instead of waiting for the
            // next move.
            DoMouseMove();
        }

        /// <summary>
        /// Stop this tool, and remove <see cref="Box"/> (the selection band).
        /// </summary>
        public override void DoDeactivate()
        {
            var diagram = Diagram;

            diagram.StopAutoScroll();

            diagram.Remove(Box);
            diagram.SkipsUndoManager = false;
            diagram.IsMouseCaptured = false;

            IsActive = false;
        }

        /// <summary>
        /// This handles mouse-move events during a rubber-band dragging operation.
        /// </summary>
        public override void DoMouseMove()
        {
            var diagram = Diagram;
            if (IsActive && Box != null)
            {
                // reshape the background (mouse down point and current mouse point define opposite corners)
                var r = ComputeBoxBounds();
                var shape = Box.FindElement("SHAPE");
                if (shape == null)
                {
                    // Used when a custom Box has no element named "SHAPE".
                    shape = Box.FindMainElement();
                }

                shape.DesiredSize = new Size(r.Width, r.Height);
                Box.SetPosInplace(r.X, r.Y, false);

                // scroll if necessary
                if (diagram.AllowHorizontalScroll || diagram.AllowVerticalScroll)
                {
                    diagram.DoAutoScroll(diagram.LastInput.ViewPoint);
                }
            }
        }

        /// <summary>
        /// This handles mouse-up events during a rubber-band dragging operation.
        /// </summary>
        public override void DoMouseUp()
        {
            if (IsActive)
            {
                var diagram = Diagram;
                // The band is removed before the selection is computed, so it never shows up among
                // the parts found in the rectangle.
                diagram.Remove(Box!);
                try
                {
                    diagram.CurrentCursor = "wait";
                    diagram.RaiseChangingSelection(diagram.Selection);

                    SelectInRect(ComputeBoxBounds());

                    diagram.RaiseChangedSelection(diagram.Selection);
                }
                finally
                {
                    // The cursor is reset even if selection handlers throw.
                    diagram.CurrentCursor = "";
                }
            }

            StopTool();
        }

        /// <summary>
        /// Compute the rectangle bounds of the selection band in coordinates relative to the diagram's document.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// This currently just returns the rectangle defined by <see cref="InputEvent.DocumentPoint"/>
        /// at mouse down to <see cref="InputEvent.DocumentPoint"/> at mouse up.
        /// </remarks>
        public virtual Rect ComputeBoxBounds()
        {
            var diagram = Diagram;
            var p1 = diagram.FirstInput.DocumentPoint;
            var p2 = diagram.LastInput.DocumentPoint;
            var r = new Rect(p1, p2);
            return r;
        }

        /// <summary>
        /// Select all of the <see cref="Part"/>s that are within a given rectangle.
        /// </summary>
        /// <param name="r">
        /// a rectangle in document coordinates
        /// </param>
        /// <remarks>
        /// The parts found in the rectangle are selected, deselected, or toggled,
        /// depending on the modifier keys.
        /// </remarks>
        public virtual void SelectInRect(Rect r)
        {
            var diagram = Diagram;
            var e = diagram.LastInput;
            var coll = diagram.FindPartsIn(r, IsPartialInclusion);
            // Control or Meta toggles each part. Adding Shift only deselects. Shift alone only
            // adds. With no modifier, the selection is replaced.
            if (e.Meta || e.Control)
            {
                if (e.Shift)
                {
                    foreach (var part in coll)
                    {
                        if (part.IsSelected)
                        {
                            part.IsSelected = false;
                        }
                    }
                }
                else
                {
                    foreach (var part in coll)
                    {
                        part.IsSelected = !part.IsSelected;
                    }
                }
            }
            else if (e.Shift)
            {
                foreach (var part in coll)
                {
                    if (!part.IsSelected)
                    {
                        part.IsSelected = true;
                    }
                }
            }
            else
            {
                // Parts to deselect are collected into a list first, because clearing IsSelected
                // changes diagram.Selection while it is being enumerated.
                var remember = new List<Part>();
                foreach (var part in diagram.Selection)
                {
                    if (!coll.Contains(part))
                    {
                        remember.Add(part);
                    }
                }

                foreach (var part in remember)
                {
                    part.IsSelected = false;
                }

                foreach (var part in coll)
                {
                    // Parts that were already selected are not set again, so they raise no extra
                    // change.
                    if (!part.IsSelected)
                    {
                        part.IsSelected = true;
                    }
                }
            }
        }
    }
}
