using Avalonia.Media;

// ReSharper disable UseObjectOrCollectionInitializer

namespace Northwoods.Go.Tools
{
    /// <summary>
    /// This tool supports the creation of "nodes" when the user clicks, double-clicks, or single-taps.
    /// You can insert new nodes at arbitrary points, by clicking or double-clicking,
    /// using <see cref="ClickCreatingTool"/> to effectively copy the data you assigned to <see cref="ArchetypeNodeData"/>.
    /// If <see cref="ArchetypeNodeData"/> is a node-like <see cref="Part"/>, that part is copied and added to the diagram;
    /// otherwise the data is copied and added to the model.
    /// </summary>
    public class ClickCreatingTool : Tool
    {
        /// <summary>
        /// Constructs a ClickCreatingTool with the name "ClickCreating".
        /// </summary>
        public ClickCreatingTool()
        {
            Name = "ClickCreating";
            ArchetypeNodeData = null;
            IsDoubleClick = true;
            // Grid snapping is off by default, so new nodes are placed exactly at the clicked
            // point.
            _IsGridSnapEnabled = false;
            _FirstPoint = new Point(0, 0);
        }

        private bool _IsGridSnapEnabled;
        /// <summary>
        /// View coordinates of the first click of a possible double-click. The second click must be
        /// within drag size of this point.
        /// </summary>
        private Point _FirstPoint;

        /// <summary>
        /// Gets or sets the copyable node data that this tool uses to create a new node.
        /// <para>
        /// When this tool successfully inserts a new node, it will copy this data, via <see cref="Model.CopyNodeData"/>,
        /// and add the copy via <see cref="GraphModel.AddNodeData"/>. The copy will be initially selected.
        /// </para>
        /// <para>
        /// There is no default value for this property.
        /// This must be provided in order for this tool to do anything.
        /// </para>
        /// </summary>
        public object? ArchetypeNodeData { get; set; }

        /// <summary>
        /// Gets or sets if this tool requires a double-click in order to create a new node.
        /// </summary>
        public bool IsDoubleClick { get; set; }

        /// <summary>
        /// Decide whether to try to start this tool, based on <see cref="InputEvent.ClickCount"/>.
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

            // Only if the archetype node data has been set
            if (ArchetypeNodeData == null)
            {
                return false;
            }

            var diagram = Diagram;

            // Only in diagrams that are not read-only.
            if (diagram.IsReadOnly || diagram.IsModelReadOnly)
            {
                return false;
            }

            // Only when inserting is allowed.
            if (!diagram.AllowInsert)
            {
                return false;
            }

            // This tool can only start when the primary mouse button was used
            if (!diagram.LastInput.Left)
            {
                return false;
            }

            // This tool cannot start when the mouse has moved too far
            if (IsBeyondDragSize())
            {
                return false;
            }

            // Support double clicks
            if (IsDoubleClick)
            {
                // Save the location of the first click
                if (diagram.LastInput.ClickCount == 1)
                {
                    // Recorded on every single click, so a second click that follows is measured
                    // against the most recent first click.
                    _FirstPoint = diagram.LastInput.ViewPoint;
                }

                // A double click must have clickCount of 2
                if (diagram.LastInput.ClickCount != 2)
                {
                    return false;
                }

                // If the two clicks of a double-click are too far apart, they do not count as a
                // double-click here.
                if (IsBeyondDragSize(_FirstPoint))
                {
                    return false;
                }
            }
            else
            {
                // A single click must have clickCount of 1
                if (diagram.LastInput.ClickCount != 1)
                {
                    return false;
                }
            }

            // Cannot insert a node when clicking/double-clicking on something else
            if (diagram.CurrentTool != this && diagram.FindPartAt(diagram.LastInput.DocumentPoint, true) != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the mouse-up or mouse-click occurs, call <see cref="InsertPart"/> at the mouse-up point.
        /// </summary>
        public override void DoMouseUp()
        {
            var diagram = Diagram;

            if (IsActive)
            {
                InsertPart(diagram.LastInput.DocumentPoint);
            }

            StopTool();
        }

        /// <summary>
        /// Copy the <see cref="ArchetypeNodeData"/> data, add it to the model, and select the node.
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        /// <remarks>
        /// This creates a transaction.
        /// </remarks>
        public virtual Part? InsertPart(Point loc)
        {
            var diagram = Diagram;

            var archetypedata = ArchetypeNodeData;
            if (archetypedata == null)
            {
                return null;
            }

            Part? newpart = null;
            try
            {

                // The changing/changed selection notifications bracket the transaction, and the
                // finally block makes sure the pair completes even if insertion throws.
                diagram.RaiseChangingSelection(diagram.Selection);

                StartTransaction(Name);

                // check whether the archetype is itself a part
                if (archetypedata is Part p)
                {
                    // only node-like parts are copied and added to the diagram
                    if (p.IsNodeLike())
                    {
                        // Bindings on the archetype are frozen before copying, so the copy does
                        // not get bound values that belong to the archetype.
                        p.FreezeBindings();
                        newpart = (Part?)p.Copy();
                        if (newpart != null)
                        {
                            diagram.Add(newpart);
                        }
                    }
                }
                else if (archetypedata != null)
                {
                    // Note this is targetting the data graph model, not the the visual diagram!
                    object cdata = diagram.Model.CopyNodeData(archetypedata);
                    diagram.Model.AddNodeData(cdata);
                    // and find the corresponding node in the diagram
                    newpart = diagram.FindPartForData(cdata);
                }

                if (newpart != null)
                {
                    // Normally use given point, which might be in the middle of the grid square; snap to point.
                    var newpt = new Point(loc.X, loc.Y);
                    if (IsGridSnapEnabled)
                    {
                        // SnapTo is given the raw click point. For example, with a 10-unit grid, a
                        // click at (23, 47) may become (20, 50).
                        newpt = Diagram.SnapTo(newpart, loc);
                    }

                    // part will be located at clicked point
                    newpart.Location = newpt;
                    if (diagram.AllowSelect)
                    {
                        // Clearing the selection first leaves the new node as the only selected
                        // part.
                        diagram.ClearSelection(true);
                        newpart.IsSelected = true;
                    }
                }

                // this undoable "transaction" does not normally affect Diagram.Document.Bounds,
                // so we need to invalidate it now -- this is an optimization.
                diagram.InvalidateDocumentBounds();

                TransactionResult = Name;

                diagram.RaisePartCreated(newpart);
            }
            finally
            {
                // Commits the transaction under TransactionResult; returning early or throwing
                // before that point leaves the result unset.
                StopTransaction();

                diagram.RaiseChangedSelection(diagram.Selection);
            }

            return newpart;
        }

        /// <summary>
        /// Gets or sets if this tool should snap to grid locations.
        /// </summary>
        public bool IsGridSnapEnabled
        {
            get => _IsGridSnapEnabled;
            set => _IsGridSnapEnabled = value;
        }
    }
}
