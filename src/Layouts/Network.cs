using System;
using System.Collections.Generic;

namespace Northwoods.Go.Layouts;

/// <summary>
/// A network is the graph that a <see cref="NetworkLayout{N,V,E,Y}" /> works on: one
/// <see cref="Vertex" /> for each <see cref="Node" /> to be laid out, and one <see cref="Edge" />
/// for each <see cref="Link" /> between two of those nodes.
/// </summary>
/// <remarks>
/// <para>
/// A layout computes the <see cref="Vertex.Bounds" /> of each vertex without touching the diagram;
/// then <see cref="Vertex.Commit" /> moves each node to its vertex's place and
/// <see cref="Edge.Commit" /> routes each link again.
/// </para>
/// <para>
/// A subclass of the network, vertex and edge classes can hold more data for its layout.
/// The vertex and edge classes need a public constructor taking the network, and the network
/// class a public constructor taking the layout, so that <see cref="CreateVertex" />,
/// <see cref="CreateEdge" /> and NetworkLayout.CreateNetwork can make them.
/// </para>
/// </remarks>
/// <typeparam name="V">The type of the vertexes.</typeparam>
/// <typeparam name="E">The type of the edges.</typeparam>
/// <typeparam name="Y">The type of the layout that uses this network.</typeparam>
public class Network<V, E, Y>
    where V : Network<V, E, Y>.Vertex
    where E : Network<V, E, Y>.Edge
    where Y : Layout
{
    private Y _Layout;
    private readonly List<V> _Vertexes = new();
    private readonly List<E> _Edges = new();
    // Lookups from the parts to their vertexes and edges; vertexes and edges without a part are
    // only in the lists.
    private readonly Dictionary<Node, V> _NodeToVertex = new();
    private readonly Dictionary<Link, E> _LinkToEdge = new();

    /// <summary>
    /// Constructs an empty network for the given layout.
    /// </summary>
    /// <param name="layout">The layout that uses this network.</param>
    public Network(Y layout)
    {
        _Layout = layout;
    }

    /// <summary>
    /// Gets or sets the layout that uses this network.
    /// </summary>
    public Y Layout
    {
        get => _Layout;
        set => _Layout = value;
    }

    /// <summary>
    /// Gets the vertexes of this network, in the order they were added.
    /// </summary>
    public IReadOnlyList<V> Vertexes => _Vertexes;

    /// <summary>
    /// Gets the edges of this network, in the order they were added.
    /// </summary>
    public IReadOnlyList<E> Edges => _Edges;

    /// <summary>
    /// Makes a new vertex of type V, not yet in this network.
    /// </summary>
    public virtual V CreateVertex()
    {
        // V must have a public constructor taking this network, or CreateInstance throws.
        return (V) Activator.CreateInstance(typeof(V), this)!;
    }

    /// <summary>
    /// Makes a new edge of type E, not yet in this network.
    /// </summary>
    public virtual E CreateEdge()
    {
        return (E) Activator.CreateInstance(typeof(E), this)!;
    }

    /// <summary>
    /// Adds vertexes for the nodes, and then edges for the links, of the given parts.
    /// </summary>
    /// <param name="parts">The parts to add; parts other than nodes and links are ignored.</param>
    /// <param name="toplevelonly">Whether to skip parts that are members of a group.</param>
    /// <remarks>
    /// Only parts that can be laid out (<see cref="Part.CanLayout" />) are added.
    /// A group with its own <see cref="Group.Layout" /> becomes one vertex for its whole subgraph;
    /// a group without one is replaced by its members.
    /// A link gets an edge only when both of its ends are in vertexes of this network, which
    /// may be the vertexes of groups holding its nodes, and only when these are two different
    /// vertexes.
    /// </remarks>
    public virtual void AddParts(IEnumerable<Part> parts, bool toplevelonly = false)
    {
        // Links are added after all nodes, so both of their ends already have vertexes.
        var links = new List<Link>();
        AddNodes(parts, toplevelonly, links);
        foreach (var link in links)
        {
            if (_LinkToEdge.ContainsKey(link)) continue;
            AddLink(link);
        }
    }

    private void AddNodes(IEnumerable<Part> parts, bool toplevelonly, List<Link> links)
    {
        foreach (var part in parts)
        {
            if (toplevelonly && !part.IsTopLevel) continue;
            if (!part.CanLayout()) continue;
            if (part is Link link)
            {
                links.Add(link);
            }
            else if (part is Node node)
            {
                if (node is Group group && group.Layout is null)
                {
                    AddNodes(group.MemberParts, false, links);
                    continue;
                }
                if (!_NodeToVertex.ContainsKey(node))
                    AddNode(node);
            }
        }
    }

    /// <summary>
    /// Adds a vertex for the given node, with the node's layout bounds.
    /// </summary>
    /// <returns>The new vertex.</returns>
    public virtual V AddNode(Node node)
    {
        var v = CreateVertex();
        v.Node = node;
        AddVertex(v);
        return v;
    }

    /// <summary>
    /// Adds an edge for the given link, if its two ends are in different vertexes of this network.
    /// </summary>
    /// <returns>The new edge, or null if the link does not connect two vertexes of this network.</returns>
    public virtual E? AddLink(Link link)
    {
        var from = FindVertexFor(link.FromNode);
        var to = FindVertexFor(link.ToNode);
        if (from == null || to == null || from == to) return null;
        var e = CreateEdge();
        e.Link = link;
        e.FromVertex = from;
        e.ToVertex = to;
        AddEdge(e);
        return e;
    }

    /// <summary>
    /// Adds the given vertex to this network.
    /// </summary>
    public virtual void AddVertex(V v)
    {
        if (_Vertexes.Contains(v)) return;
        _Vertexes.Add(v);
        if (v.Node is { } node) _NodeToVertex[node] = v;
    }

    /// <summary>
    /// Adds the given edge to this network, and to the edge lists of its vertexes.
    /// </summary>
    public virtual void AddEdge(E e)
    {
        if (_Edges.Contains(e)) return;
        _Edges.Add(e);
        if (e.Link is { } link) _LinkToEdge[link] = e;
        // The edge goes out of its FromVertex, to a destination, and into its ToVertex, from a
        // source.
        e.FromVertex?._DestinationEdges.Add(e);
        e.ToVertex?._SourceEdges.Add(e);
    }

    /// <summary>
    /// Finds the vertex for the given node, or null if it has none in this network.
    /// </summary>
    public V? FindVertex(Node node)
    {
        return _NodeToVertex.TryGetValue(node, out var v) ? v : null;
    }

    /// <summary>
    /// Finds the edge for the given link, or null if it has none in this network.
    /// </summary>
    public E? FindEdge(Link link)
    {
        return _LinkToEdge.TryGetValue(link, out var e) ? e : null;
    }

    /// <summary>
    /// Finds the vertex of a link's end: that of the node itself, or else that of the nearest
    /// containing group that has one, for a node inside a group laid out as a whole.
    /// </summary>
    private V? FindVertexFor(Node? node)
    {
        while (node != null)
        {
            if (_NodeToVertex.TryGetValue(node, out var v)) return v;
            node = node.ContainingGroup;
        }
        return null;
    }

    /// <summary>
    /// A vertex stands for a <see cref="Go.Node" /> in a <see cref="Network{V,E,Y}" />, with the
    /// bounds that the layout gives it.
    /// </summary>
    public class Vertex
    {
        private readonly Network<V, E, Y> _Network;
        private Node? _Node;
        private Rect _Bounds = new(0, 0, 0, 0);
        internal readonly List<E> _SourceEdges = new();
        internal readonly List<E> _DestinationEdges = new();

        /// <summary>
        /// Constructs a vertex without a node for the given network.
        /// </summary>
        public Vertex(Network<V, E, Y> network)
        {
            _Network = network;
        }

        /// <summary>
        /// Gets the network this vertex belongs to.
        /// </summary>
        public Network<V, E, Y> Network => _Network;

        /// <summary>
        /// Gets or sets the node this vertex stands for, or null for a vertex added by a layout for
        /// its own use.
        /// </summary>
        /// <remarks>
        /// Setting the node sets the <see cref="Bounds" /> to the node's bounds, as the layout
        /// computes them (<see cref="Layout.GetLayoutBounds" />), which include its Margin.
        /// </remarks>
        public Node? Node
        {
            get => _Node;
            set
            {
                if (_Node == value) return;
                _Node = value;
                if (value == null) return;
                var b = _Network.Layout.GetLayoutBounds(value);
                // A node that has never been placed has NaN coordinates; only its size counts then.
                _Bounds = new Rect(double.IsNaN(b.X) ? 0 : b.X, double.IsNaN(b.Y) ? 0 : b.Y,
                                   double.IsNaN(b.Width) ? 0 : b.Width, double.IsNaN(b.Height) ? 0 : b.Height);
            }
        }

        /// <summary>
        /// Gets or sets the bounds of this vertex, in document coordinates.
        /// </summary>
        public Rect Bounds
        {
            get => _Bounds;
            set => _Bounds = value;
        }

        /// <summary>
        /// Gets or sets the left side of the <see cref="Bounds" />.
        /// </summary>
        public double X
        {
            get => _Bounds.X;
            set => _Bounds.X = value;
        }

        /// <summary>
        /// Gets or sets the top side of the <see cref="Bounds" />.
        /// </summary>
        public double Y
        {
            get => _Bounds.Y;
            set => _Bounds.Y = value;
        }

        /// <summary>
        /// Gets or sets the width of the <see cref="Bounds" />.
        /// </summary>
        public double Width
        {
            get => _Bounds.Width;
            set => _Bounds.Width = value;
        }

        /// <summary>
        /// Gets or sets the height of the <see cref="Bounds" />.
        /// </summary>
        public double Height
        {
            get => _Bounds.Height;
            set => _Bounds.Height = value;
        }

        /// <summary>
        /// Gets or sets the center point of the <see cref="Bounds" />; setting it moves the bounds.
        /// </summary>
        public Point Center
        {
            get => new(_Bounds.X + _Bounds.Width / 2, _Bounds.Y + _Bounds.Height / 2);
            set
            {
                _Bounds.X = value.X - _Bounds.Width / 2;
                _Bounds.Y = value.Y - _Bounds.Height / 2;
            }
        }

        /// <summary>
        /// Gets the edges coming into this vertex.
        /// </summary>
        public IReadOnlyList<E> SourceEdges => _SourceEdges;

        /// <summary>
        /// Gets the edges going out of this vertex.
        /// </summary>
        public IReadOnlyList<E> DestinationEdges => _DestinationEdges;

        /// <summary>
        /// Moves the node to the place of this vertex: the node's layout bounds get the
        /// top-left corner of <see cref="Bounds" />.
        /// </summary>
        public virtual void Commit()
        {
            var node = _Node;
            if (node == null) return;
            var layout = _Network.Layout;
            layout.MoveLayoutBounds(node, layout.GetLayoutBounds(node), _Bounds.X, _Bounds.Y);
        }
    }

    /// <summary>
    /// An edge stands for a <see cref="Go.Link" /> between two vertexes of a <see cref="Network{V,E,Y}" />.
    /// </summary>
    public class Edge
    {
        private readonly Network<V, E, Y> _Network;

        /// <summary>
        /// Constructs an edge without a link for the given network.
        /// </summary>
        public Edge(Network<V, E, Y> network)
        {
            _Network = network;
        }

        /// <summary>
        /// Gets the network this edge belongs to.
        /// </summary>
        public Network<V, E, Y> Network => _Network;

        /// <summary>
        /// Gets or sets the link this edge stands for, or null for an edge added by a layout for
        /// its own use.
        /// </summary>
        public Link? Link { get; set; }

        /// <summary>
        /// Gets or sets the vertex the edge comes from.
        /// </summary>
        public V? FromVertex { get; set; }

        /// <summary>
        /// Gets or sets the vertex the edge goes to.
        /// </summary>
        public V? ToVertex { get; set; }

        /// <summary>
        /// Routes the link again, for the new places of its nodes.
        /// </summary>
        public virtual void Commit()
        {
            var link = Link;
            if (link == null) return;
            link.InvalidateRoute();
            link.UpdateRoute();
        }
    }
}
