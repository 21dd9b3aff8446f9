using Northwoods.Go;
using Xunit;

namespace Diagrams.Tests;

// Input dispatch and the dragging tool, without a window.
public class DraggingTests
{
    [Fact]
    public void GridSnappingLandsOnTheGrid()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        d.ToolManager.DraggingTool.DragOptions = new DraggingOptions { IsGridSnapEnabled = true, GridSnapCellSize = new Size(40, 40) };
        In.Drag(d, 25, 25, 58, 43);
        d.DoUpdate();
        Assert.Equal(new Point(40, 0), d.FindNodeForKey("A").Location);
        // not in real time: the node follows the pointer and snaps on release
        d.ToolManager.DraggingTool.IsGridSnapRealtime = false;
        In.Down(d, 60, 20);
        In.Move(d, 90, 40);
        In.Move(d, 110, 70);
        Assert.Equal(new Point(90, 50), d.FindNodeForKey("A").Location);
        In.Up(d, 110, 70);
        Assert.Equal(new Point(80, 40), d.FindNodeForKey("A").Location);
    }

    [Fact]
    public void ControlDragAddsACopy()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        In.Drag(d, 25, 25, 125, 75, ctrl: true);
        d.DoUpdate();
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
        In.Down(d, 25, 25);
        In.Move(d, 125, 75);
        In.Key(d, "ESCAPE");
        In.Up(d, 125, 75);
        d.DoUpdate();
        Assert.Equal(new Point(0, 0), d.FindNodeForKey("A").Location);
        Assert.Same(d.ToolManager, d.CurrentTool);

        // Control let go before the release: a move, not a copy
        In.Down(d, 25, 25, ctrl: true);
        In.Move(d, 75, 25, ctrl: true);
        In.Move(d, 125, 75);
        In.Up(d, 125, 75);
        d.DoUpdate();
        Assert.Single(d.Nodes);
        Assert.Equal(new Point(100, 50), d.FindNodeForKey("A").Location);
    }

    // Each gesture starts the first tool of its list that can start.
    [Fact]
    public void ToolListsPickTheToolForTheGesture()
    {
        var d = ViewportTests.Grid(("A", 0, 0));
        // a click on a node: the mouse-up list selects it
        In.Down(d, 25, 25);
        Assert.Same(d.ToolManager, d.CurrentTool);
        In.Up(d, 25, 25);
        Assert.True(d.FindNodeForKey("A").IsSelected);
        // pressing on a node and moving: the dragging tool
        In.Down(d, 25, 25);
        In.Move(d, 40, 40);
        Assert.Same(d.ToolManager.DraggingTool, d.CurrentTool);
        In.Up(d, 40, 40);
        Assert.Same(d.ToolManager, d.CurrentTool);
        // pressing on the background and moving after a pause: the rubber band
        In.Down(d, 200, 200);
        In.Move(d, 250, 250);
        Assert.Same(d.ToolManager.DragSelectingTool, d.CurrentTool);
        In.Up(d, 250, 250);
        Assert.Empty(d.Selection);
        // a tool put first in the mouse-down list gets the press
        var mine = new FirstTool();
        d.ToolManager.MouseDownTools.Insert(0, mine);
        In.Down(d, 200, 200);
        Assert.Same(mine, d.CurrentTool);
        In.Up(d, 200, 200);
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

    // The wheel scrolls or zooms as ToolManager.MouseWheelBehavior and the Control key say.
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
