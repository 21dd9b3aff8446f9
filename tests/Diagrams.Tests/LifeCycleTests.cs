/*
 * Checks when a diagram updates, how Clear and Commit affect diagram and model, and how the
 * switches IsEnabled, AllowSelect, AllowMove, IsReadOnly, IsModelReadOnly and AllowDelete gate
 * clicks, drags and deletion. The Avalonia tests host the diagram in a headless window and call
 * Dispatcher.UIThread.RunJobs to let queued frames and input handling finish before asserting.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Northwoods.Go;
using Northwoods.Go.Avalonia;
using Northwoods.Go.Models;
using Xunit;
using Point = Northwoods.Go.Point;
using Size = Northwoods.Go.Size;

namespace Diagrams.Tests;

// Diagram life cycle.
public class LifeCycleTests
{
    [Fact]
    public void UpdateNeedsViewSizeThenClearEmptiesDiagramAndModel()
    {
        // Unlike H.Headless, this diagram has no ViewSize, so its first update cannot lay anything
        // out.
        var d = new Diagram();
        d.AnimationManager.IsEnabled = false;
        var m = H.Graph("A", "B");
        d.Model = m;
        d.DoUpdate();
        var a = d.FindNodeForKey("A");
        Assert.NotNull(a);
        Assert.False(a.Location.IsReal());   // no view size and no host: nothing is laid out

        // Once the view has a size, the next DoUpdate lays out: A at the origin and B to its
        // right.
        d.ViewSize = new Size(300, 200);
        d.DoUpdate();
        Assert.Equal(new Point(0, 0), a.Location);
        Assert.True(d.FindNodeForKey("B").Location.X > 0);
        Assert.Equal(new Size(300, 200), d.ViewportBounds.Size);

        // Clear empties the model's NodeDataSource as well as the diagram's nodes.
        d.Clear();
        Assert.Empty(d.Nodes);
        Assert.Empty(m.NodeDataSource);
    }

    [AvaloniaFact]
    public void RequestUpdateRunsOnTheNextFrame()
    {
        var d = H.Headless();
        d.Model = H.Graph("A");
        // RequestUpdate only schedules the update; nothing is laid out until the dispatcher runs
        // its jobs.
        d.RequestUpdate();
        var a = d.FindNodeForKey("A");
        Assert.False(a.Location.IsReal());
        Dispatcher.UIThread.RunJobs();
        Assert.True(a.Location.IsReal());
    }

    [Fact]
    public void CommitRecordsOneTransactionAndRollsBackOnError()
    {
        var d = H.Headless();
        var m = H.Graph("A");
        d.Model = m;
        d.DoUpdate();
        // The undo manager is turned on only after the initial load, so the history holds nothing
        // but the commits below.
        d.UndoManager.IsEnabled = true;
        // Commit wraps the change in one transaction named "color", which becomes the single
        // history entry.
        d.Commit(x => m.Set(m.FindNodeDataForKey("A"), "Color", "red"), "color");
        Assert.Equal("red", ((NodeData)m.FindNodeDataForKey("A")).Color);
        Assert.Equal("color", d.UndoManager.History.Single().Name);
        // The exception leaves Commit, the change to green is rolled back, the transaction is
        // closed and no second history entry is recorded.
        Assert.Throws<InvalidOperationException>(() =>
            d.Commit(x => { m.Set(m.FindNodeDataForKey("A"), "Color", "green"); throw new InvalidOperationException(); }, "bad"));
        Assert.Equal("red", ((NodeData)m.FindNodeDataForKey("A")).Color);
        Assert.False(d.UndoManager.IsInTransaction);
        Assert.Single(d.UndoManager.History);
    }

    // The user's clicks and drags, through the host control, as the diagram's switches allow them.
    [AvaloniaTheory]
    [InlineData(null, true, true)]
    [InlineData("IsEnabled", false, false)]
    [InlineData("AllowSelect", false, false)]
    [InlineData("AllowMove", true, false)]
    [InlineData("IsReadOnly", true, false)]
    public void SwitchesGateTheUsersClicksAndDrags(string? off, bool selects, bool moves)
    {
        // No ViewSize is given here; the hosting window supplies the view size.
        var d = new Diagram { NodeTemplate = LayoutTests.Square() };
        d.AnimationManager.IsEnabled = false;
        d.Model = new GModel { NodeDataSource = new List<NodeData> { new() { Key = "A", Location = new Point(0, 0) } } };
        var win = new Window { Width = 400, Height = 300, Content = new DiagramControl(d) };
        win.Show();
        try
        {
            // Let the window's first layout and render finish before sending input, so the node
            // has a place on screen.
            Dispatcher.UIThread.RunJobs();
            switch (off)
            {
                case "IsEnabled": d.IsEnabled = false; break;
                case "AllowSelect": d.AllowSelect = false; break;
                case "AllowMove": d.AllowMove = false; break;
                case "IsReadOnly": d.IsReadOnly = true; break;
            }
            // Maps a document point to window coordinates: first into the view through the
            // diagram's transform, then from the control to the window.
            global::Avalonia.Point At(double x, double y)
            {
                var v = d.TransformDocToView(new Point(x, y));
                return global::Avalonia.VisualExtensions.TranslatePoint(d.Control!, new global::Avalonia.Point(v.X, v.Y), win)!.Value;
            }
            // (15,15) is the centre of the 30-square node at the origin.
            win.MouseDown(At(15, 15), MouseButton.Left);
            win.MouseUp(At(15, 15), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            // Turning off IsEnabled or AllowSelect blocks selection; AllowMove false and
            // IsReadOnly still let the click select.
            Assert.Equal(selects, d.FindNodeForKey("A").IsSelected);

            // The drag starts from an unselected node, so the earlier click does not affect it.
            d.ClearSelection();
            win.MouseDown(At(15, 15), MouseButton.Left);
            // Four steps of (10,5) add up to (40,20); the final position (55,35) is the start
            // point plus that offset.
            for (var i = 1; i <= 4; i++) win.MouseMove(At(15 + 10 * i, 15 + 5 * i), RawInputModifiers.LeftMouseButton);
            win.MouseUp(At(55, 35), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(moves ? new Point(40, 20) : new Point(0, 0), d.FindNodeForKey("A").Location);
        }
        finally
        {
            // The window is closed even when an assertion fails.
            win.Close();
        }
    }

    [Theory]
    [InlineData("IsModelReadOnly")]
    [InlineData("AllowDelete")]
    public void SwitchesForbidDeleting(string which)
    {
        var d = H.Headless();
        d.Model = H.Graph("A");
        d.DoUpdate();
        d.Select(d.FindNodeForKey("A"));
        // Deletion is allowed before either switch is set, so the assertion that follows shows the
        // switch alone forbids it.
        Assert.True(d.CommandHandler.CanDeleteSelection());
        if (which == "IsModelReadOnly") d.IsModelReadOnly = true;
        else d.AllowDelete = false;
        Assert.False(d.CommandHandler.CanDeleteSelection());
    }
}
