/*
 * Checks GraphLinksModel and TreeModel through the caller's GModel and TModel data classes:
 * adding, finding, removing and setting data with the ChangedEvents they raise, making keys
 * unique, merging by key, copying data, and parent keys that both raise events and drive the links
 * a diagram shows. Tests that check events attach a Changed handler that stores every event in a
 * list, then search that list.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

public class ModelTests
{
    [Fact]
    public void GraphLinksModelAddFindRemoveSetRaiseChanges()
    {
        var m = H.Graph("A", "B");
        var changes = new List<ChangedEvent>();
        m.Changed += (s, e) => changes.Add(e);

        var c = new NodeData { Key = "C" };
        m.AddNodeData(c);
        Assert.Same(c, m.FindNodeDataForKey("C"));
        // An insert is raised as Insert with ModelChange NodeDataSource, carrying the new data as
        // NewValue.
        Assert.Contains(changes, e => e.Change == ChangeType.Insert && e.ModelChange == ModelChangeType.NodeDataSource && e.NewValue == c);

        // The old value in the event is "lightblue", the default Color set by the NodeData class.
        m.Set(c, "Color", "red");
        Assert.Equal("red", c.Color);
        Assert.Contains(changes, e => e.Change == ChangeType.Property && e.Object == c && e.PropertyName == "Color"
            && (string)e.OldValue == "lightblue" && (string)e.NewValue == "red");

        var l = new LinkData { From = "A", To = "C" };
        m.AddLinkData(l);
        Assert.True(m.ContainsLinkData(l));
        // Link data added without a key gets one, and the lookup finds it by that key.
        Assert.NotNull(l.Key);
        Assert.Same(l, m.FindLinkDataForKey(l.Key));
        // Changing the link's To key through the model raises a LinkToKey event with the old and
        // new keys.
        m.SetToKeyForLinkData(l, "B");
        Assert.Equal("B", l.To);
        Assert.Contains(changes, e => e.ModelChange == ModelChangeType.LinkToKey && (string)e.OldValue == "C" && (string)e.NewValue == "B");

        m.RemoveNodeData(c);
        Assert.Null(m.FindNodeDataForKey("C"));
        Assert.DoesNotContain(c, m.NodeDataSource);
        Assert.Contains(changes, e => e.Change == ChangeType.Remove && e.ModelChange == ModelChangeType.NodeDataSource && e.OldValue == c);
        m.RemoveLinkData(l);
        Assert.False(m.ContainsLinkData(l));
        Assert.Empty(m.LinkDataSource);
    }

    [Fact]
    public void KeysAreMadeUniqueOnCollisionAndForMissingKeys()
    {
        // Keys are checked when NodeDataSource is assigned: the second "A" becomes "A3" because
        // "A2", though later in the list, is already taken.
        var m = new GModel {
            NodeDataSource = new List<NodeData> { new() { Key = "A" }, new() { Key = "A" }, new() { Key = "A2" } },
        };
        // the repeated "A" gets a fresh key that does not take a later key ("A2")
        Assert.Equal(new[] { "A", "A3", "A2" }, m.NodeDataSource.Select(n => n.Key));

        var dup = new NodeData { Key = "A" };
        m.AddNodeData(dup);
        // "A", "A2" and "A3" are in use, so the added duplicate gets "A4".
        Assert.Equal("A4", dup.Key);
        Assert.Same(dup, m.FindNodeDataForKey("A4"));
        var none = new NodeData();
        m.AddNodeData(none);
        Assert.False(string.IsNullOrEmpty(none.Key));
        Assert.Same(none, m.FindNodeDataForKey(none.Key));

        // changing a key to one in use is refused; to a free one the lookup follows
        m.SetKeyForNodeData(dup, "A");
        // Changing to a key already in use does not throw; the key is left as it was.
        Assert.Equal("A4", dup.Key);
        // A free key is taken, and the key index follows: "Z" is found and "A4" no longer is.
        m.SetKeyForNodeData(dup, "Z");
        Assert.Same(dup, m.FindNodeDataForKey("Z"));
        Assert.Null(m.FindNodeDataForKey("A4"));

        var l1 = new LinkData { Key = "L", From = "A", To = "Z" };
        var l2 = new LinkData { Key = "L", From = "Z", To = "A" };
        m.AddLinkData(l1);
        m.AddLinkData(l2);
        // Link keys are made unique in the same way as node keys.
        Assert.NotEqual(l1.Key, l2.Key);
        Assert.Same(l2, m.FindLinkDataForKey(l2.Key));
    }

    [Fact]
    public void MergeNodeDataUpdatesAddsAndRemovesByKey()
    {
        var m = H.Graph("A", "B");
        var a = m.FindNodeDataForKey("A");
        // Merging matches by key: A is updated in place, C is added, and B, absent from the new
        // list, is removed.
        m.MergeNodeData(new List<NodeData> { new() { Key = "A", Text = "new A", Color = "pink" }, new() { Key = "C", Text = "C" } });
        Assert.Same(a, m.FindNodeDataForKey("A"));    // same object, updated
        Assert.Equal("new A", a.Text);
        Assert.Equal("pink", a.Color);
        Assert.Null(m.FindNodeDataForKey("B"));
        Assert.Equal("C", m.FindNodeDataForKey("C")?.Text);
        Assert.Equal(2, m.NodeDataSource.Count());

        var l1 = new LinkData { Key = "L1", From = "A", To = "C" };
        m.AddLinkData(l1);
        m.AddLinkData(new LinkData { Key = "L0", From = "C", To = "A" });
        var l2 = new LinkData { Key = "L2", From = "C", To = "A" };
        // Links merge the same way: L1 is updated in place, L0 is removed, and L2 is added as a
        // copy rather than the passed object.
        m.MergeLinkData(new List<LinkData> { new() { Key = "L1", From = "C", To = "A" }, l2 });
        Assert.Same(l1, m.FindLinkDataForKey("L1"));
        Assert.Equal(("C", "A"), (l1.From, l1.To));
        Assert.Null(m.FindLinkDataForKey("L0"));
        Assert.NotSame(l2, m.FindLinkDataForKey("L2"));   // a copy is added
        Assert.Equal(2, m.LinkDataSource.Count());
    }

    [Fact]
    public void CopyNodeAndLinkDataDropsGroupAndIsIndependent()
    {
        var m = new GModel {
            NodeDataSource = new List<NodeData> { new() { Key = "G", IsGroup = true }, new() { Key = "A", Group = "G", Text = "a" } },
        };
        var a = m.FindNodeDataForKey("A");
        // The copy is a separate object with the same Text, but without the group key unless
        // CopiesGroupKeyOfNodeData is set.
        var copy = m.CopyNodeData(a);
        Assert.NotSame(a, copy);
        Assert.Equal("a", copy.Text);
        Assert.Null(copy.Group);           // CopiesGroupKeyOfNodeData is false by default
        Assert.Equal("G", a.Group);
        m.CopiesGroupKeyOfNodeData = true;
        Assert.Equal("G", m.CopyNodeData(a).Group);

        var l = new LinkData { From = "A", To = "G", Text = "x" };
        // A copied link keeps its Text but has no From or To.
        var lc = m.CopyLinkData(l);
        Assert.NotSame(l, lc);
        Assert.Equal(((string)null, (string)null, "x"), (lc.From, lc.To, lc.Text));   // the copy is not connected

        var t = new TModel { NodeDataSource = new List<TNode> { new() { Key = "R" }, new() { Key = "K", Parent = "R" } } };
        var k = t.FindNodeDataForKey("K");
        // The tree model drops the parent key from a copy in the same way, while the original
        // keeps "R".
        Assert.Null(t.CopyNodeData(k).Parent);   // CopiesParentKeyOfNodeData is false by default
        Assert.Equal("R", t.GetParentKeyForNodeData(k));
    }

    [Fact]
    public void TreeModelParentKeyChangesAreRaisedAndFollowed()
    {
        var t = new TModel { NodeDataSource = new List<TNode> { new() { Key = "R" }, new() { Key = "K", Parent = "R" } } };
        var changes = new List<ChangedEvent>();
        t.Changed += (s, e) => changes.Add(e);
        var k = t.FindNodeDataForKey("K");
        // "X" names no node in the model, yet the parent key is still set and the change is
        // raised.
        t.SetParentKeyForNodeData(k, "X");
        Assert.Equal("X", k.Parent);
        Assert.Contains(changes, e => e.ModelChange == ModelChangeType.NodeParentKey && (string)e.OldValue == "R" && (string)e.NewValue == "X");
        t.Set(k, "Parent", "R");   // Set routes the parent property to the model
        Assert.Equal("R", t.GetParentKeyForNodeData(k));
        // Both the direct call and the Set call raised a NodeParentKey event.
        Assert.Equal(2, changes.Count(e => e.ModelChange == ModelChangeType.NodeParentKey));

        // a diagram shows the tree: a link from the parent to the child
        var d = H.Headless();
        // A diagram showing a tree model makes one link from each parent to its child.
        d.Model = t;
        d.DoUpdate();
        var link = Assert.Single(d.Links);
        Assert.Equal("R", ((TNode)link.FromNode.Data).Key);
        Assert.Equal("K", ((TNode)link.ToNode.Data).Key);
        // Clearing K's parent inside a model transaction removes that link at the next update.
        t.Commit(mm => t.SetParentKeyForNodeData(k, null), "unparent");
        d.DoUpdate();
        Assert.Empty(d.Links);
    }
}
