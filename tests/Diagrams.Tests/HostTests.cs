using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Northwoods.Go;
using Northwoods.Go.Avalonia;
using SkiaSharp;
using Xunit;
using APoint = Avalonia.Point;

[assembly: AvaloniaTestApplication(typeof(Diagrams.Tests.TestApp))]

namespace Diagrams.Tests;

public class TestApp : Avalonia.Application
{
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.SkiaApplicationExtensions.UseSkia(Avalonia.AppBuilder.Configure<TestApp>())
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

// The host control, input dispatch, drag from a Palette, Overview and Palette.
public class HostTests : IDisposable
{
    // Each test's window is closed when the test ends (Dispose runs inside the test's Avalonia session). A window left
    // open outlives the session: its diagram's timers (the redraw after a drag, the Overview's update) then run on a
    // thread-pool thread and ask that window for an animation frame, which makes Avalonia's frame clock outside any
    // session, bound to no live dispatcher, and every later test inherits it: no more frames, and clicks hit nothing.
    private static Avalonia.Controls.Window? _Last;

    public void Dispose()
    {
        _Last?.Close();
        _Last = null;
    }

    private static Avalonia.Controls.Window Show(Avalonia.Controls.Control content, double w = 400, double h = 300)
    {
        var win = _Last = new Avalonia.Controls.Window { Width = w, Height = h, Content = content };
        win.Show();
        Flush(win);
        return win;
    }

    /// <summary>Runs the pending jobs and a frame, so the diagram updates and draws.</summary>
    private static SKBitmap Flush(Avalonia.Controls.Window win)
    {
        Dispatcher.UIThread.RunJobs();
        var frame = win.CaptureRenderedFrame();
        Dispatcher.UIThread.RunJobs();
        frame = win.CaptureRenderedFrame();
        using var ms = new MemoryStream();
        frame!.Save(ms);
        ms.Position = 0;
        return SKBitmap.Decode(ms);
    }

    private static APoint At(Diagram d, Point doc)
    {
        var v = d.TransformDocToView(doc);
        var c = d.Control!;
        var p = Avalonia.VisualExtensions.TranslatePoint(c, new APoint(v.X, v.Y), (Avalonia.Visual)Avalonia.Controls.TopLevel.GetTopLevel(c)!)!.Value;
        return p;
    }

    private static Diagram Boxes(params (string key, double x, double y, string color)[] nodes)
    {
        var d = new Diagram { NodeTemplate = ViewportTests.Box() };
        d.AnimationManager.IsEnabled = false;
        d.Model = new GModel { NodeDataSource = nodes.Select(n => new NodeData { Key = n.key, Location = new Point(n.x, n.y), Color = n.color }).ToList() };
        return d;
    }

    // The control draws the diagram's frames.
    [AvaloniaFact]
    public void FrameShowsTheNodeFill()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 200, 100, "blue"));
        var win = Show(new DiagramControl(d));
        var bmp = Flush(win);
        var a = At(d, new Point(25, 25));
        var b = At(d, new Point(225, 125));
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel((int)a.X, (int)a.Y));
        Assert.Equal(new SKColor(0, 0, 255), bmp.GetPixel((int)b.X, (int)b.Y));
        Assert.Equal(new SKColor(255, 255, 255), bmp.GetPixel((int)a.X, (int)b.Y));
        // scrolled and zoomed: view = (doc - Position) * Scale
        d.Scale = 2;
        d.Position = new Point(10, 0);
        bmp = Flush(win);
        Assert.Equal(new Point(10, 0), d.Position);
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel(2 * (45 - 10), 2 * 45));
        Assert.Equal(new SKColor(255, 255, 255), bmp.GetPixel(2 * (55 - 10), 2 * 25));
    }

    private static void Drag(Avalonia.Controls.Window win, APoint from, APoint to, RawInputModifiers mods = RawInputModifiers.None)
    {
        win.MouseMove(from, mods);
        win.MouseDown(from, MouseButton.Left, mods);
        win.MouseMove(new APoint((from.X + to.X) / 2, (from.Y + to.Y) / 2), mods | RawInputModifiers.LeftMouseButton);
        win.MouseMove(to, mods | RawInputModifiers.LeftMouseButton);
        win.MouseUp(to, MouseButton.Left, mods);
        Flush(win);
    }

    // Pointer and key input reach the tools and the CommandHandler.
    [AvaloniaFact]
    public void MouseDragMovesANodeAndDeleteKeyRemovesIt()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 200, 100, "blue"));
        var win = Show(new DiagramControl(d));
        var a = d.FindNodeForKey("A");
        Drag(win, At(d, new Point(25, 25)), At(d, new Point(125, 75)));
        Assert.Equal(new Point(100, 50), a.Location);
        Assert.Equal(new[] { a }, d.Selection);
        win.KeyPress(Key.Delete, RawInputModifiers.None);
        Flush(win);
        Assert.Null(d.FindNodeForKey("A"));
        Assert.Single(((GModel)d.Model).NodeDataSource);
        // a key with Control: select all
        win.KeyPress(Key.A, RawInputModifiers.Control);
        Flush(win);
        Assert.Equal(new[] { d.FindNodeForKey("B") }, d.Selection);
    }

    // The wheel scrolls; with Control it zooms around the pointer.
    [AvaloniaFact]
    public void WheelScrollsAndControlWheelZooms()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 1000, 800, "blue"));
        var win = Show(new DiagramControl(d));
        var pos = d.Position;
        var p = new APoint(200, 150);
        win.MouseMove(p, RawInputModifiers.None);
        win.MouseWheel(p, new Avalonia.Vector(0, -1), RawInputModifiers.None);
        Flush(win);
        Assert.Equal(1, d.Scale);
        Assert.Equal(pos.X, d.Position.X);
        Assert.Equal(pos.Y + 3 * d.ScrollVerticalLineChange, d.Position.Y);
        // zooming keeps the document point under the pointer in place
        var under = d.TransformViewToDoc(new Point(p.X, p.Y));
        win.MouseWheel(p, new Avalonia.Vector(0, 1), RawInputModifiers.Control);
        Flush(win);
        Assert.Equal(1.05, d.Scale, 6);
        var v = d.TransformDocToView(under);
        Assert.Equal(p.X, v.X, 6);
        Assert.Equal(p.Y, v.Y, 6);
    }

    // A Palette item dragged into a Diagram in the same window.
    [AvaloniaFact]
    public void DroppingAPaletteItemAddsItsDataToTheDiagram()
    {
        var palette = new Palette { NodeTemplate = ViewportTests.Box() };
        palette.AnimationManager.IsEnabled = false;
        palette.Model = new GModel { NodeDataSource = new List<NodeData> { new() { Key = "P", Color = "green" } } };
        var d = Boxes(("A", 0, 0, "red"));
        d.UndoManager.IsEnabled = true;
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("150,*") };
        var pc = new DiagramControl(palette);
        var dc = new DiagramControl(d);
        Avalonia.Controls.Grid.SetColumn(dc, 1);
        grid.Children.Add(pc);
        grid.Children.Add(dc);
        var win = Show(grid, 550, 300);
        var item = palette.FindNodeForKey("P");
        var itemBounds = item.ActualBounds;
        var target = new Point(200, 100);
        // a diagram that takes no drops is left alone
        d.AllowDrop = false;
        Drag(win, At(palette, item.ActualBounds.Center), At(d, target));
        Assert.Single(d.Nodes);
        d.AllowDrop = true;
        Drag(win, At(palette, item.ActualBounds.Center), At(d, target));
        Assert.Equal(2, ((GModel)d.Model).NodeDataSource.Count());
        var dropped = d.Nodes.Single(n => n.Data is NodeData nd && nd.Color == "green");
        Assert.Equal(target, dropped.Location);
        Assert.Single(palette.Nodes);
        Assert.Equal(itemBounds, item.ActualBounds);
        Assert.Equal(new[] { dropped }, d.Selection);
        // one undo takes the drop back
        d.UndoManager.Undo();
        Assert.Single(((GModel)d.Model).NodeDataSource);
    }

    // The Overview.
    [AvaloniaFact]
    public void OverviewBoxFollowsTheViewportAndDraggingItScrolls()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 1000, 800, "blue"));
        var ov = new Overview { Observed = d };
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("200,*") };
        var oc = new DiagramControl(ov);
        var dc = new DiagramControl(d);
        Avalonia.Controls.Grid.SetColumn(dc, 1);
        grid.Children.Add(oc);
        grid.Children.Add(dc);
        var win = Show(grid, 600, 300);
        Assert.True(ov.ViewportBounds.Contains(d.DocumentBounds));
        // the overview draws a miniature of the diagram
        var bmp = Flush(win);
        var a = At(ov, new Point(25, 25));
        var b = At(ov, new Point(1025, 825));
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel((int)a.X, (int)a.Y));
        Assert.Equal(new SKColor(0, 0, 255), bmp.GetPixel((int)b.X, (int)b.Y));
        // a click in the overview centres the diagram's viewport there
        var c = At(ov, new Point(600, 600));
        win.MouseMove(c, RawInputModifiers.None);
        win.MouseDown(c, MouseButton.Left, RawInputModifiers.None);
        win.MouseUp(c, MouseButton.Left, RawInputModifiers.None);
        Flush(win);
        Assert.Equal(600, d.ViewportBounds.Center.X, 0);
        Assert.Equal(600, d.ViewportBounds.Center.Y, 0);

        d.Position = new Point(300, 200);
        Flush(win);
        var box = ov.Box.ActualBounds;
        Assert.Equal(d.ViewportBounds.Center.X, box.Center.X, 3);
        Assert.Equal(d.ViewportBounds.Center.Y, box.Center.Y, 3);
        // dragging the box by 50 document units scrolls the diagram by as much
        Drag(win, At(ov, box.Center), At(ov, new Point(box.Center.X - 50, box.Center.Y + 50)));
        // to within the rounding of the pointer to an overview pixel
        var px = 0.5 / ov.Scale;
        Assert.Equal(250, d.Position.X, px);
        Assert.Equal(250, d.Position.Y, px);
        Assert.Equal(d.ViewportBounds.Center.X, ov.Box.ActualBounds.Center.X, 3);
    }

    // Holding a dragged node in the edge of the view scrolls the diagram.
    [AvaloniaFact]
    public void DraggingIntoTheEdgeAutoscrolls()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 1000, 800, "blue"));
        var win = Show(new DiagramControl(d));
        var pos = d.Position;
        var from = At(d, new Point(25, 25));
        win.MouseMove(from, RawInputModifiers.None);
        win.MouseDown(from, MouseButton.Left, RawInputModifiers.None);
        win.MouseMove(new APoint(200, 150), RawInputModifiers.LeftMouseButton);
        win.MouseMove(new APoint(395, 150), RawInputModifiers.LeftMouseButton);
        WaitFor(() => d.Position.X > pos.X + 50);
        var under = d.TransformViewToDoc(new Point(395, 150));
        win.MouseUp(new APoint(395, 150), MouseButton.Left, RawInputModifiers.None);
        Flush(win);
        Assert.True(under.X > 445, $"scrolled to {under}");   // 390 without scrolling
        Assert.Equal(under.X - 25, d.FindNodeForKey("A").Location.X, 6);
    }

    // With a canvas, ZoomToFit and AutoScale fit the document into the control.
    [AvaloniaFact]
    public void ZoomToFitAndAutoScaleFitTheContent()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 1000, 800, "blue"));   // document 1060x860
        var win = Show(new DiagramControl(d));
        d.ZoomToFit();
        Flush(win);
        Assert.Equal(Math.Min(400 / 1060.0, 300 / 860.0), d.Scale, 6);
        Assert.True(d.ViewportBounds.Contains(d.DocumentBounds), $"{d.ViewportBounds} holds {d.DocumentBounds}");
        // AutoScale fits again when the control changes size
        d.AutoScale = AutoScale.Uniform;
        win.Width = 800;
        win.Height = 600;
        Flush(win);
        Assert.Equal(Math.Min(800 / 1060.0, 600 / 860.0), d.Scale, 6);
        Assert.True(d.ViewportBounds.Contains(d.DocumentBounds), $"{d.ViewportBounds} holds {d.DocumentBounds}");
    }

    // Resting the pointer on a node calls its MouseHover, holding the button down its MouseHold.
    [AvaloniaFact]
    public void HoverAndHoldCallTheNodeHandlers()
    {
        var d = Boxes(("A", 0, 0, "red"));
        var win = Show(new DiagramControl(d));
        var calls = new List<string>();
        var a = d.FindNodeForKey("A");
        a.MouseHover = (e, o) => calls.Add("hover");
        a.MouseHold = (e, o) => calls.Add("hold");
        d.ToolManager.HoverDelay = 30;
        d.ToolManager.HoldDelay = 30;
        var p = At(d, new Point(25, 25));
        win.MouseMove(new APoint(p.X - 10, p.Y - 10), RawInputModifiers.None);
        win.MouseMove(p, RawInputModifiers.None);
        WaitFor(() => calls.Count > 0);
        Assert.Equal(new[] { "hover" }, calls);
        win.MouseDown(p, MouseButton.Left, RawInputModifiers.None);
        WaitFor(() => calls.Count > 1);
        win.MouseUp(p, MouseButton.Left, RawInputModifiers.None);
        Assert.Equal(new[] { "hover", "hold" }, calls);
    }

    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(3);
        while (!done() && DateTime.Now < until)
        {
            Thread.Sleep(10);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
