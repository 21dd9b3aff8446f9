/*
 * Handles dragging parts (grid snapping, location limits and link points while routing is paused),
 * keeps the layer list, sends change events to the UndoManager and to listeners, replays those
 * events for undo and redo, wraps transactions, and adjusts the view when the scale or viewport
 * changes. MoveParts2 runs in a fixed order: it pauses link routing, places free nodes through
 * ComputeMove and SnapTo, then moves group members by their group's shift, then moves the links,
 * and at the end validates parts and resumes routing. Layer edits raise Insert and Remove events
 * through RaiseChangedEvent, carrying the list index. ChangeState uses that index to undo or redo
 * the edit with AddLayerAt and RemoveLayerAt, which raise no events.
 */
using System;
using System.Collections.Generic;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
    public partial class Diagram: IDiagram, IHasContextMenu, IHasToolTip
    {
        /// <summary>
        /// For nodes, DraggingInfo.Point is the location a node had when the drag began, and each
        /// call places the node at that point plus offset, so offsets add up over the whole drag.
        /// For links, the stored Point is the total displacement already applied, and each call
        /// moves the link only by the difference. When check is true, nodes that cannot move stay
        /// where they are.
        /// </summary>
        internal void MoveParts2(IDictionary<Part, DraggingInfo> parts, Point offset,
            DraggingOptions dragOptions, bool check)
        {
            if (parts == null)
                return;
            if (parts.Count == 0)
                return;
            // A NaN offset component is treated as zero, so that no location becomes NaN.
            if (double.IsNaN(offset.X))
                offset.X = 0;
            if (double.IsNaN(offset.Y))
                offset.Y = 0;

            // Only the call that finds routing not yet suspended suspends it, and only that call
            // validates and resumes at the end, so a nested call cannot resume routing while an
            // outer move is still running.
            var oldRouting = _SuspendedRouting;
            if (!oldRouting)
                _SuspendRouting(parts);

            // move or copy all Parts by offset
            var nodeInfos = new List<DraggingNodeInfoPair>();
            var linkInfos = new List<KeyValuePair<Part, DraggingInfo>>();
            // First pass: nodes with no moving container are placed now, nodes inside a moving
            // group wait for the group's shift, and links are collected until every node has its
            // final place.
            foreach (var kvp in parts)
            {
                var part = kvp.Key;
                var info = kvp.Value;
                if (part.IsNodeLike())
                {
                    // Returns the DraggingInfo of the outermost containing group that is also in
                    // parts. For example, if group A holds group B and B holds this node, and both
                    // groups are dragged, the node follows A.
                    var groupInfo = _FindContainingInfo(part, parts);
                    if (groupInfo != null)
                    {
                        nodeInfos.Add(new DraggingNodeInfoPair(part, info, groupInfo));
                    }
                    else if (!check || part.CanMove())
                    {
                        // The target is the starting point plus offset, passed through ComputeMove
                        // for snapping, DragComputation and the Min/MaxLocation limits. Shifted
                        // records the real displacement, so with loc (10,10), offset (7,0) and a
                        // 10-unit snap grid, the node lands at (20,10) and Shifted is (10,0).
                        var loc = info.Point;
                        var data = ComputeMove(part, new Point(loc.X + offset.X, loc.Y + offset.Y), dragOptions);
                        part.Location = data;
                        info.Shifted = data.Subtract(loc);
                    }
                }
                else if (kvp.Key is Link link)
                {
                    linkInfos.Add(kvp);
                }
            }
            // Second pass: each member moves by exactly its outermost moving group's Shifted.
            // Members do no snapping of their own, so they keep their positions relative to the
            // group.
            foreach (var node in nodeInfos)
            {
                var loc = node.Info.Point;
                node.Node.Location = loc.Add(node.GroupInfo.Shifted);
            }
            // Link.MovePoints doesn't work well with many forms of link routing.
            // So, if the routing is not immediately preserved when moving we need to do something else
            foreach (var kvp in linkInfos)
            {
                var link = kvp.Key as Link;
                if (link != null)
                {
                    // Links marked by _SuspendRouting are moved by moving their points instead of
                    // being rerouted.
                    if (link.SuspendsRouting)
                    {
                        // Any saved route is cleared because the points about to be moved replace
                        // it.
                        link._SavedRoute = null;
                        // if no Node moves, nothing needs to be done
                        var nodeA = link.FromNode;
                        var nodeB = link.ToNode;
                        // While a link is being dragged, its stored displacement is replaced by
                        // the new total and the link moves by the difference. For example, a
                        // stored (5,0) with offset (8,0) moves the link 3 units to the right.
                        if (DraggedLink != null && dragOptions.DragsLink)
                        {
                            var infoA = kvp.Value;
                            var ipt = infoA.Point;
                            if (link.DragComputation == null)
                            {
                                parts[link] = _NewDraggingInfo(dragOptions, link, offset);
                                var ddx = offset.X - ipt.X;
                                var ddy = offset.Y - ipt.Y;
                                link.MovePoints(ddx, ddy);
                            }
                            else
                            {
                                // With a DragComputation, the first pick point plus offset gives
                                // an absolute target, which is snapped if allowed. The computation
                                // gets both the raw and the snapped point, and its result, minus
                                // p1, becomes the new total displacement. If the pick point is not
                                // real, the origin is used.
                                var p1 = new Point(0, 0);
                                var fp = link.GetPoint(link.FirstPickIndex);
                                if (fp.IsReal()) p1 = fp;
                                var npt = p1.Add(offset);
                                var spt = npt;
                                // find nearest grid point
                                if (dragOptions.IsGridSnapEnabled && (dragOptions.IsGridSnapRealtime || LastInput.Up))
                                    spt = SnapTo(link, npt, dragOptions);
                                npt = link.DragComputation(link, npt, spt);
                                npt = npt.Subtract(p1);
                                parts[link] = _NewDraggingInfo(dragOptions, link, npt);
                                var ddx = npt.X - ipt.X;
                                var ddy = npt.Y - ipt.Y;
                                link.MovePoints(ddx, ddy);
                            }
                        }
                        else
                        {
                            // For each end node that is in parts, a or b becomes how far that node
                            // has moved from its start point. For an end node not in parts, it
                            // stays that node's current location.
                            var a = new Point();
                            if (nodeA != null)
                            {
                                a = nodeA.Location;
                                DraggingInfo info;
                                if (parts.TryGetValue(nodeA, out info)) a = a.Subtract(info.Point);
                            }
                            var b = new Point();
                            if (nodeB != null)
                            {
                                b = nodeB.Location;
                                DraggingInfo info;
                                if (parts.TryGetValue(nodeB, out info)) b = b.Subtract(info.Point);
                            }
                            if (nodeA != null && nodeB != null)
                            {
                                // Equal end displacements mean the whole link can be moved
                                // rigidly. For example, if both nodes moved (12,4) and the link's
                                // stored displacement is (10,4), the link moves by (2,0).
                                if (a.EqualsApprox(b))
                                {
                                    // if both nodes move the same way, then the whole link moves the same
                                    var infoA = kvp.Value;
                                    var ptA = infoA.Point;
                                    var delta = a.Subtract(ptA);
                                    parts[link] = _NewDraggingInfo(dragOptions, link, a);
                                    link.MovePoints(delta.X, delta.Y);
                                }
                                else
                                {
                                    // give up and let the route follow the nodes
                                    link.SuspendsRouting = false;
                                    // Clearing SuspendsRouting and invalidating the route makes
                                    // the link get a fresh route that follows its two differently
                                    // moved ends.
                                    link.InvalidateRoute();
                                }
                            }
                            else
                            {
                                // only one node is moving
                                var infoA = kvp.Value;
                                var ptA = infoA.Point;
                                // With at most one end node, the link follows that node's
                                // displacement. With no end node at all, it follows the drag
                                // offset.
                                var p = nodeA != null ? a : (nodeB != null ? b : offset);
                                parts[link] = _NewDraggingInfo(dragOptions, link, p);
                                var ddx = p.X - ptA.X;
                                var ddy = p.Y - ptA.Y;
                                link.MovePoints(ddx, ddy);
                            }
                        }
                    }
                    else if (link.FromNode == null || link.ToNode == null)
                    {
                        // links with one floating end must move in response to offset
                        var infoA = kvp.Value;
                        // As with dragged links, the stored point becomes the total offset, so the
                        // link moves only by the change since the last call.
                        var ptA = infoA.Point;
                        parts[link] = _NewDraggingInfo(dragOptions, link, offset);
                        var ddx = offset.X - ptA.X;
                        var ddy = offset.Y - ptA.Y;
                        link.MovePoints(ddx, ddy);
                    }
                }
            }

            // ValidateParts runs before _ResumeRouting, so that links whose routing is turned back
            // on are checked against node positions that are already up to date.
            if (!oldRouting)
            {
                ValidateParts();
                _ResumeRouting(parts);
            }
        }

        /// <summary>
        /// The target goes through three steps in order: snapping to the grid (only when snapping
        /// is enabled and either realtime or the mouse is up), then DragComputation, which gets
        /// both the raw and the snapped point, then clamping to MinLocation and MaxLocation.
        /// Without a DragComputation, the snapped point is used. A null part gets newloc back
        /// unchanged.
        /// </summary>
        public Point ComputeMove(Part n, Point newloc, DraggingOptions dragOptions)
        {
            if (n == null) return newloc;

            var spt = newloc;
            // find nearest grid point
            var grid = dragOptions.IsGridSnapEnabled;
            if (grid && (dragOptions.IsGridSnapRealtime || LastInput.Up))
                spt = SnapTo(n, newloc, dragOptions);

            var pt = n.DragComputation != null ? n.DragComputation(n, newloc, spt) : spt;

            // limit to n.MinLocation & n.MaxLocation
            var xx = n.MinLocation;
            // A NaN limit on an axis means "the current location", rounded to thousandths when
            // grid snapping is on. If both limits on an axis are NaN, that axis is locked. For
            // example, with Min (NaN,0), Max (NaN,100), a current location of (30,50) and a
            // candidate of (45,120), the result is (30,100).
            var x = xx.X;
            var y = xx.Y;
            if (double.IsNaN(x))
                x = grid ? Math.Round(n.Location.X * 1000) / 1000 : n.Location.X;
            if (double.IsNaN(y))
                y = grid ? Math.Round(n.Location.Y * 1000) / 1000 : n.Location.Y;

            var xx2 = n.MaxLocation;
            var x2 = xx2.X;
            var y2 = xx2.Y;
            if (double.IsNaN(x2))
                x2 = grid ? Math.Round(n.Location.X * 1000) / 1000 : n.Location.X;
            if (double.IsNaN(y2))
                y2 = grid ? Math.Round(n.Location.Y * 1000) / 1000 : n.Location.Y;

            // Math.Min applies the upper limit and then Math.Max applies the lower limit, so the
            // lower limit wins if the two limits cross.
            return new Point(Math.Max(x, Math.Min(pt.X, x2)), 
                             Math.Max(y, Math.Min(pt.Y, y2)));
        }

        /// <summary>
        /// Uses the DragOptions of the tool registered as "Dragging", read as a DraggingTool. Falls
        /// back to _DefaultDragOptions only when no such tool is found.
        /// </summary>
        private DraggingOptions GetDragOptions()
        {
            var tool = ToolManager.FindTool("Dragging");
            if (tool != null) return (tool as DraggingTool).DragOptions;
            return _DefaultDragOptions;
        }

        /// <summary>
        /// Cell size and origin come from the drag options. Any NaN component is filled from Grid's
        /// GridCellSize or GridOrigin when Grid is set. GridSnapCellSpot moves the lattice by the
        /// spot's point within one cell, so with 10x10 cells and a centered spot the grid points
        /// sit at origin plus 5, 15, 25 and so on.
        /// </summary>
        internal Point SnapTo(Part moving, Point pt, DraggingOptions dragOptions = null)
        {
            if (moving == null) return pt;
            if (dragOptions == null) dragOptions = GetDragOptions();

            var diagram = Grid;
            var s = dragOptions.GridSnapCellSize;
            var w = s.Width;
            var h = s.Height;
            var o = dragOptions.GridSnapOrigin;
            var ox = o.X;
            var oy = o.Y;
            var spot = dragOptions.GridSnapCellSpot;

            if (diagram != null)
            {
                var cs = diagram.GridCellSize;
                if (double.IsNaN(w)) w = cs.Width;
                if (double.IsNaN(h)) h = cs.Height;
                var org = diagram.GridOrigin;
                if (double.IsNaN(ox)) ox = org.X;
                if (double.IsNaN(oy)) oy = org.Y;
            }

            var p = Point.SetSpot(0, 0, w, h, spot);
            return Geo.FindNearestInfiniteGridPoint(pt.X, pt.Y, ox + p.X, oy + p.Y, w, h);
        }

        internal void _SuspendRouting(IDictionary<Part, DraggingInfo> parts)
        {
            if (parts == null)
                return;
            // The flag is set before any link is marked, which lets MoveParts2 tell that an outer
            // call owns the pause.
            _SuspendedRouting = true;
            var e = parts.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current.Key is Link link)
                    link.SuspendsRouting = true;
            }
        }

        /// <summary>
        /// Clears the per-link suspension. Only links that now cross over a node are rerouted, and
        /// the others keep their moved points. The diagram flag is cleared last.
        /// </summary>
        internal void _ResumeRouting(IDictionary<Part, DraggingInfo> parts)
        {
            if (parts == null)
                return;
            var e = parts.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current.Key is Link link)
                {
                    link.SuspendsRouting = false;
                    if (link.CrossesOverNode())
                        link.InvalidateRoute();
                }
            }
            _SuspendedRouting = false;
        }

        internal Link DraggedLink
        {
            get => _DraggedLink;
            // Taking a new non-null link records its current ports in OldFromPort and OldToPort.
            // Setting null, or the same link again, leaves the saved ports unchanged.
            set
            {
                if (_DraggedLink != value)
                {
                    _DraggedLink = value;
                    if (value != null)
                    {
                        OldFromPort = value.FromPort;
                        OldToPort = value.ToPort;
                    }
                }
            }
        }

        internal GraphObject OldFromPort { get; set; }

        internal GraphObject OldToPort { get; set; }

        /// <summary>
        /// Looks at the outer groups first, so the outermost group found in parts wins. The result
        /// is null when no containing group is being moved.
        /// </summary>
        private DraggingInfo _FindContainingInfo(Part n, IDictionary<Part, DraggingInfo> parts)
        {
            var group = n.ContainingGroup;
            if (group != null)
            {
                var info = _FindContainingInfo(group, parts);
                if (info != null) return info;
                if (parts.TryGetValue(group, out info)) return info;
            }
            // don't check member parts because those don't have an info yet/ anymore
            return null;
        }

        /// <summary>
        /// A missing point gives a zero DraggingInfo. When grid snapping applies, the point is
        /// rounded to thousandths, for example (3.14159, 2.71828) becomes (3.142, 2.718). Members
        /// of a group skip the rounding unless GroupsSnapMembers is set.
        /// </summary>
        private static DraggingInfo _NewDraggingInfo(DraggingOptions dragOptions, Part part, Point? p = null)
        {
            if(! p.HasValue) return new DraggingInfo(new Point()); // return early
            var pt = p.GetValueOrDefault();

            var snap = dragOptions.IsGridSnapEnabled;
            if (!dragOptions.GroupsSnapMembers && part.ContainingGroup != null)
                snap = false;
            if (snap)
                return new DraggingInfo(new Point(Math.Round(pt.X * 1000) / 1000, Math.Round(pt.Y * 1000) / 1000));
            return new DraggingInfo(pt);
        }

#region Layers

        // Layer-related methods

        private void _CheckLayer(Layer layer, Layer existingLayer)
        {
            // Each problem is reported through Trace.Error: a layer owned by another diagram,
            // adding a layer already placed, an anchor layer outside this diagram, or placing a
            // layer relative to itself. Names are only checked for layers not already in this
            // diagram, so moving a layer does not clash with its own name.
            if (layer.Diagram != null && layer.Diagram != this)
            {
                Trace.Error("Cannot share a Layer with another Diagram: " + layer
                                                                          + " of " + layer.Diagram?.ToString());
            }
            if (existingLayer == null)  // adding new layer
            {
                if (layer.Diagram != null)
                {
                    Trace.Error("Cannot add an existing Layer to this Diagram again: " + layer);
                }
            }
            else  // moving a Layer, either before or after another existing layer
            {
                if (existingLayer.Diagram != this)
                {
                    Trace.Error("Existing Layer must be in this Diagram: " + existingLayer + " not in " +
                                existingLayer.Diagram?.ToString());
                }
                if (layer == existingLayer)
                {
                    Trace.Error("Cannot move a Layer before or after itself: " + layer);
                }
            }
            if (layer.Diagram != this)
            {
                var n = layer.Name;
                var arr = _Layers;
                int len = arr.Count;
                for (var i = 0; i < len; i++)
                {
                    if (arr[i].Name == n)
                        Trace.Error("Cannot add Layer with the name \"" + n + "\"; a Layer with the same name is already present in this Diagram.");
                }
            }
        }

        /// <summary>
        /// A non-temporary layer goes after the last non-temporary layer, so temporary layers stay
        /// at the end of the list. For example, in [A, B, T1, T2] where the T layers are temporary,
        /// the index drops from 3 to 1 and the new layer is inserted at 2. A temporary layer is
        /// simply appended.
        /// </summary>
        public Diagram AddLayer(Layer layer)
        {
            _CheckLayer(layer, null);
            layer.Diagram = this;
            var arr = _Layers;
            var index = arr.Count - 1;
            if (!layer.IsTemporary)
            {
                while (index >= 0 && arr[index].IsTemporary) index--;
            }
            arr.Insert(index + 1, layer);
            if (_Model != null)
                RaiseChangedEvent(ChangeType.Insert, "Layers", this, null, layer, null, index + 1);
            InvalidateDraw();
            InvalidateDocumentBounds();
            return this;
        }

        public Diagram AddLayerBefore(Layer layer, Layer existingLayer)
        {
            _CheckLayer(layer, existingLayer);
            layer.Diagram = this;
            var arr = _Layers;
            // A layer already in the list is removed first, with its own Remove event, so that
            // undo can replay the move as a removal plus an insertion. Document bounds only change
            // when the layer is new.
            var oldindex = arr.IndexOf(layer);
            if (oldindex >= 0)
            {
                arr.Remove(layer);
                if (_Model != null)
                    RaiseChangedEvent(ChangeType.Remove, "Layers", this, layer, null, oldindex, null);
            }
            var len = arr.Count;
            var idx = 0;
            // The index is searched after the removal, so it refers to the shortened list. The
            // layer goes just in front of existingLayer.
            for (idx = 0; idx < len; idx++)
            {
                if (arr[idx] == existingLayer)
                {
                    arr.Insert(idx, layer);
                    break;
                }
            }
            if (_Model != null)
                RaiseChangedEvent(ChangeType.Insert, "Layers", this, null, layer, null, idx);
            InvalidateDraw();
            if (oldindex < 0) InvalidateDocumentBounds();
            return this;
        }

        public Diagram AddLayerAfter(Layer layer, Layer existingLayer)
        {
            _CheckLayer(layer, existingLayer);
            layer.Diagram = this;
            var arr = _Layers;
            // Works the same as AddLayerBefore, except that the layer is inserted one place after
            // existingLayer and that index is reported.
            var oldindex = arr.IndexOf(layer);
            if (oldindex >= 0)
            {
                arr.Remove(layer);
                if (_Model != null)
                    RaiseChangedEvent(ChangeType.Remove, "Layers", this, layer, null, oldindex, null);
            }
            var len = arr.Count;
            var idx = 0;
            for (idx = 0; idx < len; idx++)
            {
                if (arr[idx] == existingLayer)
                {
                    arr.Insert(idx + 1, layer);
                    break;
                }
            }
            if (_Model != null)
                RaiseChangedEvent(ChangeType.Insert, "Layers", this, null, layer, null, idx+1);
            InvalidateDraw();
            if (oldindex < 0) InvalidateDocumentBounds();
            return this;
        }

        /// <summary>
        /// Raw list edits without events, used by ChangeState, so that replaying an undo or redo
        /// does not record new changes.
        /// </summary>
        private void AddLayerAt(Layer layer, int index)
        {
            layer.Diagram = this;
            _Layers.Insert(index, layer);
        }

        private void RemoveLayerAt(int index)
        {
            _Layers.RemoveAt(index);
        }

        public void RemoveLayer(Layer layer)
        {
            // A layer from another diagram is reported. The layer named by the empty string is
            // never removed.
            if (layer.Diagram != this)
            {
                Trace.Error("Cannot remove a Layer from another Diagram: " + layer + " of " + 
                    layer.Diagram?.ToString());
            }
            if (layer.Name == "") return;
            var arr = _Layers;
            var oldindex = arr.IndexOf(layer);
            if (arr.Remove(layer))
            {
                // The parts are copied first because changing a part's LayerName takes it out of
                // layer._Parts while the loop runs. Parts whose LayerName names another layer get
                // that name set again. Parts naming the removed layer are sent to the layer named
                // by the empty string.
                var parts = new List<Part>(layer._Parts);
                for (var it = parts.GetEnumerator(); it.MoveNext();)
                {
                    var part = it.Current;
                    var ln = part.LayerName;
                    if (ln != layer.Name)
                    {
                        part.LayerName = ln;
                    }
                    else
                    {
                        part.LayerName = "";
                    }
                }
                // the layer no longer belongs to this diagram, so it may be added again
                layer.Diagram = null;
                if (_Model != null)
                    RaiseChangedEvent(ChangeType.Remove, "Layers", this, layer, null, oldindex, null);
                InvalidateDraw();
                InvalidateDocumentBounds();
            }
        }

        /// <summary>
        /// Returns the first layer in list order whose Name equals name exactly, or null when none
        /// does.
        /// </summary>
        public Layer FindLayer(string name)
        {
            foreach (var layer in _Layers)
            {
                if (layer.Name == name) return layer;
            }
            return null;
        }

#endregion

#region Events

        /// <summary>
        /// Handlers are stored in _ModelChangedEvent and also attached to the current Model's
        /// Changed event. They are not attached when there is no model or it is a ReadOnlyModel.
        /// </summary>
        public event EventHandler<ChangedEvent> ModelChanged
        {
            add
            {
                _ModelChangedEvent += value;
                if (Model != null && !(Model is ReadOnlyModel))
                    Model.Changed += value;
            }
            remove
            {
                _ModelChangedEvent -= value;
                if (Model != null && !(Model is ReadOnlyModel))
                    Model.Changed -= value;
            }
        }

        /// <summary>
        /// Model changes are passed on to the PartManager if one exists.
        /// </summary>
        private void _ModelChangedHandler(object sender, ChangedEvent e)
        {
            PartManager?.DoModelChanged(e);
        }

        /// <summary>
        /// Data changes in the model are passed to the PartManager's data handler if one exists.
        /// </summary>
        private void _ModelBindingHandler(object sender, ChangedEvent e)
        {
            PartManager?.DoModelDataChanged(e);
        }

        public event EventHandler<ChangedEvent> Changed
        {
            add { _ChangedEvent += value; }
            remove { _ChangedEvent -= value; }
        }

        /// <summary>
        /// The UndoManager sees the change before any diagram listener. Recording is skipped when
        /// either the diagram or its model has SkipsUndoManager set. Any change other than None
        /// marks the diagram modified.
        /// </summary>
        private void CallChangedListeners(ChangedEvent e)
        {
            // update the UndoManager first
            if (!SkipsUndoManager && !Model.SkipsUndoManager)
            {
                Model.UndoManager.HandleChanged(e);
            }
            // then update the diagram
            if (e.Change != ChangeType.None) IsModified = true;
            _ChangedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// For Insert and Remove events, oldparam and newparam carry the list index and, for layers
        /// of parts, a visibility flag that ChangeState reads back.
        /// </summary>
        internal void RaiseChangedEvent(ChangeType change, string propertyname, object obj,
            object oldval, object newval, object oldparam = null, object newparam = null)
        {
            ChangedEvent e = new ChangedEvent()
            {
                Diagram = this, Change = change, PropertyName = propertyname, Object = obj,
                OldValue = oldval, OldParam = oldparam, NewValue = newval, NewParam = newparam
            };
            CallChangedListeners(e);
        }

        private protected void RaiseChanged(string propertyname, object oldval, object newval,
            object oldparam = null, object newparam = null)
        {
            // A Property change always names this diagram as the changed object.
            RaiseChangedEvent(ChangeType.Property, propertyname, this, oldval, newval, oldparam, newparam);
        }

#endregion

        public AnimationManager AnimationManager { get { return _AnimationManager; } }
        public UndoManager UndoManager { get { return _Model.UndoManager; } }

        public bool SkipsUndoManager
        {
            get { return _SkipsUndoManager; }
            // The setter keeps the model's flag equal to the diagram's, so CallChangedListeners
            // sees both set or both cleared.
            set { _SkipsUndoManager = value; _Model.SkipsUndoManager = value; }
        }

        [Undocumented]
        public bool DelaysLayout
        {
            get { return _DelaysLayout; }
            set { _DelaysLayout = value; }
        }

        /// <summary>
        /// Applies a recorded change again (undo false) or reverts it (undo true). Events from
        /// other diagrams are ignored. SkipsModelSourceBindings is held true during the replay and
        /// restored in finally, even if the replay throws.
        /// </summary>
        internal void ChangeState(ChangedEvent e, bool undo)
        {
            if (e == null) return;
            if (e.Diagram != this) return;
            var old = SkipsModelSourceBindings;
            try
            {
                SkipsModelSourceBindings = true;
                switch (e.Change)
                {
                    case ChangeType.Property:
#pragma warning disable CA1416 // Validate platform compatibility
                        var obj = e.Object;
                        var procname = e.PropertyName;
                        // GetValue(undo) picks the old value for undo and the new value for redo.
                        // That value is then written back to the property.
                        var val = e.GetValue(undo);
                        ModelHelper.SafePropertySet(obj, procname, val);
                        if (obj is GraphObject go)
                        {
                            var part = go.Part;
                            part?.InvalidateAdornments();
                        }
                        IsModified = true;
#pragma warning restore CA1416
                        break;
                    case ChangeType.Insert:
                        var objins = e.Object;
                        // For Insert, NewParam is the index and NewValue is the inserted item.
                        // Undo removes at that index and redo inserts there again.
                        var iNew = (int?)e.NewParam;
                        var valNew = e.NewValue;
                        if (objins is Panel panelins)
                        {
                            if (iNew != null)
                            {
                                var itemArrayIndex = iNew.Value;
                                if (valNew is GraphObject gobjNew)
                                {
                                    if (undo)
                                        panelins.InternalRemove(itemArrayIndex, false);
                                    else
                                        panelins.InsertAt(itemArrayIndex, gobjNew);
                                    var part = panelins.Part;
                                    part?.InvalidateAdornments();
                                }
                            }
                            // Row and column definitions are restored at the index on redo and
                            // cleared with null on undo.
                            if (iNew != null)
                            {
                                var itemArrayIndex = iNew.Value;
                                if (valNew is RowDefinition rd)
                                {
                                    panelins.RestoreRowDefinition(itemArrayIndex, undo ? null : rd);
                                }
                                else if (valNew is ColumnDefinition cd)
                                {
                                    panelins.RestoreColumnDefinition(itemArrayIndex, undo ? null : cd);
                                }
                            }
                        }
                        else if (objins is Layer layerins)
                        {
                            // For parts in a layer, OldParam holds a bool visibility flag and
                            // false is used when it is missing. When undoing an insert, the part
                            // is first deselected and unhighlighted. The index goes to
                            // InternalRemove only when the flag is set, otherwise -1 is passed.
                            bool vis = e.OldParam as bool? ?? false;
                            if (iNew != null)
                            {
                                var itemArrayIndex = iNew.Value;
                                if (valNew is Part part)
                                {
                                    if (undo)
                                    {
                                        part.IsSelected = false;
                                        part.IsHighlighted = false;
                                        part.InvalidateAdornments();
                                        layerins.InternalRemove(vis ? itemArrayIndex : -1, part, vis);
                                    }
                                    else
                                    {
                                        layerins.InternalAdd(itemArrayIndex, part, vis);
                                    }
                                }
                            }
                        }
                        else if (objins is Diagram)
                        {
                            // Diagram inserts are layer-list edits recorded by AddLayer,
                            // AddLayerBefore and AddLayerAfter. They are replayed at the recorded
                            // index.
                            if (iNew != null)
                            {
                                int itemArrayIndex = iNew.Value;
                                if (valNew is Layer layerNew)
                                {
                                    if (undo)
                                        RemoveLayerAt(itemArrayIndex);
                                    else
                                        AddLayerAt(layerNew, itemArrayIndex);
                                }
                            }
                        }
                        else
                        {
                            Trace.Error("unknown ChangeType.Insert object: " + e.ToString());
                        }
                        IsModified = true;
                        break;
                    case ChangeType.Remove:
                        var objrem = e.Object;
                        // For Remove, OldParam is the index and OldValue is the removed item. Each
                        // branch mirrors the Insert case.
                        var iMay = (int?)e.OldParam;
                        var valMay = e.OldValue;
                        if (objrem is Panel panelrem)
                        {
                            if (iMay != null)
                            {
                                var itemArrayIndex = iMay.Value;
                                if (valMay is GraphObject gobj)
                                {
                                    if (undo)
                                        panelrem.InsertAt(itemArrayIndex, gobj);
                                    else
                                        panelrem.InternalRemove(itemArrayIndex, false);
                                }
                            }
                            if (iMay != null)
                            {
                                var itemArrayIndex = iMay.Value;
                                if (valMay is RowDefinition rd)
                                {
                                    panelrem.RestoreRowDefinition(itemArrayIndex, undo ? rd : null);
                                }
                                else if (valMay is ColumnDefinition cd)
                                {
                                    panelrem.RestoreColumnDefinition(itemArrayIndex, undo ? cd : null);
                                }
                            }
                        }
                        else if (objrem is Layer layerrem)
                        {
                            // Here the visibility flag travels in NewParam. Undo re-adds the part
                            // only if the layer no longer holds it, so the same part is never
                            // listed twice.
                            bool vis = e.NewParam as bool? ?? false;
                            if (iMay != null)
                            {
                                var itemArrayIndex = iMay.Value;
                                if (valMay is Part part)
                                {
                                    if (undo)
                                    {
                                        if (layerrem._Parts.IndexOf(part) < 0)
                                            layerrem.InternalAdd(itemArrayIndex, part, vis);
                                    }
                                    else
                                    {
                                        part.IsSelected = false;
                                        part.IsHighlighted = false;
                                        part.InvalidateAdornments();
                                        layerrem.InternalRemove(vis ? itemArrayIndex : -1, part, vis);
                                    }
                                }
                            }
                        }
                        else if (objrem is Diagram)
                        {
                            // Undoing a layer removal puts the layer back at its old index, and
                            // redo removes it at that index.
                            if (iMay != null)
                            {
                                var itemArrayIndex = iMay.Value;
                                if (valMay is Layer layerMay)
                                {
                                    if (undo)
                                        AddLayerAt(layerMay, itemArrayIndex);
                                    else
                                        RemoveLayerAt(itemArrayIndex);
                                }
                            }
                        }
                        else
                        {
                            Trace.Error("unknown ChangeType.Remove object: " + e.ToString());
                        }
                        IsModified = true;
                        break;
                    // None changes need no replay. Any other change type is reported as unknown.
                    case ChangeType.None:
                        break;
                    default:
                        Trace.Error("unknown ChangedEvent: " + e.ToString());
                        break;
                }
            }
            finally
            {
                SkipsModelSourceBindings = old;
            }
        }

        // Transaction-related methods

        /// <summary>
        /// Start a transaction on this diagram.
        /// </summary>
        /// <remarks>
        /// This method is equivalent to <code>diagram.UndoManager.StartTransaction(tname)</code>.
        /// </remarks>
        public bool StartTransaction(string tname = "")
        {
            return UndoManager.StartTransaction(tname);
        }

        /// <summary>
        /// Commit the current transaction.
        /// </summary>
        public bool CommitTransaction(string tname = "")
        {
            return UndoManager.CommitTransaction(tname);
        }

        /// <summary>
        /// Delegates to the diagram's UndoManager, which belongs to its model.
        /// </summary>
        public bool RollbackTransaction()
        {
            return UndoManager.RollbackTransaction();
        }

        /// <summary>
        /// Execute a function within an transaction.
        /// </summary>
        /// <param name="func"></param>
        /// <param name="tname"></param>
        /// <remarks>
        /// The transaction is committed if there are no errors.
        /// If an exception is thrown, the transaction is rolled back
        /// and the exception propagates.
        /// </remarks>
        public void Commit(Action<Diagram> func, string tname = "")
        {
            // A null name runs func with SkipsUndoManager set, so its changes are not recorded,
            // and uses an empty transaction name. ok becomes true only after func returns, so an
            // exception leads to a rollback. SkipsUndoManager, and through its setter the model's
            // flag, is restored in finally.
            var mytname = tname;
            var oldskips = SkipsUndoManager;
            if (mytname == null)
            {
                SkipsUndoManager = true;
                mytname = "";
            }
            UndoManager.StartTransaction(mytname);
            var ok = false;
            try
            {
                func(this);
                ok = true;
            }
            finally
            {
                if (ok)
                    UndoManager.CommitTransaction(mytname);
                else
                    UndoManager.RollbackTransaction();
                SkipsUndoManager = oldskips;
            }
        }

#region Bindings

        /// <summary>
        /// This invokes <see cref="Part.UpdateTargetBindings"/>
        /// on every <see cref="GraphObject"/> in the diagram.
        /// </summary>
        /// <param name="srcprop">
        /// Optional string naming a property of the data that has changed,
        /// so that only bindings that access the given property are updated.</param>
        public void UpdateAllTargetBindings(string srcprop = "")
        {
            // Delegates to the PartManager, passing the property name through so it can limit
            // which bindings are updated.
            PartManager.UpdateAllTargetBindings(srcprop);
        }

        public void UpdateAllRelationshipsFromData()
        {
            // Delegates directly to the PartManager.
            PartManager.UpdateAllRelationshipsFromData();
        }

#endregion

        private void OnScaleChanged(double oldscale, double newscale)
        {
            var anim = AnimationManager;
            // While aligning or updating, the scale is applied without moving Position. This also
            // covers re-entry from the Position change made below.
            if (_IsAligning || _IsUpdating)
            {
                _Scale = newscale;
                SetViewportBounds();
                InvalidateDraw();
                InvalidateScroll();
                anim.AddDiagramScale(oldscale, _Scale);
                return;
            }
            // With no canvas there is no view size to zoom around, so only the scale and viewport
            // bounds are updated.
            if (_Canvas == null)
            {
                _Scale = newscale;
                SetViewportBounds();
                _IsAligning = false;
                return;
            }
            // _IsAligning stays true while Position and scale change. This sends nested scale
            // changes to the early branch above and stops OnViewportBoundsChanged from calling
            // InvalidateViewport.
            _IsAligning = true;
            var oldvbounds = ViewportBounds;
            var cw = _CanvasWidth;
            var ch = _CanvasHeight;
            // The old viewport size is rebuilt from the canvas size and the old scale, so it
            // matches the scale being replaced.
            oldvbounds.Width = _CanvasWidth / oldscale;
            oldvbounds.Height = _CanvasHeight / oldscale;

            // optionally adjust the Diagram.Position
            var x = ZoomPoint.X;
            var y = ZoomPoint.Y;
            var c = ContentAlignment;
            // Without a ZoomPoint, the fixed view point comes from ContentAlignment. A side gives
            // the matching canvas edge, a spot gives its fraction of the canvas size, and anything
            // else gives the canvas center.
            if (double.IsNaN(x))
            {
                if (c.IsSide())
                {
                    if (c.IncludesSide(Spot.LeftSide))
                        x = 0;
                    else if (c.IncludesSide(Spot.RightSide))
                        x = cw - 1;
                }
                else if (c.IsSpot())
                {
                    x = c.X * (cw - 1);
                }
                else
                {
                    x = cw / 2;
                }
            }
            if (double.IsNaN(y))
            {
                if (c.IsSide())
                {
                    if (c.IncludesSide(Spot.TopSide))
                        y = 0;
                    else if (c.IncludesSide(Spot.BottomSide))
                        y = ch - 1;
                }
                else if (c.IsSpot())
                {
                    y = c.Y * (ch - 1);
                }
                else
                {
                    y = ch / 2;
                }
            }

            // ScaleComputation may change the requested scale, but not while the default animation
            // is running. MinScale and MaxScale are applied afterwards, so they always hold.
            if (ScaleComputation != null && !AnimationManager.DefaultAnimation.IsAnimating)
            {
                newscale = ScaleComputation(this, newscale);
            }

            if (newscale < MinScale)
                newscale = MinScale;
            if (newscale > MaxScale)
                newscale = MaxScale;

            // adjust Position to accommodate the new scale around the zoom point
            var pos = new Point(_Position.X + x / oldscale - x / newscale, _Position.Y + y / oldscale - y / newscale);
            Position = pos;
            _Scale = newscale;

            SetViewportBounds();

            OnViewportBoundsChanged(oldvbounds, ViewportBounds, oldscale, false);

            _IsAligning = false;
            OnContentAlignmentChanged(false);
            anim.AddDiagramScale(oldscale, _Scale);

            InvalidateDraw();
            InvalidateScroll();
        }

        /// <summary>
        /// Calls NotifyParts on each layer in list order.
        /// </summary>
        private void _NotifyLayers()
        {
            for (var i = 0; i < _Layers.Count; i++)
            {
                _Layers[i].NotifyParts();
            }
        }

        /// <summary>
        /// Does nothing when the bounds did not change. Scroll invalidation is skipped for
        /// scroll-driven changes.
        /// </summary>
        private protected virtual void OnViewportBoundsChanged(Rect oldvbounds, Rect newvbounds, double oldscale, bool isScroll = false)
        {
            if (oldvbounds == newvbounds) return;
            if (!isScroll)
                InvalidateScroll();
            InvalidateViewportElements();

            var lay = Layout;
            // A viewport-sized layout is redone only when the viewport's width or height changed,
            // AutoScale is None and the change did not come from scrolling.
            if (lay != null && lay.IsViewportSized && AutoScale == AutoScale.None && !isScroll)
            {
                if (oldvbounds.Width != newvbounds.Width || oldvbounds.Height != newvbounds.Height)
                    lay.InvalidateLayout();
            }

            var t = CurrentTool;
            // Moving the view changes what document point lies under the mouse, so the last
            // input's document point is recomputed and the standard mouse handling runs again.
            if (IsMouseOverDiagram)
            {
                if (t is ToolManager)
                {
                    LastInput.DocumentPoint = TransformViewToDoc(LastInput.ViewPoint);
                    (t as ToolManager).StandardMouseActivity(this);
                }
            }

            if (!_IsAligning)
                InvalidateViewport(oldvbounds, newvbounds);

            _UpdateBackgroundGrid();

            // The shared info object is filled with the old scale, the old position, the old
            // bounds, the old size in pixels and the current canvas size. For example, 400
            // document units at scale 1.5 gives a width of 600 pixels.
            _ViewportBoundsChangedInfo.Item1 = oldscale;
            _ViewportBoundsChangedInfo.Item2.X = oldvbounds.X;
            _ViewportBoundsChangedInfo.Item2.Y = oldvbounds.Y;
            _ViewportBoundsChangedInfo.Item3 = oldvbounds;
            _ViewportBoundsChangedInfo.Item4.Width = Math.Round(oldvbounds.Width * oldscale);
            _ViewportBoundsChangedInfo.Item4.Height = Math.Round(oldvbounds.Height * oldscale);
            _ViewportBoundsChangedInfo.Item5.Width = _CanvasWidth;
            _ViewportBoundsChangedInfo.Item5.Height = _CanvasHeight;
            _ViewportBoundsChangedInfo.Item6 = isScroll;

            RaiseViewportBoundsChanged(_ViewportBoundsChangedInfo, oldvbounds);

            // In a virtualized diagram, links that avoid nodes and lie in the new viewport are
            // rerouted.
            if (IsVirtualized)
            {
                var links = Links;
                foreach (var l in links)
                {
                    if (l.IsAvoiding)
                        if (l.ActualBounds.Intersects(newvbounds)) l.InvalidateRoute();
                }
            }
        }
    }
}
