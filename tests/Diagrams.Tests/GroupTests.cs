/*
 * Builds small headless diagrams from node data with optional group keys and link pairs, then
 * drives grouping, ungrouping, collapsing and expanding through the model and the CommandHandler.
 * The tests assert on part visibility, bounds, model data and raised events. The templates give
 * each node a 40 by 40 rectangle and each group a placeholder padded by 10, which the expected
 * rectangles depend on.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Groups and placeholders, collapse and expand.
public class GroupTests
{
    /// <summary>
    /// The node's Location is bound two-way, so moving a node writes the new point back into its
    /// NodeData.
    /// </summary>
    private static Node Box() => new Node("Auto").BindTwoWay("Location")
        .Add(new Shape("Rectangle") { Width = 40, Height = 40, StrokeWidth = 0 }.Bind("Fill", "Color"));

    /// <summary>
    /// The group draws an unfilled rectangle around a placeholder padded by 10 on every side, so
    /// its bounds are its members' union grown by 10.
    /// </summary>
    private static Group Frame(bool ungroupable = false) => new Group("Auto") { Ungroupable = ungroupable }
        .Add(new Shape("Rectangle") { Fill = null, StrokeWidth = 0 }, new Placeholder { Padding = new Margin(10) });

    /// <summary>
    /// Creates a diagram whose model holds the given nodes and one link per pair, then updates once
    /// so bounds can be read straight away; the group template is made ungroupable.
    /// </summary>
    private static Diagram Show(IEnumerable<NodeData> nodes, params (string from, string to)[] links)
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = Box();
        d.GroupTemplate = Frame(true);
        var m = new GModel { NodeDataSource = nodes.ToList() };
        foreach (var l in links) m.AddLinkData(new LinkData { From = l.from, To = l.to });
        d.Model = m;
        d.DoUpdate();
        return d;
    }

    /// <summary>
    /// A null group puts the node at top level.
    /// </summary>
    private static NodeData N(string key, string? group, double x, double y) => new() { Key = key, Group = group, Location = new Point(x, y) };

    // ---- groups and placeholders ----

    [Fact]
    public void GroupBoundsHoldItsMembersAndMoveThem()
    {
        var d = Show(new[] { new NodeData { Key = "G", IsGroup = true }, N("A", "G", 100, 100), N("B", "G", 200, 150), N("C", null, 400, 100) },
                     ("A", "B"), ("A", "C"));
        var g = (Group)d.FindNodeForKey("G")!;
        var a = d.FindNodeForKey("A")!;
        var ab = d.Links.Single(l => l.ToNode!.Key as string == "B");
        Assert.Equal(new Part[] { a, d.FindNodeForKey("B")!, ab }.ToHashSet(), g.MemberParts.ToHashSet());  // a link between members is a member
        // A spans (100,100)-(140,140) and B (200,150)-(240,190), a union of (100,100,140,90);
        // adding 10 on each side gives (90,90,160,110).
        Assert.Equal(new Rect(90, 90, 160, 110), g.ActualBounds);  // members' union plus the placeholder's padding
        Assert.True(a.IsMemberOf(g));
        // Only the link from A to C leaves the group.
        Assert.Single(g.FindExternalLinksConnected());

        // moving the group moves its members with it
        d.Model.Commit(m => g.Move(new Point(0, 0)));
        // Moving the group from (90,90) to (0,0) shifts each member by (-90,-90), so A's corner
        // goes from (100,100) to (10,10).
        Assert.Equal(new Rect(10, 10, 40, 40), a.ActualBounds);
        Assert.Equal(new Point(10, 10), ((NodeData)a.Data!).Location);

        // a node given the group's key in the model joins it and the group grows around it
        d.Model.Commit(m => ((GModel)m).SetGroupKeyForNodeData((NodeData)d.FindNodeForKey("C")!.Data!, "G"));
        Assert.Same(g, d.FindNodeForKey("C")!.ContainingGroup);
        Assert.True(g.ActualBounds.Contains(d.FindNodeForKey("C")!.ActualBounds));
    }

    [Fact]
    public void GroupSelectionAndUngroupSelectionCommands()
    {
        var d = Show(new[] { N("A", null, 0, 0), N("B", null, 100, 0), N("C", null, 200, 0) });
        var raised = new List<string>();
        d.SelectionGrouped += (s, e) => raised.Add("grouped");
        d.SelectionUngrouped += (s, e) => raised.Add("ungrouped");
        d.Select(new Part[] { d.FindNodeForKey("A")!, d.FindNodeForKey("B")! });
        Assert.False(d.CommandHandler.CanGroupSelection());  // nothing to copy a group from yet
        d.CommandHandler.ArchetypeGroupData = new NodeData { Key = "G", IsGroup = true };
        Assert.True(d.CommandHandler.CanGroupSelection());

        d.CommandHandler.GroupSelection();
        d.DoUpdate();
        // After grouping, the selection is just the new group; its key is read from the part for
        // the data checks below.
        var g = Assert.IsType<Group>(Assert.Single(d.Selection));
        var gkey = (string)g.Key!;
        Assert.Equal(gkey, ((NodeData)d.FindNodeForKey("A")!.Data!).Group);
        Assert.Equal(gkey, ((NodeData)d.FindNodeForKey("B")!.Data!).Group);
        // C was not selected, so it stays outside the group.
        Assert.Null(((NodeData)d.FindNodeForKey("C")!.Data!).Group);
        Assert.True(g.ActualBounds.Contains(d.FindNodeForKey("B")!.ActualBounds));

        // only an Ungroupable group may be ungrouped
        g.Ungroupable = false;
        Assert.False(d.CommandHandler.CanUngroupSelection());
        g.Ungroupable = true;
        Assert.True(d.CommandHandler.CanUngroupSelection());
        d.CommandHandler.UngroupSelection();
        d.DoUpdate();
        Assert.Null(d.FindNodeForKey(gkey));
        Assert.Null(d.FindNodeForKey("A")!.ContainingGroup);
        Assert.Null(((NodeData)d.FindNodeForKey("A")!.Data!).Group);
        // The former members are selected in the group's place; the keys are sorted so the check
        // does not depend on selection order.
        Assert.Equal(new[] { "A", "B" }, d.Selection.Select(p => (string)p.Key!).OrderBy(k => k));
        // Each command raised its own event once, in the order the commands ran.
        Assert.Equal(new[] { "grouped", "ungrouped" }, raised);
    }

    // ---- collapse and expand ----

    [Fact]
    public void CollapsingASubGraphHidesItsMembersAndRaisesEvents()
    {
        var d = Show(new[] { new NodeData { Key = "G", IsGroup = true }, N("A", "G", 100, 100), N("B", "G", 200, 150), N("C", null, 400, 100) },
                     ("A", "B"), ("A", "C"));
        var g = (Group)d.FindNodeForKey("G")!;
        var events = new List<(string, object?)>();
        d.SubGraphCollapsed += (s, e) => events.Add(("collapsed", e.Subject));
        d.SubGraphExpanded += (s, e) => events.Add(("expanded", e.Subject));
        var external = d.Links.Single(l => l.ToNode!.Key as string == "C");

        d.CommandHandler.CollapseSubGraph(g);
        d.DoUpdate();
        Assert.False(g.IsSubGraphExpanded);
        Assert.False(d.FindNodeForKey("A")!.IsVisible());
        Assert.False(d.FindNodeForKey("B")!.IsVisible());
        Assert.True(g.IsVisible());
        // With its members hidden, the group shrinks to under 10 wide, down from 160.
        Assert.True(g.ActualBounds.Width < 10);
        Assert.True(external.IsVisible());  // now drawn from the collapsed group
        // Inflating by 1 lets the link's start point count when it lies on the group's edge.
        Assert.True(g.ActualBounds.Inflate(1, 1).Contains(external.GetPoint(0)), external.GetPoint(0).ToString());
        Assert.False(d.CommandHandler.CanCollapseSubGraph(g));

        d.CommandHandler.ExpandSubGraph(g);
        d.DoUpdate();
        Assert.True(d.FindNodeForKey("A")!.IsVisible());
        Assert.Equal(new Rect(90, 90, 160, 110), g.ActualBounds);
        // Expanded again, the link from A to C leaves from the middle of A's right side: x 140, y
        // 100 + 40/2 = 120.
        Assert.Equal(new Point(140, 120), external.GetPoint(0));
        Assert.Equal(new[] { "collapsed", "expanded" }, events.Select(e => e.Item1));
        // Each event's subject is a collection of groups that includes g.
        Assert.All(events, e => Assert.Contains(g, Assert.IsAssignableFrom<IEnumerable<Group>>(e.Item2)));
    }

    [Fact]
    public void ExpandingAnOuterGroupKeepsACollapsedInnerGroupCollapsed()
    {
        var d = Show(new[] { new NodeData { Key = "O", IsGroup = true }, new NodeData { Key = "I", IsGroup = true, Group = "O" },
                             N("A", "I", 100, 100), N("B", "O", 200, 150) });
        var o = (Group)d.FindNodeForKey("O")!;
        var i = (Group)d.FindNodeForKey("I")!;
        // The inner group is collapsed first, so expanding the outer one must leave it collapsed.
        d.CommandHandler.CollapseSubGraph(i);
        d.CommandHandler.CollapseSubGraph(o);
        d.DoUpdate();
        Assert.Equal(new[] { "O" }, d.Nodes.Where(n => n.IsVisible()).Select(n => (string)n.Key!));
        d.CommandHandler.ExpandSubGraph(o);
        d.DoUpdate();
        Assert.Equal(new[] { "B", "I", "O" }, d.Nodes.Where(n => n.IsVisible()).Select(n => (string)n.Key!).OrderBy(k => k));
        Assert.False(i.IsSubGraphExpanded);
    }

    [Fact]
    public void CollapsingATreeHidesDescendantsAndRaisesEvents()
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = Box();
        d.Model = new TModel { NodeDataSource = new List<TNode> {
            new() { Key = "R" }, new() { Key = "A", Parent = "R" }, new() { Key = "B", Parent = "A" }, new() { Key = "C", Parent = "R" } } };
        var events = new List<string>();
        d.TreeCollapsed += (s, e) => events.Add("collapsed");
        d.TreeExpanded += (s, e) => events.Add("expanded");
        d.DoUpdate();
        // Sorting and joining the keys makes the check independent of node order.
        string Visible() => string.Join(",", d.Nodes.Where(n => n.IsVisible()).Select(n => (string)n.Key!).OrderBy(k => k));
        var a = d.FindNodeForKey("A")!;
        var r = d.FindNodeForKey("R")!;
        Assert.False(d.CommandHandler.CanCollapseTree(d.FindNodeForKey("C")));  // a leaf has nothing to collapse

        d.CommandHandler.CollapseTree(a);
        d.DoUpdate();
        // Collapsing A hides only B; its sibling C and the root stay visible.
        Assert.Equal("A,C,R", Visible());
        Assert.False(a.IsTreeExpanded);
        Assert.False(d.Links.Single(l => l.ToNode == d.FindNodeForKey("B")).IsVisible());

        d.CommandHandler.CollapseTree(r);
        d.DoUpdate();
        Assert.Equal("R", Visible());
        // expanding the root again leaves the collapsed subtree collapsed
        d.CommandHandler.ExpandTree(r);
        d.DoUpdate();
        Assert.Equal("A,C,R", Visible());
        d.CommandHandler.ExpandTree(a);
        d.DoUpdate();
        Assert.Equal("A,B,C,R", Visible());
        // Two collapses and two expands, one event each, in call order.
        Assert.Equal(new[] { "collapsed", "collapsed", "expanded", "expanded" }, events);
    }
}
