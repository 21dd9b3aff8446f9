using Northwoods.Go;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Xunit;

namespace Diagrams.Tests;

/// <summary>
/// Fills the diagram's LastInput as the host control (src/Avalonia/DiagramControl.cs) does, then calls the
/// diagram's Do* methods. Points are in document coordinates. Each event is 200 ms (or ms) after the previous one.
/// </summary>
internal static class In
{
    private static InputEvent Begin(Diagram d, string type, double x, double y, int mods, int ms = 200)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var ev = d.LastInput;
        ev.Diagram = d;
        ev.TargetDiagram = d;
        ev.Event = null;
        ev.EventType = type;
        ev.DocumentPoint = new Point(x, y);
        ev.ViewPoint = d.TransformDocToView(ev.DocumentPoint);
        ev.Modifiers = mods;
        ev.Button = 0;
        ev.Buttons = 0;
        ev.Key = "";
        ev.Down = false;
        ev.Up = false;
        ev.ClickCount = 0;
        ev.Delta = 0;
        var now = DateTime.Now;
        var prev = d.PreviousInput.Timestamp.AddMilliseconds(ms);
        ev.Timestamp = ms < 200 || prev > now ? prev : now;
        ev.Handled = false;
        ev.Bubbles = false;
        return ev;
    }

    private static int Mods(bool ctrl, bool shift, bool alt) => (ctrl ? 1 : 0) | (alt ? 2 : 0) | (shift ? 4 : 0);
    private static int Mask(int button) => button == 0 ? 1 : button == 2 ? 2 : 4;

    /// <summary>button: 0 left, 1 middle, 2 right.</summary>
    public static void Down(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false, bool alt = false)
    {
        var ev = Begin(d, "pointerdown", x, y, Mods(ctrl, shift, alt));
        ev.Button = button;
        ev.Buttons = Mask(button);
        ev.Down = true;
        ev.ClickCount = clicks;
        d.FirstInput = ev.Clone(d.FirstInput);
        d.DoMouseDown();
    }

    /// <summary>A move with the given button held, or with none (button -1).</summary>
    public static void Move(Diagram d, double x, double y, int button = 0, bool ctrl = false, bool shift = false, bool alt = false, int ms = 200)
    {
        var ev = Begin(d, "pointermove", x, y, Mods(ctrl, shift, alt), ms);
        ev.Buttons = button < 0 ? 0 : Mask(button);
        d.IsMouseOverDiagram = true;
        d.DoMouseMove();
    }

    public static void Up(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false, bool alt = false, int ms = 200)
    {
        var ev = Begin(d, "pointerup", x, y, Mods(ctrl, shift, alt), ms);
        ev.Button = button;
        ev.Buttons = 0;
        ev.Up = true;
        ev.ClickCount = clicks;
        d.DoMouseUp();
    }

    public static void Click(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false)
    {
        Down(d, x, y, button, clicks, ctrl, shift);
        Up(d, x, y, button, clicks, ctrl, shift);
    }

    /// <summary>
    /// Press at the first point, move 3 units towards the second (just beyond the DragSize), then through the steps to it,
    /// release there; ms between events.
    /// </summary>
    public static void Drag(Diagram d, double x1, double y1, double x2, double y2, int button = 0, int steps = 4, bool ctrl = false, bool shift = false, int ms = 200)
    {
        Down(d, x1, y1, button, 1, ctrl, shift);
        var f = 3 / Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        Move(d, x1 + (x2 - x1) * f, y1 + (y2 - y1) * f, button, ctrl, shift, ms: ms);
        for (var i = 1; i <= steps; i++)
            Move(d, x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, button, ctrl, shift, ms: ms);
        Up(d, x2, y2, button, 1, ctrl, shift, ms: ms);
    }

    public static void Key(Diagram d, string key, bool ctrl = false, bool shift = false, bool alt = false)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var ev = d.LastInput;
        ev.Diagram = d;
        ev.TargetDiagram = d;
        ev.Event = null;
        ev.EventType = "keydown";
        ev.Key = key;
        ev.Modifiers = Mods(ctrl, shift, alt);
        ev.Down = true;
        ev.Up = false;
        ev.Timestamp = DateTime.Now;
        ev.Handled = false;
        ev.Bubbles = false;
        d.DoKeyDown();
    }
}

// Jobs 26, 32-40: selection and adornments, and the standard tools driven through input events.
public class ToolTests
{
    // Nodes 60x40 whose Location (top-left) is bound two-way; node i at (i * 100, 0) unless placed.
    private static Diagram Make(params string[] keys) => CommandTests.Make(keys);
    private static GModel M(Diagram d) => (GModel)d.Model;
    private static Node N(Diagram d, string key) => d.FindNodeForKey(key);
    private static string[] Keys(IEnumerable<Part> parts) => parts.Select(p => (string)p.Key).OrderBy(k => k).ToArray();

    // Adornments made while updating are measured in the frame that update requests, which a host runs next.
    private static void Frames(Diagram d)
    {
        d.DoUpdate();
        d.DoUpdate();
    }

    // ---- job 26 ----

    [Fact]
    public void SelectionAdornmentFollowsIsSelectedAndCustomAdornmentsAreKeptByCategory()
    {
        var d = Make("A", "B");
        var a = N(d, "A");
        d.Select(a);
        Frames(d);
        var sel = a.FindAdornment("Selection");
        Assert.NotNull(sel);
        Assert.Same(a, sel.AdornedPart);
        Assert.Equal("Adornment", sel.Layer.Name);
        Assert.True(sel.ActualBounds.Contains(a.ActualBounds));
        d.Select(N(d, "B"));
        d.DoUpdate();
        Assert.Null(a.FindAdornment("Selection"));
        Assert.Null(sel.Diagram);
        Assert.NotNull(N(d, "B").FindAdornment("Selection"));

        a.SelectionAdorned = false;
        d.Select(a);
        d.DoUpdate();
        Assert.True(a.IsSelected);
        Assert.Null(a.FindAdornment("Selection"));

        var mark = new Adornment("Auto") { Category = "Mark" }
            .Add(new Shape("Circle") { Fill = null, Stroke = "red" }, new Placeholder { Padding = 4 });
        mark.AdornedElement = a;                  // adds it to A under its Category
        Assert.Same(mark, a.FindAdornment("Mark"));
        Frames(d);
        Assert.Same(d, mark.Diagram);
        Assert.True(mark.ActualBounds.Contains(a.ActualBounds));
        var other = new Adornment("Auto").Add(new Shape("Rectangle"));
        a.AddAdornment("Mark", other);            // replaces the one of the same category
        Assert.Same(other, a.FindAdornment("Mark"));
        Assert.Null(mark.Diagram);
        Assert.Same(d, other.Diagram);
        a.RemoveAdornment("Mark");
        Assert.Null(a.FindAdornment("Mark"));
        Assert.Null(other.Diagram);

        d.Highlight(N(d, "B"));
        Assert.True(N(d, "B").IsHighlighted);
        d.Highlight(a);
        Assert.Equal(new[] { "A" }, Keys(d.Highlighteds));
        d.ClearHighlighteds();
        Assert.False(a.IsHighlighted);
    }

    // ---- job 36 ----

    [Fact]
    public void ClickSelectingHonoursModifiers()
    {
        var d = Make("A", "B", "C");
        In.Click(d, 30, 20);
        Assert.Equal(new[] { "A" }, Keys(d.Selection));
        In.Click(d, 130, 20, ctrl: true);
        Assert.Equal(new[] { "A", "B" }, Keys(d.Selection));
        In.Click(d, 30, 20, ctrl: true);          // Control toggles
        Assert.Equal(new[] { "B" }, Keys(d.Selection));
        In.Click(d, 230, 20, shift: true);        // Shift adds
        Assert.Equal(new[] { "B", "C" }, Keys(d.Selection));
        In.Click(d, 130, 20);                     // a plain click on a selected part keeps the selection
        Assert.Equal(new[] { "B", "C" }, Keys(d.Selection));
        In.Click(d, 130, 200, button: 2);         // a right click on the background keeps it too
        Assert.Equal(2, d.Selection.Count);
        In.Click(d, 130, 200);                    // a left click on the background clears it
        Assert.Empty(d.Selection);
        N(d, "A").Selectable = false;
        In.Click(d, 30, 20);
        Assert.Empty(d.Selection);
    }

    [Fact]
    public void RubberBandSelectsEnclosedPartsAfterTheDelay()
    {
        var d = Make("A", "B", "C");
        In.Drag(d, -10, -10, 170, 60);
        Assert.Equal(new[] { "A", "B" }, Keys(d.Selection));
        Assert.DoesNotContain(d.Parts, p => p.LayerName == "Tool");   // the band is gone

        // partly covered parts count only with IsPartialInclusion
        In.Drag(d, 150, -10, 270, 60);
        Assert.Equal(new[] { "C" }, Keys(d.Selection));
        d.ToolManager.DragSelectingTool.IsPartialInclusion = true;
        In.Drag(d, 150, -10, 270, 60, shift: true);
        Assert.Equal(new[] { "B", "C" }, Keys(d.Selection));

        // a drag quicker than Delay (175 ms) does not band-select: the panning tool takes it
        d.ClearSelection();
        In.Drag(d, -10, -10, 170, 60, ms: 20);
        Assert.Empty(d.Selection);
    }

    [Fact]
    public void DoubleClickOnBackgroundCreatesNodeAtThePoint()
    {
        var d = Make("A");
        d.ToolManager.ClickCreatingTool.ArchetypeNodeData = new NodeData { Text = "new" };
        In.Click(d, 300, 200);
        Assert.Single(M(d).NodeDataSource);      // a single click creates nothing
        In.Click(d, 300, 200, clicks: 2);
        var data = M(d).NodeDataSource.Last();
        Assert.Equal("new", data.Text);
        Assert.Equal(new Point(300, 200), data.Location);   // TwoWay Location binding
        Assert.Same(d.FindNodeForData(data), Assert.Single(d.Selection));

        In.Click(d, 30, 20);                      // a double click on a node creates nothing
        In.Click(d, 30, 20, clicks: 2);
        Assert.Equal(2, M(d).NodeDataSource.Count());

        d.ToolManager.ClickCreatingTool.IsDoubleClick = false;
        In.Click(d, 300, 100);
        Assert.Equal(3, M(d).NodeDataSource.Count());
    }

    // ---- job 37 ----

    [Fact]
    public void PanningMovesPositionByTheDrag()
    {
        var d = Make("A", "B", "C");
        d.ScrollMode = ScrollMode.Infinite;
        // a quick drag on the background pans (the rubber band waits 175 ms); the pointer moves in view coordinates
        void Pan(bool escape, params (double X, double Y)[] view)
        {
            var q = d.TransformViewToDoc(new Point(view[0].X, view[0].Y));
            In.Down(d, q.X, q.Y);
            foreach (var v in view.Skip(1))
            {
                q = d.TransformViewToDoc(new Point(v.X, v.Y));
                In.Move(d, q.X, q.Y, ms: 20);
            }
            Assert.IsType<PanningTool>(d.CurrentTool);
            q = d.TransformViewToDoc(new Point(view[^1].X, view[^1].Y));
            if (escape) In.Key(d, "ESCAPE");
            else In.Up(d, q.X, q.Y, ms: 20);
            Assert.IsType<ToolManager>(d.CurrentTool);
        }
        var p0 = d.Position;
        Pan(false, (300, 200), (297, 198), (250, 150), (200, 120));
        Assert.Equal(new Point(p0.X + 100, p0.Y + 80), d.Position);

        d.AllowHorizontalScroll = false;
        Pan(false, (300, 200), (297, 198), (200, 150));
        Assert.Equal(new Point(p0.X + 100, p0.Y + 130), d.Position);

        Pan(true, (300, 200), (297, 197), (300, 100));   // Escape puts the position back
        Assert.Equal(new Point(p0.X + 100, p0.Y + 130), d.Position);
    }
}
