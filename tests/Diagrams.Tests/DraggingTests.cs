using Northwoods.Go;
using Xunit;

namespace Diagrams.Tests;

/// <summary>Pointer and key input as a host fills it in (host.md section 4), without a window.</summary>
internal static class Gesture
{
    private static InputEvent Begin(Diagram d, string type, Point doc, int mods)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var e = d.LastInput;
        e.Diagram = d;
        e.TargetDiagram = d;
        e.EventType = type;
        e.DocumentPoint = doc;
        e.ViewPoint = d.TransformDocToView(doc);
        e.Modifiers = mods;
        e.Button = 0;
        e.Buttons = type == "pointerup" ? 0 : 1;
        e.Down = type == "pointerdown";
        e.Up = type == "pointerup";
        e.ClickCount = type == "pointermove" ? 0 : 1;
        e.Timestamp = (type == "pointerdown" ? DateTime.Now : d.FirstInput.Timestamp.AddMilliseconds(300));
        e.Handled = false;
        e.Bubbles = false;
        return e;
    }

    public static void Down(Diagram d, Point p, int mods = 0)
    {
        Begin(d, "pointerdown", p, mods);
        d.FirstInput = d.LastInput.Clone(d.FirstInput);
        d.CurrentTool.DoMouseDown();
    }

    public static void Move(Diagram d, Point p, int mods = 0)
    {
        Begin(d, "pointermove", p, mods);
        d.CurrentTool.DoMouseMove();
    }

    public static void Up(Diagram d, Point p, int mods = 0)
    {
        Begin(d, "pointerup", p, mods);
        d.CurrentTool.DoMouseUp();
    }

    /// <summary>Press at <paramref name="from"/>, move in two steps and release at <paramref name="to"/>.</summary>
    public static void Drag(Diagram d, Point from, Point to, int mods = 0)
    {
        Down(d, from, mods);
        Move(d, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), mods);
        Move(d, to, mods);
        Up(d, to, mods);
        d.DoUpdate();
    }

    public static void Key(Diagram d, string key, int mods = 0)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var e = d.LastInput;
        e.EventType = "keydown";
        e.Key = key;
        e.Modifiers = mods;
        e.Timestamp = DateTime.Now;
        e.Handled = false;
        d.CurrentTool.DoKeyDown();
        d.DoUpdate();
    }
}

// Job 31: the dragging tool.
public class DraggingTests
{
    [Fact]
    public void DragMovesTheNodeAndItsData()
    {
        var d = ViewportTests.Grid(("A", 0, 0), ("B", 200, 0));
        Gesture.Drag(d, new Point(25, 25), new Point(125, 75));
        var a = d.FindNodeForKey("A");
        Assert.Equal(new Point(100, 50), a.Location);
        Assert.Equal(new Point(100, 50), ((NodeData)a.Data).Location);
        Assert.Equal(new Point(200, 0), d.FindNodeForKey("B").Location);
        Assert.Equal(new[] { a }, d.Selection);
    }

    [Fact]
    public void GridSnappingLandsOnTheGrid()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        d.ToolManager.DraggingTool.DragOptions = new DraggingOptions { IsGridSnapEnabled = true, GridSnapCellSize = new Size(40, 40) };
        Gesture.Drag(d, new Point(25, 25), new Point(58, 43));
        Assert.Equal(new Point(40, 0), d.FindNodeForKey("A").Location);
    }

    [Fact]
    public void ControlDragAddsACopy()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        Gesture.Drag(d, new Point(25, 25), new Point(125, 75), mods: 1);
        var m = (GModel)d.Model;
        Assert.Equal(2, m.NodeDataSource.Count());
        Assert.Equal(new Point(0, 0), d.FindNodeForKey("A").Location);
        var copy = d.Nodes.Single(n => n.Key as string != "A");
        Assert.Equal(new Point(100, 50), copy.Location);
        Assert.Equal(new[] { copy }, d.Selection);
    }

    [Fact]
    public void EscapeOrReleasingControlChangesTheDrag()
    {
        // Escape cancels: the node goes back
        var d = ViewportTests.Grid(("A", 0, 0));
        Gesture.Down(d, new Point(25, 25));
        Gesture.Move(d, new Point(125, 75));
        Gesture.Key(d, "ESCAPE");
        Gesture.Up(d, new Point(125, 75));
        d.DoUpdate();
        Assert.Equal(new Point(0, 0), d.FindNodeForKey("A").Location);
        Assert.Same(d.ToolManager, d.CurrentTool);

        // Control let go before the release: a move, not a copy
        Gesture.Down(d, new Point(25, 25), 1);
        Gesture.Move(d, new Point(75, 25), 1);
        Gesture.Move(d, new Point(125, 75), 0);
        Gesture.Up(d, new Point(125, 75), 0);
        d.DoUpdate();
        Assert.Single(d.Nodes);
        Assert.Equal(new Point(100, 50), d.FindNodeForKey("A").Location);
    }
}
