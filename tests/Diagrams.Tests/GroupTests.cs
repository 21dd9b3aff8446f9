using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Jobs 21 (groups and placeholders), 22 (collapse and expand).
public class GroupTests
{
    static void Log(string s) => File.AppendAllText("/tmp/troute/log.txt", s + "\n");

    [Fact]
    public void Explore()
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = RoutingTests.Box();
        var m = new GModel { NodeDataSource = new List<NodeData> {
            new NodeData { Key = "G", IsGroup = true },
            new NodeData { Key = "A", Group = "G", Location = new Point(100, 100) },
            new NodeData { Key = "B", Group = "G", Location = new Point(200, 150) },
            new NodeData { Key = "C", Location = new Point(400, 100) },
        } };
        m.AddLinkData(new LinkData { From = "A", To = "C" });
        d.Model = m;
        var collapsed = 0; var expanded = 0;
        d.SubGraphCollapsed += (s, e) => collapsed++;
        d.SubGraphExpanded += (s, e) => expanded++;
        d.DoUpdate();
        var g = (Group)d.FindNodeForKey("G");
        Log("group: " + g.ActualBounds + " members " + string.Join(",", g.MemberParts.Select(p => p.Key)) + " A " + d.FindNodeForKey("A").ActualBounds + " B " + d.FindNodeForKey("B").ActualBounds + " ph " + g.Placeholder?.GetDocumentBounds());
        d.CommandHandler.CollapseSubGraph(g);
        d.DoUpdate();
        Log($"collapsed: {collapsed} A vis {d.FindNodeForKey("A").IsVisible()} g {g.ActualBounds} link vis {d.Links.First().IsVisible()} pts {string.Join(" ", d.Links.First().Points)}");
        d.CommandHandler.ExpandSubGraph(g);
        d.DoUpdate();
        Log($"expanded: {expanded} A vis {d.FindNodeForKey("A").IsVisible()} g {g.ActualBounds}");
        d.Select(d.FindNodeForKey("C"));
        d.CommandHandler.ArchetypeGroupData = new NodeData { Key = "H", IsGroup = true };
        Log($"cangroup {d.CommandHandler.CanGroupSelection()}");
        d.CommandHandler.GroupSelection();
        d.DoUpdate();
        var c = d.FindNodeForKey("C");
        Log($"grouped: C in {c.ContainingGroup?.Key} data group {((NodeData)c.Data).Group} sel {string.Join(",", d.Selection.Select(p => p.Key))} groups {d.Nodes.OfType<Group>().Count()}");
        d.Select(g);
        Log($"canungroup {d.CommandHandler.CanUngroupSelection()}");
        d.CommandHandler.UngroupSelection();
        d.DoUpdate();
        Log($"ungrouped: A in {d.FindNodeForKey("A").ContainingGroup?.Key} G {d.FindNodeForKey("G")} data {((NodeData)d.FindNodeForKey("A").Data).Group}");
    }

    [Fact]
    public void ExploreTree()
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = RoutingTests.Box();
        d.Model = new TModel { NodeDataSource = new List<TNode> {
            new TNode { Key = "R" }, new TNode { Key = "A", Parent = "R" }, new TNode { Key = "B", Parent = "A" }, new TNode { Key = "C", Parent = "R" } } };
        int tc = 0, te = 0;
        d.TreeCollapsed += (s, e) => tc++;
        d.TreeExpanded += (s, e) => te++;
        d.DoUpdate();
        var r = d.FindNodeForKey("R"); var a = d.FindNodeForKey("A");
        Log($"tree: R children {string.Join(",", r.FindTreeChildrenNodes().Select(n => n.Key))} B parent {d.FindNodeForKey("B").FindTreeParentNode()?.Key} root {d.FindNodeForKey("B").FindTreeRoot()?.Key} level {d.FindNodeForKey("B").FindTreeLevel()}");
        d.CommandHandler.CollapseTree(a);
        d.DoUpdate();
        Log($"tree collapsed {tc} B vis {d.FindNodeForKey("B").IsVisible()} A vis {a.IsVisible()} C vis {d.FindNodeForKey("C").IsVisible()}");
        d.CommandHandler.ExpandTree(a);
        d.DoUpdate();
        Log($"tree expanded {te} B vis {d.FindNodeForKey("B").IsVisible()}");
        r.CollapseTree();
        d.DoUpdate();
        Log($"R collapse: {string.Join(",", d.Nodes.Select(n => n.Key + ":" + n.IsVisible()))}");
        r.ExpandTree();
        d.DoUpdate();
        Log($"R expand: {string.Join(",", d.Nodes.Select(n => n.Key + ":" + n.IsVisible()))}");
    }

    [Fact]
    public void Explore2()
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = RoutingTests.Box();
        d.GroupTemplate = new Group("Auto") { Ungroupable = true }.Add(new Shape("Rectangle") { Fill = null }, new Placeholder { Padding = new Margin(10) });
        var m = new GModel { NodeDataSource = new List<NodeData> {
            new NodeData { Key = "G", IsGroup = true },
            new NodeData { Key = "A", Group = "G", Location = new Point(100, 100) },
            new NodeData { Key = "B", Group = "G", Location = new Point(200, 150) },
            new NodeData { Key = "C", Location = new Point(400, 100) },
        } };
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        m.AddLinkData(new LinkData { From = "A", To = "C" });
        d.Model = m;
        d.DoUpdate();
        var g = (Group)d.FindNodeForKey("G");
        Log($"g2: {g.ActualBounds} loc {g.Location} members {string.Join(",", g.MemberParts.Select(p => p.Key ?? p.ToString()))} sub {g.FindSubGraphParts().Count()} ext {g.FindExternalLinksConnected().Count()}");
        d.Model.Commit(mm => g.Move(new Point(0, 0)));
        Log($"g2 moved: {g.ActualBounds} A {d.FindNodeForKey("A").ActualBounds} Adata {((NodeData)d.FindNodeForKey("A").Data).Location}");
        d.Model.Commit(mm => ((GModel)mm).SetGroupKeyForNodeData((NodeData)d.FindNodeForKey("C").Data, "G"));
        Log($"g2 C added: {g.ActualBounds} C in {d.FindNodeForKey("C").ContainingGroup?.Key} ismember {d.FindNodeForKey("C").IsMemberOf(g)}");
        int grouped = 0, ungrouped = 0;
        d.SelectionGrouped += (s, e) => grouped++;
        d.SelectionUngrouped += (s, e) => ungrouped++;
        d.Select(g);
        d.CommandHandler.UngroupSelection();
        d.DoUpdate();
        Log($"ungrouped {ungrouped}: G {d.FindNodeForKey("G")} A in {d.FindNodeForKey("A").ContainingGroup?.Key} data {((NodeData)d.FindNodeForKey("A").Data).Group} sel {string.Join(",", d.Selection.Select(p => p.Key ?? p.ToString()))} nodes {d.Nodes.Count()}");
        d.Select(new Part[] { d.FindNodeForKey("A"), d.FindNodeForKey("B") });
        d.CommandHandler.GroupSelection();
        d.DoUpdate();
        var ng = d.FindNodeForKey("A").ContainingGroup;
        Log($"grouped {grouped}: newgroup {ng?.Key} data {((NodeData)d.FindNodeForKey("A").Data).Group} bounds {ng?.ActualBounds} modelcount {((GModel)d.Model).NodeDataSource.Count()}");
        d.UndoManager.IsEnabled = true;
    }

    [Fact]
    public void Explore3()
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = RoutingTests.Box();
        d.GroupTemplate = new Group("Auto").Add(new Shape("Rectangle") { Fill = null }, new Placeholder { Padding = new Margin(10) });
        var m = new GModel { NodeDataSource = new List<NodeData> {
            new NodeData { Key = "O", IsGroup = true },
            new NodeData { Key = "I", IsGroup = true, Group = "O" },
            new NodeData { Key = "A", Group = "I", Location = new Point(100, 100) },
            new NodeData { Key = "B", Group = "O", Location = new Point(200, 150) },
        } };
        d.Model = m;
        d.DoUpdate();
        var o = (Group)d.FindNodeForKey("O"); var i = (Group)d.FindNodeForKey("I");
        Log($"nested: O {o.ActualBounds} I {i.ActualBounds}");
        d.CommandHandler.CollapseSubGraph(i);
        d.CommandHandler.CollapseSubGraph(o);
        d.DoUpdate();
        Log($"nested collapsed: {string.Join(",", d.Nodes.Select(n => n.Key + ":" + n.IsVisible()))} O {o.ActualBounds}");
        d.CommandHandler.ExpandSubGraph(o);
        d.DoUpdate();
        Log($"outer expanded: {string.Join(",", d.Nodes.Select(n => n.Key + ":" + n.IsVisible()))} I exp {i.IsSubGraphExpanded}");
        Log($"partat: {d.FindPartAt(new Point(120, 120))?.Key} {d.FindPartAt(new Point(220, 170))?.Key} {d.FindPartAt(new Point(95, 95))?.Key}");
        var t = H.Headless(600, 400);
        t.NodeTemplate = RoutingTests.Box();
        t.Model = new TModel { NodeDataSource = new List<TNode> {
            new TNode { Key = "R" }, new TNode { Key = "A", Parent = "R" }, new TNode { Key = "B", Parent = "A" }, new TNode { Key = "C", Parent = "R" } } };
        t.DoUpdate();
        t.FindNodeForKey("A").CollapseTree();
        t.FindNodeForKey("R").CollapseTree();
        t.DoUpdate();
        Log($"tree2 collapsed: {string.Join(",", t.Nodes.Select(n => n.Key + ":" + n.IsVisible()))} links {string.Join(",", t.Links.Select(n => n.IsVisible()))}");
        t.FindNodeForKey("R").ExpandTree();
        t.DoUpdate();
        Log($"tree2 expanded: {string.Join(",", t.Nodes.Select(n => n.Key + ":" + n.IsVisible()))} links {string.Join(",", t.Links.Select(n => n.IsVisible()))}");
        Log($"tree2 cancollapse R {t.CommandHandler.CanCollapseTree(t.FindNodeForKey("R"))} C {t.CommandHandler.CanCollapseTree(t.FindNodeForKey("C"))} canexpand A {t.CommandHandler.CanExpandTree(t.FindNodeForKey("A"))}");
    }
}
