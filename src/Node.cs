using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;

namespace Northwoods.Go
{
    /// <summary>
    /// The Node class represents a vertex in a graph, a <see cref="Part"/> that connects with <see cref="Link"/>s.
    /// </summary>
    /// <remarks>
    /// Typically you initialize and use a Node by adding instances to the <see cref="Diagram"/>'s collection
    /// of nodes (in the <see cref="Diagram.Nodes"/> property) or to the <see cref="Diagram.Model"/>'s collection
    /// of node data objects (in the <see cref="Models.IModel.NodeDataSource"/> property). For example:
    /// <example>
    /// <para>diagram.nodes.add(
    ///   new go.Node("Auto")
    ///     .add(
    ///       new go.Shape("RoundedRectangle", { fill: "lightyellow" }),
    ///       new go.TextBlock("Default Text")
    ///     ));
    /// </para>
    /// <para>diagram.Add(
    ///   new Node("Auto")
    ///     .Add(
    ///       new Shape("RoundedRectangle") { Fill: "lightyellow" },
    ///       new TextBlock("Default Text")
    ///     ));
    /// </para>
    /// </example>
    /// </remarks>
    public class Node : Part
    {
        private const int NODEFLAG_TREE_EXPANDED = 1;
        private const int NODEFLAG_TREE_WAS_EXPANDED = 2;
        private const int NODEFLAG_TREE_LEAF = 4;
        private const int NODEFLAG_AVOIDABLE = 8;
        private const int HASNAMEDPORTS = 16;

        private Action<Node, Link, GraphObject?, bool>? _LinkConnected;
        private Func<Node, GraphObject?, Node, GraphObject?, Link, bool>? _LinkValidation;
        private Link? _LabeledLink;
        private Action<Node>? _TreeExpandedChanged;
        private HashSet<LinkBundle>? _Bundles;
        internal Dictionary<string, GraphObject>? _Ports;
        private Node? _TreeParentNode;
        private bool _TreeParentState;
        internal List<Link> _LinksConnected = new List<Link>();
        private Margin _AvoidableMargin = Go.Margin.TwoMargin;
        private PortSpreading _PortSpreading = Go.PortSpreading.Evenly;
        internal int _NodeFlags = NODEFLAG_TREE_EXPANDED | NODEFLAG_TREE_LEAF | NODEFLAG_AVOIDABLE;

        /// <summary>
        /// Construct a normal Node.
        /// </summary>
        public Node()
            : base()
        {
        }

        /// <summary>
        /// Construct a Node with a given <see cref="PanelLayouts.PanelLayout"/>.
        /// </summary>
        public Node(PanelLayouts.PanelLayout type)
            : base(type)
        {
        }

        /// <summary>
        /// Construct a Node with the specific built-in <see cref="PanelLayouts.PanelLayout"/> given by the string.
        /// </summary>
        /// <param name="type">The string must be the same as one of the built-in layouts for <see cref="Panel"/>:
        /// "Position", "Horizontal", "Vertical", "Auto", "Spot", "Table", or "Viewbox"
        /// (case-insensitive, optional "Panel" prefix).</param>
        public Node(string type)
            : base(type)
        {
        }

        /// <summary>
        /// Makes a copy of this node, including copies of all of the
        /// elements contained within the node.
        /// Uses <see cref="GraphObject.CloneProtected(GraphObject)"/> to copy properties.
        /// This sets the <see cref="IsLinkLabel"/> and <see cref="LabeledLink"/>,
        /// <see cref="TreeExpandedChanged"/>, <see cref="LinkValidation"/>, <see cref="LinkConnected"/>, <see cref="Avoidable"/> and <see cref="AvoidableMargin"/>
        /// properties in the copy as well.
        /// Do not override this method.
        /// Copying nodes of any class other than Node, or with a prototypical node data object,
        /// is not supported.
        /// </summary>
        /// <remarks>
        /// This copy has no relationship to the original diagram, model, or
        /// data object.
        /// Property values that are of reference type Object (not a subclass)
        /// such as Brushes, Pens, Points, Locations, Arrays, and RectLinkPoints,
        /// will not be copied - only a reference to each such object will be copied.
        /// Normally the original's properties will not be modified if the copy is changed,
        /// with the exceptions noted below.
        /// Remember, if you replace a brush in the copy instead of modifying the original brush,
        /// you will not affect the original object.
        /// It will not copy any functions associated with the original.
        /// </remarks>
        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
            var cpy = (Node)c;
            // The copy starts with no ports dictionary, so the named-ports flag is cleared too;
            // FindPort then rebuilds the dictionary instead of trusting a stale flag.
            cpy._NodeFlags = _NodeFlags & ~HASNAMEDPORTS;
            // Links, bundles, a labeled link and the cached tree parent belong to the original's
            // connections, so the copy begins unconnected.
            cpy._LinksConnected = new List<Link>();
            cpy._LabeledLink = null;
            cpy._Bundles = null;
            cpy._Ports = null;  // should be rebuilt when the new node becomes engulfed
            cpy._TreeParentNode = null;
            cpy._TreeParentState = false;
        }

        private protected override void DisplaceProtected(GraphObject c)
        {
            base.DisplaceProtected(c);
            var cpy = (Node)c;
            cpy.InvalidateConnectedLinks(null);
            // The displacing node takes over the same bundle set by reference, so bundles keep
            // finding the node that now stands in this one's place.
            cpy._Bundles = this._Bundles;  // should share non-null Bundles
            // Ports are rebuilt lazily from the new visual tree on the next FindPort or Ports
            // call.
            cpy._Ports = null;  // should be rebuilt
        }

        private protected override void ApplyProtected(GraphObject target)
        {
            base.ApplyProtected(target);
            (target as Node)!._NodeFlags = _NodeFlags & ~HASNAMEDPORTS;
            (target as Node)!._LinkConnected = this._LinkConnected;
            (target as Node)!._LinkValidation = this._LinkValidation;
            (target as Node)!._TreeExpandedChanged = this._TreeExpandedChanged;
            (target as Node)!._AvoidableMargin = this._AvoidableMargin;
            (target as Node)!._PortSpreading = this._PortSpreading;
        }

        //#region Bundle-out links

        internal void AddBundle(LinkBundle bundle)
        {
            if (bundle == null) return;
            // The set is created on the first bundle only, so nodes that never bundle links carry
            // no set.
            if (_Bundles == null) _Bundles = new HashSet<LinkBundle>();
            _Bundles.Add(bundle);
        }

        internal void RemoveBundle(LinkBundle bundle)
        {
            if (bundle == null) return;
            if (_Bundles != null) _Bundles.Remove(bundle);
        }

        internal LinkBundle? FindBundle(
            Node? other,
            string? thisportid,
            string? otherportid)
        {
            if (other == null) return null;
            if (_Bundles == null) return null;
            foreach (var b in _Bundles)
            {
                // A bundle is matched in either orientation. Node1/Port1 may be this node or the
                // other one, so a search from either end finds the same bundle.
                if (b.Node1 == this && b.Node2 == other && b.PortId1 == thisportid && b.PortId2 == otherportid ||
                    b.Node1 == other && b.Node2 == this && b.PortId1 == otherportid && b.PortId2 == thisportid)
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// This undocumented method invalidates the <see cref="LinkBundle"/> that connects this node
        /// with the <paramref name="other" /> node (and with the optional ports).
        /// </summary>
        [Undocumented]
        public void InvalidateLinkBundle(Node? other, string? thisportid = "", string? otherportid = "")
        {
            var b = FindBundle(other, thisportid, otherportid);
            if (b != null) b.Invalidate();
        }

        //#endregion


        //#region Part events

        internal override void RaisePartChangedEvent(Models.ChangeType change, string? propertyname, object? obj, object? oldval, object? newval, object? oldparam = null, object? newparam = null)
        {
            // Adding or removing a visual element can add or drop a port id, so the cached port
            // map is discarded and rebuilt on the next lookup.
            if (change == Models.ChangeType.Insert && propertyname == "Elements")
            {
                _Ports = null;
            }
            else if (change == Models.ChangeType.Remove && propertyname == "Elements")
            {
                _Ports = null;
            }
            base.RaisePartChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
        }

        //#endregion


        //#region Layout and Links

        /// <summary>
        /// This undocumented method forces a re-computation of the routes of connected links and invalidation of connected ports,
        /// perhaps because the node shape was changed or port elements were added or removed.
        /// </summary>
        /// <param name="ignore">An optional collection of <see cref="Part"/>s that should not be invalidated.</param>
        [Undocumented]
        public void InvalidateConnectedLinks(IEnumerable<Part>? ignore = null)
        {
            foreach (var link in this.LinksConnected)
            {
                // Links in the ignore collection keep their routes. Both end ports are invalidated
                // because a link's ends may sit on different ports of this node.
                if (ignore == null || !ignore.Contains(link))
                {
                    this.InvalidatePortInfo(link.FromPort);
                    this.InvalidatePortInfo(link.ToPort);
                    link.InvalidateRoute();
                }
            }
        }

        internal void InvalidatePortLinks(GraphObject port)
        {
            foreach (var link in this.LinksConnected)
            {
                if (link.FromPort == port || link.ToPort == port)
                {
                    this.InvalidatePortInfo(link.FromPort);
                    this.InvalidatePortInfo(link.ToPort);
                    link.InvalidateRoute();
                }
            }
        }

        internal void InvalidatePortInfo(GraphObject? port)
        {
            if (port == null) return;
            var info = port._PortInfo;
            if (info != null) info.Invalidate();
            var part = port.Part;
            if (part == null) return;
            var containing = part.ContainingGroup;
            // While this part is hidden, its links are drawn to the containing group's port, so
            // that port's cached info is stale as well.
            if (containing != null && !part.IsVisible())
            {
                containing.InvalidatePortInfo(containing.Port);
            }
        }

        internal override bool IsReadyToMeasureArrange()
        {
            return true;
        }

        /// <summary>
        /// Gets or sets how <see cref="Link"/>s arrange this node's <see cref="Ports"/> with respect to
        /// the <see cref="Link"/>s connected with each port.
        /// </summary>
        /// <remarks>
        /// The default value is <see cref="Go.PortSpreading.Evenly"/>.
        /// Changing this property may raise a "PortSpreading" DiagramEvent.
        ///
        /// If the value is <see cref="Go.PortSpreading.Evenly"/>,
        /// the links attached to any given port will all attach at points that are equi-distant from each other
        /// along the edge of the port.
        /// The points around the port are ordered/oriented the same as the other ports,
        /// but the points are not ordered according to the arrangement of the links.
        ///
        /// If the value is <see cref="Go.PortSpreading.Packed"/>,
        /// the links attached to any given port will all attach at points that are right next to one another,
        /// as far toward the corner of the port as possible.
        /// The points are ordered the same as the links are ordered in the link collection of the node
        /// with respect to the port.
        /// The ordering of links is controllable by the <see cref="Link.FromIndex"/> and <see cref="Link.ToIndex"/> properties.
        ///
        /// If the value is <see cref="Go.PortSpreading.Spread"/>,
        /// the links attached to any given port will all attach at points that are right next to one another,
        /// as far toward the middle of the port as possible.
        /// The points are ordered the same as the links are ordered in the link collection of the node
        /// with respect to the port.
        /// The ordering of links is controllable by the <see cref="Link.FromIndex"/> and <see cref="Link.ToIndex"/> properties.
        /// </remarks>
        public PortSpreading PortSpreading
        {
            get { return _PortSpreading; }
            set
            {
                var old = _PortSpreading;
                if (old != value)
                {
                    _PortSpreading = value;
                    RaiseChanged(nameof(PortSpreading), old, value);
                    var diagram = Diagram;
                    // During undo or redo, routes are restored from the recorded changes, so
                    // recomputing them here would be wasted work.
                    if (diagram != null && diagram.UndoManager.IsUndoingRedoing)
                    {
                        // don't waste time computing routes that would be lost as soon as the current transaction is done
                        return;
                    }
                    // Spreading changes where each link attaches, so every connected route is
                    // recomputed.
                    InvalidateConnectedLinks();
                }
            }
        }

        /// <summary>
        /// When true this node is avoided by links that are routed around nodes.
        /// The default value is true.
        /// </summary>
        /// <remarks>
        /// Changing this property may raise a "Avoidable" <see cref="DiagramEvent"/>.
        /// </remarks>
        public bool Avoidable
        {
            get { return (_NodeFlags & NODEFLAG_AVOIDABLE) != 0; }
            set
            {
                var old = (_NodeFlags & NODEFLAG_AVOIDABLE) != 0;
                if (old != value)
                {
                    // XOR flips only this bit. That is correct only because old != value was
                    // checked, so the bit is known to need flipping.
                    _NodeFlags ^= NODEFLAG_AVOIDABLE;
                    var diagram = this.Diagram;
                    // The diagram's grid of avoidable areas depends on this flag, so it is
                    // invalidated before the change is recorded.
                    if (diagram != null) diagram.InvalidatePositionArray(this);
                    RaiseChanged(nameof(Avoidable), old, value);
                }
            }
        }

        /// <summary>
        /// This size expands the area around the node that is considered avoidable by
        /// routes that use an "Orthogonal" links.
        /// The default value is <see cref="Go.Margin.TwoMargin"/>.
        /// </summary>
        /// <remarks>
        /// Changing this property may raise a "AvoidableMargin" <see cref="DiagramEvent"/>.
        /// </remarks>
        public Margin AvoidableMargin
        {
            get { return _AvoidableMargin; }
            set
            {
                var old = _AvoidableMargin;
                if (old != value)
                {
                    _AvoidableMargin = value;
                    var diagram = this.Diagram;
                    if (diagram != null) diagram.InvalidatePositionArray(this);
                    RaiseChanged(nameof(AvoidableMargin), old, value);
                }
            }
        }

        /// <summary>
        /// When true this node can be avoided and this is not a <see cref="IsLinkLabel"/>.
        /// </summary>
        internal bool CanAvoid()
        {
            // Link label nodes sit on their link's own path, so routed links never avoid them even
            // when Avoidable is true.
            return Avoidable && !IsLinkLabel;
        }

        /// <summary>
        /// Get an inflated Rect that represents the avoidable space around this node,
        /// expanding its <see cref="GraphObject.ActualBounds"/> to consider the <see cref="AvoidableMargin"/>.
        /// </summary>
        /// <returns>a new Rect that doesn't share any references with the Node's own ActualBounds</returns>
        public Rect GetAvoidableRect()
        {
            return this.ActualBounds.Inflate(this._AvoidableMargin);
        }

        //#endregion

        //#region Tree Operations

        /// <summary>
        /// This finds, searching up the visual tree, the first containing ancestor <see cref="Node"/>
        /// that is currently visible.
        /// </summary>
        public virtual Node? FindVisibleNode()
        {
            Node? n = this;
            // This climbs group containment, not tree parents. It returns null when no ancestor is
            // visible.
            while (n != null && !n.IsVisible())
            {
                n = n.ContainingGroup;
            }
            return n;
        }

        /// <summary>
        /// This predicate decides whether or not the Node is visible -
        /// returns true if the Node is visible and false if it is not visible.
        /// </summary>
        /// <remarks>
        /// During an animation, this will return true if <see cref="AnimationManager.ObjRemainsVisible(GraphObject?)"/> returns true.
        ///
        /// For a node, the impact of <see cref="Diagram.TreeCollapsePolicy"/>
        /// or of <see cref="Diagram.IsTreePathToChildren"/> is also considered.
        /// Any node may be affected by it, not just Tree Nodes.
        ///
        /// A node that is a label of a link is only visible if that link is also visible.
        /// </remarks>
        [Undocumented]
        public override bool IsVisible()
        {
            if (!base.IsVisible())
            {
                return false;
            }
            var nex = true;
            CollapsePolicy policy = CollapsePolicy.TreeParent;
            var diagram = this.Diagram;
            if (diagram != null)
            {
                // A node being animated away stays visible until the animation ends, whatever the
                // collapse state says.
                if (diagram.AnimationManager.ObjRemainsVisible(this)) return true;  // always visible during animation
                // With IsTreePathToChildren true, parents are the nodes at the from end of links;
                // otherwise they are at the to end.
                nex = diagram.IsTreePathToChildren;
                policy = diagram.TreeCollapsePolicy;
            }
            if (policy == CollapsePolicy.TreeParent)
            {
                var par = FindTreeParentNode();
                if (par != null && !par.IsTreeExpanded)
                {
                    return false;
                }
            }
            else if (policy == CollapsePolicy.AllParents)
            {
                var pars = nex ? FindNodesInto() : FindNodesOutOf();
                // A node with no parents is never hidden by these policies.
                if (pars.Count() > 0)
                {
                    // AllParents hides the node only when every parent is collapsed. For example,
                    // with parents A (collapsed) and B (expanded) the node stays visible.
                    if (pars.All(n => !n.IsTreeExpanded))
                    {
                        return false;
                    }
                }
            }
            else if (policy == CollapsePolicy.AnyParents)
            {
                var pars = nex ? FindNodesInto() : FindNodesOutOf();
                if (pars.Count() > 0)
                {
                    // AnyParents hides the node as soon as one parent is collapsed. With the same
                    // A and B, the node is hidden.
                    if (pars.Any(n => !n.IsTreeExpanded))
                    {
                        return false;
                    }
                }
            }
            var l = LabeledLink;
            // A label node follows its link. If the link is hidden, the label is hidden even when
            // everything above allows it.
            return l == null || l.IsVisible();  // only visible if link label and link are also
        }

        internal override void MadeVisible(bool val)
        {
            base.MadeVisible(val);
            // ensure that links to visible nodes become visible
            foreach (var edge in LinksConnected)
            {
                // When a grouped node reappears, a link leaving its group must be rerouted,
                // because while hidden it was drawn to the group instead of to this node.
                if (val && ContainingGroup != null)
                {
                    var other = edge.GetOtherNode(this);
                    if (other != null && !other.IsMemberOf(ContainingGroup))
                    {
                        edge.InvalidateRoute();
                    }
                }
                edge.MadeVisible(val);
            }
        }

        /// <summary>
        /// Gets a collection of <see cref="Link"/>s attached to any port of this node.
        /// </summary>
        public IEnumerable<Link> LinksConnected { get { return this._LinksConnected; } }

        /// <summary>
        /// This undocumented method finds all of the links whose other nodes are external (<see cref="Link.IsTreeLink"/>).
        /// </summary>
        [Undocumented]
        public IEnumerable<Link> FindExternalTreeLinksConnected()
        {
            var nodes = new HashSet<Node>();  // store the visited nodes here
            var links = new HashSet<Link>();
            this._WalkTreeLinks(this, nodes, links);
            return links;
        }

        /// <summary>
        /// This is a depth-first walk over tree links in the child direction. The visited set stops
        /// cycles, and only non-tree links are collected as the external ones.
        /// </summary>
        private void _WalkTreeLinks(Node? node, HashSet<Node> nodes, HashSet<Link> links)
        {
            if (node == null || nodes.Contains(node))
            {
                return;
            }
            nodes.Add(node);  // mark node as visited
            var nex = true;
            // The direction is read from this node's diagram for every node visited, so the whole
            // walk uses one direction.
            var diagram = this.Diagram;
            if (diagram != null)
            {
                nex = diagram.IsTreePathToChildren;
            }
            foreach (var l in node.LinksConnected)
            {
                if (l.IsTreeLink)
                {
                    if (nex)
                    {
                        if (l.FromNode == node)
                        {
                            this._WalkTreeLinks(l.ToNode, nodes, links);
                        }
                    }
                    else if (l.ToNode == node)
                    {
                        this._WalkTreeLinks(l.FromNode, nodes, links);
                    }
                }
                else
                {
                    links.Add(l);
                }
            }
        }

        /// <summary>
        /// Find all the links connected from/to a given GraphObject, identified by port id,
        /// or all the links connected to this node as a whole, when the port name is omitted.
        /// </summary>
        /// <param name="pid">When non-null, only find links that are connected to the named port.</param>
        public IEnumerable<Link> FindLinksConnected(string? pid = null)
        {
            // With no port id, the live list is returned rather than a filtered copy. Callers that
            // remove links while iterating must copy it first.
            if (pid == null) return this._LinksConnected;
            return this._LinksConnected.Where(l =>
            {
                return (l.FromNode == this && l.FromPortId == pid) || (l.ToNode == this && l.ToPortId == pid);
            });
        }

        /// <summary>
        /// Find all the links coming out from a given GraphObject, identified by port id,
        /// or any of the links connected from this node as a whole.
        /// </summary>
        /// <param name="pid">If not supplied, find all the links that start at this node, no matter the port.</param>
        public IEnumerable<Link> FindLinksOutOf(string? pid = null)
        {
            return this._LinksConnected.Where(link => link.FromNode == this && (pid == null || link.FromPortId == pid));
        }

        /// <summary>
        /// Find all the links coming into a given GraphObject, identified by port id,
        /// or any of the links going into this node as a whole.
        /// </summary>
        /// <param name="pid">If not supplied, find all the links that end at this node, no matter the port.</param>
        public IEnumerable<Link> FindLinksInto(string? pid = null)
        {
            return this._LinksConnected.Where(link => link.ToNode == this && (pid == null || link.ToPortId == pid));
        }

        /// <summary>
        /// Find all the adjacent nodes, that are found starting from any of the
        /// given GraphObject's links, identified by port id, or all the adjacent nodes of this node
        /// as a whole, when the port name is omitted.
        /// </summary>
        /// <param name="pid">If not supplied, find all immediately connected nodes, regardless of ports.</param>
        public IEnumerable<Node> FindNodesConnected(string? pid = null)
        {
            HashSet<Node>? nodes = null;
            Node? first = null;
            // The set is only allocated once a second distinct neighbour appears. One neighbour is
            // returned in a single-item set, and none in an empty sequence. For example, links to
            // B, B and C give first = B, then the set {B, C}.
            foreach (var l in this._LinksConnected)
            {
                if (l.FromNode == this)
                {
                    // A link with a missing other end contributes no node.
                    if (l.ToNode != null && (pid == null || l.FromPortId == pid))
                    {
                        var other = l.ToNode;
                        if (nodes != null) nodes.Add(other);
                        else if (first != null && first != other)
                        {
                            nodes = new HashSet<Node>();
                            nodes.Add(first);
                            nodes.Add(other);
                        }
                        else first = other;
                    }
                }
                else if (l.ToNode == this && l.FromNode != null)
                {
                    if (pid == null || l.ToPortId == pid)
                    {
                        var other = l.FromNode;
                        if (nodes != null) nodes.Add(other);
                        else if (first != null && first != other)
                        {
                            nodes = new HashSet<Node>();
                            nodes.Add(first);
                            nodes.Add(other);
                        }
                        else first = other;
                    }
                }
            }
            if (nodes != null) return nodes;
            if (first != null) return new HashSet<Node>() { first };
            return Enumerable.Empty<Node>();
        }

        /// <summary>
        /// Find all the adjacent nodes connected by links going out from the
        /// given GraphObject, identified by port id, or by links going out from this node
        /// as a whole.
        /// </summary>
        /// <param name="pid">If not supplied, find all nodes immediately connected from this node, regardless of ports.</param>
        public IEnumerable<Node> FindNodesOutOf(string? pid = null)
        {
            HashSet<Node>? nodes = null;
            Node? first = null;
            foreach (var l in this._LinksConnected)
            {
                if (l.FromNode == this && l.ToNode != null)
                {
                    if (pid == null || l.FromPortId == pid)
                    {
                        var other = l.ToNode;
                        if (nodes != null) nodes.Add(other);
                        else if (first != null && first != other)
                        {
                            nodes = new HashSet<Node>();
                            nodes.Add(first);
                            nodes.Add(other);
                        }
                        else first = other;
                    }
                }
            }
            if (nodes != null) return nodes;
            if (first != null) return new HashSet<Node>() { first };
            return Enumerable.Empty<Node>();
        }

        /// <summary>
        /// Find all the adjacent nodes connected by links coming into the
        /// given GraphObject, identified by port id, or by links coming into this node
        /// as a whole.
        /// </summary>
        /// <param name="pid">If not supplied, find all nodes immediately connected to this node, regardless of ports.</param>
        public IEnumerable<Node> FindNodesInto(string? pid = null)
        {
            HashSet<Node>? nodes = null;
            Node? first = null;
            foreach (var l in this._LinksConnected)
            {
                if (l.ToNode == this && l.FromNode != null)
                {
                    if (pid == null || l.ToPortId == pid)
                    {
                        var other = l.FromNode;
                        if (nodes != null) nodes.Add(other);
                        else if (first != null && first != other)
                        {
                            nodes = new HashSet<Node>();
                            nodes.Add(first);
                            nodes.Add(other);
                        }
                        else first = other;
                    }
                }
            }
            if (nodes != null) return nodes;
            if (first != null) return new HashSet<Node>() { first };
            return Enumerable.Empty<Node>();
        }

        /// <summary>
        /// Find all the links from one node/port to another node/port, without
        /// regard for direction.
        /// </summary>
        /// <param name="othernode">Find links that are between this node and another node.</param>
        /// <param name="pid">If not supplied, find links involving any port of this node and any port of given node.</param>
        /// <param name="otherpid">If not supplied, find links involving any port of this node and any port of given node.</param>
        public IEnumerable<Link> FindLinksBetween(Node othernode, string? pid = null, string? otherpid = null)
        {
            return this._LinksConnected.Where(
                 l => ((l.FromNode == this && l.ToNode == othernode && (pid == null || l.FromPortId == pid) && (otherpid == null || l.ToPortId == otherpid))
                    || (l.FromNode == othernode && l.ToNode == this && (otherpid == null || l.FromPortId == otherpid) && (pid == null || l.ToPortId == pid))));
        }

        /// <summary>
        /// Find all the links between this node and another, going out from this node into the given node.
        /// </summary>
        /// <param name="othernode">Find links that are between this node and another node.</param>
        /// <param name="pid">If not supplied, find links involving any port of this node and any port of given node.</param>
        /// <param name="otherpid">If not supplied, find links involving any port of this node and any port of given node.</param>
        public IEnumerable<Link> FindLinksTo(Node othernode, string? pid = null, string? otherpid = null)
        {
            return this._LinksConnected.Where(
                l => l.FromNode == this && l.ToNode == othernode && (pid == null || l.FromPortId == pid) && (otherpid == null || l.ToPortId == otherpid));
        }

        /// <summary>
        /// Gets or sets an event handler that is called when any <see cref="Link"/> is successfully connected with any port of this node.
        /// </summary>
        /// <remarks>
        /// Changing this property may raise a "LinkConnected" <see cref="DiagramEvent"/>.
        /// </remarks>
        public Action<Node, Link, GraphObject?, bool>? LinkConnected
        {
            get { return this._LinkConnected; }
            set
            {
                var old = this._LinkConnected;
                if (old != value)
                {
                    this._LinkConnected = value;
                    RaiseChanged(nameof(LinkConnected), old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a function that is used by all links connected with any port of this node, to determine whether the prospective to-node/to-port
        /// would be valid to connect according to the rules of this node.
        /// </summary>
        /// <remarks>
        /// This function does not take into consideration whether making this connection would cause any cycles.
        /// The predicate is also used when finding valid drop targets during a DraggingTool or RelinkingTool operation.
        ///
        /// The default value of this property is null.
        ///
        /// Changing this property may raise a "LinkValidation" <see cref="DiagramEvent"/>.
        /// </remarks>
        public Func<Node, GraphObject?, Node, GraphObject?, Link, bool>? LinkValidation
        {
            get { return this._LinkValidation; }
            set
            {
                var old = this._LinkValidation;
                if (old != value)
                {
                    this._LinkValidation = value;
                    RaiseChanged(nameof(LinkValidation), old, value);
                }
            }
        }

        internal void AddLinkInternal(Link link, GraphObject port)
        {
            this.InvalidatePortInfo(port);
            // The same link is reported twice when both of its ends are on this node, once per
            // port, so a second call is expected and not an error.
            var any = this._LinksConnected.Contains(link);
            if (!any)
            {
                this._LinksConnected.Add(link);
            }
            // The handler still fires on that second call for a self-loop, so it sees both ports.
            // For any other link already in the list it is not fired again.
            if (!any || link.FromNode == link.ToNode)
            {
                var conn = this.LinkConnected;
                if (conn != null)
                {
                    var chg = true;
                    var diagram = this.Diagram;
                    if (diagram != null)
                    {
                        // Changes made by the handler are treated as model updates, so they are
                        // not echoed back into the model. The previous value is restored
                        // afterwards so that nested calls keep the outer state.
                        chg = diagram.IsUpdatingModel;
                        diagram.IsUpdatingModel = true;
                    }
                    conn.Invoke(this, link, port, true);
                    if (diagram != null) diagram.IsUpdatingModel = chg;
                }
            }
            if (!any)
            {
                // Only the first connection of a tree link affects the tree parent cache and leaf
                // state. Self-loops never do.
                if (!link.IsTreeLink) return;
                var frnode = link.FromNode;
                var tonode = link.ToNode;
                if (frnode != null && tonode != null && frnode != tonode)
                {
                    var nex = true;
                    var diagram = this.Diagram;
                    if (diagram != null) nex = diagram.IsTreePathToChildren;
                    var child = nex ? tonode : frnode;
                    var par = nex ? frnode : tonode;
                    // An already known parent is kept, so a node with several parent-direction
                    // tree links keeps the first one cached.
                    if (child._TreeParentNode == null || !child._TreeParentState)
                    {
                        child._TreeParentNode = par;
                        child._TreeParentState = true;
                    }
                    if (par.IsTreeLeaf)
                    {
                        // Undo and redo restore IsTreeLeaf from their own records, so it is not
                        // recomputed here.
                        if (diagram != null && diagram.UndoManager.IsUndoingRedoing) return;
                        if (nex)
                        {
                            if (frnode == par)
                            {
                                par.IsTreeLeaf = false;
                            }
                        }
                        else
                        {
                            if (tonode == par)
                            {
                                par.IsTreeLeaf = false;
                            }
                        }
                    }
                }
            }
        }

        internal void RemoveLinkInternal(Link link, GraphObject port)
        {
            this.InvalidatePortInfo(port);
            // Remove returns false on the second call for a self-loop, because the link has
            // already gone. The handler still fires for that port.
            var all = this._LinksConnected.Remove(link);
            Diagram? diagram = null;
            if (all || link.ToNode == link.FromNode)
            {
                var conn = this.LinkConnected;
                diagram = this.Diagram;
                if (conn != null)
                {
                    var chg = true;
                    if (diagram != null)
                    {
                        chg = diagram.IsUpdatingModel;
                        diagram.IsUpdatingModel = true;
                    }
                    conn.Invoke(this, link, port, false);
                    if (diagram != null) diagram.IsUpdatingModel = chg;
                }
            }
            if (all)
            {
                if (!link.IsTreeLink) return;
                var nex = true;
                if (diagram != null) nex = diagram.IsTreePathToChildren;
                var child = nex ? link.ToNode : link.FromNode;
                if (child != null)
                {
                    // The child loses its cached parent outright. It is found again lazily by
                    // FindTreeParentNode if another tree link remains.
                    child._TreeParentState = false;
                    child._TreeParentNode = null;
                }
                var par = nex ? link.FromNode : link.ToNode;
                if (par != null && !par.IsTreeLeaf)
                {
                    // A parent with no links left becomes a known root, shown by a cached null
                    // parent with the state true, and it is a leaf again.
                    if (par._LinksConnected.Count == 0)
                    {
                        par._TreeParentNode = null;
                        par._TreeParentState = true;
                        if (diagram != null && diagram.UndoManager.IsUndoingRedoing) return;
                        par.IsTreeLeaf = true;
                    }
                    else
                    {
                        // When other links remain, the node is a leaf only if none of them is a
                        // tree link leading to a child.
                        par.UpdateTreeLeaf();
                    }
                }
            }
        }

        /// <summary>
        /// This clears the parent cache and then decides leaf state from the connected links. With
        /// no links at all, IsTreeLeaf is left as it was.
        /// </summary>
        internal void UpdateTreeLeaf()
        {
            this._TreeParentState = false;
            this._TreeParentNode = null;
            if (this._LinksConnected.Count == 0) return;
            var nex = true;
            var diagram = this.Diagram;
            // Undo and redo restore the leaf flag themselves, so only the cache reset above
            // happens during them.
            if (diagram != null && diagram.UndoManager.IsUndoingRedoing) return;
            if (diagram != null)
            {
                nex = diagram.IsTreePathToChildren;
            }
            foreach (var link in this.LinksConnected)
            {
                if (link.IsTreeLink)
                {
                    if (nex)
                    {
                        if (link.FromNode == this)
                        {
                            this.IsTreeLeaf = false;
                            return;
                        }
                    }
                    else
                    {
                        if (link.ToNode == this)
                        {
                            this.IsTreeLeaf = false;
                            return;
                        }
                    }
                }
            }
            this.IsTreeLeaf = true;
        }

        /// <summary>
        /// This undocumented method updates any <see cref="Link"/> connections based on the <see cref="Models.IModel"/> data.
        /// </summary>
        [Undocumented]
        public override void UpdateRelationshipsFromData()
        {
            var diagram = this.Diagram;
            if (diagram == null) return;
            diagram.PartManager.UpdateRelationshipsFromData(this);
        }

        internal override void InternalAddProtected(bool switchingLayers)
        {
            base.InternalAddProtected(switchingLayers);
            // Moving between layers is a remove plus an add of the same part. Tree and label state
            // is only touched on real additions and removals.
            if (!switchingLayers)
            {
                UpdateTreeLeaf();
                var label = this._LabeledLink;
                // A node created already pointing at a link registers itself with that link only
                // once it is in the diagram.
                if (label != null) label.AddLabelNodeInternal(this);
            }
        }

        internal override void InternalRemoveProtected(bool switchingLayers)
        {
            base.InternalRemoveProtected(switchingLayers);
            if (!switchingLayers)
            {
                var label = this._LabeledLink;
                if (label != null) label.RemoveLabelNodeInternal(this);
            }
        }

        internal override void DeleteCascade()
        {
            if (_LinksConnected.Count > 0)
            {
                var diagram = this.Diagram;
                if (diagram != null)
                {
                    // When no command handler exists, connected links are deleted along with the
                    // node.
                    var delLinks = diagram.CommandHandler == null || diagram.CommandHandler.DeletesConnectedLinks;
                    // The list is copied first because removing a link, or disconnecting one of
                    // its ends, removes it from _LinksConnected during the loop.
                    foreach (var link in new List<Link>(_LinksConnected))
                    {
                        if (delLinks)
                        {
                            diagram.Remove(link);
                        }
                        else
                        {
                            // With DeletesConnectedLinks false, links survive with a null end at
                            // this node. A self-loop has both ends cleared.
                            if (link.FromNode == this) link.FromNode = null;
                            if (link.ToNode == this) link.ToNode = null;
                        }
                    }
                }
            }
            // Detaching from the labeled link also removes this node's key from the link's data.
            LabeledLink = null;
            base.DeleteCascade();
        }

        //#endregion

        //#region Link Label Nodes

        /// <summary>
        /// Gets whether this node is a label for a <see cref="Link"/>.
        /// </summary>
        public bool IsLinkLabel
        {
            get { return _LabeledLink != null; }
        }

        /// <summary>
        /// Gets or sets the <see cref="Link"/> for which this node is a label.
        /// </summary>
        public Link? LabeledLink
        {
            get { return _LabeledLink; }
            set
            {
                var old = this._LabeledLink;
                if (old != value)
                {
                    var diagram = this.Diagram;
                    var ndata = this.Data;
                    if (old != null)
                    {
                        // The old link drops this label before the model data is changed, so the
                        // link and its data change together.
                        old.RemoveLabelNodeInternal(this);
                        if (diagram != null && ndata != null && !diagram.UndoManager.IsUndoingRedoing)
                        {
                            // update the link's data at the same time as the Link's linkLabelKeysProperty
                            var ldata = old.Data;
                            var model = diagram.Model;
                            if (ldata != null && model is ILinkLabelsModel lm)
                            {
                                var key = lm.GetKeyForNodeData(ndata);
                                // A default key cannot identify the node data, so the link data is
                                // left unchanged.
                                if (!key.IsDefault()) lm.RemoveLabelKeyForLinkData(ldata, key);
                            }
                        }
                        // A label node lives in the same group as its link and leaves that group
                        // when detached.
                        this.ContainingGroup = null;
                    }
                    this._LabeledLink = value;
                    if (value != null)
                    {
                        value.AddLabelNodeInternal(this);
                        if (diagram != null && ndata != null && !diagram.UndoManager.IsUndoingRedoing)
                        {
                            // update the link's data at the same time as the Link's linkLabelKeysProperty
                            var ldata = value.Data;
                            var model = diagram.Model;
                            if (ldata != null && model is ILinkLabelsModel lm)
                            {
                                var key = lm.GetKeyForNodeData(ndata);
                                if (!key.IsDefault()) lm.AddLabelKeyForLinkData(ldata, key);
                            }
                        }
                        // The label joins the link's containing group, which may be null.
                        this.ContainingGroup = value.ContainingGroup;
                    }
                    this.InvalidateArrange(false);
                    RaiseChanged(nameof(LabeledLink), old, value);
                }
            }
        }
        //#endregion

        //#region Ports

        /// <summary>
        /// Look through the visual elements to find a GraphObject with a given port id, or
        /// return this node itself when there are no named ports at all and the name is the empty string.
        /// </summary>
        /// <remarks>
        /// If there are multiple visual elements with the same port id, the first one encountered is returned.
        /// </remarks>
        /// <param name="pid">The name of the port.</param>
        public GraphObject? FindPort(string pid)
        {
            if (this._Ports == null)
            {
                // With no named ports, the default port is this node itself, and the dictionary is
                // not built at all.
                if (pid == "" && !this.HasNamedPorts) return this;
                this._RebuildPorts();
            }
            GraphObject? port;
            // The lookup key is exact and case-sensitive. A port id of "" marks the default port.
            if (this._Ports!.TryGetValue(pid, out port)) return port;
            // An unknown name falls back to the default "" port, then to the node itself, so
            // FindPort never returns null.
            if (pid != "" && this._Ports!.TryGetValue("", out port)) return port;
            return this;
        }

        /// <summary>
        /// This undocumented property returns the default port, which is this node itself when there are no named ports.
        /// </summary>
        [Undocumented]
        public GraphObject? Port { get { return this.FindPort(""); } }

        /// <summary>
        /// Gets all of the <see cref="GraphObject"/>s whose <see cref="GraphObject.PortId"/>s are non-null.
        /// </summary>
        /// <remarks>
        /// Logically this returns this node itself when there are no named ports.
        /// </remarks>
        public IReadOnlyCollection<GraphObject>? Ports
        {
            get
            {
                if (this._Ports == null) this._RebuildPorts();
                return this._Ports!.Values;
            }
        }

        private void _RebuildPorts()
        {
            if (this._Ports == null) this._Ports = new Dictionary<string, GraphObject>();
            else this._Ports.Clear();
            // On a duplicate port id the later element overwrites the earlier one in the
            // dictionary.
            this.WalkVisualTreeFrom(this as GraphObject, (n, o) => { (n as Node)!.InternalAddPort(o); });
            // A node without any PortId elements acts as its own single default port.
            if (this._Ports.Count == 0) this._Ports[""] = this;
        }

        internal void InternalAddPort(GraphObject obj)
        {
            var id = obj.PortId;
            if (id != null && this._Ports != null)
            {
                // When the dictionary is not built yet, the port is picked up by the next rebuild
                // instead.
                this._Ports[id] = obj;
            }
        }

        internal void InternalRemovePort(GraphObject obj, bool removelinks = false)
        {
            var id = obj.PortId;
            if (id != null)
            {
                if (this._Ports != null) this._Ports.Remove(id);
                // Perform removal of connected links only when requested.
                var diagram = this.Diagram;
                if (diagram != null && removelinks)
                {
                    // It's necessary to first gather the collection of links, because removing
                    // links changes the collection that's being iterated over.
                    List<Link>? links = null;
                    // The links are gathered into a list before removal because removing them
                    // changes the collection being iterated. With no matching link, no list is
                    // allocated.
                    foreach (var link in FindLinksConnected(id))
                    {
                        if (links == null) links = new List<Link>();
                        links.Add(link);
                    }
                    if (links != null)
                    {
                        for (int i = 0; i < links.Count; i++)
                        {
                            var link = links[i];
                            diagram.Remove(link);
                        }
                    }
                }
            }
        }

        //#endregion

        //#region Tree-based methods

        /// <summary>
        /// This function tests whether a DAG ("tree")-structured node is an ancestor of some other node
        /// by walking up the tree until it finds a root node.  This function does not
        /// check whether either node is visible, nor whether either node is even in this Diagram.
        /// </summary>
        public bool IsInTreeOf(Node node)
        {
            if (node == null) return false;
            // A node is not counted as being in its own tree.
            if (node == this) return false;
            var nex = true;
            var diagram = this.Diagram;
            if (diagram != null)
            {
                nex = diagram.IsTreePathToChildren;
            }
            // walk up the tree until root is found
            Node? n = this;
            Node? par = null;
            if (nex)
            {
                while (n != node)
                {
                    // should only be one link connected with the child node that goes to the parent
                    par = null;
                    // The first tree link whose other end is neither n nor this node is taken as
                    // n's single parent. Later links are not examined.
                    foreach (var l in n!._LinksConnected)
                    {
                        if (l.IsTreeLink)
                        {
                            par = l.FromNode;
                            if (par != n && par != this) break;  // found the only parent
                        }
                    }
                    // Reaching this node again means the chain is a cycle that did not pass
                    // through the given node.
                    if (par == this) return false;
                    // A root, a node with no parent, or a self-loop ends the climb without finding
                    // the given node.
                    if (par == null || par == n) return false;
                    n = par;
                }
            }
            else
            {
                while (n != node)
                {
                    // should only be one link connected with the child node that goes to the parent
                    par = null;
                    foreach (var l in n!._LinksConnected)
                    {
                        if (l.IsTreeLink)
                        {
                            par = l.ToNode;
                            if (par != n && par != this) break;  // found the only parent
                        }
                    }
                    if (par == this) return false;
                    if (par == null || par == n) return false;
                    n = par;
                }
            }
            return true;
        }

        /// <summary>
        /// This function determines the root node going up the tree.
        /// </summary>
        /// <remarks>
        /// The function does not check whether the node is visible, nor whether all of the nodes and links in the path up the visual tree are visible.
        /// </remarks>
        /// <returns>the <see cref="Node"/> that has no parent, or this node if a cycle is found</returns>
        public Node? FindTreeRoot()
        {
            var nex = true;
            var diagram = Diagram;
            if (diagram != null) nex = diagram.IsTreePathToChildren;
            Node? n = this;
            Node? par = null;
            if (nex)
            {
                while (true)
                {
                    par = null;
                    foreach (var l in n!._LinksConnected)
                    {
                        if (l.IsTreeLink)
                        {
                            par = l.FromNode;
                            if (par != n && par != this) break;
                        }
                    }
                    // A parent chain that comes back to the start is a cycle, and this node is
                    // returned in place of a root.
                    if (par == this) return this;  // found cycle!
                    // The loop ends at the first node with no parent, or at a node whose only tree
                    // link is a self-loop.
                    if (par == null || par == n) return n;
                    n = par;
                }
            }
            else
            {
                while (true)
                {
                    par = null;
                    foreach (var l in n!._LinksConnected)
                    {
                        if (l.IsTreeLink)
                        {
                            par = l.ToNode;
                            if (par != n && par != this) break;
                        }
                    }
                    if (par == this) return this;  // found cycle!
                    if (par == null || par == n) return n;
                    n = par;
                }
            }
        }

        /// <summary>
        /// This function determines a common parent node for this Node and another Node.
        /// </summary>
        /// <returns>Possibly null if there is no parent node in common</returns>
        public Node? FindCommonTreeParent(Node? other)
        {
            if (other == null) return null;
            if (this == other) return this;
            Node? n = this;
            while (n != null)
            {
                // Every ancestor of this node, including itself, is marked. The first marked node
                // on the other node's chain is the nearest common ancestor.
                n.IsCommonParent = true;
                n = n.FindTreeParentNode();
            }
            Node? c = null;
            n = other;
            while (n != null)
            {
                if (n.IsCommonParent)
                {
                    c = n;
                    break;
                }
                n = n.FindTreeParentNode();
            }
            // The marks are shared node state, so they must be cleared on every call or later
            // searches would find stale ancestors.
            n = this;
            while (n != null)
            {
                n.IsCommonParent = false;
                n = n.FindTreeParentNode();
            }
            return c;
        }

        /// <summary>
        /// This function finds the <see cref="Link"/> associated with connecting this node with its parent in the tree.
        /// </summary>
        public Link? FindTreeParentLink()
        {
            var nex = true;
            var diagram = this.Diagram;
            if (diagram != null) nex = diagram.IsTreePathToChildren;
            if (nex)
            {
                foreach (var l in this._LinksConnected)
                {
                    // This returns the first tree link not starting at this node. Self-loops have
                    // FromNode == this and are skipped.
                    if (l.IsTreeLink && l.FromNode != this) return l;
                }
                return null;
            }
            else
            {
                foreach (var l in this._LinksConnected)
                {
                    if (l.IsTreeLink && l.ToNode != this) return l;
                }
                return null;
            }
        }

        /// <summary>
        /// This function determines the parent node of this node in a tree structure.
        /// </summary>
        public Node? FindTreeParentNode()
        {
            var tpn = this._TreeParentNode;
            // State true means the cache is valid, and a cached null then means a known root.
            if (this._TreeParentState)
            {
                if (tpn == null) return null;
                // Otherwise the parent is searched for and the result, found or not, is cached
                // until links change.
                if (tpn != null) return tpn;
            }
            var nex = true;
            var diagram = this.Diagram;
            if (diagram != null)
            {
                nex = diagram.IsTreePathToChildren;
            }
            if (nex)
            {
                foreach (var l in this._LinksConnected)
                {
                    if (l.IsTreeLink)
                    {
                        var par = l.FromNode;
                        if (par != this)
                        {
                            this._TreeParentNode = par;
                            this._TreeParentState = true;
                            return par;
                        }
                    }
                }
            }
            else
            {
                foreach (var l in this._LinksConnected)
                {
                    if (l.IsTreeLink)
                    {
                        var par = l.ToNode;
                        if (par != this)
                        {
                            this._TreeParentNode = par;
                            this._TreeParentState = true;
                            return par;
                        }
                    }
                }
            }
            this._TreeParentNode = null;
            this._TreeParentState = true;
            return null;
        }

        /// <summary>
        /// This function finds all of the nodes and links that lead up to the parent nodes.
        /// </summary>
        public IEnumerable<Part> FindTreeParentChain()
        {
            // The lambda is declared before it is assigned so that it can call itself.
            Action<Node?, HashSet<Part>> addParent = null!;
            addParent = (Node? n, HashSet<Part> coll) =>
            {
                if (n == null) return;
                coll.Add(n);
                var link = n.FindTreeParentLink();
                if (link != null)
                {
                    coll.Add(link);
                    // The walk climbs one tree link per step. For a node at depth 2 the set holds
                    // three nodes and two links.
                    addParent(n.FindTreeParentNode(), coll);
                }
            };
            var chain = new HashSet<Part>();
            addParent(this, chain);
            return chain;
        }

        /// <summary>
        /// This function determines the depth of this node in the tree - 0 at the root.
        /// </summary>
        public double FindTreeLevel()
        {
            return this._FindTreeLevel(this);
        }

        // answer 1 + this._FindTreeLevel(this.findTreeParentNode())
        // returns 0 when the node is the root and thus has no parent
        private double _FindTreeLevel(Node n)
        {
            // The depth is counted recursively through parent links. For example, a grandchild
            // returns 1 + (1 + 0) = 2.
            var par = n.FindTreeParentNode();
            if (par == null) return 0;
            return 1 + this._FindTreeLevel(par);
        }

        /// <summary>
        /// This function finds all of the <see cref="Link"/>s coming out of this node going to child nodes.
        /// </summary>
        public IEnumerable<Link> FindTreeChildrenLinks()
        {
            var nex = true;
            var diagram = this.Diagram;
            if (diagram != null) nex = diagram.IsTreePathToChildren;
            var node = this;
            if (nex)
            {
                return this._LinksConnected.Where(l => l.IsTreeLink && l.FromNode == node);
            }
            return this._LinksConnected.Where(l => l.IsTreeLink && l.ToNode == node);
        }

        /// <summary>
        /// This function finds all of the child nodes of this node in a tree structure.
        /// </summary>
        public IEnumerable<Node> FindTreeChildrenNodes()
        {
            var nex = true;
            var diagram = this.Diagram;
            if (diagram != null) nex = diagram.IsTreePathToChildren;
            List<Node>? nodes = null;
            Node? first = null;
            if (nex)
            {
                foreach (var l in this._LinksConnected)
                {
                    if (l.IsTreeLink && l.FromNode == this)
                    {
                        var child = l.ToNode!;
                        if (nodes != null) nodes.Add(child);
                        else if (first != null && first != child)
                        {
                            nodes = new List<Node>();
                            nodes.Add(first);
                            nodes.Add(child);
                        }
                        else first = child;
                    }
                }
            }
            else
            {
                foreach (var l in this._LinksConnected)
                {
                    if (l.IsTreeLink && l.ToNode == this)
                    {
                        var child = l.FromNode!;
                        if (nodes != null) nodes.Add(child);
                        else if (first != null && first != child)
                        {
                            nodes = new List<Node>();
                            nodes.Add(first);
                            nodes.Add(child);
                        }
                        else first = child;
                    }
                }
            }
            if (nodes != null) return nodes;
            if (first != null) return new HashSet<Node>() { first };
            return Enumerable.Empty<Node>();
        }

        /// <summary>
        /// This function finds all of the <see cref="Part"/>s in the sub-tree starting at this node, using a breadth-first approach
        /// and only looking for child nodes and the <see cref="Link"/>s connecting it with the child nodes.
        /// </summary>
        public IEnumerable<Part> FindTreeParts(int level = int.MaxValue)
        {
            var coll = new HashSet<Part>();
            Part.GatherCollection(coll, this, false, level, true);
            return coll;
        }

        /// <summary>
        /// Recursively traverse the tree from the default or given node, collapsing all of the nodes
        /// that go-out (or come-into) the node until reaching a root node or, optionally, a node
        /// at the given <paramref name="level"/> in the traversal.
        /// </summary>
        /// <remarks>
        /// This method does not check the value of <see cref="Diagram.AllowCollapse"/>.
        /// This method does not raise any <see cref="ChangedEvent"/>.
        /// </remarks>
        /// <param name="level">the traversal level at which to stop</param>
        public void CollapseTree(int level = 1)
        {
            // Levels below 1 are treated as 1, which collapses this node's direct children.
            if (level < 1) level = 1;
            var diagram = this.Diagram;
            if (diagram == null) return;
            // This guard stops re-entry. _CollapseTree1 sets IsTreeExpanded on every node it
            // visits, and that setter calls CollapseTree again. The nested call returns here.
            if (diagram.IsCollapsingExpanding) return;
            diagram.IsCollapsingExpanding = true;
            var coll = new HashSet<Node> { this };
            // The visited set starts with this node, so cycles in the tree links cannot loop
            // forever.
            this._CollapseTree2(coll, diagram.IsTreePathToChildren, level, diagram, this, diagram.TreeCollapsePolicy == CollapsePolicy.TreeParent);
            diagram.IsCollapsingExpanding = false;
        }

        // recursively walk in the collapse direction, traversing level-1 steps
        private void _CollapseTree2(HashSet<Node> coll, bool tochildren, int level, Diagram diagram, Node? expandroot, bool singleparent)
        {
            // At level 1 the children are hidden. Above level 1, the walk first steps down one
            // generation per level.
            if (level > 1)
            {
                foreach (var l in (tochildren ? this.FindLinksOutOf() : this.FindLinksInto()))
                {
                    if (l.IsTreeLink)
                    {
                        var n = l.GetOtherNode(this);
                        if (n != null && n != this && !coll.Contains(n))
                        {
                            coll.Add(n);
                            n._CollapseTree2(coll, tochildren, level - 1, diagram, expandroot, singleparent);
                        }
                    }
                }
            }
            else
            {
                this._CollapseTree1(coll, tochildren, diagram, expandroot, singleparent);
            }
        }

        // actually move each node to same spot as node that initiated the collapse and
        // recursively collapse all these nodes
        private void _CollapseTree1(HashSet<Node> coll, bool tochildren, Diagram diagram, Node? expandroot, bool singleparent)
        {
            // Children are hidden only below the node that started the collapse or below nodes
            // that are still expanded. Branches already collapsed are left as they are.
            var isroot = expandroot == this || this.IsTreeExpanded;
            foreach (var l in (tochildren ? FindLinksOutOf() : FindLinksInto()))
            {
                if (l.IsTreeLink)
                {
                    var n = l.GetOtherNode(this);
                    if (n != null && n != this)
                    {
                        var oldstate = coll.Contains(n);
                        if (!oldstate) coll.Add(n);
                        if (isroot)
                        {
                            if (singleparent)
                            {
                                // With the TreeParent policy, each hidden node is recorded against
                                // the root of the collapse so that the diagram can animate it
                                // toward that root.
                                diagram.AddCollapsedNode(n, expandroot!);
                            }
                            n.InvalidateContainingGroup();
                            n.MadeVisible(false);
                        }
                        if (n.IsTreeExpanded)
                        {
                            // The node's expanded state is remembered, so a later ExpandTree
                            // reopens this branch as it was.
                            n.WasTreeExpanded = n.IsTreeExpanded;
                            // Nodes reached twice through different paths are recursed into only
                            // once.
                            if (!oldstate) n._CollapseTree1(coll, tochildren, diagram, expandroot, singleparent);
                        }
                    }
                }
            }
            // This is set last, after the children are hidden. Its setter re-enters CollapseTree
            // but returns at the guard.
            this.IsTreeExpanded = false;
        }

        /// <summary>
        /// Recursively traverse the tree from the default or given node, expanding all of the nodes
        /// that go-out (or come into) the node until reaching a leaf node or, optionally, a node
        /// at the given <paramref name="level"/> in the traversal.
        /// </summary>
        /// <remarks>
        /// This method does not check the value of <see cref="Diagram.AllowCollapse"/>.
        /// This method does not raise any <see cref="ChangedEvent"/>.
        /// </remarks>
        /// <param name="level">The level of the traversal that causes the expanding traversal to stop.
        /// Since expanding the default node itself makes for no visible change, the traversal always goes at least two steps - just level 1 would have no visible effect.</param>
        public void ExpandTree(int level = 2)
        {
            // Levels below 2 are treated as 2, because level 1 would expand only this node and
            // show nothing new.
            if (level < 2) level = 2;
            var diagram = this.Diagram;
            if (diagram == null) return;
            // This is the same re-entry guard as in CollapseTree. It stops the IsTreeExpanded
            // setter in _ExpandTree1 from starting a nested expansion.
            if (diagram.IsCollapsingExpanding) return;
            diagram.IsCollapsingExpanding = true;
            var coll = new HashSet<Node> { this };
            this._ExpandTree1(coll, diagram.IsTreePathToChildren, level, diagram, this, diagram.TreeCollapsePolicy == CollapsePolicy.TreeParent);
            diagram.IsCollapsingExpanding = false;
        }

        // recursively expand the graph, invalidating the routes of each link over which the graph is expanded
        private void _ExpandTree1(HashSet<Node> coll, bool tochildren, int level, Diagram diagram, Node? expandroot, bool singleparent)
        {
            // Below the expansion root, a node that is already expanded has visible children, so
            // they are not shown again.
            var isroot = expandroot != this && this.IsTreeExpanded;
            foreach (var l in (tochildren ? FindLinksOutOf() : FindLinksInto()))
            {
                if (l.IsTreeLink)
                {
                    // Routes computed while the link was hidden are stale, so they are invalidated
                    // before the link reappears.
                    if (!isroot && !l.ValidRoute)
                    {
                        l.InvalidateRoute();
                    }
                    var n = l.GetOtherNode(this);
                    if (n != null && n != this && !coll.Contains(n))
                    {
                        coll.Add(n);
                        // in the above if statement the other node may already be visible
                        if (!isroot)
                        {
                            n.MadeVisible(true);
                            n.InvalidateContainingGroup();
                            if (singleparent)
                            {
                                diagram.AddExpandedNode(n, expandroot!);
                            }
                        }
                        // The walk continues while levels remain, or into branches that were open
                        // before the last collapse. With the default level 2, only those
                        // previously open branches go deeper.
                        if (level > 2 || n.WasTreeExpanded)
                        {
                            // The memory of the previous expansion is used up once that branch has
                            // been reopened.
                            n.WasTreeExpanded = false;
                            n._ExpandTree1(coll, tochildren, level - 1, diagram, expandroot, singleparent);
                        }
                    }
                }
            }
            // This is set last, after the children are shown. Its setter re-enters ExpandTree but
            // returns at the guard.
            this.IsTreeExpanded = true;
        }

        /// <summary>
        /// Gets or sets whether this node is currently expanded in a DAG ("tree") arrangement.
        /// For non-Tree nodes this property is ignored.
        /// </summary>
        /// <remarks>
        /// Changing this property may raise "TreeExpanded" and/or "TreeCollapsed" <see cref="DiagramEvent"/>s.
        /// </remarks>
        public bool IsTreeExpanded
        {
            get { return (this._NodeFlags & NODEFLAG_TREE_EXPANDED) != 0; }
            set
            {
                var old = (this._NodeFlags & NODEFLAG_TREE_EXPANDED) != 0;
                if (old != value)
                {
                    this._NodeFlags ^= NODEFLAG_TREE_EXPANDED;
                    var diagram = this.Diagram;
                    // The change is recorded before the handler runs, so the handler sees the new
                    // value.
                    RaiseChanged(nameof(IsTreeExpanded), old, value);
                    var del = this._TreeExpandedChanged;
                    if (del != null)
                    {
                        var chg = true;
                        if (diagram != null)
                        {
                            chg = diagram.IsUpdatingModel;
                            diagram.IsUpdatingModel = true;
                        }
                        // call the TreeExpandedChanged handler
                        del.Invoke(this);
                        if (diagram != null)
                        {
                            diagram.IsUpdatingModel = chg;
                        }
                    }
                    // During undo or redo, other nodes' own recorded changes restore their
                    // visibility, so only this node and its links are shown or hidden here.
                    if (diagram != null && diagram.UndoManager.IsUndoingRedoing)
                    {
                        // don't change visibility of other nodes/links for node data changes
                        this.MadeVisible(value);  // show or hide this node and connected links
                    }
                    else
                    {
                        // change this node and other visual objects
                        if (value)
                        {
                            this.ExpandTree();
                        }
                        else
                        {
                            this.CollapseTree();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the node was expanded because of a tree-expand command, to distinguish such expansions from when expanding part of the graph
        /// because something was being searched for.
        /// </summary>
        /// <remarks>
        /// Changing this property may raise a "WasTreeExpanded" <see cref="DiagramEvent"/>.
        /// </remarks>
        public bool WasTreeExpanded
        {
            get { return (this._NodeFlags & NODEFLAG_TREE_WAS_EXPANDED) != 0; }
            set
            {
                var old = (this._NodeFlags & NODEFLAG_TREE_WAS_EXPANDED) != 0;
                if (old != value)
                {
                    this._NodeFlags ^= NODEFLAG_TREE_WAS_EXPANDED;
                    RaiseChanged(nameof(WasTreeExpanded), old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets an event handler that is called after the value of <see cref="IsTreeExpanded"/> is changed.
        /// </summary>
        /// <remarks>
        /// Changing this property may raise a "TreeExpandedChanged" <see cref="DiagramEvent"/>.
        /// </remarks>
        public Action<Node>? TreeExpandedChanged
        {
            get { return this._TreeExpandedChanged; }
            set
            {
                var old = this._TreeExpandedChanged;
                if (old != value)
                {
                    this._TreeExpandedChanged = value;
                    RaiseChanged(nameof(TreeExpandedChanged), old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this node is a leaf node in a DAG-tree whose visibility depends on the <see cref="Diagram.TreeCollapsePolicy"/>.
        /// </summary>
        /// <remarks>
        /// This property is automatically maintained as links are added and removed.
        /// However, this property may be set by the user even if there are no tree links connected with this node
        /// -- in which case this node's visibility is not affected.
        ///
        /// Changing this property may raise a "TreeLeaf" <see cref="DiagramEvent"/>.
        /// </remarks>
        public bool IsTreeLeaf
        {
            get { return (this._NodeFlags & NODEFLAG_TREE_LEAF) != 0; }
            set
            {
                var old = (this._NodeFlags & NODEFLAG_TREE_LEAF) != 0;
                if (old != value)
                {
                    this._NodeFlags ^= NODEFLAG_TREE_LEAF;
                    RaiseChanged(nameof(IsTreeLeaf), old, value);
                }
            }
        }

        /// <summary>
        /// This read-only property determines whether or not this node is a root node - is it has no <see cref="Link"/>s to a parent node, or is the root of the parent node's tree.
        /// </summary>
        public bool IsTreeRoot { get { return this.FindTreeParentLink() == null; } }

        //#endregion

        //#region  For builders

        /// <summary>
        /// [Builder] Adds the given elements to this node.
        /// </summary>
        [Undocumented]
        public Node Add(params GraphObject[] elements)
        {
            return this._Add<Node>(elements);
        }
        /// <inheritdoc cref="Add(GraphObject[])"/>
        [Undocumented]
        public Node Add(IEnumerable<GraphObject> elements)
        {
            return this._Add<Node>(elements);
        }

        /// <inheritdoc cref="RowDefinition"/>
        [Undocumented]
        public Node Add(params RowDefinition[] rows)
        {
            return this._Add<Node>(rows);
        }

        /// <inheritdoc cref="ColumnDefinition"/>
        [Undocumented]
        public Node Add(params ColumnDefinition[] cols)
        {
            return this._Add<Node>(cols);
        }

        /// <summary>
        /// [Builder] Takes one or more <see cref="Binding"/> instances and adds them
        /// to a <see cref="BindingCollection"/> property of the object in question.
        /// </summary>
        /// <remarks>
        /// <para>All <see cref="Binding.Target"/> and <see cref="Binding.Source"/>
        /// property names are resolved in this method.
        /// If you need to remove and re-add the same Binding, or add the identical
        /// binding elsewhere, make sure to pass a <see cref="Binding.Clone"/>.</para>
        /// </remarks>
        [Undocumented]
        public Node Bind(params Binding[] bindings)
        {
            return this._Bind<Node>(bindings);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(IEnumerable<Binding> bindings)
        {
            return this._Bind<Node>(bindings);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return this._Bind<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string prop, TargetConversion? conv, SimpleConversion backconv)
        {
            return this._Bind<Node>(prop, prop, conv, backconv);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string prop, SimpleConversion conv, BackConversion? backconv = null)
        {
            return this._Bind<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Node>(prop, prop, conv, backconv);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return this._BindTwoWay<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string prop, SimpleConversion conv, BackConversion? backconv = null)
        {
            return this._BindTwoWay<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Node>(prop, prop, conv, backconv);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return this._BindModel<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string prop, SimpleConversion conv, BackConversion? backconv = null)
        {
            return this._BindModel<Node>(prop, prop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Node>(prop, prop, conv, backconv);
        }

        /// <summary>
        /// [Builder] Takes one or more <see cref="Binding"/> instances and adds them
        /// to a <see cref="BindingCollection"/> property of the object in question.
        /// </summary>
        /// <remarks>
        /// <para>All <see cref="Binding.Target"/>  and <see cref="Binding.Source"/>
        /// property names are resolved in this method.
        /// If you need to remove and re-add the same Binding, or add the identical
        /// binding elsewhere, make sure to pass a <see cref="Binding.Clone"/>.</para>
        /// </remarks>
        [Undocumented]
        public Node BindElement(string prop, TargetConversion? conv = null, BackConversion? backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Node>(prop, prop, conv, backconv, elementSrcName);
        }
        /// <inheritdoc cref="BindElement(string, TargetConversion?, BackConversion?, string)"/>
        [Undocumented]
        public Node BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Node>(prop, prop, conv, backconv, elementSrcName);
        }

        /// <inheritdoc cref="BindElement(string, TargetConversion?, BackConversion?, string)"/>
        [Undocumented]
        public Node BindElement(string prop, SimpleConversion conv, BackConversion? backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Node>(prop, prop, conv, backconv, elementSrcName);
        }
        /// <inheritdoc cref="BindElement(string, TargetConversion?, BackConversion?, string)"/>
        [Undocumented]
        public Node BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Node>(prop, prop, conv, backconv, elementSrcName);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return this._Bind<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Node>(targetprop, sourceprop, conv, backconv);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null)
        {
            return this._Bind<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Node>(targetprop, sourceprop, conv, backconv);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return this._BindTwoWay<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null)
        {
            return this._BindTwoWay<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Node>(targetprop, sourceprop, conv, backconv);
        }

        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return this._BindModel<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null)
        {
            return this._BindModel<Node>(targetprop, sourceprop, conv, backconv);
        }
        /// <inheritdoc cref="Bind(Binding[])"/>
        [Undocumented]
        public Node BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Node>(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// [Builder] Takes one or more <see cref="Binding"/> instances and adds them
        /// to a <see cref="BindingCollection"/> property of the object in question.
        /// </summary>
        /// <remarks>
        /// <para>All <see cref="Binding.Target"/>  and <see cref="Binding.Source"/>
        /// property names are resolved in this method.
        /// If you need to remove and re-add the same Binding, or add the identical
        /// binding elsewhere, make sure to pass a <see cref="Binding.Clone"/>.</para>
        /// </remarks>
        [Undocumented]
        public Node BindElement(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Node>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }
        /// <inheritdoc cref="BindElement(string, string, TargetConversion?, BackConversion?, string)"/>
        [Undocumented]
        public Node BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Node>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        /// <inheritdoc cref="BindElement(string, string, TargetConversion?, BackConversion?, string)"/>
        [Undocumented]
        public Node BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null, string elementSrcName = "")
        {
            return this._BindElement<Node>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }
        /// <inheritdoc cref="BindElement(string, string, TargetConversion?, BackConversion?, string)"/>
        [Undocumented]
        public Node BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Node>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        /// <summary>
        /// [Builder] This method takes a string-object pair and sets that
        /// property on the owningobject to the given value.
        /// </summary>
        [Undocumented]
        public Node Set(string propertyname, object value)
        {
            return this._Set<Node>(propertyname, value);
        }

        /// <summary>
        /// [Builder] This method takes an object and copies all of its values to this creating object.
        /// </summary>
        [Undocumented]
        public Node Set(Node obj)
        {
            return this._Set<Node>(obj);
        }

        /// <summary>
        /// [Builder] This method takes a object-literal and uses
        /// it to set properties on the owning object.
        /// </summary>
        [Undocumented]
        public Node Set(object props)
        {
            return this._Set<Node>(props);
        }

        /// <summary>
        /// [Builder] This method takes a function with a single parameter
        /// and hands the owning object to that function.  This allows many
        /// adjustments on the object to be made in mid-declaration.
        /// </summary>
        [Undocumented]
        public Node Apply(Action<Node> func)
        {
            return this._Apply<Node>(func);
        }

        /// <summary>
        /// [Builder] Adds animation triggers to the Trigger property of the owning GraphObject defining how to change
        /// that GraphObject automatically when an animation is started or changed, depending on condition.
        /// </summary>
        [Undocumented]
        public Node Trigger(params AnimationTrigger[] triggers)
        {
            return this._Trigger<Node>(triggers);
        }
        /// <summary>
        /// [Builder] Adds animation triggers to the Trigger property of the owning GraphObject defining how to change
        /// that GraphObject automatically when an animation is started or changed, depending on condition.
        /// </summary>
        [Undocumented]
        public Node Trigger(IEnumerable<AnimationTrigger> triggers)
        {
            return this._Trigger<Node>(triggers);
        }
        /// <summary>
        /// [Builder] Adds an animation trigger on this GraphObject's <c>Trigger</c> property that defines how to change
        /// the <paramref name="propertyName"/> GraphObject property automatically when an animation is started or changed,
        /// depending on condition.
        /// </summary>
        [Undocumented]
        public Node Trigger(string propertyName,
                           (int? Duration, Action<Animation>? Attributes, EasingFunction? Easing)? animationSettings = null,
                           StartCondition? startCondition = null)
        {
            return this._Trigger<Node>(propertyName, animationSettings, startCondition);
        }

        //#endregion
    }
}
