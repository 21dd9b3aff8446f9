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

// Jobs 30 (input dispatch), 31 (dragging tool), without a window.
public class DraggingTests
{
    [Fact]
    public void GridSnappingLandsOnTheGrid()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        d.ToolManager.DraggingTool.DragOptions = new DraggingOptions { IsGridSnapEnabled = true, GridSnapCellSize = new Size(40, 40) };
        Gesture.Drag(d, new Point(25, 25), new Point(58, 43));
        Assert.Equal(new Point(40, 0), d.FindNodeForKey("A").Location);
        // not in real time: the node follows the pointer and snaps on release
        d.ToolManager.DraggingTool.IsGridSnapRealtime = false;
        Gesture.Down(d, new Point(60, 20));
        Gesture.Move(d, new Point(90, 40));
        Gesture.Move(d, new Point(110, 70));
        Assert.Equal(new Point(90, 50), d.FindNodeForKey("A").Location);
        Gesture.Up(d, new Point(110, 70));
        Assert.Equal(new Point(80, 40), d.FindNodeForKey("A").Location);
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

    // Job 30: each gesture starts the first tool of its list that can start.
    [Fact]
    public void ToolListsPickTheToolForTheGesture()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        // a click on a node: the mouse-up list selects it
        Gesture.Down(d, new Point(25, 25));
        Assert.Same(d.ToolManager, d.CurrentTool);
        Gesture.Up(d, new Point(25, 25));
        Assert.True(d.FindNodeForKey("A").IsSelected);
        // pressing on a node and moving: the dragging tool
        Gesture.Down(d, new Point(25, 25));
        Gesture.Move(d, new Point(40, 40));
        Assert.Same(d.ToolManager.DraggingTool, d.CurrentTool);
        Gesture.Up(d, new Point(40, 40));
        Assert.Same(d.ToolManager, d.CurrentTool);
        // pressing on the background and moving after a pause: the rubber band
        Gesture.Down(d, new Point(200, 200));
        Gesture.Move(d, new Point(250, 250));
        Assert.Same(d.ToolManager.DragSelectingTool, d.CurrentTool);
        Gesture.Up(d, new Point(250, 250));
        Assert.Empty(d.Selection);
        // a tool put first in the mouse-down list gets the press
        var mine = new FirstTool();
        d.ToolManager.MouseDownTools.Insert(0, mine);
        Gesture.Down(d, new Point(200, 200));
        Assert.Same(mine, d.CurrentTool);
        Gesture.Up(d, new Point(200, 200));
        Assert.Equal(2, mine.Calls);
        Assert.Same(d.ToolManager, d.CurrentTool);
    }

    private class FirstTool : Northwoods.Go.Tools.Tool
    {
        public int Calls;
        public override bool CanStart() => true;
        public override void DoMouseDown() => Calls++;
        public override void DoMouseUp() { Calls++; StopTool(); }
    }

    // Job 30: the wheel scrolls or zooms as ToolManager.MouseWheelBehavior and the Control key say.
    [Theory]
    [InlineData(Northwoods.Go.Tools.WheelMode.Zoom, 0, "zoom")]
    [InlineData(Northwoods.Go.Tools.WheelMode.Zoom, 4, "scroll")]
    [InlineData(Northwoods.Go.Tools.WheelMode.None, 1, "none")]
    public void WheelScrollsOrZooms(Northwoods.Go.Tools.WheelMode mode, int mods, string result)
    {
        var d = ViewportTests.Grid(("A", 0, 0), ("B", 1000, 800));
        d.ToolManager.MouseWheelBehavior = mode;
        var pos = d.Position;
        var e = d.LastInput;
        e.EventType = "wheel";
        e.ViewPoint = new Point(200, 150);
        e.DocumentPoint = d.TransformViewToDoc(e.ViewPoint);
        e.Modifiers = mods;
        e.Delta = -1;
        d.CurrentTool.DoMouseWheel();
        Assert.Equal(result == "zoom" ? 1 / 1.05 : 1, d.Scale, 6);
        if (result == "scroll") Assert.NotEqual(pos, d.Position);
        else if (result == "none") Assert.Equal(pos, d.Position);
    }
}
