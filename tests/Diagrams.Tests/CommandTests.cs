/*
 * Tests the command handler's commands and the keys that invoke them: delete, copy, cut and paste,
 * group and ungroup, undo and redo, select all, zoom, and collapsing and expanding trees and
 * subgraphs. Make sets node and group templates and builds one node per key, placed in a row. Each
 * test then selects parts, sends a key or calls a command, and checks the model data, the
 * selection or the scale.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Commands of the CommandHandler and the keyboard map of CommandHandler.DoKeyDown.
// The clipboard is static, so every clipboard test stays in this class (xunit runs a class's tests one by one).
public class CommandTests
{
    internal static Diagram Make(params string[] keys) => Make(H.Headless(), keys);

    internal static Diagram Make(Diagram d, params string[] keys)
    {
        // Locations are bound two-way, and groups are Ungroupable, which the ungroup test relies
        // on.
        d.NodeTemplate = new Node("Auto").BindTwoWay("Location").Add(
            new Shape("Rectangle") { Fill = "white", DesiredSize = new Size(60, 40) },
            new TextBlock().Bind("Text"));
        d.GroupTemplate = new Group("Auto") { Ungroupable = true }.Add(
            new Shape("Rectangle") { Fill = null },
            new Placeholder { Padding = 5 });
        // Key k at index i is placed at (i * 100, 0): A at 0, B at 100, C at 200.
        var m = new GModel {
            NodeDataSource = keys.Select((k, i) => new NodeData { Key = k, Text = k, Location = new Point(i * 100, 0) }).ToList(),
        };
        d.Model = m;
        d.DoUpdate();
        return d;
    }

    /// <summary>
    /// Casts back to GModel, the model type Make assigns.
    /// </summary>
    private static GModel M(Diagram d) => (GModel)d.Model;

    [Fact]
    public void DeleteKeyAndCommandRemoveSelectedNodesAndTheirLinks()
    {
        var d = Make("A", "B", "C");
        // The A to B link lets the test check that deleting A removes its link as well.
        M(d).AddLinkData(new LinkData { From = "A", To = "B" });
        d.DoUpdate();
        d.Select(d.FindNodeForKey("A"));
        In.Key(d, "DELETE");
        Assert.Null(M(d).FindNodeDataForKey("A"));
        Assert.Empty(M(d).LinkDataSource);       // DeletesConnectedLinks
        Assert.Empty(d.Selection);

        // nothing selected, or a read-only diagram: Delete does nothing
        d.Select(d.FindNodeForKey("C"));
        // C is selected but the diagram is read-only, so Backspace must leave C in the model.
        d.IsReadOnly = true;
        In.Key(d, "BACKSPACE");
        Assert.NotNull(M(d).FindNodeDataForKey("C"));
    }

    [Fact]
    public void CopyPasteAndCutThroughKeysAndCommands()
    {
        var d = Make("A", "B");
        d.Select(d.FindNodeForKey("A"));
        // Ctrl+C then Ctrl+V adds a third node, and the pasted copy becomes the only selected
        // part.
        In.Key(d, "C", ctrl: true);
        In.Key(d, "V", ctrl: true);
        Assert.Equal(3, M(d).NodeDataSource.Count());
        var copy = Assert.Single(d.Selection);
        Assert.NotSame(d.FindNodeForKey("A"), copy);
        Assert.Equal("A", ((NodeData)copy.Data).Text);
        // The copy keeps A's text but is given a key of its own.
        Assert.NotEqual("A", ((NodeData)copy.Data).Key);   // a unique key

        // paste at a point centers the copies there
        d.CommandHandler.PasteSelection(new Point(500, 300));
        d.DoUpdate();
        var second = Assert.Single(d.Selection);
        Assert.Equal(new Point(500, 300), second.ActualBounds.Center);
        // The clipboard still holds A, so this second paste adds a fourth node.
        Assert.Equal(4, M(d).NodeDataSource.Count());

        // cut with Shift+Delete removes the selection and fills the clipboard with it
        d.Select(d.FindNodeForKey("B"));
        // Shift+Delete cuts: B leaves the model but stays on the clipboard for the paste below.
        In.Key(d, "DELETE", shift: true);
        Assert.Null(M(d).FindNodeDataForKey("B"));
        d.CommandHandler.PasteSelection();
        Assert.Equal("B", ((NodeData)Assert.Single(d.Selection).Data).Text);
    }

    [Fact]
    public void GroupAndUngroupThroughKeysAndCommands()
    {
        var d = Make("A", "B", "C");
        // Ctrl+G builds the new group from this data, whose IsGroup flag marks it as a group.
        d.CommandHandler.ArchetypeGroupData = new NodeData { Key = "G", Text = "G", IsGroup = true };
        d.Select(new Part[] { d.FindNodeForKey("A"), d.FindNodeForKey("B") });
        In.Key(d, "G", ctrl: true);
        var g = Assert.IsType<Group>(Assert.Single(d.Selection));
        // Both members' Group property now holds the new group's key.
        Assert.Equal(g.Key, M(d).FindNodeDataForKey("A").Group);
        Assert.Equal(g.Key, M(d).FindNodeDataForKey("B").Group);

        // Ctrl+Shift+G ungroups the selected group: the group part goes away, its members lose
        // their Group and become the selection.
        In.Key(d, "G", ctrl: true, shift: true);
        Assert.Null(d.FindNodeForKey(g.Key));
        Assert.Null(M(d).FindNodeDataForKey("A").Group);
        Assert.Equal(2, d.Selection.Count);   // the former members
    }

    [Fact]
    public void UndoRedoKeysAndSelectAll()
    {
        var d = Make("A", "B");
        // The undo manager is enabled so that Ctrl+Z can undo the deletion and Ctrl+Y redo it.
        d.UndoManager.IsEnabled = true;
        In.Key(d, "A", ctrl: true);
        Assert.Equal(2, d.Selection.Count);
        In.Key(d, "DELETE");
        Assert.Empty(M(d).NodeDataSource);
        In.Key(d, "Z", ctrl: true);
        Assert.Equal(2, M(d).NodeDataSource.Count());
        Assert.NotNull(d.FindNodeForKey("A"));
        In.Key(d, "Y", ctrl: true);
        Assert.Empty(M(d).NodeDataSource);
        // Alt+Backspace also undoes, and Alt+Shift+Backspace redoes.
        In.Key(d, "BACKSPACE", alt: true);
        Assert.Equal(2, M(d).NodeDataSource.Count());
        In.Key(d, "BACKSPACE", alt: true, shift: true);
        Assert.Empty(M(d).NodeDataSource);
    }

    [Fact]
    public void ZoomKeys()
    {
        var d = Make("A", "B");
        // Plus and minus zoom by a factor of 1.05: one plus gives 1.05, then two minus give 1.05 /
        // 1.05 / 1.05 = 1 / 1.05.
        In.Key(d, "+");
        Assert.Equal(1.05, d.Scale, 6);
        In.Key(d, "-");
        In.Key(d, "-");
        Assert.Equal(1 / 1.05, d.Scale, 6);
        In.Key(d, "0", ctrl: true);
        // Ctrl+0 brings the scale back to 1.
        Assert.Equal(1, d.Scale, 6);
        // With MaxScale at 1 the increase command cannot run, so plus leaves the scale at 1.
        d.MaxScale = 1;
        Assert.False(d.CommandHandler.CanIncreaseZoom());
        In.Key(d, "+");
        Assert.Equal(1, d.Scale, 6);
        // an unmapped key bubbles; a mapped one does not
        In.Key(d, "Q");
        // Q maps to no command, so the input stays marked to bubble; minus is handled and does not
        // bubble.
        Assert.True(d.LastInput.Bubbles);
        In.Key(d, "-");
        Assert.False(d.LastInput.Bubbles);
    }

    [Fact]
    public void CollapseAndExpandTreeAndSubGraph()
    {
        var d = Make("A", "B", "C");
        M(d).AddLinkData(new LinkData { From = "A", To = "B" });
        // C is given group key G before G's data is added; the group still ends up holding C, as
        // the subgraph check below shows.
        M(d).SetGroupKeyForNodeData(M(d).FindNodeDataForKey("C"), "G");
        M(d).AddNodeData(new NodeData { Key = "G", IsGroup = true });
        d.DoUpdate();
        var a = d.FindNodeForKey("A");
        var g = (Group)d.FindNodeForKey("G");

        d.Select(a);
        Assert.True(d.CommandHandler.CanCollapseTree());
        // Collapsing A's tree hides B, which is reached by the A to B link; afterwards there is
        // nothing more to collapse.
        d.CommandHandler.CollapseTree();
        Assert.False(d.FindNodeForKey("B").IsVisible());
        Assert.False(d.CommandHandler.CanCollapseTree());
        d.CommandHandler.ExpandTree();
        Assert.True(d.FindNodeForKey("B").IsVisible());

        d.Select(g);
        // Collapsing the group hides its member C, and expanding shows it again.
        d.CommandHandler.CollapseSubGraph();
        Assert.False(g.IsSubGraphExpanded);
        Assert.False(d.FindNodeForKey("C").IsVisible());
        d.CommandHandler.ExpandSubGraph();
        Assert.True(d.FindNodeForKey("C").IsVisible());
    }
}
