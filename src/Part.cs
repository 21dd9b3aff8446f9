using System;
using System.Collections.Generic;
using System.Linq;

namespace Northwoods.Go
{
    #region Part

    /// <summary>
    /// This class is the base class for <see cref="Node"/>, <see cref="Link"/>,
    /// <see cref="Group"/>, and <see cref="Adornment"/> &ndash; basically everything that
    /// a user could select and modify.
    /// </summary>
    public class Part : Panel
    {
        #region Constructors

        /// <summary>
        /// Must only be called on a newly constructed <see cref="Part"/> that is not yet part of any <see cref="Diagram"/>.
        /// </summary>
        public Part() { }

        /// <summary>
        /// Construct a new part with a <see cref="PanelLayouts.PanelLayout"/> to determine where
        /// <see cref="GraphObject"/>s should be.
        /// </summary>
        /// <param name="type"><see cref="PanelLayouts.PanelLayout"/> to help arrange elements inside this part.</param>
        public Part(PanelLayouts.PanelLayout type)
            : base(type)
        { }

        /// <summary>
        /// Construct a new part with a string that describes the <see cref="PanelLayouts.PanelLayout"/> be
        /// used to arrange elements inside this part.
        /// </summary>
        /// <param name="type"></param>
        public Part(string type)
            : base(type)
        { }

        #endregion

        #region Clone Displace Apply

        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
            var copy = (Part)c;
            // The copy keeps every permission and display flag but never starts out selected, and
            // it is marked as needing new adornments and a new position, so the first update
            // rebuilds both instead of reusing state that belonged to the source part.
            copy._PartFlags = _PartFlags & ~_SelectedFlag | _InvalidAdornmentsFlag | _InvalidPositionFlag;
            // A layer index of -1 marks the copy as not held by any layer; Arrange only
            // invalidates the layout on a size change when this index is zero or more, so a fresh
            // copy cannot trigger layouts before it is added.
            copy._LayerIndex = -1;
            // The name cache points at the source part's elements, so it is dropped here and
            // rebuilt on first lookup against the copy's own elements.
            copy._NameMap = null;
            // NaN means the miter has not been measured yet; GetMaxMiter computes it again on
            // first use for the copy's own shapes.
            copy._MaxMiter = double.NaN;
            // The cached selection, location and group references belong to the source part's
            // tree, so each is cleared and looked up again lazily for the copy.
            copy._SelectionElement = null;
            copy._ContainingGroup = null;
            copy._Layer = null;
            copy._LocationElement = null;
        }

        private protected override void DisplaceProtected(GraphObject c)
        {
            // Displacement moves another part's elements into this one, so the old containing
            // group must remeasure before the cached element references are cleared.
            base.DisplaceProtected(c);
            var copy = (Part)c;
            copy.InvalidateContainingGroup();
            // These caches name elements from the contents being replaced, so keeping them would
            // resolve names to elements that are no longer in this part.
            copy._SelectionElement = null;
            copy._LocationElement = null;
            copy._NameMap = null;
        }

        private protected override void ApplyProtected(GraphObject target)
        {
            // Apply copies template settings onto an existing part; the selected bit is masked out
            // so a template never makes its target selected, and the invalid flags force
            // adornments and position to be recomputed.
            base.ApplyProtected(target);
            (target as Part)._PartFlags = _PartFlags & ~_SelectedFlag | _InvalidAdornmentsFlag | _InvalidPositionFlag;
            (target as Part)._Category = _Category;
            (target as Part)._LayerName = _LayerName;
            (target as Part)._LayerChanged = _LayerChanged;
            (target as Part)._SelectionAdornmentTemplate = _SelectionAdornmentTemplate;
            (target as Part)._ResizeAdornmentTemplate = _ResizeAdornmentTemplate;
            (target as Part)._RotateAdornmentTemplate = _RotateAdornmentTemplate;
            (target as Part)._SelectionElementName = _SelectionElementName;
            (target as Part)._SelectionChanged = _SelectionChanged;
            (target as Part)._HighlightedChanged = _HighlightedChanged;
            (target as Part)._Adornments = null;
            (target as Part)._ResizeElementName = _ResizeElementName;
            (target as Part)._ResizeCellSize = _ResizeCellSize;
            (target as Part)._RotateElementName = _RotateElementName;
            (target as Part)._RotationSpot = _RotationSpot;
            (target as Part)._Text = _Text;
            (target as Part)._ContainingGroupChanged = _ContainingGroupChanged;
            (target as Part)._Location = _Location;
            (target as Part)._LocationElementName = _LocationElementName;
            (target as Part)._LocationSpot = _LocationSpot;
            (target as Part)._MinLocation = _MinLocation;
            (target as Part)._MaxLocation = _MaxLocation;
            (target as Part)._DragComputation = _DragComputation;
            (target as Part)._LayoutConditions = _LayoutConditions;
            (target as Part)._ShadowOffset = _ShadowOffset;
            (target as Part)._ShadowColor = _ShadowColor;
            (target as Part)._ShadowBlur = _ShadowBlur;
            (target as Part)._ZOrder = _ZOrder;
        }

        #endregion Clone Displace Apply

        #region Accessors

        /// <summary>
        /// Gets a short human-readable string containing the <see cref="Part"/>'s
        /// type name, a hash code, and the <see cref="GraphObject.Data"/> (if any).
        /// </summary>
        [Undocumented]
        public override string ToString()
        {
            // The hash code is there to tell apart parts of the same type that have no data, for
            // example "Node#12345" compared with "Node#67890".
            string str = GetType().Name + "#" + GetHashCode().ToString();
            if (this.Data != null) str = str + "(" + Models.ModelHelper.ToString(this.Data) + ")";
            return str;
        }

        /// <summary>
        /// This internal convenience method is for events raised directly on instances of this class only.
        /// </summary>
        internal virtual void RaisePartChangedEvent(Models.ChangeType change, string propertyname,
            object obj, object oldval, object newval,
            object oldparam = null, object newparam = null)
        {
            var diagram = Diagram;
            // With no diagram there is nothing to notify and no picture or item-list registry to
            // update, so the event is dropped.
            if (diagram == null) return;

            // When a panel is inserted, each nested panel is walked so that item-list panels and
            // pictures anywhere inside it are registered, not just those on the top panel.
            if (change == Models.ChangeType.Insert && propertyname == "Elements")
            {
                if (newval is Panel panel)
                    panel.WalkPanels((Panel p) =>
                    {
                        diagram.PartManager.RememberItemListPanel(p);
                        diagram.RememberPictures(p);
                    });
                else
                    diagram.RememberPicture((GraphObject)newval);
            }
            else if (change == Models.ChangeType.Remove && propertyname == "Elements")
            {
                // On removal, newval holds the element being removed; nested item-list panels are
                // forgotten so the part manager stops tracking panels that have left the diagram.
                if (newval is Panel panel)
                    panel.WalkPanels((Panel p) => diagram.PartManager.ForgetItemListPanel(p, diagram));
                else
                    diagram.ForgetPicture((GraphObject)newval);
            }

            // The diagram event is raised after the registries are updated, so listeners see
            // pictures and item lists already in their new state.
            diagram.RaiseChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
        }

        public override void UpdateTargetBindings(string srcprop = "")
        {
            base.UpdateTargetBindings(srcprop);
            // Nested panels are only refreshed when the part has data, because panels without data
            // have no binding source.
            if (Data == null) return;
            var coll = _Elements;
            for (int i = 0, n = coll.Count; i < n; i++)
                (coll[i] as Panel)?.WalkPanels((Panel p) => { if (p.Data != null) p.UpdateTargetBindings(""); });
            // also do any associated adornments
            foreach (var ad in Adornments) ad.UpdateTargetBindings(srcprop);
        }

        public virtual void UpdateRelationshipsFromData()
        {
            // A part without data has no model relationships to read, so there is nothing to
            // update.
            if (Data == null) return;
            // Diagram is not checked for null here, so this must only be called on a part that is
            // in a diagram.
            Diagram.PartManager.UpdateRelationshipsFromData(this);
        }

        /// <summary>
        /// Gets the key by which the <see cref="Model"/> knows of this data.
        /// </summary>
        public virtual object Key
        {
            get
            {
                var diagram = Diagram;
                // A part outside a diagram has no model, so its key is null even when it has data.
                if (diagram == null) return null;
                return diagram.Model.GetKeyForNodeData(Data);
            }
        }

        /// <summary>
        /// This is static, so the warning about displacing a different class is shown only once for
        /// the whole process, not once per part.
        /// </summary>
        internal static bool _WarnedAboutDisplacingDifferentClass;
        internal string _Category = "";

        /// <summary>
        /// Gets or sets the category of this part, which determines the template used to build it.
        /// </summary>
        /// <remarks>
        /// Changing the category of a part that has data in a diagram replaces its contents
        /// with a copy of the template for the new category.
        /// </remarks>
        public string Category
        {
            get { return _Category; }
            set
            {
                string old = _Category;
                // Setting the same category again is a no-op, so no template is copied and no
                // change event is raised.
                if (old == value) return;
                var diagram = Diagram;
                var data = Data;
                Part before = null;
                // Adornments keep their category as the key in the adorned part's dictionary, so
                // they skip template replacement and are re-keyed further down instead.
                if (diagram != null && data != null && !(this is Adornment))
                {
                    var undo = diagram.Model.UndoManager;
                    // A snapshot of the whole part, elements included, is only taken when the undo
                    // manager will record the change; during undo or redo it would be wasted work.
                    if (undo.IsEnabled && !undo.IsUndoingRedoing)
                    {
                        before = (Part)Clone();
                        // Clone does not carry the element list, so the current elements are added
                        // by hand to make the snapshot able to restore the old visual tree.
                        before._Elements.AddRange(_Elements);
                    }
                }
                _Category = value;
                RaiseChanged("Category", old, value);
                if (diagram != null && data != null && !(this is Adornment))
                {
                    var model = diagram.Model;
                    // During undo or redo the model category and visual tree are restored by the
                    // recorded "Self" change, so rebuilding from a template here would apply the
                    // change twice.
                    if (model.UndoManager.IsUndoingRedoing) return;
                    // Links and nodes keep their category in different parts of the model and use
                    // separate template maps, so each kind is handled on its own branch.
                    if (IsLinkLike())
                    {
                        diagram.PartManager.SetLinkCategoryForData(data, value);
                        var template = diagram.PartManager.FindLinkTemplateForCategory(value);
                        if (template != null)
                        {
                            // Bindings on the template are frozen before copying so that the copy
                            // shares the template's binding setup rather than rebuilding it for
                            // every copy.
                            template.FreezeBindings();
                            if (template.Copy() is Link copy) _DisplaceWith(copy, old, value);
                        }
                    }
                    else
                    {
                        if (model != null) model.SetCategoryForNodeData(data, value);
                        var template = diagram.PartManager.FindTemplateForNodeData(data, value);
                        if (template != null)
                        {
                            template.FreezeBindings();
                            // A link template copy is never put into a node-like part, because its
                            // elements would not match what a node needs.
                            if (template.Copy() is Part copy && !(copy is Link))
                            {
                                // Location is saved before displacement because the template's
                                // location may be NaN; if so the old location is put back so the
                                // part does not jump or lose its place.
                                Point loc = Location;
                                _DisplaceWith(copy, old, value);
                                if (!Location.IsReal()) Location = loc;
                            }
                        }
                    }
                    if (before != null)
                    {
                        var after = (Part)Clone();
                        after._Elements.AddRange(_Elements);
                        // The before and after snapshots are recorded as a single "Self" change,
                        // so undo restores the whole visual tree at once instead of replaying each
                        // element.
                        RaiseChanged("Self", before, after);
                    }
                }
                else if (this is Adornment ad)
                {
                    // An adornment is stored in its adorned part under its category, so a category
                    // change must remove the old key and add it again under the new one.
                    var adorned = ad.AdornedPart;
                    if (adorned != null)
                    {
                        adorned._Adornments?.Remove(old);
                        adorned.AddAdornment(Category, ad);
                    }
                }
            }
        }

        internal Part Self
        {
            get { return this; }
            // Setting Self replaces this part's contents with another part's; undo and redo use
            // this to swap visual trees recorded by the Category setter.
            set { _DisplaceWith(value, Category, value.Category); }
        }

        internal void _DisplaceWith(Part part, string oldcat, string newcat)
        {
            // Only the contents move across, not the runtime type, so a template of a different
            // class is allowed but warned about once.
            if (part.GetType() != GetType() && !_WarnedAboutDisplacingDifferentClass)
            {
                _WarnedAboutDisplacingDifferentClass = true;
                Trace.Debug("Should not change the class of the Part when changing category from \"" + oldcat + "\" to \"" + newcat + "\"");
                Trace.Debug("  Old class: " + GetType().Name + ", new class: " + part.GetType().Name + ", part: " + ToString());
            }
            // Adornments are tied to elements that are about to be replaced, so they are removed
            // first and rebuilt later from the new elements.
            ClearAdornments();
            // Data, layer name, selection, highlight and tree state are saved here because
            // DisplaceProtected and ApplyProtected overwrite them from the template part.
            var data = Data;
            string layername = LayerName;
            bool selected = IsSelected;
            bool highlighted = IsHighlighted;
            bool treeleaf = true;
            bool treeexpanded = true;
            bool wastreeexpanded = false;
            if (this is Node node)
            {
                treeleaf = node.IsTreeLeaf;
                treeexpanded = node.IsTreeExpanded;
                wastreeexpanded = node.WasTreeExpanded;
            }
            // Displace must run before Apply: displace moves the template's elements in, then
            // apply copies the template's property values over this part's fields.
            part.DisplaceProtected(this);
            part.ApplyProtected(this);
            // ApplyProtected copies the template's category, which may differ from the one asked
            // for, so the requested category is written back afterwards.
            _Category = newcat;
            InvalidateMeasure();
            InvalidateDraw();
            var diagram = Diagram;
            // The true default means that when there is no diagram, the restore step below has
            // nothing to do.
            bool skips = true;
            if (diagram != null)
            {
                skips = diagram.SkipsUndoManager;
                // Putting back data, flags and bindings is part of one category change, so these
                // writes are kept out of the undo history.
                diagram.SkipsUndoManager = true;
            }
            _Data = data;
            // The saved selection and highlight state overwrite what ApplyProtected copied,
            // because the template's own bits were masked or do not belong to this part.
            _PartFlags = selected ? _PartFlags | _SelectedFlag : _PartFlags & ~_SelectedFlag;
            _PartFlags = highlighted ? _PartFlags | _HighlightedFlag : _PartFlags & ~_HighlightedFlag;
            if (this is Node n)
            {
                // Bit values 1, 2 and 4 of the node flags are restored to match IsTreeExpanded,
                // WasTreeExpanded and IsTreeLeaf as saved above.
                n._NodeFlags = treeleaf ? n._NodeFlags | 4 : n._NodeFlags & ~4;
                n._NodeFlags = treeexpanded ? n._NodeFlags | 1 : n._NodeFlags & ~1;
                n._NodeFlags = wastreeexpanded ? n._NodeFlags | 2 : n._NodeFlags & ~2;
            }
            // Bindings are run again so the new elements show the same data; this is skipped when
            // there is no data because there is no source.
            if (data != null) UpdateTargetBindings();
            // The template may have set a different layer name; if so, the old name is put back in
            // the field and then the new one is set through the property, so the part really moves
            // between layers.
            string newlayername = LayerName;
            if (newlayername != layername)
            {
                _LayerName = layername;
                LayerName = newlayername;
            }
            // The undo setting is restored only after bindings and the layer move, so all of those
            // writes stay out of the undo history.
            if (diagram != null) diagram.SkipsUndoManager = skips;
            // Node-like parts ask for a layout because the new template may change their size or
            // shape; links do not.
            if (IsNodeLike()) InvalidateLayout(LayoutConditions.NodeReplaced);
        }
        #endregion

        #region Adornment Support

        internal Dictionary<string, Adornment> _Adornments;

        /// <summary>
        /// Gets all <see cref="Adornment"/>s that are associated with this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// This is not normally populated until <see cref="IsSelected"/> is set to <c>true</c>.
        /// You can force the creation of the adornment(s) by calling <see cref="UpdateAdornments"/>.
        /// </remarks>
        public IReadOnlyCollection<Adornment> Adornments
        {
            get
            {
                // An empty array is returned instead of null, so callers can always loop over the
                // result.
                if (_Adornments == null) return Array.Empty<Adornment>();
                return _Adornments.Values;
            }
        }

        /// <summary>
        /// Finds the <see cref="Adornment"/> at the indicated category of this <see cref="Part"/>.
        /// </summary>
        /// <param name="category">A string that identifies the type of adornment.</param>
        /// <returns>It may be null if the node is not selected and the adornment has not yet been created.</returns>
        public Adornment FindAdornment(string category)
        {
            if (_Adornments == null) return null;
            // A missing category gives null, not an exception.
            if (!_Adornments.TryGetValue(category, out Adornment ad)) return null;
            return ad;
        }

        /// <summary>
        /// Adds an <see cref="Adornment"/> for this <see cref="Part"/>.
        /// </summary>
        /// <param name="category">A string that identifies the type of adornment.</param>
        /// <param name="ad">The <see cref="Adornment"/> to be added.</param>
        /// <remarks>
        /// You can remove an added adornment by calling <see cref="RemoveAdornment"/>.
        /// </remarks>
        public void AddAdornment(string category, Adornment ad)
        {
            // A null adornment is ignored, so it can never be stored under a category.
            if (ad == null) return;
            Adornment old = null;  // existing adornment with this category
            if (_Adornments != null) _Adornments.TryGetValue(category, out old);
            // Adding the same adornment again under the same category does nothing, which keeps
            // repeated calls from removing and re-adding it to the diagram.
            if (old != ad)  // if category and adornment are equivalent, don't need to do anything
            {
                if (old != null)  // had an old one with the same category but a different adornment
                {
                    var diagram = old.Diagram;
                    // An old adornment in the same category is taken out of its diagram first, so
                    // two adornments of one category never show at once.
                    if (diagram != null) diagram.Remove(old);  // remove the old adornment
                }
                if (_Adornments == null) _Adornments = new Dictionary<string, Adornment>();
                // The category is brought in line with the key before storing; because the key and
                // category now match, the Category setter's re-keying step here does not loop.
                if (ad._Category != category) ad.Category = category;
                _Adornments[category] = ad;  // may replace old adornment with same category
                if (Diagram != null)
                {
                    // An adornment is only added to a diagram when this part is in one; otherwise
                    // it is just held in the dictionary.
                    Diagram.Add(ad);
                    // set Adornment.data to be the Panel.data to which the adorned element belongs
                    var elt = ad.AdornedElement;
                    if (elt != null)
                    {
                        var panel = elt.FindBindingPanel();
                        // The adornment takes the data of the panel that holds its adorned
                        // element, so bindings inside an item panel read that item's data and not
                        // the part's.
                        if (panel != null) ad.Data = panel.Data;
                    }
                }
            }
        }

        /// <summary>
        /// Removes an <see cref="Adornment"/> from this <see cref="Part"/>.
        /// </summary>
        /// <param name="category">A string that identifies the type of adornment.</param>
        public void RemoveAdornment(string category)
        {
            if (_Adornments == null) return;
            // Removing a category that is not present still calls Remove, which does nothing, so
            // no exception is thrown.
            _Adornments.TryGetValue(category, out Adornment ad);
            if (ad != null)
            {
                var diagram = ad.Diagram;
                if (diagram != null) diagram.Remove(ad);
            }
            _Adornments.Remove(category);
            // The dictionary is dropped once it is empty, which keeps the invariant that null
            // means no adornments.
            if (_Adornments.Count == 0) _Adornments = null;
        }

        /// <summary>
        /// Removes all <see cref="Adornment"/>s from this <see cref="Part"/>.
        /// </summary>
        public void ClearAdornments()
        {
            if (_Adornments == null) return;
            // Keys are copied to a list first because RemoveAdornment changes the dictionary and
            // may set it to null while the loop runs.
            foreach (var key in _Adornments.Keys.ToList()) RemoveAdornment(key);
        }

        /// <summary>
        /// Makes sure all adornments are correct, with bindings valid.
        /// </summary>
        public virtual void UpdateAdornments()
        {
            // Adornments are only built and maintained for parts that are in a diagram.
            if (this.Diagram == null) return;
            // first invalidate all existing adornments so they will be measured and arranged again
            foreach (var ad in Adornments)
            {
                ad.InvalidateMeasure();
                // A placeholder's size depends on the adorned element, so it is remeasured along
                // with its adornment.
                if (ad.Placeholder != null) ad.Placeholder.InvalidateMeasure();
            }
            // The selection adornment is updated before tool adornments and before binding
            // refresh, so new adornments also get their bindings run in the next loop.
            UpdateSelectionAdornment(this.Diagram);
            UpdateToolAdornments(this.Diagram);
            // Now update the data bindings on the existing adornments
            foreach (var ad in Adornments) ad.UpdateTargetBindings();
        }

        /// <summary>
        /// Requests that the adornments be updated on the next diagram update.
        /// </summary>
        [Undocumented]
        public void InvalidateAdornments()
        {
            Diagram diagram = this.Diagram;
            if (diagram == null) return;
            // The viewport elements are invalidated on every call, even when the adornments are
            // already marked invalid, so visibility checks still run again.
            this.Diagram.InvalidateViewportElements();
            // Repeated calls in one update only set the flag and request an update once.
            if (InvalidAdornments) return;
            InvalidAdornments = true;
            this.Diagram.RequestUpdate();
        }

        /// <summary>
        /// Updates the adornments, but only if <see cref="InvalidateAdornments"/> has been called.
        /// </summary>
        internal void ValidateAdornments()
        {
            // This is the other half of InvalidateAdornments; the flag is cleared only after the
            // update so that the update itself cannot be skipped by a re-entrant call.
            if (!InvalidAdornments) return;
            UpdateAdornments();
            InvalidAdornments = false;
        }

        // Maintain the Selection adornment as needed
        private void UpdateSelectionAdornment(Diagram diagram)
        {
            string category = "Selection";
            // If the part is not selected or not adorned, the code falls through to remove any
            // selection adornment left over.
            if (IsSelected && SelectionAdorned)
            {
                var elt = SelectionElement;
                // No adornment is made for a part or element that is hidden or not yet measured,
                // because it would have no real bounds to surround.
                if (elt != null && ActualBounds.IsReal() && IsVisible() && elt.IsVisibleElement() && elt.ActualBounds.IsReal())
                {
                    var ad = FindAdornment(category);
                    if (ad == null)  // no existing Selection adornment, so make one
                    {
                        // A part-level template wins; otherwise the diagram's template is chosen
                        // by kind, and Group is checked after Link but before the general node
                        // case.
                        Adornment template = SelectionAdornmentTemplate;
                        if (template == null)
                        {
                            if (this is Link)
                            {
                                template = diagram.LinkSelectionAdornmentTemplate;
                            }
                            else if (this is Group)
                            {
                                template = diagram.GroupSelectionAdornmentTemplate;
                            }
                            else
                            {
                                template = diagram.NodeSelectionAdornmentTemplate;
                            }
                        }
                        // With no template there is nothing to build, so an existing adornment is
                        // neither made nor removed on this path.
                        if (template == null) return;
                        template.FreezeBindings();
                        ad = template.Copy() as Adornment;
                        if (ad != null)
                        {
                            // if the selected element is the Link.Path, make the selection adornment be accordingly shaped
                            if (this is Link link && SelectionElement == link.Path)
                            {
                                ad.Type = Northwoods.Go.PanelLayouts.PanelLayoutLink.Instance;
                            }
                            ad.AdornedElement = elt;
                        }
                    }
                    if (ad != null)
                    {
                        // Link-shaped adornments are remeasured every time because the path they
                        // follow may have changed while the link was still selected.
                        if (ad.Type == Northwoods.Go.PanelLayouts.PanelLayoutLink.Instance) ad.InvalidateMeasure();
                        AddAdornment(category, ad);
                        return;
                    }
                }
            }
            // Every path that does not show a selection adornment ends here, so a deselected,
            // hidden or unmeasured part loses any old one.
            RemoveAdornment(category);
        }

        // Maintain the tool adornments for any enabled Tools at MouseDownTools
        private void UpdateToolAdornments(Diagram diagram)
        {
            var part = this;
            foreach (var t in diagram.ToolManager.MouseDownTools)
                if (t.IsEnabled) t.UpdateAdornments(part);
            // The tool manager is asked as well, so adornments it owns are kept up to date along
            // with the tools' ones.
            diagram.ToolManager.UpdateAdornments(part);
        }
        #endregion

        #region Layer

        private Layer _Layer;
        private Action<Part, Layer, Layer> _LayerChanged;

        internal void SetLayer(Layer value)
        {
            // Only the reference is stored; moving the part between layers and raising events is
            // done by LayerName.
            _Layer = value;
        }

        public override Layer Layer
        {
            get { return _Layer; }
        }

        public override Diagram Diagram
        {
            get
            {
                // A part with no layer is not in any diagram; Diagram is derived from the layer
                // and is never stored on its own.
                if (_Layer == null) return null;
                return _Layer.Diagram;
            }
        }

        // Do not set property directly unless moving it to a different Layer
        internal string _LayerName = "";
        /// <summary>
        /// A negative index means the part is not held by a layer.
        /// </summary>
        internal double _LayerIndex = -1;

        /// <summary>
        /// Gets or sets the name of the <see cref="Layer"/> that this <see cref="Part"/>
        /// can be moved into.
        /// </summary>
        /// <remarks>
        /// Setting this property indirectly modifies the model, so it should only be called within a transaction.
        /// </remarks>
        public string LayerName
        {
            get { return _LayerName; }
            set
            {
                string old = _LayerName;
                if (old == value) return;
                var diag = Diagram;
                if (diag != null)
                {
                    // make sure the layer can hold this object
                    if (diag.FindLayer(value) == null || diag.PartManager.AddsToTemporaryLayer) return;
                }
                // Outside a diagram only the name is stored, and the layer is picked when the part
                // is added.
                _LayerName = value;  // just setting the property, not the actual layer
                if (diag != null) diag.InvalidateDocumentBounds();
                RaiseChanged("LayerName", old, value);
                Layer lay = Layer;
                if (lay == null || lay.Name == value) return;
                diag = lay.Diagram;
                if (diag == null) return;
                Layer newLayer = diag.FindLayer(value);
                if (newLayer == null || newLayer == lay) return;
                // Taking the part out of the old layer and putting it in the new one is recorded
                // as Remove and Insert of "Parts", so undo can put the part back in its old layer.
                int idx = lay.InternalRemove(-1, this, true);
                if (idx >= 0)
                    diag.RaiseChangedEvent(Models.ChangeType.Remove, "Parts", lay, this, null, idx, true);
                // The large index asks for the part to go at the end of the new layer.
                idx = newLayer.InternalAdd(99999999, this, true);
                // The visible state is only pushed out when the two layers differ in visibility,
                // so layout and adornments follow the new layer.
                if (lay.Visible != newLayer.Visible)
                    MadeVisible(newLayer.Visible);
                if (idx >= 0)
                    diag.RaiseChangedEvent(Models.ChangeType.Insert, "Parts", newLayer, null, this, true, idx);
                var handler = LayerChanged;
                if (handler == null) return;
                bool until = diag.IsUpdatingModel;
                // The handler runs with IsUpdatingModel on, so group changes it makes are written
                // back to the model; the old value is restored after.
                diag.IsUpdatingModel = true;
                handler(this, lay, newLayer);
                diag.IsUpdatingModel = until;
            }
        }

        public Action<Part, Layer, Layer> LayerChanged
        {
            get { return _LayerChanged; }
            set
            {
                var old = _LayerChanged;
                if (old != value)
                {
                    _LayerChanged = value;
                    RaiseChanged("LayerChanged", old, value);
                }
            }
        }

        internal double _ZOrder = double.NaN;
        /// <summary>
        /// Gets or sets a sorting criterion for this <see cref="Part"/>
        /// within its <see cref="Layer"/>.
        /// </summary>
        public double ZOrder
        {
            get => _ZOrder;
            set
            {
                double old = _ZOrder;
                // NaN never equals NaN, so setting NaN again is still treated as a change and
                // re-sorts the layer.
                if (old == value) return;
                _ZOrder = value;
                var layer = this.Layer;
                // Only this part is re-sorted in its layer, not the whole layer.
                if (layer != null) layer.SortZOrderIndividual(-1, this);
                RaiseChanged("ZOrder", old, value);
                var diag = Diagram;
                if (diag != null) diag.InvalidateDraw();
            }
        }

        private void SortZOrder()
        {
            var layer = this.Layer;
            if (layer != null) layer.SortZOrderIndividual(-1, this);
        }

        //
        // positioning, arranging
        //

        internal void _InvalidatePosition()
        {
            // The early return keeps repeated moves in one update from scheduling more than one
            // repositioning.
            if (InvalidPosition) return;
            InvalidPosition = true;
            // The transform depends on position, so it is invalidated along with it.
            _InvalidateTransform();
            var diag = Diagram;
            if (diag != null)
            {
                diag.InvalidatePart(this);
                diag.RequestUpdate();
            }
        }

        private protected void ValidatePosition()
        {
            // The raises-changed flag is set before anything else so that, once this runs,
            // Location is treated as the value to keep when both are real.
            _PartFlags |= _PartRaisesChangedFlag;
            if (!InvalidPosition) return;
            Point pos = Position;
            Point loc = Location;
            // If either Position or Location is NaN, the missing one is derived from the other
            // plus the location-spot offset before bounds are updated.
            if (!loc.IsReal() || !pos.IsReal()) DeterminePosLoc();
            Rect old = _ActualBounds;
            // Only the X and Y of the actual bounds change here; the width and height from the
            // last arrange are kept.
            _ActualBounds.X = this.Position.X;
            _ActualBounds.Y = this.Position.Y;
            OnBoundsChanged(old, _ActualBounds);
            InvalidPosition = false;
        }

        internal override void _MeasureRect(double x, double y, double w, double h)
        {
            _MeasuredBounds = new Rect(x, y, w, h);
            // The transform object is reused and reset, so there is no new allocation on each
            // measure.
            if (_LocalTransform == null) _LocalTransform = new Transform();
            var tt = _LocalTransform;
            tt.Reset();
            _SetTransformAngle(tt, x, y, w, h);
            _LocalTransform = tt;
            // The measured bounds are the transformed box, so a 100x50 part turned 90 degrees
            // measures about 50 wide and 100 tall.
            if (!tt.IsIdentity()) _MeasuredBounds = tt.TransformRect(_MeasuredBounds);
        }

        internal override void _SetTransformAngle(Transform tt, double x, double y, double w, double h)
        {
            if (_Scale != 1.0) tt.Scale(_Scale);
            // Scale is applied before the early return, so a scaled part that is not rotated still
            // gets its scale.
            if (_Angle == 0) return;
            Spot spot = Spot.Center;
            // Rotation is about the location spot when it is a specific spot, and about the center
            // otherwise.
            if (LocationSpot.IsSpot()) spot = LocationSpot;
            Point rotpnt;
            // With a named location element, the pivot is that element's spot, carried up through
            // each panel's transform and measured offset into this part's coordinates.
            if (LocationElement != this)
            {
                var elt = LocationElement;
                var eltbounds = elt.NaturalBounds;
                rotpnt = Point.SetSpot(eltbounds.X, eltbounds.Y, eltbounds.Width, eltbounds.Height, spot);
                if (elt._LocalTransform != null)
                    rotpnt = elt._LocalTransform.TransformPoint(rotpnt);
                rotpnt = rotpnt.Offset(-elt.MeasuredBounds.X, -elt.MeasuredBounds.Y);
                Panel p = elt.Panel;
                while (p != null && p != this)
                {
                    if (p._LocalTransform != null)
                        rotpnt = p._LocalTransform.TransformPoint(rotpnt);
                    rotpnt = rotpnt.Offset(-p.MeasuredBounds.X, -p.MeasuredBounds.Y);
                    p = p.Panel;
                }
            }
            else
            {
                // When the part itself is the location element, the spot is taken straight from
                // the measure rectangle.
                rotpnt = Point.SetSpot(x, y, w, h, spot);
            }
            tt.Rotate(_Angle, rotpnt.X, rotpnt.Y);
        }

        public GraphObject LocationElement
        {
            get
            {
                if (_LocationElement == null)
                {
                    string name = LocationElementName;
                    // A name that does not match any element falls back to this part.
                    if (name != "")
                    {
                        var elt = FindElement(name);
                        if (elt != null)
                            _LocationElement = elt;
                        else
                            _LocationElement = this;
                    }
                    else if (this is Adornment ad)
                    {
                        // A non-link adornment with a placeholder is located by its placeholder,
                        // so it lines up with the adorned element.
                        if (Type != Northwoods.Go.PanelLayouts.PanelLayoutLink.Instance && ad.Placeholder != null)
                            _LocationElement = ad.Placeholder;
                        else
                            _LocationElement = this;
                    }
                    else
                    {
                        _LocationElement = this;
                    }
                }
                // The cache keeps even a hidden element, but a hidden one is never used; the part
                // itself stands in until it is shown again.
                return _LocationElement.Visible ? _LocationElement : this;
            }
        }

        #endregion

        #region Location

        /// <summary>
        /// NaN means no location has been set yet; DeterminePosLoc fills it in from Position when
        /// that is real.
        /// </summary>
        internal Point _Location = new Point(double.NaN, double.NaN);
        /// <summary>
        /// Gets or sets the point that is considered to contain the <see cref="Part"/>,
        /// in whatever coordinate space its container uses.
        /// </summary>
        public Point Location
        {
            get { return _Location; }
            set
            {
                double x = value.X;
                double y = value.Y;
                Point old = _Location;
                // The change test treats two NaN coordinates as equal, so setting NaN over NaN
                // raises no event while any real change on either axis does.
                if ((old.X != x && (!double.IsNaN(old.X) || !double.IsNaN(x))) || (old.Y != y && (!double.IsNaN(old.Y) || !double.IsNaN(y))))
                {
                    if (SetLoc(value, old))
                        RaiseChanged("Location", old, value);
                }
            }
        }

        private protected bool SetLoc(Point value, Point old)
        {
            // Links take their position from their routes, so setting their location does nothing
            // and raises no event.
            if (this.IsLinkLike()) return false;
            _Location = value;
            _PartFlags |= _PartRaisesChangedFlag;
            // While an arrange is pending, only the location is stored; the arrange will work out
            // the position from it.
            if (!InvalidArrange)  // if InvalidArrange we should avoid re-arranging the position
            {
                _InvalidatePosition();
                Point pos = _Position;
                if (pos.IsReal())
                {
                    var diag = Diagram;
                    // During undo or redo without animation the position is left alone, because
                    // the recorded "Position" change will restore it on its own.
                    if (diag == null || diag.AnimationManager.IsTicking || !diag.UndoManager.IsUndoingRedoing)
                    {
                        Point posold = pos;
                        // Position moves by the same amount as Location: moving the location from
                        // (10,10) to (40,25) shifts a position of (0,0) to (30,15).
                        pos = _Position = new Point(pos.X + (value.X - old.X), pos.Y + (value.Y - old.Y));
                        // this currently raises a "Position" ChangedEvent
                        AnimatePosLoc(this.Diagram, pos, posold.X, posold.Y);
                        // The "Position" event is raised after the animation hook records the old
                        // and new points.
                        RaiseChanged("Position", posold, pos);
                    }
                }
            }
            return true;
        }

        #endregion

        #region Position

        private protected override bool SetPos(Point value, double oldx, double oldy)
        {
            // Links and NaN positions are refused, so a Part never has its position set to NaN
            // through this path.
            if (this.IsLinkLike()) return false;
            if (!value.IsReal()) return false;
            var diag = this.Diagram;
            if (diag != null) AnimatePosLoc(diag, value, oldx, oldy);
            _Position = value;
            // Clearing the flag marks Position as the value to keep the next time both Position
            // and Location are real.
            _PartFlags &= ~_PartRaisesChangedFlag;
            if (_Location.IsReal())
            {
                if (diag == null || diag.AnimationManager.IsTicking || !diag.UndoManager.IsUndoingRedoing)
                {
                    Point loc = _Location;
                    // Location follows by the same amount: a position move from (0,0) to (5,-5)
                    // turns a location of (20,20) into (25,15).
                    _Location = new Point(loc.X + (value.X - oldx), loc.Y + (value.Y - oldy));
                    RaiseChanged("Location", loc, _Location);
                }
            }
            // Only a part that is already arranged updates its bounds at once; otherwise the
            // pending arrange or validation will do it.
            if (!InvalidPosition && !InvalidArrange)
            {
                _InvalidatePosition();
                ValidatePosition();
            }
            return true;
        }

        private protected void AnimatePosLoc(Diagram diagram, Point value, double oldx, double oldy)
        {
            // Adornments follow their adorned part, so they are never added to an animation.
            if (diagram == null || this is Adornment) return;  // adornments don't animate
            var mgr = diagram.AnimationManager;
            // A move is only recorded while the animation manager is collecting changes for the
            // next animation.
            if (mgr._PendingAnimation)
                mgr.AddToAnimation(this, new Point(oldx, oldy), value, false);
        }

        private protected void DeterminePosLoc()
        {
            Point off = DetermineOffset();
            var diag = Diagram;
            bool locreal = Location.IsReal();
            bool posreal = Position.IsReal();
            // When both are real, the raises-changed flag chooses the winner: set means Location
            // is kept and Position is derived, clear means the reverse.
            if (locreal && posreal)
            {
                if ((_PartFlags & _PartRaisesChangedFlag) != 0)
                    UseLoc(diag, off);
                else
                    UsePos(diag, off);
            }
            else if (locreal)
            {
                UseLoc(diag, off);
            }
            else if (posreal)
            {
                UsePos(diag, off);
            }
            // The flag is set again after solving, so the next time both are real Location wins
            // unless Position is set explicitly.
            _PartFlags |= _PartRaisesChangedFlag;
            _InvalidateTransform();
        }

        private protected void UseLoc(Diagram diagram, Point off)
        {
            Point pos = Position;
            Point loc = Location;
            double oldx = pos.X;
            double oldy = pos.Y;
            // Position is the location less the spot offset: a location of (100,100) with an
            // offset of (25,10) gives a position of (75,90).
            pos = new Point(loc.X - off.X, loc.Y - off.Y);
            _Position = pos;
            if (diagram != null)
            {
                var mgr = diagram.AnimationManager;
                bool animating = mgr.DefaultAnimation.IsAnimating;
                // While an animation is already running, no new move is added and no event is
                // raised, so the running animation is left as it is.
                if (!animating && mgr._PendingAnimation && !(this is Adornment))
                    mgr.AddToAnimation(this, new Point(oldx, oldy), pos, false);
                if (!animating && (pos.X != oldx || pos.Y != oldy))
                    RaiseChanged("Position", new Point(oldx, oldy), pos);
            }
        }

        private protected void UsePos(Diagram diagram, Point off)
        {
            Point pos = Position;
            Point old = Location;
            // Location is the position plus the spot offset: a position of (75,90) with an offset
            // of (25,10) gives a location of (100,100).
            Point loc = new Point(pos.X + off.X, pos.Y + off.Y);
            _Location = loc;
            // No event is raised outside a diagram or when the location stays the same.
            if (loc != old && diagram != null)
                RaiseChanged("Location", old, loc);
        }
        #endregion

        #region Alignment Values

        // An inplace version of SetPos which changes either Location or Position, but keeps the other in the same place.
        internal override void SetPosInplace(double x, double y, bool setloc)
        {
            Point loc = _Location;
            Point pos = _Position;
            if (setloc)
            {
                if (loc.X == x && loc.Y == y) return;
                // If the position cannot be trusted yet, it is set to NaN so the next arrange
                // works it out from the new location instead of shifting a stale value.
                if (InvalidPosition || InvalidArrange)
                    _Position = new Point(double.NaN, double.NaN);
                else
                    _Position = new Point(pos.X + x - loc.X, pos.Y + y - loc.Y);
                _Location = new Point(x, y);
            }
            else
            {
                if (pos.X == x && pos.Y == y) return;
                // Location moves by the same amount as Position, so the two keep their offset;
                // unlike SetPos, no events are raised here.
                _Location = new Point(_Location.X + x - _Position.X, _Location.Y + y - _Position.Y);
                _Position = new Point(x, y);
            }
            _InvalidatePosition();
        }

        private protected override void SetPositionFlag()
        {
            // Clearing the flag makes Position the value to keep, and the invalidation asks for
            // the bounds to be updated from it.
            _PartFlags &= ~_PartRaisesChangedFlag;
            _InvalidatePosition();
        }

        #endregion

        #region Arrange

        internal void Arrange()
        {
            // When no arrange is pending, only the position may be stale, so bounds are checked
            // without laying the elements out again.
            bool _IsArranging = InvalidArrange;
            if (!_IsArranging)
            {
                ValidatePosition();
            }
            else
            {
                // The flag is cleared before arranging so that calls made during arranging that
                // ask for an arrange are not lost.
                InvalidArrange = false;
                var oldbnds = _ActualBounds;
                bool oldinview = InView;

                // Elements are laid out in the part's own coordinates from (0,0), using the
                // measured size.
                ArrangeProtected(0, 0, MeasuredBounds.Width, MeasuredBounds.Height);

                // Position and location are solved after arranging because the spot offset depends
                // on the arranged size of the location element.
                DeterminePosLoc();
                _ActualBounds.X = Position.X;
                _ActualBounds.Y = Position.Y;
                OnBoundsChanged(oldbnds, _ActualBounds);

                // When the bounds did not change, the in-view flag is put back to what it was
                // before, in case it was changed during this arrange.
                if (oldbnds == _ActualBounds)
                {
                    InView = oldinview;
                }
                else if (IsNodeLike())
                {
                    // Only a real size change counts; a move or a tiny floating-point difference
                    // does not ask for a new layout.
                    if (!Geo.IsApprox(oldbnds.Width, _ActualBounds.Width) || !Geo.IsApprox(oldbnds.Height, _ActualBounds.Height))
                    {
                        // Only invalidate layout on size change while in an attached layer
                        if (_LayerIndex >= 0)
                        {
                            InvalidateLayout(LayoutConditions.NodeSized);
                        }
                    }
                }

                // Arrange sets the position, so any pending position check is finished too.
                InvalidPosition = false;
            }
        }

        private protected override void OnBoundsChanged(Rect oldb, Rect newb)
        {
            Diagram diag = this.Diagram;
            if (diag == null) return;
            // The document bounds are only skipped when both old and new bounds lie strictly
            // inside the padded document, so a part that nears the edge still makes them grow or
            // shrink.
            bool inside = false;  // whether it has not grown larger/taller making the diagram and viewport bigger
            if (!diag._InvalidDocBounds && oldb.IsReal())
            {
                Rect b = Diagram.DocumentBounds;
                b = b.Deflate(diag.Padding);
                if (oldb.X > b.X && oldb.Y > b.Y && oldb.Right < b.Right && oldb.Bottom < b.Bottom)
                {
                    if (newb.X > b.X && newb.Y > b.Y && newb.Right < b.Right && newb.Bottom < b.Bottom)
                        inside = true;
                }
            }
            // The diagram is told when the bounds changed, or when an earlier change was put off
            // with NotifyLater.
            if (NotifyLater || oldb != newb)
                NotifyDiagram(inside, diag);
            diag.InvalidateDraw();
            // Links are only redone and the group only remeasured for a real change; a change from
            // NaN to NaN or a near-equal one stops here.
            if (!oldb.IsReal() && !newb.IsReal() || oldb.EqualsApproxClose(newb)) return;
            // Connected links are redone from the node's new bounds, except during undo or redo,
            // when their routes are restored from history.
            if (this is Node node && !diag.UndoManager.IsUndoingRedoing)
                node.InvalidateConnectedLinks();
            InvalidateContainingGroup();  // changes occur whether node grows or shrinks
        }

        internal void NotifyDiagram(bool inside, Diagram diagram)
        {
            NotifyLater = false;
            if (this is Node node) diagram.InvalidatePositionArray(node);
            // Parts in temporary layers never change the document bounds.
            if (!Layer.IsTemporary && !inside) diagram.InvalidateDocumentBounds();
            Rect bounds = _ActualBounds;
            Rect view = diagram.ViewportBounds;
            // If the viewport is not known yet, the in-view check is put off until it is.
            if (!view.IsReal())
            {
                diagram._InvalidViewportElements = true;
                return;
            }
            if (InView)
            {
                // A 10-unit margin keeps a part in view until it is clearly outside the viewport,
                // so a part near the edge does not flip in and out while being dragged.
                if (!bounds.IntersectsRectPlus(view, 10)) InView = false;
                UpdateAdornments();
            }
            else if (bounds.Intersects(view))
            {
                InView = true;
                UpdateAdornments();
            }
            else
            {
                // Parts outside the view only mark their adornments invalid, which avoids building
                // them off-screen.
                InvalidateAdornments();
            }
        }

        internal virtual bool IsReadyToMeasureArrange()
        {
            return true;
        }

        internal virtual bool IsNodeLike()
        {
            return true;
        }

        [Undocumented]
        public virtual bool IsLinkLike()
        {
            return false;
        }

        #endregion

        #region Positioning Flags

        /// <summary>
        /// Each constant is a single bit of _PartFlags; they must stay distinct powers of two
        /// because the flag setters toggle them with XOR.
        /// </summary>
        internal const int _CopyableFlag = 1;
        internal const int _DeletableFlag = 2;
        internal const int _TextEditableFlag = 4;
        internal const int _GroupableFlag = 8;
        internal const int _MovableFlag = 16;
        internal const int _SelectionAdornedFlag = 32;
        internal const int _IsInDocumentBoundsFlag = 64;
        internal const int _IsLayoutPositionedFlag = 128;
        internal const int _SelectableFlag = 256;
        internal const int _ReshapableFlag = 512;
        internal const int _ResizableFlag = 1024;
        internal const int _RotatableFlag = 2048;
        internal const int _SelectedFlag = 4096;
        internal const int _ShadowedFlag = 8192;
        internal const int _InvalidAdornmentsFlag = 16384;
        internal const int _InvalidPositionFlag = 32768;
        internal const int _NotifyLaterFlag = 65536;
        internal const int _InViewFlag = 131072;
        internal const int _IsAnimatedFlag = 262144;
        internal const int _HighlightedFlag = 524288;
        internal const int _CommonParentFlag = 1048576;
        internal const int _PartRaisesChangedFlag = 2097152;
        /// <summary>
        /// By default all permissions are on except reshape, resize and rotate, and new parts start
        /// with adornments and position marked invalid.
        /// </summary>
        internal const int _InitPartFlags = _CopyableFlag | _DeletableFlag | _TextEditableFlag | _GroupableFlag | _MovableFlag
            | _SelectionAdornedFlag | _IsInDocumentBoundsFlag | _IsLayoutPositionedFlag | _SelectableFlag
            | _InvalidAdornmentsFlag | _InvalidPositionFlag | _IsAnimatedFlag | _PartRaisesChangedFlag;

        internal int _PartFlags = _InitPartFlags;

        internal bool InvalidAdornments
        {
            get { return (_PartFlags & _InvalidAdornmentsFlag) != 0; }
            set
            {
                if (value) _PartFlags |= _InvalidAdornmentsFlag;
                else _PartFlags &= ~_InvalidAdornmentsFlag;
            }
        }

        internal bool InvalidPosition
        {
            get { return (_PartFlags & _InvalidPositionFlag) != 0; }
            set
            {
                if (value) _PartFlags |= _InvalidPositionFlag;
                else _PartFlags &= ~_InvalidPositionFlag;
            }
        }

        internal bool NotifyLater  // this part's ActualBounds has changed, but Diagram.DocumentBounds isn't invalid
        {
            get { return (_PartFlags & _NotifyLaterFlag) != 0; }
            set
            {
                if (value) _PartFlags |= _NotifyLaterFlag;
                else _PartFlags &= ~_NotifyLaterFlag;
            }
        }

        internal bool InView
        {
            get { return (_PartFlags & _InViewFlag) != 0; }
            set
            {
                if (value) _PartFlags |= _InViewFlag;
                else _PartFlags &= ~_InViewFlag;
            }
        }

        internal bool IsCommonParent  // used temporarily for FindCommonContainingGroup
        {
            get { return (_PartFlags & _CommonParentFlag) != 0; }
            set
            {
                if (value) _PartFlags |= _CommonParentFlag;
                else _PartFlags &= ~_CommonParentFlag;
            }
        }

        /// <summary>
        /// Gets or sets whether animations will animate this part in response to position changes.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool IsAnimated
        {
            get { return (_PartFlags & _IsAnimatedFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _IsAnimatedFlag) != 0;
                if (old != value)
                {
                    // XOR is safe only because the value was just checked to differ; it flips the
                    // one bit without touching the others.
                    _PartFlags ^= _IsAnimatedFlag;
                    RaiseChanged("IsAnimated", old, value);
                }
            }
        }

        #endregion

        #region Part State

        /// <summary>
        /// Gets whether the user may copy this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanCopy()
        {
            if (!Copyable) return false;
            var layer = Layer;
            // The permission checks go from the part to its layer to its diagram; a missing layer
            // or diagram is not a refusal.
            if (layer == null) return true;
            if (!layer.AllowCopy) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowCopy;
        }

        /// <summary>
        /// Gets whether the user may delete this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanDelete()
        {
            if (!Deletable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowDelete) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowDelete;
        }

        /// <summary>
        /// Gets whether the user may edit text in this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanEdit()
        {
            if (!TextEditable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowTextEdit) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowTextEdit;
        }

        /// <summary>
        /// Gets whether the user may group this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanGroup()
        {
            if (!Groupable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowGroup) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowGroup;
        }

        /// <summary>
        /// Gets whether the user may move this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanMove()
        {
            if (!Movable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowMove) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowMove;
        }

        /// <summary>
        /// Gets whether the user may reshape this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanReshape()
        {
            if (!Reshapable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowReshape) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowReshape;
        }

        /// <summary>
        /// Gets whether the user may resize this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanResize()
        {
            if (!Resizable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowResize) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowResize;
        }

        /// <summary>
        /// Gets whether the user may rotate this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanRotate()
        {
            if (!Rotatable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowRotate) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowRotate;
        }

        /// <summary>
        /// Gets whether the user may select this part, taking its <see cref="Layer"/> and <see cref="Diagram"/> into account.
        /// </summary>
        public virtual bool CanSelect()
        {
            if (!Selectable) return false;
            var layer = Layer;
            if (layer == null) return true;
            if (!layer.AllowSelect) return false;
            var diagram = layer.Diagram;
            if (diagram == null) return true;
            return diagram.AllowSelect;
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Part"/> can be copied.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool Copyable
        {
            get { return (_PartFlags & _CopyableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _CopyableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _CopyableFlag;
                    RaiseChanged("Copyable", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Part"/> can be removed from the <see cref="Diagram"/>.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool Deletable
        {
            get { return (_PartFlags & _DeletableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _DeletableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _DeletableFlag;
                    RaiseChanged("Deletable", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user may edit text in this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool TextEditable
        {
            get { return (_PartFlags & _TextEditableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _TextEditableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _TextEditableFlag;
                    RaiseChanged("TextEditable", old, value);
                    // Permission changes can add or remove tool handles, so adornments are
                    // invalidated after the event.
                    InvalidateAdornments();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Part"/> can belong to a <see cref="Group"/>.
        /// </summary>
        public bool Groupable
        {
            get { return (_PartFlags & _GroupableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _GroupableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _GroupableFlag;
                    RaiseChanged("Groupable", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Part"/> can be moved.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool Movable
        {
            get { return (_PartFlags & _MovableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _MovableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _MovableFlag;
                    RaiseChanged("Movable", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Part"/> is automatically
        /// surrounded by a selection adornment when it becomes selected.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool SelectionAdorned
        {
            get { return (_PartFlags & _SelectionAdornedFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _SelectionAdornedFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _SelectionAdornedFlag;
                    RaiseChanged("SelectionAdorned", old, value);
                    InvalidateAdornments();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether a <see cref="Part"/> should be included within <see cref="Diagram.DocumentBounds"/>.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool IsInDocumentBounds
        {
            get { return (_PartFlags & _IsInDocumentBoundsFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _IsInDocumentBoundsFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _IsInDocumentBoundsFlag;
                    Diagram diag = this.Diagram;
                    // The document bounds depend on which parts are included, so they are marked
                    // invalid right away.
                    if (diag != null) diag.InvalidateDocumentBounds();
                    RaiseChanged("IsInDocumentBounds", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether a <see cref="Part"/> should be included within a <see cref="Layout"/>.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool IsLayoutPositioned
        {
            get => (_PartFlags & _IsLayoutPositionedFlag) != 0;
            set
            {
                bool old = (_PartFlags & _IsLayoutPositionedFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _IsLayoutPositionedFlag;
                    RaiseChanged("IsLayoutPositioned", old, value);
                    // Turning this on is treated like adding the part to the layout, and turning
                    // it off like removing it.
                    InvalidateLayout(value ? LayoutConditions.Added : LayoutConditions.Removed);
                }
            }
        }

        // behavior

        /// <summary>
        /// Gets or sets whether the user can select this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// This is true by default.
        /// </remarks>
        public bool Selectable
        {
            get { return (_PartFlags & _SelectableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _SelectableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _SelectableFlag;
                    RaiseChanged("Selectable", old, value);
                    InvalidateAdornments();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can reshape this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// This is false by default.
        /// </remarks>
        public bool Reshapable
        {
            get { return (_PartFlags & _ReshapableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _ReshapableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _ReshapableFlag;
                    RaiseChanged("Reshapable", old, value);
                    InvalidateAdornments();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can resize this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// This is false by default.
        /// </remarks>
        public bool Resizable
        {
            get { return (_PartFlags & _ResizableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _ResizableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _ResizableFlag;
                    RaiseChanged("Resizable", old, value);
                    InvalidateAdornments();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can rotate this <see cref="Part"/> interactively.
        /// </summary>
        /// <remarks>
        /// This is false by default.
        /// </remarks>
        public bool Rotatable
        {
            get { return (_PartFlags & _RotatableFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _RotatableFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _RotatableFlag;
                    RaiseChanged("Rotatable", old, value);
                    InvalidateAdornments();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this <see cref="Part"/> is selected.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A part can only become selected if <see cref="CanSelect"/> is true
        /// and the diagram's maximum selection count has not been reached.
        /// </para>
        /// <para>
        /// Setting this property will automatically create a selection adornment
        /// if <see cref="SelectionAdorned"/> is true.
        /// </para>
        /// </remarks>
        public bool IsSelected
        {
            get { return (_PartFlags & _SelectedFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _SelectedFlag) != 0;
                if (old != value)
                {
                    var diag = Diagram;
                    if (value)
                    {
                        // cannot select if not selectable
                        if (!CanSelect()) return;
                        if (diag != null)
                        {
                            double max = diag.MaxSelectionCount;
                            // Once the diagram holds its maximum number of selected parts, a
                            // further select is ignored with no error.
                            if (diag.Selection.Count >= max) return;  // already at maximum selection limit
                        }
                    }
                    // The bit flips before the diagram's selection set changes, so handlers and
                    // the set agree on the new state.
                    _PartFlags ^= _SelectedFlag;
                    bool until = false;
                    if (diag != null)
                    {
                        until = diag.SkipsUndoManager;
                        // Selection is kept out of the undo history; the previous setting is put
                        // back after the handler runs.
                        diag.SkipsUndoManager = true;
                        var coll = diag._Selection;
                        if (value) coll.Add(this);
                        else coll.Remove(this);
                    }
                    RaiseChanged("IsSelected", old, value);
                    InvalidateAdornments();
                    // The handler runs after adornments are invalidated and while the undo history
                    // is still skipped.
                    var handler = SelectionChanged;
                    if (handler != null) handler(this);
                    if (diag != null)
                    {
                        diag.RequestUpdate();
                        diag.SkipsUndoManager = until;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this <see cref="Part"/> is highlighted.
        /// </summary>
        /// <remarks>
        /// When this changes, <see cref="HighlightedChanged"/> is called.
        /// </remarks>
        public bool IsHighlighted
        {
            get { return (_PartFlags & _HighlightedFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _HighlightedFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _HighlightedFlag;
                    Diagram diag = this.Diagram;
                    if (diag != null)
                    {
                        var coll = diag._Highlighteds;
                        // The diagram's highlighted set is kept in step with the flag; a part with
                        // no diagram only changes the flag.
                        if (value) coll.Add(this);
                        else coll.Remove(this);
                    }
                    RaiseChanged("IsHighlighted", old, value);
                    InvalidateDraw();
                    var handler = HighlightedChanged;
                    if (handler != null) handler(this);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether <see cref="Part"/> has a shadow that will be drawn when true.
        /// </summary>
        public bool IsShadowed
        {
            get { return (_PartFlags & _ShadowedFlag) != 0; }
            set
            {
                bool old = (_PartFlags & _ShadowedFlag) != 0;
                if (old != value)
                {
                    _PartFlags ^= _ShadowedFlag;
                    RaiseChanged("IsShadowed", old, value);
                    InvalidateDraw();
                }
            }
        }

        private Action<Part> _HighlightedChanged;

        /// <summary>
        /// Gets or sets an action to perform when <see cref="IsHighlighted"/> changes.
        /// </summary>
        public Action<Part> HighlightedChanged
        {
            get => _HighlightedChanged;
            set
            {
                var old = _HighlightedChanged;
                if (old != value)
                {
                    _HighlightedChanged = value;
                    RaiseChanged("HighlightedChanged", old, value);
                }
            }
        }

        #endregion // Part State

        #region Other Visual Properties

        // selection

        private string _SelectionElementName = "";

        /// <summary>
        /// Gets or sets the name of an element to serve as the selected handle of this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// The default value is the empty string, which will cause this part itself to be used.
        /// </remarks>
        public string SelectionElementName
        {
            get { return _SelectionElementName; }
            set
            {
                string old = _SelectionElementName;
                if (old != value)
                {
                    _SelectionElementName = value;
                    // Clearing the cache makes the next read of SelectionElement look the name up
                    // again.
                    _SelectionElement = null;  // recompute when necessary
                    RaiseChanged("SelectionElementName", old, value);
                }
            }
        }

        private Adornment _SelectionAdornmentTemplate;

        /// <summary>
        /// Gets or sets the <see cref="Adornment"/> of category "Selection" to create and use
        /// when the <see cref="Part"/> is selected.
        /// </summary>
        /// <remarks>
        /// If this is null, the <see cref="Diagram"/>'s node, group or link selection adornment template is used.
        /// </remarks>
        public Adornment SelectionAdornmentTemplate
        {
            get { return _SelectionAdornmentTemplate; }
            set
            {
                var old = _SelectionAdornmentTemplate;
                if (old != value)
                {
                    _SelectionAdornmentTemplate = value;
                    RaiseChanged("SelectionAdornmentTemplate", old, value);
                }
            }
        }


        internal GraphObject _SelectionElement;  // Cached result of SelectionElement.get

        /// <summary>
        /// Gets the <see cref="GraphObject"/>, which should normally be in this <see cref="Part"/>,
        /// that should be considered the representation of this part when
        /// you interact with it.
        /// </summary>
        /// <remarks>
        /// Normally this is determined by the <see cref="SelectionElementName"/> property,
        /// but for <see cref="Link"/>s it normally gets the value of the <see cref="Link.Path"/>.
        /// </remarks>
        public GraphObject SelectionElement
        {
            get
            {
                if (_SelectionElement == null)
                {
                    string name = SelectionElementName;
                    // A name that does not match any element falls back to this part, so
                    // SelectionElement is never null.
                    if (name != null && name != "")
                    {
                        var elt = FindElement(name);
                        if (elt != null)
                            _SelectionElement = elt;
                        else
                            _SelectionElement = this;  // if not found, use this Part instead
                    }
                    else if (this is Link lnk)
                    {
                        var path = lnk.Path;
                        if (path != null)
                            _SelectionElement = path;
                        else
                            _SelectionElement = this;
                    }
                    else
                    {
                        _SelectionElement = this;
                    }
                }
                return _SelectionElement;
            }
        }

        private Action<Part> _SelectionChanged;

        /// <summary>
        /// Gets or sets an action to be called when <see cref="Part.IsSelected"/> changes.
        /// </summary>
        public Action<Part> SelectionChanged
        {
            get { return _SelectionChanged; }
            set
            {
                var old = _SelectionChanged;
                if (old != value)
                {
                    _SelectionChanged = value;
                    RaiseChanged("SelectionChanged", old, value);
                }
            }
        }

        private Adornment _ResizeAdornmentTemplate;

        /// <summary>
        /// Gets or sets the <see cref="Adornment"/> to create and use
        /// when the <see cref="Part"/> is selected and <see cref="Resizable"/> is true.
        /// </summary>
        public Adornment ResizeAdornmentTemplate
        {
            get { return _ResizeAdornmentTemplate; }
            set
            {
                var old = _ResizeAdornmentTemplate;
                if (old != value)
                {
                    _ResizeAdornmentTemplate = value;
                    RaiseChanged("ResizeAdornmentTemplate", old, value);
                }
            }
        }


        private string _ResizeElementName = "";  // which element of Part should be resized by ResizingTool

        /// <summary>
        /// Gets or sets the name of an element to use as the target of any resizing by the
        /// <see cref="Tools.ResizingTool"/> of this <see cref="Part"/>, which must be Resizable to be effective.
        /// </summary>
        public string ResizeElementName
        {
            get { return _ResizeElementName; }
            set
            {
                string old = _ResizeElementName;
                if (old != value)
                {
                    _ResizeElementName = value;
                    RaiseChanged("ResizeElementName", old, value);
                }
            }
        }

        public GraphObject ResizeElement
        {
            get
            {
                string name = ResizeElementName;
                // The element is not cached; an empty or unknown name always gives back the part
                // itself.
                if (name != "")
                {
                    var elt = FindElement(name);
                    if (elt != null) return elt;
                }
                return this;
            }
        }

        private Size _ResizeCellSize = Size.NoSize;

        /// <summary>
        /// Gets or sets the minimum size of resizing increments for the
        /// <see cref="Tools.ResizingTool"/>.
        /// </summary>
        /// <remarks>
        /// The default value is <see cref="Size.NoSize"/>.
        /// </remarks>
        public Size ResizeCellSize
        {
            get { return _ResizeCellSize; }
            set
            {
                Size old = _ResizeCellSize;
                if (old != value)
                {
                    _ResizeCellSize = value;
                    RaiseChanged("ResizeCellSize", old, value);
                }
            }
        }

        // rotation

        private Adornment _RotateAdornmentTemplate;

        /// <summary>
        /// Gets or sets the <see cref="Adornment"/> to create and use
        /// when the <see cref="Part"/> is selected and <see cref="Rotatable"/> is true.
        /// </summary>
        public Adornment RotateAdornmentTemplate
        {
            get { return _RotateAdornmentTemplate; }
            set
            {
                var old = _RotateAdornmentTemplate;
                if (old != value)
                {
                    _RotateAdornmentTemplate = value;
                    RaiseChanged("RotateAdornmentTemplate", old, value);
                }
            }
        }

        private string _RotateElementName = "";  // which element of Part should be rotated by RotatingTool

        /// <summary>
        /// Gets or sets the name of an element to use as the target of any rotation by the
        /// <see cref="Tools.RotatingTool"/> of this <see cref="Part"/>, which must be Rotatable to be effective.
        /// </summary>
        public string RotateElementName
        {
            get { return _RotateElementName; }
            set
            {
                string old = _RotateElementName;
                if (old != value)
                {
                    _RotateElementName = value;
                    RaiseChanged("RotateElementName", old, value);
                }
            }
        }

        public GraphObject RotateElement
        {
            get
            {
                string name = RotateElementName;
                if (name != "")
                {
                    var elt = FindElement(name);
                    if (elt != null) return elt;
                }
                return this;
            }
        }

        private Spot _RotationSpot = Spot.Default;

        /// <summary>
        /// Gets or sets the spot about which to rotate a <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// The value must be a specific spot or <see cref="Spot.Default"/>, which is the default value.
        /// </remarks>
        public Spot RotationSpot
        {
            get { return _RotationSpot; }
            set
            {
                Spot old = _RotationSpot;
                if (old != value)
                {
                    // The check only runs in debug mode; in release any Spot value is stored as
                    // is.
                    if (Diagram.Debug && value != Spot.Default && !value.IsSpot()) Trace.Error("Part.RotationSpot must be a specific Spot value or Spot.Default, not: " + value);  // only if in debugging mode
                    _RotationSpot = value;
                    RaiseChanged("RotationSpot", old, value);
                }
            }
        }

        private string _Text = "";

        /// <summary>
        /// Gets or sets a text string associated with this <see cref="Part"/>.
        /// </summary>
        public string Text
        {
            get { return _Text; }
            set
            {
                string old = _Text;
                if (old != value)
                {
                    _Text = value;
                    RaiseChanged("Text", old, value);
                }
            }
        }

        // position / location

        private string _LocationElementName = "";

        /// <summary>
        /// When no name is set this holds the part itself, which is why the getter can always
        /// dereference it once filled.
        /// </summary>
        internal GraphObject _LocationElement;  // Cached result of LocationElement.get, or "this"

        private Point _MinLocation = new Point(double.NegativeInfinity, double.NegativeInfinity);
        private Point _MaxLocation = new Point(double.PositiveInfinity, double.PositiveInfinity);

        /// <summary>
        /// Gets or sets the name of an element to use as <see cref="Location"/> and <see cref="Position"/> of the <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// The default value is the empty string, which will cause this part itself to be
        /// used as the location element.
        /// </remarks>
        public string LocationElementName
        {
            get { return _LocationElementName; }
            set
            {
                string old = _LocationElementName;
                if (old != value)
                {
                    _LocationElementName = value;
                    _LocationElement = null;  // recompute when necessary
                    // The location element changes which offset is used, so a remeasure is needed
                    // to place the part again.
                    InvalidateMeasure();  // determine Position from LocationSpot in new coordinate space
                    RaiseChanged("LocationElementName", old, value);
                }
            }
        }

        private Spot _LocationSpot = Spot.TopLeft;

        /// <summary>
        /// Gets or sets a defining <see cref="Spot"/> that gives meaning to <see cref="Location"/>.
        /// </summary>
        /// <remarks>
        /// The default value is <see cref="Northwoods.Go.Spot.TopLeft"/>.
        /// Setting this property could change the value of <see cref="Position"/>.
        /// </remarks>
        public Spot LocationSpot
        {
            get { return _LocationSpot; }
            set
            {
                Spot old = _LocationSpot;
                if (old != value)
                {
                    // The location spot has to be a specific spot because DetermineOffset turns it
                    // into an actual point.
                    if (Diagram.Debug && !value.IsSpot()) Trace.Error("Part.LocationSpot must be a specific Spot value, not: " + value);  // only if in debugging mode
                    _LocationSpot = value;
                    InvalidateMeasure();  // determine Position from this Location and LocationSpot
                    RaiseChanged("LocationSpot", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the minimum value that the Location of a Part may have.
        /// </summary>
        /// <remarks>
        /// The default value is (-Infinity,-Infinity).
        /// </remarks>
        public Point MinLocation
        {
            get { return _MinLocation; }
            set
            {
                Point old = _MinLocation;
                if (old != value)
                {
                    _MinLocation = value;
                    RaiseChanged("MinLocation", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum value that the Location of a Part may have.  The default value is (Infinity,Infinity).
        /// </summary>
        public Point MaxLocation
        {
            get { return _MaxLocation; }
            set
            {
                Point old = _MaxLocation;
                if (old != value)
                {
                    _MaxLocation = value;
                    RaiseChanged("MaxLocation", old, value);
                }
            }
        }

        /// <summary>
        /// Move a part to a new Position or Location.
        /// </summary>
        /// <param name="newpos"></param>
        /// <param name="useLocation"></param>
        public virtual void Move(Point newpos, bool useLocation = false)
        {
            if (useLocation)
            {
                // Moving by location keeps the location spot at newpos; moving by position keeps
                // the top-left corner there.
                Location = newpos;
            }
            else
            {
                Position = newpos;
            }
        }

        public void Move(double newx, double newy, bool useLocation = false)
        {
            Point newpos = new Point(newx, newy);
            Move(newpos, useLocation);
        }

        #endregion  // Other Visual Properties

        #region Visibility

        /// <summary>
        /// Gets whether this <see cref="Part"/> is visible.
        /// </summary>
        public virtual bool IsVisible()
        {
            if (!Visible) return false;
            var lay = Layer;
            if (lay != null)
            {
                if (!lay.Visible) return false;
                // A part that the animation manager keeps visible stays visible even if its group
                // is collapsed or hidden.
                if (lay.Diagram?.AnimationManager.ObjRemainsVisible(this) ?? false) return true;
            }
            // visible unless contained within a group that isn't visible
            Group g = ContainingGroup;
            // A part inside a group is hidden when any group above it is collapsed or hidden,
            // because the check repeats up the chain.
            if (g != null && !(g.IsSubGraphExpanded && g.IsVisible())) return false;
            return true;
        }

        internal virtual void MadeVisible(bool value)
        {
            var diagram = Diagram;
            if (value)
            {
                // When shown, a part asks for a layout and new adornments; when hidden, its
                // adornments are removed at once.
                InvalidateLayout(LayoutConditions.Shown);
                InvalidateAdornments();
                if (diagram != null)
                {
                    diagram.InvalidatePart(this);
                }
            }
            else
            {
                InvalidateLayout(LayoutConditions.Hidden);
                ClearAdornments();
            }
            // Visibility changes the group's contents and the document, so both are invalidated
            // either way.
            InvalidateContainingGroup();
            if (diagram != null)
            {
                diagram.InvalidateDocumentBounds();
                diagram.InvalidateDraw();
            }
        }

        #endregion Visibility
        #region Derived from Panel

        internal Dictionary<string, GraphObject> _NameMap;  // map from element name to element; used only by FindElement
        /// <summary>
        /// Find a named <see cref="GraphObject"/> within this <see cref="Part"/>.
        /// </summary>
        /// <returns>
        /// This returns null if none were found.
        /// </returns>
        [Undocumented]
        public override GraphObject FindElement(string name)
        {
            // The part's own name is checked first, so it is never stored in the name cache.
            return Name == name ? this : FindElementNameMap(name);
        }

        private GraphObject FindElementNameMap(string name)
        {
            if (_NameMap == null) _NameMap = new Dictionary<string, GraphObject>();
            GraphObject got;
            if (_NameMap.TryGetValue(name, out got)) return got;
            else
            {
                got = base.FindElement(name);
                if (got != null)
                {
                    _NameMap[name] = got;
                    return got;
                }
                else
                {
                    // Misses are cached as null too, so repeated lookups of an unknown name do not
                    // walk the tree again; the cache must be cleared when elements change.
                    _NameMap[name] = null;
                    return null;
                }
            }
        }

        internal void ClearNameMap()
        {
            this._NameMap = null;
        }

        #endregion

        #region Parts Positioning Methods

        /// <summary>
        /// Gets the point that corresponds to the given Spot in the given GraphObject.
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="spot"></param>
        /// <remarks>
        /// All points are transformed to the local coordinates of this <see cref="Part"/>.
        /// If <paramref name="spot"/> is <see cref="Spot.NoSpot"/>, it is assumed to be <see cref="Northwoods.Go.Spot.Center"/>.
        /// </remarks>
        [Undocumented]
        public Point GetRelativePoint(GraphObject elt, Spot spot)
        {
            // NoSpot means the center, so the point for a 100x40 element is (50,20).
            Spot sp = spot.IsNoSpot() ? Spot.Center : spot;
            // find the point in the element's local coordinates
            // (which is just the element's natural bounds)
            Rect eltbnds = elt.NaturalBounds;
            // The element's natural bounds are used here, so this would fail before the null check
            // below if elt were null.
            Point p = new Point(eltbnds.Width * sp.X + sp.OffsetX, eltbnds.Height * sp.Y + sp.OffsetY);

            // first we must go from the element's local coordinates
            // to the part element's local coordinates,
            // thus transforming according to every local transformation along the way.
            if (elt == null || elt == this) return p;
            // The point goes up the tree through each panel's transform until it reaches this
            // part, then through the part's own transform.
            p = elt.Transform.TransformPoint(p);
            var pel = elt.Panel;  // go up the visual tree by a panel's Panel property
            while (pel != null && pel != this)
            {
                p = pel.Transform.TransformPoint(p);
                pel = pel.Panel;
            }

            // then transform the point by whatever local transformation the Part has,
            // and account for the Part's measured bounds offset.
            if (_LocalTransform != null)  // apply rotation/scale
                p = _LocalTransform.TransformPoint(p);
            // The measured-bounds origin is subtracted because a rotated part's measured box can
            // start at a negative point.
            p = p.Offset(-_MeasuredBounds.X, -_MeasuredBounds.Y);
            return p;
        }

        public override Rect GetDocumentBounds()
        {
            return ActualBounds;
        }

        public virtual void EnsureBounds()
        {
            // Measuring with infinite space lets the part take its natural size before it is
            // arranged.
            if (InvalidMeasure) Measure(double.PositiveInfinity, double.PositiveInfinity);
            Arrange();
        }

        internal Point DetermineOffset()
        {
            Spot spot = this.LocationSpot;
            var elt = LocationElement;
            Rect eltbounds = elt.NaturalBounds;
            // Shape strokes reach half their width past the geometry on each side, so the full
            // stroke width is added to the box the spot is measured in.
            Point offset = Point.SetSpot(0, 0, eltbounds.Width + (elt is Shape shape ? shape.StrokeWidth : 0), eltbounds.Height + (elt is Shape shape2 ? shape2.StrokeWidth : 0), spot);
            if (elt != this)
            {
                // Taking off half a stroke moves the point back into the shape's own coordinates:
                // a 2-unit stroke on a 100x50 shape at TopLeft gives (-1,-1).
                offset = offset.Offset(-(elt is Shape shape3 ? shape3.StrokeWidth : 0) / 2, -(elt is Shape shape5 ? shape5.StrokeWidth : 0) / 2);
                offset = elt.Transform.TransformPoint(offset);
                Panel pel = elt.Panel;
                while (pel != null && pel != this)
                {
                    offset = pel.Transform.TransformPoint(offset);
                    pel = pel.Panel;
                }
            }
            if (_LocalTransform != null)
                offset = _LocalTransform.TransformPoint(offset);
            offset = offset.Offset(-_MeasuredBounds.X, -_MeasuredBounds.Y);
            return offset;
        }

        internal Rect GetDrawnSize(Rect rect)
        {
            // The miter allowance and a 1-unit margin on each side make sure sharp stroke joins
            // are redrawn.
            double ms = GetMaxMiter();
            double ms2 = ms * 2;
            // avoid drawing anything outside the ActualBounds, allowing for miters
            if (!IsShadowed)
                return new Rect(rect.X - 1 - ms, rect.Y - 1 - ms, rect.Width + 2 + ms2, rect.Height + 2 + ms2);
            else
            {
                double x = rect.X;
                double y = rect.Y;
                double w = rect.Width;
                double h = rect.Height;
                // Blur spreads evenly, so half goes on each side; with blur 4 and offset (6,6), a
                // 100x50 box grows to 112x62 before the 1-unit margin.
                float bl = ShadowBlur;
                Point os = ShadowOffset;
                w += bl;
                h += bl;
                x -= bl / 2;
                y -= bl / 2;
                if (os.X > 0)
                {
                    w = w + os.X;
                }
                else
                {
                    // A negative offset moves the left edge out and widens the box by the same
                    // amount, so the shadow to the left is still inside.
                    x = x + os.X;
                    w = w - os.X;
                }
                if (os.Y > 0)
                {
                    h = h + os.Y;
                }
                else
                {
                    y = y + os.Y;
                    h = h - os.Y;
                }
                return new Rect(x - 1, y - 1, w + 2, h + 2);
            }
        }

        /// <summary>
        /// Only a link-shaped selection adornment around the main path takes its stroke width from
        /// the path; everything else reports 0.
        /// </summary>
        internal double GetLogicalStrokeWidth()
        {
            // link selection adornment logical stroke width is determined by adorned element
            if (Type == Northwoods.Go.PanelLayouts.PanelLayoutLink.Instance
                && this is Adornment ad
                && Category == "Selection"
                && ad.AdornedElement is Shape shape
                && ad.AdornedPart.FindMainElement() == ad.AdornedElement)
                return shape.StrokeWidth;
            else
                return 0;
        }

        private double _MaxMiter = double.NaN;

        internal double GetMaxMiter()
        {
            // The miter is worked out once and cached until ResetMaxMiter is called.
            if (double.IsNaN(_MaxMiter)) _MaxMiter = FindMiter();
            return _MaxMiter;
        }

        internal void ResetMaxMiter()
        {
            this._MaxMiter = double.NaN;
        }

        #endregion

        #region Part Specific Computed Properties

        internal Group _ContainingGroup;
        private Action<Part, Group, Group> _ContainingGroupChanged;

        public virtual Group ContainingGroup
        {
            get { return _ContainingGroup; }
            set
            {
                // Only node-like parts can join groups; links take their group from their ends.
                if (IsNodeLike())
                {
                    Group old = _ContainingGroup;
                    if (!ReferenceEquals(old, value))
                    {
                        if (value != null)
                        {
                            // A cycle is reported but the assignment still goes on, so the trace
                            // is only a warning.
                            if (ReferenceEquals(this, value) || value.IsMemberOf(this))
                            {
                                if (ReferenceEquals(this, value))
                                    Trace.Error("Cannot make a Group a member of itself: " + ToString());
                                Trace.Error("Cannot make a Group indirectly contain itself: " + ToString() + " already contains " + value.ToString());
                            }
                        }
                        // Removed is signalled before the move and Added after it, so both the old
                        // and the new group's layouts are invalidated.
                        InvalidateLayout(LayoutConditions.Removed);
                        Diagram diag = this.Diagram;
                        // Keep remembered TopLevelGroup up to date
                        if (old != null)
                        {
                            // A part that had a group leaves that group's members; a group that
                            // had none leaves the diagram's top-level list.
                            old.RemoveMemberInternal(this);
                        }
                        else if (this is Group group && diag != null)
                        {
                            diag._TopLevelGroups.Remove(group);
                        }
                        _ContainingGroup = value;
                        if (value != null)
                        {
                            value.AddMemberInternal(this);
                        }
                        else if (this is Group group2
                                && diag != null)
                        {
                            // A group with no containing group goes on the diagram's top-level
                            // list, keeping that list equal to the groups with no parent.
                            diag._TopLevelGroups.Add(group2);
                        }
                        InvalidateLayout(LayoutConditions.Added);

                        // if we also have Model data, try to update the model's group data value
                        if (diag != null && diag.IsUpdatingModel)
                        {
                            var data = Data;
                            var model = diag.Model;
                            if (data != null && model is Models.IGroupModel gmodel)
                                gmodel.SetGroupKeyForData(data, model.GetKeyForNodeData(value?.Data));
                        }

                        var handler = ContainingGroupChanged;
                        if (handler != null)
                        {
                            bool until = true;
                            if (diag != null)
                            {
                                until = diag.IsUpdatingModel;
                                diag.IsUpdatingModel = true;
                            }
                            handler(this, old, value);
                            if (diag != null) diag.IsUpdatingModel = until;
                        }
                        if (this is Group)
                        {
                            // handle any subgraph links connected indirectly with this subgraph and invalidate them
                            var coll = new HashSet<Part>();
                            // Every node inside this group, at any depth, is gathered so that
                            // links joined to inner members pick their group again.
                            GatherCollection(coll, this, true, 0, true);
                            foreach (var node in coll)
                            {
                                if (node is Node n)
                                    foreach (var link in n.LinksConnected)
                                        link.UpdateContainingGroup();
                            }
                        }

                        if (this is Node linkedNode)
                        {
                            foreach (var link in linkedNode.LinksConnected)
                                link.UpdateContainingGroup();
                            var label = linkedNode.LabeledLink;
                            if (label != null)
                            {
                                label.UpdateContainingGroup();
                            }
                        }

                        // now raise the changed event
                        RaiseChanged("ContainingGroup", old, value);
                        // The group sorts itself after its member changes, since the new member
                        // may bring a different layer or z-order.
                        if (value != null) value.SortZOrder();  // new group member may have different Layer or ZOrder
                    }
                }
                else
                {
                    Trace.Error("cannot set the Part.ContainingGroup of a Link or Adornment");
                }
            }
        }

        internal virtual void InvalidateContainingGroup()
        {
            Group group = ContainingGroup;
            if (group != null)
            {
                group.InvalidateMeasure();
                // A group's placeholder depends on the size of its members, so it is remeasured
                // with the group.
                if (group.Placeholder != null) group.Placeholder.InvalidateMeasure();
                group.InvalidateConnectedLinks();
            }
        }

        internal override void InvalidateDraw()
        {
            Diagram diag = this.Diagram;
            // Nothing is redrawn while the part is unmeasured, hidden or without real bounds; the
            // coming arrange will redraw it.
            if (diag != null && (!InvalidArrange && !InvalidPosition) && IsVisible() && ActualBounds.IsReal())
            {
                diag.InvalidateDraw(GetDrawnSize(ActualBounds));
            }
        }

        internal override void InvalidateMeasure(bool parent = false)
        {
            // The base invalidation runs first even outside a diagram, so the part is remeasured
            // when it is later added.
            base.InvalidateMeasure();  // don't wait until next viewport update
            Diagram diagram = this.Diagram;
            if (diagram == null) return;
            diagram.InvalidatePart(this);
            if (this is Node node && node.LabeledLink != null)
            {
                // A label node's size affects the link it labels, so that link is arranged again.
                node.LabeledLink.InvalidateArrange();
            }
            diagram.RequestUpdate(true);
        }

        internal virtual void InternalAddProtected(bool switchingLayers)
        {
            // When only switching layers, group membership does not change, so it is left as is.
            if (!switchingLayers)
            {
                Group group = _ContainingGroup;
                if (group != null)
                    group.AddMemberInternal(this);
            }
        }

        internal virtual void InternalRemoveProtected(bool switchingLayers)
        {
            if (!switchingLayers)
            {
                Group group = _ContainingGroup;
                if (group != null)
                    group.RemoveMemberInternal(this);
            }
        }

        internal virtual void DeleteCascade()
        { // handle any Model data associated with this Part
            var data = this.Data;
            if (data != null)
            {
                var diagram = this.Diagram;
                if (diagram != null)
                {
                    var model = diagram.Model;
                    // Removing the data lets the model take away this part; links and other
                    // relationships are dealt with elsewhere.
                    if (model != null) model.RemoveNodeData(data);
                }
            }
        }

        public Action<Part, Group, Group> ContainingGroupChanged
        {
            get { return _ContainingGroupChanged; }
            set
            {
                var old = _ContainingGroupChanged;
                if (old != value)
                {
                    _ContainingGroupChanged = value;
                    RaiseChanged("ContainingGroupChanged", old, value);
                }
            }
        }

        // consider nested subgraphs rather than links
        public double FindSubGraphLevel() { return _FindSubGraphLevel(this); }
        internal double _FindSubGraphLevel(Part p)
        {
            Group g = p.ContainingGroup;
            // Each containing group adds one level; a label node takes the level of its link, so a
            // node in a group inside another group is at level 2.
            if (g != null) return 1 + _FindSubGraphLevel(g);
            if (p is Node n)
            {
                Link label = n.LabeledLink;
                if (label != null)
                {
                    return _FindSubGraphLevel(label);
                }
            }
            return 0;
        }

        public Part FindTopLevelPart() { return _FindTopLevelPart(this); }
        internal Part _FindTopLevelPart(Part p)
        {
            Group g = p.ContainingGroup;
            // The search climbs groups and, for label nodes, their link, until it reaches a part
            // with neither.
            if (g != null) return _FindTopLevelPart(g);
            if (p is Node n)
            {
                Link label = n.LabeledLink;
                if (label != null)
                {
                    return _FindTopLevelPart(label);
                }
            }
            return p;
        }

        public bool IsTopLevel
        {
            get
            {
                if (ContainingGroup != null) return false;
                if (this is Node n && n.LabeledLink != null) return false; // part is a label node
                return true;
            }
        }

        public bool IsMemberOf(Part part)
        {
            // Only a group can have members, so any other part gives false at once.
            if (!(part is Group)) return false;
            return _IsMemberOf(this, part);
        }

        internal static HashSet<Part> FindUnnestedNodes(IEnumerable<Part> coll)
        {
            var parts = new List<Part>();
            var e = coll.GetEnumerator();
            while (e.MoveNext())
            {
                Part p = e.Current;
                // Links are left out, so the result holds only nodes, groups and other non-link
                // parts.
                if (!(p is Link)) parts.Add(p);
            }
            var filtered = new HashSet<Part>();
            int len = parts.Count;
            for (int i = 0; i < len; i++)
            {
                Part p = parts[i];
                bool unique = true;
                // This is quadratic: each part is checked against all the others, and a part is
                // kept only when no other part in the list contains it.
                for (int j = 0; j < len; j++)
                {
                    if (p.IsMemberOf(parts[j]))
                    {
                        unique = false;
                        break;
                    }
                }
                if (unique) filtered.Add(p);
            }
            return filtered;
        }

        /// <summary>
        /// Check to see if one part is a member of another, directly or indirectly.
        /// </summary>
        /// <returns>
        /// true if the first part is a member of the second part, including indirect membership;
        /// otherwise it returns false.
        /// </returns>
        /// <remarks>
        /// If the first part is a label node, membership of its labeled <see cref="Link"/> is considered.
        /// </remarks>
        internal bool _IsMemberOf(Part p, Part part)
        {
            // A part is never a member of itself.
            if (ReferenceEquals(p, part) || part == null) return false;

            // just walk up the containing group chain
            Group g = p.ContainingGroup;
            if (g != null)
            {
                // Membership is checked up the whole chain of groups, so indirect membership
                // counts.
                if (ReferenceEquals(g, part) ||
                    _IsMemberOf(g, part))
                    return true;
            }

            // if this part is a label node, see if its link is a member
            if (p is Node n)
            {
                Link label = n.LabeledLink;
                if (label != null)
                {
                    return _IsMemberOf(label, part);
                }
            }

            return false;
        }

        public Group FindCommonContainingGroup(Part other)
        {
            if (other == null) return null;
            // A part compared with itself gives its own containing group.
            if (this == other) return ContainingGroup;
            var p = this;
            while (p != null)
            {
                // The first walk marks every group above this part, also going through link
                // labels; the second walk finds the first marked group above the other part.
                if (p is Group)
                    p.IsCommonParent = true;
                if (p is Node n)
                {
                    Link label = n.LabeledLink;
                    if (label != null)
                    {
                        p = label;
                    }
                }
                p = p.ContainingGroup;
            }
            Group ret = null;
            p = other;
            while (p != null)
            {
                if (p.IsCommonParent)
                {
                    ret = p as Group;
                    break;
                }
                if (p is Node n)
                {
                    Link label = n.LabeledLink;
                    if (label != null)
                    {
                        p = label;
                    }
                }
                p = p.ContainingGroup;
            }
            // The third walk clears the marks, because IsCommonParent is shared state on the
            // groups and would spoil later searches.
            p = this;
            while (p != null)
            {
                if (p is Group)
                    p.IsCommonParent = false;
                if (p is Node n)
                {
                    Link label = n.LabeledLink;
                    if (label != null)
                    {
                        p = label;
                    }
                }
                p = p.ContainingGroup;
            }
            return ret;
        }

        private LayoutConditions _LayoutConditions = LayoutConditions.Standard;

        /// <summary>
        /// Gets or sets a bit-flagged value controlling when a <see cref="Layout"/> should be invalidated by this <see cref="Part"/>.
        /// </summary>
        public LayoutConditions LayoutConditions
        {
            get { return _LayoutConditions; }
            set
            {
                LayoutConditions old = _LayoutConditions;
                if (old != value)
                {
                    _LayoutConditions = value;
                    RaiseChanged("LayoutConditions", old, value);
                }
            }
        }

        /// <summary>
        /// Gets whether a <see cref="Layout"/> can validly layout this <see cref="Part"/>.
        /// </summary>
        /// <remarks>
        /// Returns false if <see cref="IsLayoutPositioned"/> is false, <see cref="IsVisible"/> is false,
        /// if this <see cref="Part"/> is in a temporary layer, or if it is a link label.
        /// </remarks>
        public virtual bool CanLayout()
        {
            if (!IsLayoutPositioned) return false;
            if (!IsVisible()) return false;
            var lay = Layer;
            if (lay != null && lay.IsTemporary) return false;
            if (this is Node node && node.IsLinkLabel) return false;
            return true;
        }

        internal bool CanInvalidateLayout(LayoutConditions condition)
        {
            if (!IsLayoutPositioned) return false;
            // Conditions are bit flags; a part only invalidates a layout for conditions that are
            // in its LayoutConditions.
            if ((condition & this.LayoutConditions) == 0) return false;
            var lay = Layer;
            if (lay != null && lay.IsTemporary) return false;
            if (this is Node node && node.IsLinkLabel) return false;
            Diagram diagram = Diagram;
            // No layout is asked for during undo or redo, since positions are restored from
            // history.
            if (diagram != null && diagram.UndoManager.IsUndoingRedoing) return false;
            return true;
        }

        /// <summary>
        /// Invalidates the <see cref="Layout"/> responsible for this <see cref="Part"/>,
        /// either of its containing <see cref="Group"/> or of its <see cref="Diagram"/>.
        /// </summary>
        public void InvalidateLayout(LayoutConditions condition = LayoutConditions.All)
        {
            if (!CanInvalidateLayout(condition)) return;
            var group = _ContainingGroup;
            if (group != null)
            {
                var layout = group.Layout;
                // A group without its own layout passes the request up to its containing group or
                // the diagram.
                if (layout != null)
                    layout.InvalidateLayout();
                else
                    group.InvalidateLayout(condition);
            }
            else
            {
                var diagram = Diagram;
                if (diagram != null)
                {
                    var layout = diagram.Layout;
                    if (layout != null)
                        layout.InvalidateLayout();
                }
            }
        }
        #endregion

        #region Collection Methods

        internal bool CanIncludeBounds()
        {
            if (!IsVisible()) return false;
            var lay = Layer;
            if (lay != null && lay.IsTemporary) return false;
            return true;
        }

        /// <summary>
        /// Adds given part to collection, including members of any group,
        /// connected links, tree children, and label nodes as requested.
        /// </summary>
        /// <remarks>
        /// In applicable cases, predicate is also checked.
        /// This function is also called recursively.
        /// </remarks>
        internal static void GatherCollection(HashSet<Part> coll, Part p, bool groupmembers, int treechildren, bool? connectedlinks, Func<Part, bool> pred = null)
        {
            // Returning when the part is already in the set stops cycles between groups, links and
            // tree children.
            if (coll.Contains(p)) return;
            if (pred != null && !pred(p)) return;
            // Adornments are never gathered, even when one is passed in directly.
            if (p is Adornment) return;
            coll.Add(p);
            if (p is Node)
            {
                var n = p as Node;
                if (groupmembers)
                {
                    if (n is Group group)
                    {
                        foreach (Part mem in group.MemberParts)
                        {
                            GatherCollection(coll, mem, groupmembers, treechildren, connectedlinks, pred);  // also add all group members
                        }
                    }
                }
                // null and true both gather links; true needs both ends in the set, null one end,
                // and false none. A missing end counts as present.
                if (connectedlinks != false)
                {
                    foreach (var lnk in n.LinksConnected)
                    {
                        if (!coll.Contains(lnk))
                        {
                            var fromnode = lnk.FromNode;
                            var tonode = lnk.ToNode;
                            bool fn = fromnode == null || coll.Contains(fromnode);
                            bool tn = tonode == null || coll.Contains(tonode);
                            if (connectedlinks.GetValueOrDefault() ? fn && tn : fn || tn)
                            {
                                GatherCollection(coll, lnk, groupmembers, treechildren, connectedlinks, pred);
                            }
                        }
                    }
                }
                // treechildren counts levels including this one, so 2 adds only the direct tree
                // children and each level lowers it by one.
                if (treechildren > 1)
                {
                    foreach (var c in n.FindTreeChildrenNodes())
                    {
                        GatherCollection(coll, c, groupmembers, treechildren - 1, connectedlinks, pred);
                    }
                }
            }
            else if (p is Link link)
            {
                // A link brings its label nodes, so they are copied or deleted along with it.
                foreach (var nd in link.LabelNodes)
                {
                    GatherCollection(coll, nd, groupmembers, treechildren, connectedlinks, pred);  // also add any label nodes
                }
            }
        }
        #endregion //Collection Methods

        #region Part Dragging Support

        private Func<Part, Point, Point, Point> _DragComputation;

        /// <summary>
        /// Gets or sets a function that computes where this <see cref="Part"/> may be dragged to.
        /// </summary>
        public Func<Part, Point, Point, Point> DragComputation
        {
            get { return _DragComputation; }
            set
            {
                var old = _DragComputation;
                if (old != value)
                {
                    _DragComputation = value;
                    RaiseChanged("DragComputation", old, value);
                }
            }
        }

        #endregion

        #region Shadow

        private Point _ShadowOffset = new Point(6, 6);

        /// <summary>
        /// Gets or sets the shadow's offset if <see cref="IsShadowed"/> is true.
        /// </summary>
        public Point ShadowOffset
        {
            get { return _ShadowOffset; }
            set
            {
                Point old = _ShadowOffset;
                if (old != value)
                {
                    _ShadowOffset = value;
                    InvalidateDraw();
                    RaiseChanged("ShadowOffset", old, value);
                }
            }
        }

        private string _ShadowColor = "gray";

        /// <summary>
        /// Gets or sets the color used to draw the shadow if <see cref="IsShadowed"/> is true.
        /// </summary>
        public string ShadowColor
        {
            get { return _ShadowColor; }
            set
            {
                var old = _ShadowColor;
                if (old != value)
                {
                    _ShadowColor = value;
                    InvalidateDraw();
                    RaiseChanged("ShadowColor", old, value);
                }
            }
        }

        private float _ShadowBlur = 4f;

        /// <summary>
        /// Gets or sets the amount of blur of the shadow if <see cref="IsShadowed"/> is true.
        /// </summary>
        public float ShadowBlur
        {
            get { return _ShadowBlur; }
            set
            {
                var old = _ShadowBlur;
                if (old != value)
                {
                    _ShadowBlur = value;
                    InvalidateDraw();
                    RaiseChanged("ShadowBlur", old, value);
                }
            }
        }

        #endregion // Shadow

        #region API Extensions

        /// <summary>
        /// Adds elements to the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="elements">
        /// List of <see cref="GraphObject"/> children to add.
        /// </param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Add(params GraphObject[] elements)
        { return this._Add<Part>(elements); }
        /// <summary>
        /// Adds elements to the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="elements">
        /// List of <see cref="GraphObject"/> children to add.
        /// </param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Add(System.Collections.Generic.IEnumerable<GraphObject> elements)
        { return this._Add<Part>(elements); }
        /// <summary>
        /// Adds row definitions to the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="rows">
        /// List of <see cref="RowDefinition"/>s to add.
        /// </param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Add(params RowDefinition[] rows)
        { return this._Add<Part>(rows); }
        /// <summary>
        /// Adds column definitions to the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="cols">
        /// List of <see cref="ColumnDefinition"/>s to add.
        /// </param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Add(params ColumnDefinition[] cols)
        { return this._Add<Part>(cols); }
        /// <summary>
        /// Adds bindings to the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="bindings">One or more bindings to add to this object.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(params Models.Binding[] bindings)
        { return this._Bind<Part>(bindings); }
        /// <summary>
        /// Adds bindings to the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="bindings">One or more bindings to add to this object.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(System.Collections.Generic.IEnumerable<Models.Binding> bindings)
        { return this._Bind<Part>(bindings); }
        /// <summary>
        /// Binds a property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        { return this._Bind<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        { return this._Bind<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        { return this._Bind<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        { return this._Bind<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source and target of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        { return this._BindTwoWay<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source and target of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        { return this._BindTwoWay<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source and target of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        { return this._BindTwoWay<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source and target of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        { return this._BindTwoWay<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        { return this._BindModel<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        { return this._BindModel<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        { return this._BindModel<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a matching source property path, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        { return this._BindModel<Part>(prop, prop, conv, backconv); }
        /// <summary>
        /// Binds a property to a matching source property path on another element, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null, string elementSrcName = "")
        { return this._BindElement<Part>(prop, prop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a matching source property path on another element, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        { return this._BindElement<Part>(prop, prop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a matching source property path on another element, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null, string elementSrcName = "")
        { return this._BindElement<Part>(prop, prop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a matching source property path on another element, and returns it.
        /// </summary>
        /// <param name="prop">The name of the model data property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the <paramref name="prop"/> to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the model data.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        { return this._BindElement<Part>(prop, prop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        { return this._Bind<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        { return this._Bind<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        { return this._Bind<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        { return this._Bind<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        { return this._BindTwoWay<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        { return this._BindTwoWay<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        { return this._BindTwoWay<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name in Two-Way mode, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        { return this._BindTwoWay<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        { return this._BindModel<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        { return this._BindModel<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        { return this._BindModel<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a model property to a specific source property path name, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        { return this._BindModel<Part>(targetprop, sourceprop, conv, backconv); }
        /// <summary>
        /// Binds a property to a specific source property path name on another element, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null, string elementSrcName = "")
        { return this._BindElement<Part>(targetprop, sourceprop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a specific source property path name on another element, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        { return this._BindElement<Part>(targetprop, sourceprop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a specific source property path name on another element, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null, string elementSrcName = "")
        { return this._BindElement<Part>(targetprop, sourceprop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Binds a property to a specific source property path name on another element, and returns it.
        /// </summary>
        /// <param name="targetprop">The property on <see cref="Part"/> to attach the source to.</param>
        /// <param name="sourceprop">The property that will be the source of the data.</param>
        /// <param name="conv">A delegate that converts the sourceprop to the target property.</param>
        /// <param name="backconv">A delegate that converts data back from the target property to the sourceprop.</param>
        /// <param name="elementSrcName">The name of the other element that will be the source of the data.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        { return this._BindElement<Part>(targetprop, sourceprop, conv, backconv, elementSrcName); }
        /// <summary>
        /// Sets a single property on the <see cref="Part"/>, and returns it.
        /// </summary>
        /// <param name="propertyname">The property that will be modified.</param>
        /// <param name="value">The new value of the property.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Set(string propertyname, object value)
        { return this._Set<Part>(propertyname, value); }
        /// <summary>
        /// Sets several properties of the <see cref="Part"/> at once, and returns the modified instance.
        /// </summary>
        /// <param name="obj">Other object instance that will be copied from.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Set(Part obj)
        { return this._Set<Part>(obj); }
        /// <summary>
        /// Sets several properties of the <see cref="Part"/> at once, and returns the modified instance.
        /// </summary>
        /// <param name="props">Tuple, dictionary, or object instance with properties and values to set.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Set(object props)
        { return this._Set<Part>(props); }
        /// <summary>
        /// Executes a function, passing it this <see cref="Part"/>.
        /// </summary>
        /// <param name="func">The function to call with this part.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Apply(System.Action<Part> func)
        { return this._Apply<Part>(func); }
        /// <summary>
        /// Registers <see cref="AnimationTrigger"/>s for this <see cref="Part"/>
        /// and returns the modified instance.
        /// </summary>
        /// <param name="triggers">Animation setting information</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Trigger(params AnimationTrigger[] triggers)
        { return this._Trigger<Part>(triggers); }
        /// <summary>
        /// Registers <see cref="AnimationTrigger"/>s for this <see cref="Part"/>
        /// and returns the modified instance.
        /// </summary>
        /// <param name="triggers">Animation setting information</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Trigger(System.Collections.Generic.IEnumerable<AnimationTrigger> triggers)
        { return this._Trigger<Part>(triggers); }
        /// <summary>
        /// Registers an <see cref="AnimationTrigger"/> for a property of this <see cref="Part"/>
        /// and returns the modified instance.
        /// </summary>
        /// <param name="propertyName">The name of the property to animate.</param>
        /// <param name="animationSettings">Animation setting information</param>
        /// <param name="startCondition">When to start the trigger.</param>
        /// <returns>The modified instance of the <see cref="Part" />.</returns>
        [Undocumented]
        public Part Trigger(string propertyName, (int? Duration, System.Action<Animation> OnFinished, EasingFunction EasingFunction)? animationSettings = null, StartCondition? startCondition = null)
        { return this._Trigger<Part>(propertyName, animationSettings, startCondition); }

        #endregion // API Extensions
    }
    #endregion
}
