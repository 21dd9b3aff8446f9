using Northwoods.Go;
using Northwoods.Go.Models;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Jobs 13 (link labels), 15 (arrowheads), 19 (routing), 20 (advanced routing).
public class RoutingTests
{
    static void Log(string s) => File.AppendAllText("/tmp/troute/log.txt", s + "\n");

    internal static Node Box() => new Node("Auto").BindTwoWay("Location")
        .Add(new Shape("Rectangle") { Width = 40, Height = 40, StrokeWidth = 0 }.Bind("Fill", "Color"));

    internal static Diagram Make(Link link, string[] links, params (string key, double x, double y)[] nodes)
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = Box();
        d.LinkTemplate = link;
        var m = new GModel { NodeDataSource = nodes.Select(n => new NodeData { Key = n.key, Location = new Point(n.x, n.y) }).ToList() };
        foreach (var l in links) m.AddLinkData(new LinkData { From = l.Split('-')[0], To = l.Split('-')[1] });
        d.Model = m;
        d.DoUpdate();
        return d;
    }

    [Fact]
    public void Explore()
    {
        var d = Make(new Link { Routing = LinkRouting.Orthogonal }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        Log("ortho: " + string.Join(" ", d.Links.First().Points));
        d = Make(new Link().Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        Log("normal: " + string.Join(" ", d.Links.First().Points) + " mid " + d.Links.First().MidPoint);
        d = Make(new Link { Curve = LinkCurve.Bezier }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        Log("bezier: " + string.Join(" ", d.Links.First().Points) + " mid " + d.Links.First().MidPoint);
        d = Make(new Link { Routing = LinkRouting.AvoidsNodes }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 300, 0), ("C", 150, -20));
        Log("avoids: " + string.Join(" ", d.Links.First().Points));
        d = Make(new Link().Add(new Shape()), new[] { "A-B", "A-B", "B-A" }, ("A", 0, 0), ("B", 200, 100));
        Log("bundle: " + string.Join(" | ", d.Links.Select(l => l.ComputeCurviness() + ": " + string.Join(" ", l.Points))));
        d = Make(new Link { Routing = LinkRouting.Orthogonal, Curve = LinkCurve.JumpOver }.Add(new Shape()), new[] { "A-B", "C-D" }, ("A", 0, 0), ("B", 200, 0), ("C", 100, -100), ("D", 100, 100));
        Log("jump: " + string.Join(" | ", d.Links.Select(l => string.Join(" ", l.Points))));
        var lbl = new TextBlock { Text = "X", SegmentFraction = 0.5, SegmentIndex = 0 };
        d = Make(new Link().Add(new Shape(), lbl), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        var lk = d.Links.First();
        Log("label: " + string.Join(" ", lk.Points) + " mid " + lk.MidPoint + " lbl " + lk.Elements.Last().GetDocumentBounds());
        d = Make(new Link().Add(new Shape(), new Shape { ToArrow = "Standard", Fill = "red", Stroke = null, StrokeWidth = 0, Scale = 3 }), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 0));
        lk = d.Links.First();
        Log("arrow: " + string.Join(" ", lk.Points) + " " + lk.Elements.Last().GetDocumentBounds() + " " + d.DocumentBounds);
    }
}
