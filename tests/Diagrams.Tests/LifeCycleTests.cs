using Northwoods.Go;
using Northwoods.Go.Models;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Diagrams.Tests;

// Job 1: diagram life cycle.
public class LifeCycleTests
{
    [Fact]
    public void UpdateNeedsViewSizeThenClearEmptiesDiagramAndModel()
    {
        var d = new Diagram();
        d.AnimationManager.IsEnabled = false;
        var m = H.Graph("A", "B");
        d.Model = m;
        d.DoUpdate();
        var a = d.FindNodeForKey("A");
        Assert.NotNull(a);
        Assert.False(a.Location.IsReal());   // no view size and no host: nothing is laid out

        d.ViewSize = new Size(300, 200);
        d.DoUpdate();
        Assert.Equal(new Point(0, 0), a.Location);
        Assert.True(d.FindNodeForKey("B").Location.X > 0);
        Assert.Equal(new Size(300, 200), d.ViewportBounds.Size);

        d.Clear();
        Assert.Empty(d.Nodes);
        Assert.Empty(m.NodeDataSource);
    }

    [AvaloniaFact]
    public void RequestUpdateRunsOnTheNextFrame()
    {
        var d = H.Headless();
        d.Model = H.Graph("A");
        d.RequestUpdate();
        var a = d.FindNodeForKey("A");
        Assert.False(a.Location.IsReal());
        global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(a.Location.IsReal());
    }

    [Fact]
    public void CommitRecordsOneTransactionAndRollsBackOnError()
    {
        var d = H.Headless();
        var m = H.Graph("A");
        d.Model = m;
        d.DoUpdate();
        d.UndoManager.IsEnabled = true;
        d.Commit(x => m.Set(m.FindNodeDataForKey("A"), "Color", "red"), "color");
        Assert.Equal("red", ((NodeData)m.FindNodeDataForKey("A")).Color);
        Assert.Equal("color", d.UndoManager.History.Single().Name);
        Assert.Throws<InvalidOperationException>(() =>
            d.Commit(x => { m.Set(m.FindNodeDataForKey("A"), "Color", "green"); throw new InvalidOperationException(); }, "bad"));
        Assert.Equal("red", ((NodeData)m.FindNodeDataForKey("A")).Color);
        Assert.False(d.UndoManager.IsInTransaction);
        Assert.Single(d.UndoManager.History);
        d.UndoManager.Undo();
        Assert.Equal("lightblue", ((NodeData)m.FindNodeDataForKey("A")).Color);
    }

    [Theory]
    [InlineData("IsReadOnly")]
    [InlineData("IsModelReadOnly")]
    [InlineData("AllowDelete")]
    public void SwitchesForbidDeleting(string which)
    {
        var d = H.Headless();
        d.Model = H.Graph("A");
        d.DoUpdate();
        d.Select(d.FindNodeForKey("A"));
        Assert.True(d.CommandHandler.CanDeleteSelection());
        switch (which)
        {
            case "IsReadOnly": d.IsReadOnly = true; break;
            case "IsModelReadOnly": d.IsModelReadOnly = true; break;
            case "AllowDelete": d.AllowDelete = false; break;
        }
        Assert.False(d.CommandHandler.CanDeleteSelection());
    }
}
