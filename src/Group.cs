/*
 * Represents a node that owns a set of member parts, keeps at most one Placeholder from its visual
 * tree, and carries a Layout for arranging those members. Membership changes go through
 * AddMemberInternal and RemoveMemberInternal, which keep _MemberParts and _NestedGroups in step,
 * run the MemberAdded callback with the diagram's IsUpdatingModel raised, and invalidate the
 * placeholder's measure, or the group's, so bounds are recomputed. Expansion flows from the
 * IsSubGraphExpanded setter into ExpandSubGraph or CollapseSubGraph, which recurse through nested
 * groups, use WasSubGraphExpanded to remember which nested groups to reopen, and use the diagram's
 * IsCollapsingExpanding flag to block re-entry. Boolean options live as bits in the inherited
 * _NodeFlags, and Move shifts the whole subgraph by one offset while holding link routing still.
 */
using System;
using System.Collections.Generic;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;

namespace Northwoods.Go
{
    /// <summary>
    /// A Group acts as a node in a diagram that contains a sub-graph that may consist of nodes, links, and even other subgraphs.
    /// </summary>
    public class Group : Node
    {
        /// <summary>
        /// Shared setup for every constructor: it turns on the two flags whose documented default
        /// is true and points the default layout back at this group. Field initializers run before
        /// any constructor body, so _Layout is already a fresh Layout here.
        /// </summary>
        private void Init()
        {
            // OR-ing sets only these two bits and leaves any flags set by the base constructor
            // untouched. ComputesBoundsIncludingLinks and IsSubGraphExpanded therefore start true,
            // while every other group flag starts false.
            _NodeFlags |= (NodeFlags.ComputesBoundsIncludingLinks | NodeFlags.IsSubGraphExpanded);
            // The back-reference lets the layout know which group's members it positions. The
            // Layout setter and the copy methods keep this link consistent whenever the layout
            // object is replaced.
            _Layout.Group = this;
        }

        /// <summary>
        /// Construct a group with the default panel layout.
        /// </summary>
        public Group() : base()
        {
            Init();
        }

        /// <summary>
        /// Construct a group with a give panel layout.
        /// </summary>
        /// <param name="type"></param>
        public Group(PanelLayout type)
          : base(type)
        {
            // The base constructor selects the panel layout. Init then applies the same group
            // defaults as the parameterless constructor.
            Init();
        }

        /// <summary>
        /// Construct a group with a give panel layout.
        /// </summary>
        /// <param name="type"></param>
        public Group(string type)
          : base(type)
        {
            Init();
        }

        #region internal properties

        /// <summary>
        /// May become null through the Layout setter. Code that reads it, such as the copy methods,
        /// checks for null first.
        /// </summary>
        private Layout _Layout = new Layout();
        /// <summary>
        /// Holds only direct members, not members of nested groups (FindSubGraphParts gathers
        /// those). It is a set, so adding an existing member is ignored, and AddMemberInternal uses
        /// the Add result to run side effects once per real insertion.
        /// </summary>
        private HashSet<Part> _MemberParts = new HashSet<Part>();
        /// <summary>
        /// Always the subset of _MemberParts that are Groups. AddMemberInternal and
        /// RemoveMemberInternal update both sets together.
        /// </summary>
        internal HashSet<Group> _NestedGroups = new HashSet<Group>();
        /// <summary>
        /// At most one Placeholder is tracked. RaisePartChangedEvent sets and clears it as elements
        /// are inserted or removed, and the copy methods re-find it in the copy's own tree.
        /// ArrangeProtected uses it as the location element, and member changes invalidate its
        /// measure in place of the group's.
        /// </summary>
        private Placeholder _Placeholder = null;
        /// <summary>
        /// Invoked with (group, part, true) on add and (group, part, false) on remove, while the
        /// diagram's IsUpdatingModel is temporarily true.
        /// </summary>
        private Action<Group, Part, bool> _MemberAdded = null;
        private Func<Group, Part, bool> _MemberValidation = null;
        private Action<Group> _SubGraphExpandedChanged = null;
        /// <summary>
        /// Cached result of FindExternalLinksConnected. It is filled only when the diagram's
        /// _UseGroupExternalLinkCache is true; null means not yet computed, and CloneProtected
        /// resets it to null so a copy never shares it.
        /// </summary>
        internal HashSet<Link> _ExternalLinksConnected = null;
        /// <summary>
        /// Document-space clip area derived in OnBoundsChanged from the main element of
        /// ResizeElement, pulled in by the stroke width when that element is a Shape.
        /// </summary>
        internal Rect? _ClipRect = null;

        /// <summary>
        /// Guards InvalidateConnectedLinks so the pass over external links runs only once until the
        /// flag is set back to false. Being internal, it raises no change notification.
        /// </summary>
        internal bool HasInvalidatedConnectedRoutes
        {
            get { return (this._NodeFlags & NodeFlags.HasInvalidatedConnectedRoutes) != 0; }
            set
            {
                // The XOR toggles only when the stored bit differs from the requested value, so
                // assigning the current value changes nothing.
                if (((this._NodeFlags & NodeFlags.HasInvalidatedConnectedRoutes) != 0) != value)
                {
                    this._NodeFlags ^= NodeFlags.HasInvalidatedConnectedRoutes;
                }
            }
        }

        /// <summary>
        /// Internal bit that the copy methods strip from every clone or applied template, so a copy
        /// never inherits a pending need for a location.
        /// </summary>
        internal bool NeedsLocation
        {
            get { return (this._NodeFlags & NodeFlags.NeedsLocation) != 0; }
            set
            {
                if (((this._NodeFlags & NodeFlags.NeedsLocation) != 0) != value)
                {
                    this._NodeFlags ^= NodeFlags.NeedsLocation;
                }
            }
        }

        #endregion internal properties

        #region copying

        /// <summary>
        /// Finishes a clone, where c is the new copy. Members and nested groups are not shared, so
        /// the copy starts empty. The placeholder is searched for in the copy's own visual tree,
        /// because the source's placeholder belongs to the source. The layout is duplicated and
        /// re-pointed at the copy, and the external-link cache is dropped.
        /// </summary>
        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
            Group copy = c as Group;
            // Every flag, such as expansion state and ComputesBounds options, carries over except
            // NeedsLocation.
            copy._NodeFlags = this._NodeFlags & ~NodeFlags.NeedsLocation;
            copy._MemberParts = new HashSet<Part>();
            copy._NestedGroups = new HashSet<Group>();
            // Takes the first Placeholder found in the copy's visual tree, or null when the tree
            // has none.
            var p = copy.FindInVisualTree((g) => (g is Placeholder)) as Placeholder;
            if (p != null)
            {
                copy._Placeholder = p;
            }
            else
            {
                copy._Placeholder = null;
            }
            if (this._Layout != null)
            {
                // A separate Layout copy, so changing one group's layout does not affect the
                // other. Its Group is set to the copy right after.
                copy._Layout = this._Layout.Copy();
                copy._Layout.Group = copy;
            }
            else
            {
                // When the source has no layout, any layout already on the copy is detached before
                // being dropped, so it no longer points at this group.
                if (copy._Layout != null) copy._Layout.Group = null;
                copy._Layout = null;
            }
            copy._ExternalLinksConnected = null;
        }

        /// <summary>
        /// Runs on a group being displaced (c). For each direct member it marks measure and layout
        /// (with the Hidden condition) invalid and clears adornments. It then invalidates the
        /// connected links of member nodes and of link label nodes, passing the whole subgraph as
        /// the set to ignore.
        /// </summary>
        private protected override void DisplaceProtected(GraphObject c)
        {
            base.DisplaceProtected(c);
            var group = c as Group;
            // Gathered once before the loop and reused as the ignore set for every member, so
            // links within the subgraph are not invalidated once per member.
            var all = group.FindSubGraphParts();
            foreach (var part in group._MemberParts)
            {
                part.InvalidateMeasure(parent: false);
                part.InvalidateLayout(LayoutConditions.Hidden);
                part.ClearAdornments();
                var node = part as Node;
                if (node != null)
                {
                    node.InvalidateConnectedLinks(all);
                }
                else
                {
                    var link = part as Link;
                    if (link != null)
                    {
                        foreach (var lab in link.LabelNodes)
                        {
                            lab.InvalidateConnectedLinks(all);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like CloneProtected, but copies onto an existing target: flags without NeedsLocation,
        /// the three callbacks, a freshly found placeholder and a duplicated layout. The target's
        /// member sets and external-link cache are left alone.
        /// </summary>
        private protected override void ApplyProtected(GraphObject target)
        {
            base.ApplyProtected(target);
            var copy = target as Group;
            copy._NodeFlags = this._NodeFlags & ~NodeFlags.NeedsLocation;
            copy._MemberAdded = _MemberAdded;
            copy._MemberValidation = _MemberValidation;
            copy._SubGraphExpandedChanged = _SubGraphExpandedChanged;
            var p = copy.FindInVisualTree((g) => (g is Placeholder)) as Placeholder;
            if (p != null)
            {
                copy._Placeholder = p;
            }
            else
            {
                copy._Placeholder = null;
            }
            if (this._Layout != null)
            {
                copy._Layout = this._Layout.Copy();
                copy._Layout.Group = copy;
            }
            else
            {
                if (copy._Layout != null) copy._Layout.Group = null;
                copy._Layout = null;
            }
        }
        #endregion copying

        #region panels

        /// <summary>
        /// Keeps _Placeholder in sync with the visual tree before passing every change on to the
        /// base. On an insert into Elements, a Placeholder, or a Panel containing one, is adopted
        /// when none is tracked; a different one is reported with Trace.Error and the first is
        /// kept. On a removal, the reference is cleared when the removed element is the placeholder
        /// or a panel that contains it.
        /// </summary>
        internal override void RaisePartChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null)
        {
            if (change == ChangeType.Insert && propertyname == "Elements")
            {
                var newobj = newval as Placeholder;
                if (newobj != null)
                {
                    if (this._Placeholder == null)
                    {
                        this._Placeholder = newobj;
                    }
                    else if (this._Placeholder != newobj)
                    {
                        Trace.Error("Cannot insert a second Placeholder into the visual tree of a Group.");
                    }
                }
                else
                {
                    var newpan = newval as Panel;
                    if (newpan != null)
                    {
                        // Only the first Placeholder found inside the inserted panel is
                        // considered.
                        var pl = newpan.FindInVisualTree((g) => (g is Placeholder)) as Placeholder;
                        if (pl != null)
                        {
                            if (this._Placeholder == null)
                            {
                                this._Placeholder = pl;
                            }
                            else if (this._Placeholder != pl)
                            {
                                Trace.Error("Cannot insert a second Placeholder into the visual tree of a Group.");
                            }
                        }
                    }
                }
            }
            else if (change == ChangeType.Remove && propertyname == "Elements" &&
                    this._Placeholder != null)
            {
                // Reference equality is enough here, because _Placeholder always comes from this
                // group's own visual tree.
                if (oldval == this._Placeholder)
                {
                    this._Placeholder = null;
                }
                else
                {
                    var oldpan = oldval as Panel;
                    if (oldpan != null)
                    {
                        // A removed panel may hold the placeholder deep in its subtree, so
                        // containment is tested and not just equality.
                        if (this._Placeholder.IsContainedBy(oldpan))
                        {
                            this._Placeholder = null;
                        }
                    }
                }
            }
            // Always forwarded, whether or not the placeholder bookkeeping applied, so normal
            // change handling still happens.
            base.RaisePartChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
        }

        private protected override void OnBoundsChanged(Rect oldb, Rect newb)
        {
            base.OnBoundsChanged(oldb, newb);
            // The clip area is recomputed only when clipping is on, the panel layout is not Spot,
            // and the subgraph is expanded. Otherwise _ClipRect keeps its last value.
            if (this.IsClipping && this.Type != PanelLayoutSpot.Instance && this.IsSubGraphExpanded)
            {
                GraphObject element = ResizeElement;
                // For a Panel, the clip follows its main element rather than the whole panel.
                if (element is Panel panel)
                {
                    element = panel.FindMainElement();
                }
                this._ClipRect ??= new Rect();
                this._ClipRect = element.GetDocumentBounds();
                if (element is Shape shape)
                {
                    // Negative inflation pulls the rectangle in by the stroke width, so the clip
                    // area lies inside the shape's border stroke rather than over it.
                    this._ClipRect = this._ClipRect.Value.Inflate(-shape.StrokeWidth, -shape.StrokeWidth);
                }
            }
        }

        /// <summary>
        /// The placeholder becomes the location element before the base arrange runs, so the
        /// group's Location follows where the placeholder is placed. With no placeholder, the
        /// location element is null during the base arrange.
        /// </summary>
        private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
        {
            _LocationElement = _Placeholder;
            base.ArrangeProtected(fx, fy, fw, fh);
        }

        /// <summary>
        /// This method insures that its Bounds are correct,
        /// notably recomputing them after a member part was moved or resized or rotated.
        /// </summary>
        public override void EnsureBounds()
        {
            // Members must have final positions and sizes before the group's own bounds are
            // settled by the base call. When collapsed, members are skipped entirely.
            if (IsSubGraphExpanded)
            {
                foreach (Part part in MemberParts)
                {
                    // Links are skipped unless ComputesBoundsIncludingLinks is true, matching the
                    // rule that only then do link routes count toward this group's bounds.
                    if (ComputesBoundsIncludingLinks || !(part is Link))
                        part.EnsureBounds();  // ensure positioned and sized
                }
            }
            base.EnsureBounds();
        }

        /// <summary>
        /// The group is ready only when the base says so and no visible member still needs
        /// arranging. Example: a visible member node with InvalidArrange makes this false. A
        /// visible member link with InvalidArrange makes it false only when neither end is the
        /// group itself, and hidden members never block it.
        /// </summary>
        internal override bool IsReadyToMeasureArrange()
        {
            if (!base.IsReadyToMeasureArrange())
            {
                return false;
            }
            foreach (var member in MemberParts)
            {
                if (member is Node)
                {
                    var node = member as Node;
                    if (node.IsVisible() && node.InvalidArrange)
                    {
                        return false;
                    }
                }
                else
                {
                    var link = member as Link;
                    if (link != null)
                    {
                        // Links attached to this group itself are not waited for, so such a link
                        // cannot hold the group back.
                        if (link.IsVisible() && link.InvalidArrange &&
                                link.FromNode != this && link.ToNode != this)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        #endregion panels

        #region properties

        /// <summary>
        /// Gets the Placeholder in the visual tree of this group, if any.
        /// </summary>
        public Placeholder Placeholder
        {
            get { return _Placeholder; }
        }

        /// <summary>
        /// Gets or sets whether to compute bounds for this group only after a drag-and-drop operation completes.
        /// </summary>
        /// <value>The default value is false.</value>
        public bool ComputesBoundsAfterDrag
        {
            get { return (this._NodeFlags & NodeFlags.ComputesBoundsAfterDrag) != 0; }
            set
            {
                // The same pattern is used by all these public flags: read the old bit, toggle
                // with XOR only on a real change, then raise a change notification with the old
                // and new values, so repeated assignments raise nothing.
                var oldval = (this._NodeFlags & NodeFlags.ComputesBoundsAfterDrag) != 0;
                if (oldval != value)
                {
                    this._NodeFlags ^= NodeFlags.ComputesBoundsAfterDrag;
                    this.RaiseChanged(nameof(this.ComputesBoundsAfterDrag), oldval, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to consider link routes to be a dependency for this group's bounds.
        /// </summary>
        /// <value>The default value is true.</value>
        public bool ComputesBoundsIncludingLinks
        {
            get { return (this._NodeFlags & NodeFlags.ComputesBoundsIncludingLinks) != 0; }
            set
            {
                var oldval = (this._NodeFlags & NodeFlags.ComputesBoundsIncludingLinks) != 0;
                if (oldval != value)
                {
                    this._NodeFlags ^= NodeFlags.ComputesBoundsIncludingLinks;
                    this.RaiseChanged(nameof(this.ComputesBoundsIncludingLinks), oldval, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to consider a group's location to be a dependency for its bounds.
        /// </summary>
        /// <value>The default value is false.</value>
        public bool ComputesBoundsIncludingLocation
        {
            get { return (this._NodeFlags & NodeFlags.ComputesBoundsIncludingLocation) != 0; }
            set
            {
                var oldval = (this._NodeFlags & NodeFlags.ComputesBoundsIncludingLocation) != 0;
                if (oldval != value)
                {
                    this._NodeFlags ^= NodeFlags.ComputesBoundsIncludingLocation;
                    this.RaiseChanged(nameof(this.ComputesBoundsIncludingLocation), oldval, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to propagate drop events from member parts to this group.
        /// </summary>
        /// <value>The default value is false.</value>
        public bool HandlesDragDropForMembers
        {
            get { return (this._NodeFlags & NodeFlags.HandlesDragDropForMembers) != 0; }
            set
            {
                var oldval = (this._NodeFlags & NodeFlags.HandlesDragDropForMembers) != 0;
                if (oldval != value)
                {
                    this._NodeFlags ^= NodeFlags.HandlesDragDropForMembers;
                    this.RaiseChanged(nameof(this.HandlesDragDropForMembers), oldval, value);
                }
            }
        }

        #endregion properties

        #region methods
        /// <summary>
        /// Gets an enumeration of all member <see cref="Part" />s.
        /// </summary>
        /// <remarks>
        /// This enumeration does not include the group itself.
        /// </remarks>
        public IReadOnlyCollection<Part> MemberParts => this._MemberParts;

        #region private methods

        /// <summary>
        /// Called when a part becomes a member. On a first insertion it records nested groups, runs
        /// MemberAdded with IsUpdatingModel forced true and then restored, and hides the part if
        /// this group is invisible or collapsed. Measure invalidation happens even for a duplicate
        /// add, except for links when ComputesBoundsIncludingLinks is false.
        /// </summary>
        internal void AddMemberInternal(Part part)
        {
            if (this._MemberParts.Add(part))
            {
                if (part is Group)
                {
                    var g = (Group)part;
                    this._NestedGroups.Add(g);
                }
                var act = this.MemberAdded;
                if (act != null)
                {
                    var uo = true;
                    var diagram = this.Diagram;
                    // The previous IsUpdatingModel value is saved and restored, so a callback
                    // running inside an outer model update does not end that update's state.
                    // Without a diagram the callback still runs.
                    if (diagram != null) { uo = diagram.IsUpdatingModel; diagram.IsUpdatingModel = true; }
                    act(this, part, true);
                    if (diagram != null) diagram.IsUpdatingModel = uo;
                }
                // A new member of a hidden or collapsed group must not appear on its own.
                if (!this.IsVisible() || !this.IsSubGraphExpanded)
                {
                    part.MadeVisible(false);
                }
            }
            // When links do not count toward bounds, adding one cannot change the group's size, so
            // no remeasure is requested.
            if (part is Link link && !this.ComputesBoundsIncludingLinks)
            {
                return;
            }
            // The placeholder is what sizes around the members, so it is invalidated when present.
            // Otherwise the group itself is.
            GraphObject target = this._Placeholder;
            target ??= this;
            target.InvalidateMeasure(parent: false);
        }

        /// <summary>
        /// Mirror of AddMemberInternal. It reports removal to MemberAdded with false, and makes the
        /// part visible again when this group is hidden or collapsed, since the part is no longer
        /// under this group's hidden state.
        /// </summary>
        internal void RemoveMemberInternal(Part part)
        {
            if (this._MemberParts.Remove(part))
            {
                if (part is Group)
                {
                    var g = (Group)part;
                    this._NestedGroups.Remove(g);
                }
                // The same MemberAdded callback serves both directions; the false argument marks a
                // removal.
                var act = this.MemberAdded;
                if (act != null)
                {
                    var uo = true;
                    var diagram = this.Diagram;
                    if (diagram != null) { uo = diagram.IsUpdatingModel; diagram.IsUpdatingModel = true; }
                    act(this, part, false);
                    if (diagram != null) diagram.IsUpdatingModel = uo;
                }
                if (!this.IsVisible() || !this.IsSubGraphExpanded)
                {
                    part.MadeVisible(true);
                }
            }
            if (part is Link link && !this.ComputesBoundsIncludingLinks)
            {
                return;
            }
            GraphObject target = this._Placeholder;
            target ??= this;
            target.InvalidateMeasure(parent: false);
        }

        /// <summary>
        /// Before the base cascade, every direct member is removed from the diagram. Nothing is
        /// removed when the group is not in a diagram.
        /// </summary>
        internal override void DeleteCascade()
        {
            if (this._MemberParts.Count > 0)
            {
                var diagram = this.Diagram;
                if (diagram != null)
                {
                    // A snapshot is enumerated so the loop stays valid even if removing a part
                    // changes _MemberParts during the loop.
                    foreach (var part in new HashSet<Part>(this._MemberParts))
                    {  // make a copy
                        diagram.Remove(part);
                    }
                }
            }
            base.DeleteCascade();
        }

        #endregion private methods

        #region layout

        /// <summary>
        /// Gets or sets the layout that provides positions for members of the group.
        /// </summary>
        /// <remarks>
        /// Changing this property is a model change.
        /// </remarks>
        public Layout Layout
        {
            // The setter detaches the old layout from both diagram and group, attaches the new one
            // to this group and its current diagram, and flags the diagram's layouts as invalid
            // before raising the change and requesting an update. Assigning the same instance does
            // nothing.
            get { return this._Layout; }
            set
            {
                var old = this._Layout;
                if (old != value)
                {
                    // Trace.Error only reports the conflict. The assignment below still proceeds.
                    if (value is not null && value.Diagram is not null && value.Diagram.Layout == value)
                        Trace.Error($"A layout cannot be both the Diagram.Layout and a Group.Layout: {value}");
                    if (old != null)
                    {
                        old.Diagram = null;
                        old.Group = null;
                    }
                    this._Layout = value;
                    var diagram = this.Diagram;
                    if (value != null)
                    {
                        value.Diagram = diagram;
                        value.Group = this;
                    }
                    if (diagram != null)
                    {
                        // Tells the diagram that some layout needs to run again, so the new layout
                        // is applied on the next update.
                        diagram._AnyLayoutInvalid = true;
                    }
                    this.RaiseChanged(nameof(this.Layout), old, value);
                    diagram?.RequestUpdate();
                }
            }
        }

        #endregion layout

        /// <summary>
        /// Gets or sets an action to perform when a part is added to or removed from this group.
        /// </summary>
        /// <value>The third argument is true when the part was added and false when it was removed.</value>
        /// <remarks>
        /// It is a model change if <see cref="MemberAdded" /> is changed.
        /// </remarks>
        public Action<Group, Part, bool> MemberAdded
        {
            // Only stored here. AddMemberInternal and RemoveMemberInternal read it and invoke it
            // after each real membership change.
            get => this._MemberAdded;
            set
            {
                var old = this._MemberAdded;
                if (old != value)
                {
                    this._MemberAdded = value;
                    this.RaiseChanged(nameof(this.MemberAdded), old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a predicate function for determining whether a part can be a member of this group.
        /// </summary>
        /// <value>
        /// The value of this property may be null, in which case all parts, including
        /// other <see cref="Group" />s, can become part of the group.
        /// The function argument will be the <see cref="Group" /> itself,
        /// so that you can test any properties of the <see cref="Group" />.
        /// </value>
        /// <remarks>
        /// It is a model change if <see cref="MemberValidation" /> is changed.
        /// The default value is null -- all Parts are valid members of any group.
        /// </remarks>
        public Func<Group, Part, bool> MemberValidation
        {
            // Stored and reported as a model change; nothing in this class calls it directly.
            get => this._MemberValidation;
            set
            {
                var old = this._MemberValidation;
                if (old != value)
                {
                    this._MemberValidation = value;
                    this.RaiseChanged(nameof(this.MemberValidation), old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a function to perform when the group's subgraph is expanded or collapsed.
        /// </summary>
        /// <value>This <see cref="Action{Group}" /> is called after <see cref="IsSubGraphExpanded" />
        /// is changed.</value>
        /// <remarks>
        /// Unlike for most events on GraphObjects, the function takes 1 argument: the Group.
        /// It is a model change if <see cref="SubGraphExpandedChanged" /> is changed.
        /// </remarks>
        public Action<Group> SubGraphExpandedChanged
        {
            // Read by the IsSubGraphExpanded setter, which calls it right after the flag flips and
            // before the subgraph is expanded or collapsed.
            get => this._SubGraphExpandedChanged;
            set
            {
                var old = this._SubGraphExpandedChanged;
                if (old != value)
                {
                    this._SubGraphExpandedChanged = value;
                    this.RaiseChanged(nameof(this.SubGraphExpandedChanged), old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this group may be ungrouped.
        /// </summary>
        /// <value>The default value is false.</value>
        public bool Ungroupable
        {
            get { return (this._NodeFlags & NodeFlags.Ungroupable) != 0; }
            set
            {
                var oldval = (this._NodeFlags & NodeFlags.Ungroupable) != 0;
                if (oldval != value)
                {
                    this._NodeFlags ^= NodeFlags.Ungroupable;
                    this.RaiseChanged(nameof(this.Ungroupable), oldval, value);
                }
            }
        }
        #endregion properties

        #region methods

        #region adding and removing member parts

        /// <summary>
        /// This predicate determines whether all of the given parts may become members of this group.
        /// </summary>
        /// <returns>False if this group is not in a diagram
        /// or if any <see cref="Part" /> is not a valid member</returns>
        public bool CanAddMembers(IEnumerable<Part> coll)
        {
            // Returns false at once without a diagram, and stops at the first part the command
            // handler rejects. An empty collection yields true. Only the parts returned by
            // Part.FindUnnestedNodes are checked, not every part in coll.
            var diagram = this.Diagram;
            if (diagram == null) return false;
            var cmdhnd = diagram.CommandHandler;
            foreach (var p in Part.FindUnnestedNodes(coll))
            {
                if (!cmdhnd.IsValidMember(this, p))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// This adds a collection of <see cref="Part" />s to this group.
        /// </summary>
        public bool AddMembers(IEnumerable<Part> coll, bool check = false)
        {
            // By default (check false) every part from Part.FindUnnestedNodes is given this group
            // as its ContainingGroup without validation. With check true, rejected parts are
            // skipped and the result becomes false, but valid parts are still added, so a false
            // result can follow a partial change.
            var diagram = this.Diagram;
            if (diagram == null) return false;
            var cmdhnd = diagram.CommandHandler;
            var list = Part.FindUnnestedNodes(coll);
            var ok = true;
            foreach (var p in list)
            {
                if (!check || cmdhnd.IsValidMember(this, p))
                {
                    p.ContainingGroup = this;
                }
                else
                {
                    ok = false;
                }
            }
            return ok;
        }

        #endregion adding and removing member parts

        #region ungrouping

        /// <summary>
        /// When the <see cref="Ungroupable" /> property is true,
        /// this method determines whether ungrouping should be allowed,
        /// which depends on whether or not the layer this group is in
        /// and the diagram allow ungrouping.
        /// </summary>
        /// <returns>When this returns true, the argument part can be ungrouped.
        /// When it returns false, the argument part cannot be ungrouped.</returns>
        public bool CanUngroup()
        {
            // Checks run in order: this group's Ungroupable flag, then the layer, then the layer's
            // diagram. A group with no layer skips both later checks, because the diagram is
            // reached only through the layer.
            if (!this.Ungroupable) return false;
            var layer = this.Layer;
            if (layer != null && !layer.AllowUngroup) return false;
            var diagram = layer?.Diagram;
            if (diagram != null && !diagram.AllowUngroup) return false;
            return true;
        }

        #endregion ungrouping

        #region drag-and-drop support

        /// <summary>
        /// This method ensures that all of the appropriate kinds of Links are drawn immediately
        /// after some kind of change to the layout of the node.
        /// </summary>
        /// <param name="ignore"></param>
        internal void InvalidateConnectedLinks(HashSet<Part> ignore = null)
        {
            // The base invalidation always runs. The external-link pass below runs only when
            // HasInvalidatedConnectedRoutes was false on entry, and it sets that flag so repeat
            // calls skip the pass until it is reset. Each external link not in ignore is rerouted
            // when one of its ends is a hidden member of this group rather than the group itself.
            var oldinv = this.HasInvalidatedConnectedRoutes;
            base.InvalidateConnectedLinks(ignore);
            if (oldinv) return;
            this.HasInvalidatedConnectedRoutes = true;
            foreach (var link in FindExternalLinksConnected())
            {
                if (ignore != null && ignore.Contains(link))
                {
                    continue;
                }
                // The from end is checked first; the to end is looked at only when the from end
                // does not qualify, so a link is invalidated at most once here.
                var otherNode = link.FromNode;
                if (otherNode != null && otherNode != this && otherNode.IsMemberOf(this) && !otherNode.IsVisible())
                {
                    // Both port entries on the hidden member node are invalidated, because which
                    // port the link uses is not distinguished here. The route is then recomputed.
                    otherNode.InvalidatePortInfo(link.FromPort);
                    otherNode.InvalidatePortInfo(link.ToPort);
                    link.InvalidateRoute();
                }
                else
                {
                    otherNode = link.ToNode;
                    if (otherNode != null && otherNode != this && otherNode.IsMemberOf(this) && !otherNode.IsVisible())
                    {
                        otherNode.InvalidatePortInfo(link.FromPort);
                        otherNode.InvalidatePortInfo(link.ToPort);
                        link.InvalidateRoute();
                    }
                }
            }
        }

        /// <summary>
        /// Enumerate all <see cref="Link" />s that are connected with a node inside this group and
        /// a node outside it.
        /// </summary>
        /// <returns>This implicitly includes links connected from this group itself to nodes outside
        /// the group.
        /// This does not enumerate all links touching nodes in the group, however
        /// -- internal links that connect two nodes in the group are not considered.</returns>
        public IEnumerable<Link> FindExternalLinksConnected()
        {
            // With caching on, a stored result is returned as is, and later calls get the same set
            // instance. The gathered set includes the group itself (FindSubGraphParts must remove
            // it). A link counts as external when it is connected to a gathered node but is not
            // itself in the gathered set. Example: members A, B and link A→B, plus a non-member
            // link A→X: the result is {A→X}.
            bool cache = this.Diagram != null && this.Diagram._UseGroupExternalLinkCache;
            if (cache)
            {
                if (this._ExternalLinksConnected != null)
                {
                    return this._ExternalLinksConnected;
                }
            }
            // Gathered fresh on each uncached call, so the result reflects current membership.
            var all = new HashSet<Part>();
            Part.GatherCollection(all, this, true, 0, true, null);
            var found = new HashSet<Link>();
            foreach (var p in all)
            {
                if (p is Node node)
                {
                    foreach (var link in node.LinksConnected)
                    {
                        if (!all.Contains(link))
                        {
                            found.Add(link);
                        }
                    }
                }
            }
            if (cache)
            {
                // Stored only when caching is enabled. Otherwise every call rebuilds the set.
                this._ExternalLinksConnected = found;
            }
            return found;
        }

        /// <summary>
        /// Find the set of <see cref="Node" />s which are connected via <see cref="Link" />s to
        /// nodes inside this group.
        /// </summary>
        /// <returns>The resulting set may overlap the set of nodes inside this group.</returns>
        public IEnumerable<Node> FindExternalNodesConnected()
        {
            // Collects the other ends of links touching any node in the subgraph. An end outside
            // the gathered set is added, and so is this group whenever a link touches it. Example:
            // link X→G (G is this group) adds X and G; link A→B between members adds nothing; link
            // A→G adds G. That is why the result may overlap the group's own nodes.
            var all = new HashSet<Part>();
            Part.GatherCollection(all, this, true, 0, true, null);
            var found = new HashSet<Node>();
            foreach (var p in all)
            {
                if (p is Node node)
                {
                    foreach (var link in node.LinksConnected)
                    {
                        var fromnode = link.FromNode;
                        if (fromnode != null)
                        {
                            if (!all.Contains(fromnode) || fromnode == this)
                            {
                                found.Add(fromnode);
                            }
                        }
                        var tonode = link.ToNode;
                        if (tonode != null)
                        {
                            if (!all.Contains(tonode) || tonode == this)
                            {
                                found.Add(tonode);
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Returns this group plus every group above it, found by following ContainingGroup until
        /// it is null. The local function recurses one level per ancestor.
        /// </summary>
        internal IEnumerable<Group> FindContainingGroupChain()
        {
            HashSet<Group> found = new HashSet<Group>();
            void addParent(Group n, HashSet<Group> coll)
            {
                if (n == null) return;
                coll.Add(n);
                addParent(n.ContainingGroup, coll);
            }
            addParent(this, found);
            return found;
        }

        /// <summary>
        /// Find all of the parts related to a group.
        /// </summary>
        /// <remarks>Unlike <see cref="MemberParts" />, this includes other nested groups
        /// and their members, the nodes and links in the subgraph.
        /// It does not include the group itself.
        /// </remarks>
        public IEnumerable<Part> FindSubGraphParts()
        {
            // Builds a new set on every call with no caching. The group is removed because the
            // gathering step includes it.
            var all = new HashSet<Part>();
            Part.GatherCollection(all, this, true, 0, true, null);
            all.Remove(this);
            return all;
        }

        /// <summary>
        /// Visibility passes down through direct members. Nested groups apply the same override, so
        /// the change reaches the whole subgraph.
        /// </summary>
        internal override void MadeVisible(bool val)
        {
            base.MadeVisible(val);
            foreach (var part in this.MemberParts)
            {
                part.MadeVisible(val);
            }
        }

        /// <summary>
        /// Move this group and all of its member parts by the same offset.
        /// </summary>
        public override void Move(Point newpos, bool useLocation = false)
        {
            // Compares the old Position, or Location when useLocation is true, with the target,
            // treating two NaN coordinates as equal. The offset treats a NaN old coordinate as 0.
            // Example: old (10, 20) to new (15, 20) gives dx 5, dy 0; old (NaN, 20) to new (30,
            // 20) gives dx 30. The group moves first, then non-link parts, then links.
            var oldpos = useLocation ? Location : Position;
            var oldx = oldpos.X;
            var oldy = oldpos.Y;
            var newx = newpos.X;
            var newy = newpos.Y;
            // Returns early when both coordinates are unchanged, including when both old and new
            // are NaN, so nothing in the subgraph is touched.
            if ((oldx == newx || (double.IsNaN(oldx) && double.IsNaN(newx))) &&
                (oldy == newy || (double.IsNaN(oldy) && double.IsNaN(newy))))
            {
                return;
            }
            var dx = newx - (double.IsNaN(oldx) ? 0 : oldx);
            var dy = newy - (double.IsNaN(oldy) ? 0 : oldy);
            var pt = new Point();
            base.Move(newpos, useLocation);
            // Records links that already had SuspendsRouting set, so the third pass restores
            // exactly their prior state.
            var suspended = new HashSet<Link>();
            var all = FindSubGraphParts();
            foreach (var part in all)
            {
                if (part is Link link)
                {
                    if (link.SuspendsRouting) suspended.Add(link);
                    // Links with a valid route, or not attached to the group itself, are frozen,
                    // so moving their end nodes in the next pass does not reroute them; they are
                    // moved as a whole afterward.
                    if (link.ValidRoute || (link.FromNode != this && link.ToNode != this))
                    {
                        link.SuspendsRouting = true;
                    }
                }
            }
            foreach (var part in all)
            {
                // Link-like parts and link label nodes are not shifted here; links are moved in
                // the next pass.
                if (part.IsLinkLike()) continue;
                if (part is Node node && node.IsLinkLabel) continue;
                var pos = part.Position;
                var loc = part.Location;
                // Position is preferred. Location is used only when Position is not a real point.
                // Parts with neither real are left where they are.
                if (pos.IsReal())
                {
                    pt.X = pos.X + dx;
                    pt.Y = pos.Y + dy;
                    part.Position = pt;
                }
                else if (loc.IsReal())
                {
                    pt.X = loc.X + dx;
                    pt.Y = loc.Y + dy;
                    part.Location = pt;
                }
            }
            foreach (var part in all)
            {
                if (part is Link link)
                {
                    // Restores the suspended state captured before the move, whatever this pass
                    // set it to.
                    link.SuspendsRouting = suspended.Contains(link);
                    if (link.ValidRoute || (link.FromNode != this && link.ToNode != this))
                    {
                        var linkpos = link.Position;
                        pt.X = linkpos.X + dx;
                        pt.Y = linkpos.Y + dy;
                        // A link whose position is not real cannot be translated, so its route is
                        // recomputed instead.
                        if (pt.IsReal())
                        {
                            link.Move(pt);
                        }
                        else
                        {
                            link.InvalidateRoute();
                        }
                        // A translated link that now crosses a node is rerouted rather than kept
                        // as a rigid copy.
                        if (link.CrossesOverNode())
                        {
                            link.InvalidateRoute();
                        }
                    }
                }
            }
        }

        #endregion drag-and-drop support

        #region subgraph expansion/collapsing

        /// <summary>
        /// Hide the member parts of this group, recursively collapsing nested expanded groups.
        /// </summary>
        public void CollapseSubGraph()
        {
            // Does nothing without a diagram, or while a collapse or expand is already running.
            // The whole subgraph is gathered once and shared through the recursion as the set of
            // links to ignore, and this group is passed as the root under which the diagram
            // records collapsed nodes.
            var diagram = Diagram;
            if (diagram == null) return;
            if (diagram.IsCollapsingExpanding) return;
            // The flag makes nested calls return at once. The recursive helper sets
            // IsSubGraphExpanded, whose setter calls CollapseSubGraph again, and this guard stops
            // that from starting a second pass.
            diagram.IsCollapsingExpanding = true;
            var all = FindSubGraphParts();
            _CollapseSubGraph1(all, diagram, this);
            diagram.IsCollapsingExpanding = false;
        }

        /// <summary>
        /// Hides each direct member. Nested groups that are expanded first record
        /// WasSubGraphExpanded as true and are collapsed recursively. Member nodes have their links
        /// invalidated and are registered with the diagram under expandroot. Links have their label
        /// nodes' links invalidated. The group is marked collapsed last.
        /// </summary>
        private void _CollapseSubGraph1(IEnumerable<Part> allmembers, Diagram diagram, Group expandroot)
        {
            foreach (var part in this._MemberParts)
            {
                part.MadeVisible(false);
                if (part is Group group)
                {
                    if (group.IsSubGraphExpanded)
                    {
                        // Inside this branch the assigned value is always true; it marks the
                        // nested group for re-expansion later.
                        group.WasSubGraphExpanded = group.IsSubGraphExpanded;
                        group._CollapseSubGraph1(allmembers, diagram, expandroot);
                    }
                }
                var node = part as Node;
                if (node != null)
                {
                    node.InvalidateConnectedLinks(allmembers);
                    diagram.AddCollapsedNode(node, expandroot);
                }
                else
                {
                    var link = part as Link;
                    if (link != null)
                    {
                        foreach (var lab in link.LabelNodes)
                        {
                            lab.InvalidateConnectedLinks(allmembers);
                        }
                    }
                }
            }
            // When reached from the IsSubGraphExpanded setter, the flag is already false and this
            // assignment changes nothing. When reached from a direct CollapseSubGraph call, it
            // runs the setter's notifications while the guard is up.
            this.IsSubGraphExpanded = false;
        }

        /// <summary>
        /// Show the member parts of this group, re-expanding nested groups that were expanded before.
        /// </summary>
        public void ExpandSubGraph()
        {
            // Same guard and shared subgraph set as CollapseSubGraph, with this group as the root
            // the diagram records expanded nodes under.
            var diagram = Diagram;
            if (diagram == null) return;
            if (diagram.IsCollapsingExpanding) return;
            diagram.IsCollapsingExpanding = true;
            var all = FindSubGraphParts();
            _ExpandSubGraph1(all, diagram, this);
            diagram.IsCollapsingExpanding = false;
        }

        /// <summary>
        /// Shows each direct member. A nested group is expanded again only when its
        /// WasSubGraphExpanded flag is set, so a nested group that was already collapsed before the
        /// outer collapse stays collapsed. The flag is cleared before recursing.
        /// </summary>
        private void _ExpandSubGraph1(IEnumerable<Part> allmembers, Diagram diagram, Group expandroot)
        {
            foreach (var part in this._MemberParts)
            {
                part.MadeVisible(true);
                if (part is Group group)
                {
                    if (group.WasSubGraphExpanded)
                    {
                        // Clearing the flag first means a later expand does not reopen this nested
                        // group unless a new collapse records it again.
                        group.WasSubGraphExpanded = false;
                        group._ExpandSubGraph1(allmembers, diagram, expandroot);
                    }
                }
                var node = part as Node;
                if (node != null)
                {
                    node.InvalidateConnectedLinks(allmembers);
                    diagram.AddExpandedNode(node, expandroot);
                }
                else
                {
                    var link = part as Link;
                    if (link != null)
                    {
                        foreach (var lab in link.LabelNodes)
                        {
                            lab.InvalidateConnectedLinks(allmembers);
                        }
                    }
                }
            }
            this.IsSubGraphExpanded = true;
        }

        /// <summary>
        /// Gets or sets whether the subgraph of this group is expanded.
        /// </summary>
        /// <value>The default value is true.</value>
        /// <remarks>
        /// Changing this value calls <see cref="SubGraphExpandedChanged" /> and then
        /// <see cref="ExpandSubGraph" /> or <see cref="CollapseSubGraph" />,
        /// unless the change happens during undo or redo.
        /// </remarks>
        public bool IsSubGraphExpanded
        {
            get { return (this._NodeFlags & NodeFlags.IsSubGraphExpanded) != 0; }
            set
            {
                // The bit flips first, then the change is raised and SubGraphExpandedChanged runs
                // with IsUpdatingModel held true. During undo or redo, only the placeholder's
                // measure is invalidated and member adornments are updated. Otherwise
                // ExpandSubGraph or CollapseSubGraph runs, finding the flag already at its new
                // value.
                var oldval = (this._NodeFlags & NodeFlags.IsSubGraphExpanded) != 0;
                if (oldval != value)
                {
                    _NodeFlags ^= NodeFlags.IsSubGraphExpanded;
                    var diagram = this.Diagram;
                    RaiseChanged(nameof(IsSubGraphExpanded), oldval, value);
                    var act = this.SubGraphExpandedChanged;
                    if (act != null)
                    {
                        var uo = true;
                        if (diagram != null) { uo = diagram.IsUpdatingModel; diagram.IsUpdatingModel = true; }
                        act(this);
                        if (diagram != null) diagram.IsUpdatingModel = uo;
                    }
                    // Member visibility is not recomputed during undo or redo; only remeasuring
                    // and adornments are done here.
                    if (diagram != null && diagram.UndoManager.IsUndoingRedoing)
                    {
                        if (this._Placeholder != null) this._Placeholder.InvalidateMeasure(parent: false);
                        foreach (var m in this.MemberParts)
                        {
                            m.UpdateAdornments();
                        }
                    }
                    else
                    {
                        if (value) ExpandSubGraph();
                        else CollapseSubGraph();
                    }
                }
            }
        }

        /// <summary>
        /// For internal use only.
        /// </summary>
        public bool WasSubGraphExpanded
        {
            // Set true by _CollapseSubGraph1 on nested groups that were expanded, and cleared by
            // _ExpandSubGraph1 before re-expanding them. A change is raised like the public flags.
            get { return (this._NodeFlags & NodeFlags.WasSubGraphExpanded) != 0; }
            set
            {
                var oldval = (this._NodeFlags & NodeFlags.WasSubGraphExpanded) != 0;
                if (oldval != value)
                {
                    _NodeFlags ^= NodeFlags.WasSubGraphExpanded;
                    RaiseChanged(nameof(WasSubGraphExpanded), oldval, value);
                }
            }
        }
        #endregion subgraph expansion/collapsing

        #region builder methods

        /// <summary>
        /// Each builder overload forwards to a generic helper with Group as the type argument, so
        /// calls can be chained while keeping the Group type.
        /// </summary>
        [Undocumented]
        public Group Add(params GraphObject[] elements)
        {
            return this._Add<Group>(elements);
        }

        [Undocumented]
        public Group Add(IEnumerable<GraphObject> elements)
        {
            return this._Add<Group>(elements);
        }

        [Undocumented]
        public Group Add(params RowDefinition[] rows)
        {
            return this._Add<Group>(rows);
        }

        [Undocumented]
        public Group Add(params ColumnDefinition[] cols)
        {
            return this._Add<Group>(cols);
        }

        [Undocumented]
        public Group Bind(params Binding[] bindings)
        {
            return this._Bind<Group>(bindings);
        }

        [Undocumented]
        public Group Bind(IEnumerable<Binding> bindings)
        {
            return this._Bind<Group>(bindings);
        }

        /// <summary>
        /// With a single property name, the same name is passed as both target and source property.
        /// </summary>
        [Undocumented]
        public Group Bind(string prop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._Bind<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group Bind(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group Bind(string prop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._Bind<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group Bind(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindTwoWay<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindTwoWay<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindModel<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string prop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindModel<Group>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Group>(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Binds to a property of a named element rather than to the data; the source element name
        /// is forwarded unchanged.
        /// </summary>
        [Undocumented]
        public Group BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Group>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Group BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Group>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Group BindElement(string prop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Group>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Group BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Group>(prop, prop, conv, backconv, elementSrcName);
        }

        /// <summary>
        /// These overloads let the target property on the group differ from the source property
        /// name.
        /// </summary>
        [Undocumented]
        public Group Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._Bind<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._Bind<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindTwoWay<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindTwoWay<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindModel<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindModel<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Group>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Group BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Group>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Group BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Group>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Group BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Group>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Group BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Group>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        /// <summary>
        /// Assigns one named property and returns this group for chaining.
        /// </summary>
        [Undocumented]
        public Group Set(string propertyname, object value)
        {
            return this._Set<Group>(propertyname, value);
        }

        [Undocumented]
        public Group Set(Group obj)
        {
            return this._Set<Group>(obj);
        }

        [Undocumented]
        public Group Set(object props)
        {
            return this._Set<Group>(props);
        }

        /// <summary>
        /// Runs the given action on this group and returns it, for setup inside a chain.
        /// </summary>
        [Undocumented]
        public Group Apply(Action<Group> func)
        {
            return this._Apply<Group>(func);
        }

        [Undocumented]
        public Group Trigger(params AnimationTrigger[] triggers)
        {
            return this._Trigger<Group>(triggers);
        }

        [Undocumented]
        public Group Trigger(IEnumerable<AnimationTrigger> triggers)
        {
            return this._Trigger<Group>(triggers);
        }

        /// <summary>
        /// The optional tuple and start condition are passed through unchanged to the shared
        /// trigger helper.
        /// </summary>
        [Undocumented]
        public Group Trigger(string propertyName, (int?, Action<Animation>, EasingFunction)? animationSettings = null, StartCondition? startCondition = null)
        {
            return this._Trigger<Group>(propertyName, animationSettings, startCondition);
        }

        #endregion builder methods
        #endregion methods
    }
}
