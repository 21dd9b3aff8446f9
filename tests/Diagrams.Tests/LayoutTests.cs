/*
 * Checks automatic layout: the default layout places only nodes without a real Location, added
 * nodes re-run it according to their LayoutConditions and the layout's IsOngoing, a group lays out
 * its own members, a Palette wraps its grid at the view width, and a caller-written NetworkLayout
 * drives positions. Square is the node template used here and by LifeCycleTests; its two-way
 * Location binding writes each layout result back into NodeData.Location. ChainLayout records how
 * many times it runs in Seen, which lets a test count layout passes.
 */
using Northwoods.Go;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// A caller's NetworkLayout: it puts each vertex one column to the right of the vertexes its edges come from.
public class ChainNetwork : Network<ChainVertex, ChainEdge, ChainLayout> { public ChainNetwork(ChainLayout l) : base(l) { } }
/// <summary>
/// The vertex and edge subclasses only forward the network to their base, so the generic Network
/// type can name its own vertex and edge types.
/// </summary>
public class ChainVertex : Network<ChainVertex, ChainEdge, ChainLayout>.Vertex { public ChainVertex(Network<ChainVertex, ChainEdge, ChainLayout> n) : base(n) { } }
public class ChainEdge : Network<ChainVertex, ChainEdge, ChainLayout>.Edge { public ChainEdge(Network<ChainVertex, ChainEdge, ChainLayout> n) : base(n) { } }
/// <summary>
/// Each DoLayout call builds a network from the parts, records its size, gives each vertex X = 100
/// and Y = 10 times its column, and then moves the parts to match the vertexes.
/// </summary>
public class ChainLayout : NetworkLayout<ChainNetwork, ChainVertex, ChainEdge, ChainLayout>
{
    /// <summary>
    /// Gets one (vertexes, edges) entry for each DoLayout call.
    /// </summary>
    public List<(int vertexes, int edges)> Seen = new();
    public override void DoLayout(IEnumerable<Part>? coll = null)
    {
        Network = MakeNetwork(coll);
        Seen.Add((Network.Vertexes.Count, Network.Edges.Count));
        // A vertex with no incoming edges is in column 0; any other vertex is one column past the
        // furthest of its sources. For A→B→C this gives columns 0, 1 and 2, which become (0,0),
        // (100,10) and (200,20).
        int Column(ChainVertex v) => v.SourceEdges.Count == 0 ? 0 : 1 + v.SourceEdges.Max(e => Column(e.FromVertex!));
        foreach (var v in Network.Vertexes)
        {
            v.X = 100 * Column(v);
            v.Y = 10 * Column(v);
        }
        // Vertex positions reach the nodes only here; before this call the nodes have not moved.
        UpdateParts();
        Network = null;
    }
}

// Automatic layout.
public class LayoutTests
{
    /// <summary>
    /// With StrokeWidth 0 the node's bounds are exactly size by size, which keeps the expected grid
    /// positions exact.
    /// </summary>
    internal static Node Square(double size = 30) => new Node("Auto").BindTwoWay("Location")
        .Add(new Shape("Rectangle") { Width = size, Height = size, StrokeWidth = 0 });

    [Fact]
    public void DefaultLayoutGridsOnlyTheUnplacedNodes()
    {
        var d = H.Headless();
        d.NodeTemplate = Square();
        var m = H.Graph("A", "B", "C", "D", "E");
        ((NodeData)m.FindNodeDataForKey("C")).Location = new Point(500, 500);
        d.Model = m;
        d.DoUpdate();
        // four unplaced nodes: two columns, cells of 50 with 20 between them
        Assert.Equal(new Point(0, 0), d.FindNodeForKey("A").Location);
        Assert.Equal(new Point(70, 0), d.FindNodeForKey("B").Location);
        Assert.Equal(new Point(0, 70), d.FindNodeForKey("D").Location);
        Assert.Equal(new Point(70, 70), d.FindNodeForKey("E").Location);
        Assert.Equal(new Point(500, 500), d.FindNodeForKey("C").Location);
        // The two-way binding carries the laid-out Location back into the node data.
        Assert.Equal(new Point(70, 70), ((NodeData)m.FindNodeDataForKey("E")).Location);
    }

    [Fact]
    public void AddedNodesInvalidateTheLayoutAsTheirConditionsAndIsOngoingSay()
    {
        var d = H.Headless();
        d.NodeTemplate = Square();
        d.NodeTemplateMap["Fixed"] = Square();
        // LayoutConditions.None means adding a Fixed node does not invalidate the layout.
        d.NodeTemplateMap["Fixed"].LayoutConditions = LayoutConditions.None;
        var m = H.Graph("A");
        d.Model = m;
        d.DoUpdate();
        // A now has a real Location, so later default layouts leave it in place, as the assertion
        // at 161 checks.
        d.FindNodeForKey("A").Location = new Point(300, 300);

        m.AddNodeData(new NodeData { Key = "X", Category = "Fixed" });
        d.DoUpdate();
        Assert.False(d.FindNodeForKey("X").Location.IsReal());   // its conditions ignore being added

        m.AddNodeData(new NodeData { Key = "Y" });
        d.DoUpdate();
        // Y has the default conditions, so adding it triggers a layout that places it.
        Assert.True(d.FindNodeForKey("Y").Location.IsReal());
        Assert.Equal(new Point(300, 300), d.FindNodeForKey("A").Location);

        // With IsOngoing false, additions no longer re-run the layout, and Z stays unplaced until
        // LayoutDiagram(true) forces a pass.
        d.Layout.IsOngoing = false;
        m.AddNodeData(new NodeData { Key = "Z" });
        d.DoUpdate();
        Assert.False(d.FindNodeForKey("Z").Location.IsReal());
        d.LayoutDiagram(true);
        Assert.True(d.FindNodeForKey("Z").Location.IsReal());
    }

    [Fact]
    public void GroupLayoutArrangesMembersInsideThePlacedGroup()
    {
        var d = H.Headless();
        d.NodeTemplate = Square();
        // The group template has its own Layout, and its Placeholder with padding 10 sizes the
        // group's border around the members.
        d.GroupTemplate = new Group("Auto") { Layout = new Layout() }.BindTwoWay("Location")
            .Add(new Shape("Rectangle") { Fill = null }, new Placeholder { Padding = 10 });
        var m = new GModel
        {
            NodeDataSource = new List<NodeData>
            {
                new() { Key = "G", IsGroup = true, Location = new Point(200, 100) },
                new() { Key = "A", Group = "G" },
                new() { Key = "B", Group = "G" },
                new() { Key = "C" },
            },
        };
        d.Model = m;
        d.DoUpdate();
        var g = d.FindNodeForKey("G");
        var a = d.FindNodeForKey("A");
        var b = d.FindNodeForKey("B");
        // A and B are 30-wide squares laid out by the group's grid, so they sit one 70 step apart.
        Assert.Equal(a.Location.Offset(70, 0), b.Location);   // the group's own grid
        Assert.True(g.ActualBounds.Contains(a.ActualBounds) && g.ActualBounds.Contains(b.ActualBounds));
        // G already has a Location, so C is the only top-level node the diagram layout places, and
        // it goes to the origin.
        Assert.Equal(new Point(0, 0), d.FindNodeForKey("C").Location);   // the diagram layout places the rest
    }

    [Fact]
    public void PaletteGridLayoutWrapsRowsAtTheViewportWidth()
    {
        // The view is 200 wide and the 40-wide squares are placed 70 apart: A, B and C start at 0,
        // 70 and 140, and D wraps because a fourth cell would start at 210, past the width.
        var p = new Palette { ViewSize = new Size(200, 300) };
        p.AnimationManager.IsEnabled = false;
        p.NodeTemplate = Square(40);
        var m = H.Graph("A", "B", "C", "D");
        ((NodeData)m.FindNodeDataForKey("A")).Location = new Point(900, 900);   // GridLayout places every node
        p.Model = m;
        p.DoUpdate();
        Assert.Equal(new Point(0, 0), p.FindNodeForKey("A").Location);
        Assert.Equal(new Point(70, 0), p.FindNodeForKey("B").Location);
        Assert.Equal(new Point(140, 0), p.FindNodeForKey("C").Location);
        Assert.Equal(new Point(0, 70), p.FindNodeForKey("D").Location);
    }

    [Fact]
    public void NetworkLayoutSubclassPlacesItsVertexes()
    {
        var d = H.Headless();
        d.NodeTemplate = Square();
        var lay = new ChainLayout();
        d.Layout = lay;
        var m = H.Graph("A", "B", "C");
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        m.AddLinkData(new LinkData { From = "B", To = "C" });
        d.Model = m;
        d.DoUpdate();
        // Exactly one layout pass ran, and it saw three vertexes and two edges.
        Assert.Equal((3, 2), lay.Seen.Single());
        Assert.Equal(new Point(0, 0), d.FindNodeForKey("A").Location);
        Assert.Equal(new Point(100, 10), d.FindNodeForKey("B").Location);
        Assert.Equal(new Point(200, 20), d.FindNodeForKey("C").Location);
        var ab = d.FindNodeForKey("A").FindLinksOutOf().Single();
        // After the nodes move the link is routed again: A spans x 0 to 30, so the route starts at
        // 30, and it ends at B's left edge, x 100.
        Assert.Equal(30, ab.Points.First().X, 3);     // routed again from A's right side
        Assert.Equal(100, ab.Points.Last().X, 3);      // to B's left side
    }
}
