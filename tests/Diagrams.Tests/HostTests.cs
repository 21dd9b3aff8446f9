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
        Avalonia.AppBuilder.Configure<TestApp>().UseSkia()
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
        var p = c.TranslatePoint(new APoint(v.X, v.Y), (Avalonia.Visual)Avalonia.Controls.TopLevel.GetTopLevel(c)!)!.Value;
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
}
