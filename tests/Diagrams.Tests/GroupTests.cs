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
}
