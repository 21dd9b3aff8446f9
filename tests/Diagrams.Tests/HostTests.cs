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

// Jobs 2 (the host control), 30 (input dispatch), 31 (drag from a Palette), 44 (Overview), 45 (Palette).
public class HostTests
{
    private static Avalonia.Controls.Window Show(Avalonia.Controls.Control content, double w = 400, double h = 300)
    {
        var win = new Avalonia.Controls.Window { Width = w, Height = h, Content = content };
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

    [AvaloniaFact]
    public void FrameShowsTheNodeFill()
    {
        var d = Boxes(("A", 0, 0, "red"), ("B", 200, 100, "blue"));
        var win = Show(new DiagramControl(d));
        var bmp = Flush(win);
        File.AppendAllText("/tmp/thost/log.txt", $"bmp {bmp.Width}x{bmp.Height} pos {d.Position} vp {d.ViewportBounds}\n");
        var a = At(d, new Point(25, 25));
        var b = At(d, new Point(225, 125));
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel((int)a.X, (int)a.Y));
        Assert.Equal(new SKColor(0, 0, 255), bmp.GetPixel((int)b.X, (int)b.Y));
        Assert.Equal(new SKColor(255, 255, 255), bmp.GetPixel((int)a.X, (int)b.Y));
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
    }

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
        Assert.True(d.Position.Y > pos.Y, $"scrolled down: {pos} -> {d.Position}");
        win.MouseWheel(p, new Avalonia.Vector(0, 1), RawInputModifiers.Control);
        Flush(win);
        Assert.True(d.Scale > 1, $"zoomed in: {d.Scale}");
    }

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
        var target = new Point(200, 100);
        Drag(win, At(palette, item.ActualBounds.Center), At(d, target));
        Assert.Equal(2, ((GModel)d.Model).NodeDataSource.Count());
        var dropped = d.Nodes.Single(n => n.Data is NodeData nd && nd.Color == "green");
        Assert.Equal(target, dropped.Location);
        Assert.Single(palette.Nodes);
        Assert.Equal(new[] { dropped }, d.Selection);
    }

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
        File.AppendAllText("/tmp/thost/log.txt", $"ov scale {ov.Scale} pos {ov.Position} box {ov.Box.ActualBounds} d vp {d.ViewportBounds}\n");
        d.Position = new Point(300, 200);
        Flush(win);
        File.AppendAllText("/tmp/thost/log.txt", $"ov scale {ov.Scale} pos {ov.Position} box {ov.Box.ActualBounds} d vp {d.ViewportBounds}\n");
        var box = ov.Box.ActualBounds;
        Assert.Equal(d.ViewportBounds.Center.X, box.Center.X, 3);
        Assert.Equal(d.ViewportBounds.Center.Y, box.Center.Y, 3);
        // dragging the box by 50 overview units scrolls the diagram by as much
        Drag(win, At(ov, box.Center), At(ov, new Point(box.Center.X - 50, box.Center.Y + 50)));
        File.AppendAllText("/tmp/thost/log.txt", $"ov scale {ov.Scale} pos {ov.Position} box {ov.Box.ActualBounds} d vp {d.ViewportBounds}\n");
        // the box is drawn half its stroke outside the viewport, which the drag takes with it: one overview pixel
        var px = 1 / ov.Scale;
        Assert.InRange(d.Position.X, 250 - px, 250);
        Assert.InRange(d.Position.Y, 250 - px, 250);
        Assert.Equal(d.ViewportBounds.Center.X, ov.Box.ActualBounds.Center.X, 3);
    }
}
