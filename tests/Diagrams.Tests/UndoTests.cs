/*
 * Exercises the undo manager of a headless diagram over a two-node graph. Moves, rollbacks, nested
 * transactions, and model list and key edits are made, then undone and redone. Each test checks
 * that the node, its model data and the modified flag stay in step. Make builds the fixture and
 * waits until the diagram counts as unmodified, since the IsModified assertions compare against
 * that state.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

public class UndoTests
{
    static (Diagram, GModel) Make()
    {
        var d = H.Headless();
        // The two-way Location binding is why moving the node also changes the model data checked
        // below.
        d.NodeTemplate = new Node("Auto").BindTwoWay("Location").Add(new Shape("Rectangle") { Width = 40, Height = 30 });
        var m = H.Graph("A", "B");
        m.FindNodeDataForKey("A").Location = new Point(0, 0);
        m.FindNodeDataForKey("B").Location = new Point(100, 0);
        d.Model = m;
        d.UndoManager.IsEnabled = true;   // the new model takes the old model's undo settings, so enable it after
        d.DoUpdate();
        // after the initial layout the diagram counts as unmodified; headless, that is done on a
        // 1 ms timer on another thread, so wait for it before changing anything
        Assert.True(SpinWait.SpinUntil(() => !d.IsModified, 5000));
        return (d, m);
    }

    [Fact]
    public void UndoAndRedoAMoveOfANodeAndIsModified()
    {
        var (d, m) = Make();
        var a = d.FindNodeForKey("A");
        var um = d.UndoManager;
        Assert.False(d.IsModified);
        Assert.False(um.CanUndo());

        // Commit wraps the move in one named transaction, giving a single history entry at index
        // 0.
        d.Commit(dd => a.Move(30, 40), "move");
        Assert.True(d.IsModified);
        Assert.Equal(new Point(30, 40), a.Location);
        Assert.Equal(new Point(30, 40), m.FindNodeDataForKey("A").Location);
        var t = Assert.Single(um.History);
        Assert.Equal("move", t.Name);
        Assert.Equal(0, um.HistoryIndex);

        um.Undo();
        // Position is read only after DoUpdate, once the undone Location has been applied to the
        // node's layout.
        d.DoUpdate();
        Assert.Equal(new Point(0, 0), a.Location);
        Assert.Equal(new Point(0, 0), a.Position);
        Assert.Equal(new Point(0, 0), m.FindNodeDataForKey("A").Location);
        Assert.False(d.IsModified);     // back where it was last saved
        Assert.True(um.CanRedo());
        Thread.Sleep(50);               // let the 1 ms "unmodified" timer of the undo run before the redo

        um.Redo();
        d.DoUpdate();
        Assert.Equal(new Point(30, 40), a.Location);
        Assert.Equal(new Point(30, 40), a.Position);
        Assert.Equal(new Point(30, 40), m.FindNodeDataForKey("A").Location);
        Assert.True(d.IsModified);

        // a new transaction after an undo drops the redoable tail
        um.Undo();
        d.Commit(dd => d.FindNodeForKey("B").Move(200, 0), "move B");
        Assert.Equal(new[] { "move B" }, um.History.Select(h => h.Name));
        Assert.False(um.CanRedo());

        // a history emptied by a zero length takes its index with it
        um.MaxHistoryLength = 0;
        d.Commit(dd => a.Move(60, 0), "dropped");
        Assert.Empty(um.History);
        um.MaxHistoryLength = 999;
        d.Commit(dd => a.Move(90, 0), "kept");
        Assert.Equal(0, um.HistoryIndex);
        Assert.True(um.CanUndo());
        // Only "kept" is in the history, so undoing it returns A to (60, 0), where the dropped
        // move left it, and not to its earlier place.
        um.Undo();
        Assert.Equal(new Point(60, 0), a.Location);
    }

    [Fact]
    public void RollbackRestoresAndRecordsNothing()
    {
        var (d, m) = Make();
        var um = d.UndoManager;
        var b = m.FindNodeDataForKey("B");
        // Only the outermost start returns true; the nested test below shows inner starts
        // returning false.
        Assert.True(d.StartTransaction("edit"));
        d.FindNodeForKey("A").Move(50, 50);
        m.Set(b, "Color", "red");
        m.AddNodeData(new NodeData { Key = "C" });
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        Assert.True(d.IsModified);        // an open transaction counts as modified
        Assert.False(um.CanUndo());       // no undo inside a transaction
        // Rolling back the outermost transaction undoes every change made in it: the move, the
        // property set and both added data objects. It records no history.
        Assert.True(d.RollbackTransaction());
        d.DoUpdate();

        Assert.Equal(new Point(0, 0), d.FindNodeForKey("A").Location);
        Assert.Equal("lightblue", b.Color);
        Assert.Null(m.FindNodeDataForKey("C"));
        Assert.Empty(m.LinkDataSource);
        Assert.Null(d.FindNodeForKey("C"));
        Assert.Empty(d.Links);
        Assert.Empty(um.History);
        Assert.False(um.IsInTransaction);
        Assert.False(d.IsModified);
    }

    [Fact]
    public void NestedTransactionsCommitOnceAndNestedRollbackUndoesOnlyItsPart()
    {
        var (d, m) = Make();
        var um = d.UndoManager;
        var a = m.FindNodeDataForKey("A");
        Assert.True(d.StartTransaction("outer"));
        m.Set(a, "Text", "one");
        // A nested start returns false and pushes its name onto NestedTransactionNames, outermost
        // first.
        Assert.False(d.StartTransaction("inner"));
        Assert.Equal(new[] { "outer", "inner" }, um.NestedTransactionNames);
        m.Set(a, "Color", "red");
        Assert.False(d.RollbackTransaction());   // inner: only its change goes
        Assert.Equal(("one", "lightblue"), (a.Text, a.Color));
        Assert.False(d.StartTransaction("inner2"));
        m.RemoveNodeData(m.FindNodeDataForKey("B"));
        // Committing an inner transaction adds nothing to the history. Its removal of B stays part
        // of the outer transaction until the outer commit.
        Assert.False(d.CommitTransaction("inner2"));
        Assert.Empty(um.History);
        Assert.True(d.CommitTransaction());       // an unnamed commit takes the outer name
        Assert.Equal("outer", Assert.Single(um.History).Name);

        // Undoing the single outer entry reverts both the Text change and the removal committed by
        // the inner transaction.
        um.Undo();
        Assert.Equal("A", a.Text);
        Assert.NotNull(m.FindNodeDataForKey("B"));
        um.Redo();
        Assert.Equal("one", a.Text);
        Assert.Null(m.FindNodeDataForKey("B"));
    }

    [Fact]
    public void ListAndKeyChangesAreUndone()
    {
        var (d, m) = Make();
        var um = d.UndoManager;
        var a = m.FindNodeDataForKey("A");
        var l = new LinkData { Key = "L", From = "A", To = "B" };
        // One Commit becomes one undoable step covering all its edits. Items goes from empty to
        // ["w", "x"] here.
        m.Commit(mm => { m.AddLinkData(l); m.AddListItem(a.Items, "x"); m.InsertListItem(a.Items, 0, "w"); }, "add");
        // Removing index 0 after the re-keys leaves ["x"]. Lookups then find the same data objects
        // under the keys Z and M.
        m.Commit(mm => { m.SetKeyForNodeData(a, "Z"); m.SetKeyForLinkData(l, "M"); m.RemoveListItem(a.Items, 0); }, "rekey");
        Assert.Same(a, m.FindNodeDataForKey("Z"));
        Assert.Equal(new[] { "x" }, a.Items);

        um.Undo();
        Assert.Same(a, m.FindNodeDataForKey("A"));
        Assert.Null(m.FindNodeDataForKey("Z"));
        Assert.Same(l, m.FindLinkDataForKey("L"));
        Assert.Null(m.FindLinkDataForKey("M"));
        Assert.Equal(new[] { "w", "x" }, a.Items);
        um.Undo();
        Assert.Empty(a.Items);
        Assert.Null(m.FindLinkDataForKey("L"));
        // The two redos replay "add" and then "rekey", in that order.
        um.Redo();
        um.Redo();
        Assert.Same(a, m.FindNodeDataForKey("Z"));
        Assert.Same(l, m.FindLinkDataForKey("M"));
        Assert.Equal(new[] { "x" }, a.Items);
    }
}
