/*
 * Checks graph queries on nodes, such as links and neighbours by direction and port and tree
 * relations, and hit-tests on the diagram: parts at, in and near a point, and combined bounds.
 * TwoPorts makes a 40×40 node from two 20×40 port shapes side by side, "in" at x 0 to 20 and "out"
 * at 20 to 40. Show builds a 600×400 headless diagram whose links always leave a node's "out" port
 * and enter the next node's "in" port.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Graph navigation and hit-testing.
public class NavigationTests
{
    // a node with two ports, "in" on its left and "out" on its right
    private static Node TwoPorts() => new Node("Horizontal").BindTwoWay("Location").Add(
        new Shape("Rectangle") { Width = 20, Height = 40, StrokeWidth = 0, PortId = "in" },
        new Shape("Rectangle") { Width = 20, Height = 40, StrokeWidth = 0, PortId = "out" });

    /// <summary>
    /// Setting the link port properties makes the model read FromPort and ToPort from each link
    /// data as port ids.
    /// </summary>
    private static Diagram Show(Node template, IEnumerable<(string key, double x, double y)> nodes, params (string from, string to)[] links)
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = template;
        var m = new GModel { LinkFromPortIdProperty = "FromPort", LinkToPortIdProperty = "ToPort",
                             NodeDataSource = nodes.Select(n => new NodeData { Key = n.key, Location = new Point(n.x, n.y) }).ToList() };
        foreach (var l in links) m.AddLinkData(new LinkData { From = l.from, To = l.to, FromPort = "out", ToPort = "in" });
        d.Model = m;
        d.DoUpdate();
        return d;
    }

    /// <summary>
    /// Joins the keys, with every link written as "link", in sorted order, so results can be
    /// compared regardless of the order the parts come back in.
    /// </summary>
    private static string Keys(IEnumerable<Part> parts) => string.Join(",", parts.Select(p => p is Link ? "link" : (string)p.Key!).OrderBy(k => k));

    [Fact]
    public void FindLinksAndNodesByDirectionAndPort()
    {
        // The links are A→B, A→C and C→A, so A has two outgoing, one incoming and three connected
        // links.
        var d = Show(TwoPorts(), new[] { ("A", 0.0, 0.0), ("B", 200.0, 0.0), ("C", 0.0, 200.0) }, ("A", "B"), ("A", "C"), ("C", "A"));
        var a = d.FindNodeForKey("A")!;
        var c = d.FindNodeForKey("C")!;
        Assert.Equal(2, a.FindLinksOutOf().Count());
        Assert.Single(a.FindLinksInto());
        Assert.Equal(3, a.FindLinksConnected().Count());
        Assert.Equal("B,C", Keys(a.FindNodesOutOf()));
        Assert.Equal("C", Keys(a.FindNodesInto()));
        Assert.Equal("B,C", Keys(a.FindNodesConnected()));  // C once, though linked both ways
        // A and C are joined both ways, so two links lie between them, but only A→C leads to C.
        Assert.Equal(2, a.FindLinksBetween(c).Count());
        Assert.Equal(c, Assert.Single(a.FindLinksTo(c)).ToNode);
        // by port: the links leave from "out" and arrive at "in"
        Assert.Equal(2, a.FindLinksOutOf("out").Count());
        // No link leaves A from "in"; the one link connected at "in" is C→A.
        Assert.Empty(a.FindLinksOutOf("in"));
        Assert.Single(a.FindLinksConnected("in"));
        Assert.Equal(a.FindPort("out"), a.FindLinksOutOf().First().FromPort);
        // removing a port removes the links at it
        d.Commit(dd => a.Remove(a.FindPort("out")));
        Assert.Equal(("C", "A"), ((string)d.Links.Single().FromNode!.Key!, (string)d.Links.Single().ToNode!.Key!));
        Assert.Single(((GModel)d.Model).LinkDataSource);
    }

    [Fact]
    public void TreeNavigation()
    {
        // The tree is R with children A and C, and B under A.
        var d = H.Headless(600, 400);
        d.NodeTemplate = TwoPorts();
        d.Model = new TModel { NodeDataSource = new List<TNode> {
            new() { Key = "R" }, new() { Key = "A", Parent = "R" }, new() { Key = "B", Parent = "A" }, new() { Key = "C", Parent = "R" } } };
        d.DoUpdate();
        var r = d.FindNodeForKey("R")!;
        var b = d.FindNodeForKey("B")!;
        var c = d.FindNodeForKey("C")!;
        Assert.Equal("A,C", Keys(r.FindTreeChildrenNodes()));
        Assert.Equal("A", b.FindTreeParentNode()!.Key);
        Assert.Null(r.FindTreeParentNode());
        Assert.Same(r, b.FindTreeRoot());
        // The root is at level 0, so B, two steps below R, is at level 2.
        Assert.Equal(2, b.FindTreeLevel());
        Assert.True(b.IsInTreeOf(r));
        Assert.False(r.IsInTreeOf(b));
        Assert.Same(r, b.FindCommonTreeParent(c));
        Assert.Equal(3, d.FindNodeForKey("A")!.FindTreeParts().Count());  // A, its link to B, and B
    }

    [Fact]
    public void FindPartsAtInAndNearPoints()
    {
        // C at (20,20) covers A's lower-right quarter, and C is drawn above A.
        var d = Show(TwoPorts(), new[] { ("A", 0.0, 0.0), ("B", 200.0, 0.0), ("C", 20.0, 20.0) }, ("A", "B"));
        var a = d.FindNodeForKey("A")!;
        var b = d.FindNodeForKey("B")!;
        var c = d.FindNodeForKey("C")!;
        Assert.Same(b, d.FindPartAt(b.ActualBounds.Center));
        // Nothing lies at (100,200), so the result is null.
        Assert.Null(d.FindPartAt(new Point(100, 200)));
        Assert.Same(c, d.FindPartAt(new Point(30, 30)));  // C overlaps A and is drawn above it
        Assert.Same(a, d.FindPartAt(new Point(10, 10)));
        // (120,20) lies on the straight link from A's right edge at x 40 to B's left edge at x
        // 200, halfway up the nodes.
        Assert.Same(d.Links.Single(), d.FindPartAt(new Point(120, 20)));
        // Only nodes are collected here, and the only part at that point is the link.
        Assert.Empty(d.FindPartsAt<Node, HashSet<Node>>(new Point(120, 20)));   // only the link is there
        // a part that cannot be selected is only found when asked for any part
        c.Selectable = false;
        Assert.Same(a, d.FindPartAt(new Point(30, 30)));
        Assert.Same(c, d.FindPartAt(new Point(30, 30), false));
        // FindElementAt returns the element itself: (50,30) is inside C's "out" shape, which spans
        // x 40 to 60.
        Assert.Equal(c.FindPort("out"), d.FindElementAt(new Point(50, 30)));
        c.Selectable = true;

        // A is wholly inside, B only partly
        var r = new Rect(-5, -5, 230, 50);
        // The rectangle spans x -5 to 225 and y -5 to 45: A lies wholly inside, C reaches y 60 and
        // B reaches x 240, so only A and the link count unless partial overlap is allowed.
        Assert.Equal("A,link", Keys(d.FindPartsIn(r)));
        Assert.Equal("A,B,C,link", Keys(d.FindPartsIn(r, true)));
        // Within 60 of (150,20) lie B, whose left edge is 50 away, and the link; A and C are
        // further away.
        Assert.Equal("B,link", Keys(d.FindPartsNear(new Point(150, 20), 60)));
        // The bounds run from A's top-left (0,0) to x 240, B's right edge, and y 60, C's bottom
        // edge.
        Assert.Equal(new Rect(0, 0, 240, 60), d.ComputePartsBounds(new Part[] { a, b, c }));
    }
}
