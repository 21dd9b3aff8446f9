using Northwoods.Go;
using Xunit;
using Xunit.Abstractions;

namespace Diagrams.Tests;

public class ViewportTests
{
    private readonly ITestOutputHelper _out;
    public ViewportTests(ITestOutputHelper o) { _out = o; }

    internal static Node Box() => new Node("Auto").BindTwoWay("Location")
        .Add(new Shape("Rectangle") { Width = 50, Height = 50, StrokeWidth = 0 }.Bind("Fill", "Color"));

    internal static Diagram Grid(params (string key, double x, double y)[] nodes)
    {
        var d = H.Headless();
        d.NodeTemplate = Box();
        d.Model = new GModel { NodeDataSource = nodes.Select(n => new NodeData { Key = n.key, Location = new Point(n.x, n.y) }).ToList() };
        d.DoUpdate();
        return d;
    }

    [Fact]
    public void Explore()
    {
        var d = Grid(("A", 0, 0), ("B", 1000, 800));
        File.AppendAllText("/tmp/thost/log.txt", $"doc {d.DocumentBounds} vp {d.ViewportBounds} pos {d.Position} scale {d.Scale}" + "\n");
        d.ZoomToFit(); d.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"zoomtofit: vp {d.ViewportBounds} pos {d.Position} scale {d.Scale}" + "\n");
        d.CenterRect(new Rect(500, 400, 20, 20)); d.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"center: vp {d.ViewportBounds} pos {d.Position} scale {d.Scale}" + "\n");
        d.ScrollToRect(new Rect(0, 0, 10, 10)); d.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"scrollto: vp {d.ViewportBounds} pos {d.Position} scale {d.Scale}" + "\n");
        d.ZoomToRect(new Rect(100, 100, 200, 100)); d.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"zoomtorect: vp {d.ViewportBounds} pos {d.Position} scale {d.Scale}" + "\n");
        d.Scroll("pixel", "down", 100); d.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"scroll: vp {d.ViewportBounds} pos {d.Position} scale {d.Scale}" + "\n");
        var s = Grid(("A", 0, 0));
        File.AppendAllText("/tmp/thost/log.txt", $"small: doc {s.DocumentBounds} vp {s.ViewportBounds} pos {s.Position}" + "\n");
        s.ContentAlignment = Spot.Center; s.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"small centered: doc {s.DocumentBounds} vp {s.ViewportBounds} pos {s.Position}" + "\n");
        s.Padding = new Margin(10); s.FixedBounds = new Rect(0,0,100,100); s.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"fixed: doc {s.DocumentBounds} vp {s.ViewportBounds} pos {s.Position}" + "\n");
        s.Position = new Point(-1000, -1000); s.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"pos set: doc {s.DocumentBounds} vp {s.ViewportBounds} pos {s.Position}" + "\n");
        s.ScrollMode = ScrollMode.Infinite; s.Position = new Point(-1000, -1000); s.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"infinite pos set: doc {s.DocumentBounds} vp {s.ViewportBounds} pos {s.Position}" + "\n");
        s.AutoScale = AutoScale.Uniform; s.DoUpdate();
        File.AppendAllText("/tmp/thost/log.txt", $"autoscale: doc {s.DocumentBounds} vp {s.ViewportBounds} pos {s.Position} {s.Scale}" + "\n");
    }
}
