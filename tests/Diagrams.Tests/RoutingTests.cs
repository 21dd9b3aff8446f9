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

    static string Geo(Link l) => string.Join(" ; ", l.Path!.Geometry.Figures.Select(f => $"M{f.StartX:0.#},{f.StartY:0.#} " + string.Join(" ", f.Segments.Select(sg => $"{sg.Type}{sg.EndX:0.#},{sg.EndY:0.#}"))));

    [Fact]
    public void Explore2()
    {
        var d = Make(new Link { Routing = LinkRouting.Orthogonal, Curve = LinkCurve.JumpOver }.Add(new Shape()), new[] { "A-B", "C-D" }, ("A", 0, 0), ("B", 200, 0), ("C", 100, -100), ("D", 100, 100));
        Log("jumpgeo: " + string.Join(" | ", d.Links.Select(Geo)));
        d = Make(new Link { Routing = LinkRouting.Orthogonal }.Add(new Shape()), new[] { "A-B", "C-D" }, ("A", 0, 0), ("B", 200, 0), ("C", 100, -100), ("D", 100, 100));
        Log("nojumpgeo: " + string.Join(" | ", d.Links.Select(Geo)));
        d = Make(new Link { Routing = LinkRouting.Orthogonal, Corner = 10 }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        Log("corner: " + Geo(d.Links.First()));
        d = Make(new Link { Routing = LinkRouting.Orthogonal, FromSpot = Spot.Bottom, ToSpot = Spot.Top, FromEndSegmentLength = 30 }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        Log("spots: " + string.Join(" ", d.Links.First().Points));
        d = Make(new Link { Curve = LinkCurve.Bezier, Curviness = 40 }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 0));
        Log("bezier40: " + string.Join(" ", d.Links.First().Points) + " mid " + d.Links.First().MidPoint + " geo " + Geo(d.Links.First()));
        d = Make(new Link().Add(new Shape()), new[] { "A-B", "A-B" }, ("A", 0, 0), ("B", 200, 0));
        Log("bundle2: " + string.Join(" | ", d.Links.Select(l => l.ComputeCurviness() + ": " + string.Join(" ", l.Points) + " mid " + l.MidPoint)));
        d = Make(new Link { ToSpot = Spot.LeftSide }.Add(new Shape()), new[] { "A-B", "C-B" }, ("A", 0, -100), ("B", 200, 0), ("C", 0, 100));
        Log("knot: " + string.Join(" | ", d.Links.Select(l => string.Join(" ", l.Points))));
        d = Make(new Link { ToSpot = Spot.Left }.Add(new Shape()), new[] { "A-B", "C-B" }, ("A", 0, -100), ("B", 200, 0), ("C", 0, 100));
        Log("noknot: " + string.Join(" | ", d.Links.Select(l => string.Join(" ", l.Points))));
        var lbl = new TextBlock { Text = "X", SegmentIndex = -1, SegmentFraction = 0.5, SegmentOffset = new Point(0, -10), SegmentOrientation = Orientation.Along };
        d = Make(new Link().Add(new Shape(), lbl), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 200));
        var lk = d.Links.First();
        Log("label2: " + string.Join(" ", lk.Points) + " mid " + lk.MidPoint + " lbl " + lbl.GetDocumentBounds() + " angle " + lbl.GetDocumentAngle() + " center " + lbl.GetDocumentPoint(Spot.Center));
        d = Make(new Link().Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 0));
        lk = d.Links.First();
        var ln = new Node("Auto").Add(new Shape("Circle") { Width = 10, Height = 10 });
        d.Add(ln);
        ln.LabeledLink = lk;
        ln.SegmentFraction = 0.25;
        d.DoUpdate();
        Log("labelnode: " + ln.ActualBounds + " labelnodes " + lk.LabelNodes.Count + " pts " + string.Join(" ", lk.Points));
    }

    [Fact]
    public void ExploreArrow()
    {
        var d = H.Headless(300, 100);
        d.NodeTemplate = Box();
        var m = new GModel { NodeDataSource = new List<NodeData> { new NodeData { Key = "A", Location = new Point(0, 30) }, new NodeData { Key = "B", Location = new Point(200, 30) } } };
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        d.Model = m;
        d.DoUpdate();
        var lk = d.Links.First();
        Log("arrowdefault: " + string.Join(" ", lk.Points) + " " + string.Join(",", lk.Elements.Select(e => e.GetDocumentBounds().ToString())));
        var png = d.GetImageData(new ImageDataProperties { Scale = 1, Padding = new Margin(0), Background = "white" })!;
        using var bmp = SKBitmap.Decode(Convert.FromBase64String(png));
        Log("img " + bmp.Width + "x" + bmp.Height);
        for (int y = 0; y < 40; y++) Log(string.Concat(Enumerable.Range(0, 240).Where(x => x % 2 == 0 || x > 180).Select(x => bmp.GetPixel(x, y).Red < 128 ? "#" : bmp.GetPixel(x, y) != SKColors.White ? "+" : ".")));
    }

    [Theory]
    [InlineData(-1, 0, 0)]
    [InlineData(0, 0, 0)]
    [InlineData(0, 0, 1)]
    [InlineData(0, -10, 0)]
    [InlineData(-1, -10, 1)]
    [InlineData(0, -10, 1)]
    public void ExploreLabel(int si, int offy, int orient)
    {
        var lbl0 = new TextBlock { Name = "L", Text = "X", SegmentIndex = si, SegmentFraction = 0.5, SegmentOffset = new Point(0, offy), SegmentOrientation = (Orientation)orient };
        var d = Make(new Link().Add(new Shape(), lbl0), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 200));
        var lk = d.Links.First(); var lbl = lk.FindElement("L");
        Log($"label {si} {offy} {orient}: " + " mid " + lk.MidPoint + " lbl " + lbl.GetDocumentBounds() + " angle " + lbl.GetDocumentAngle() + " center " + lbl.GetDocumentPoint(Spot.Center)+ " link " + lk.ActualBounds);
    }

    [Theory]
    [InlineData(200, 200)]
    [InlineData(200, 190)]
    [InlineData(200, 110)]
    [InlineData(200, 0)]
    [InlineData(0, 200)]
    public void ExploreLabelB(int bx, int by)
    {
        var lbl0 = new TextBlock { Name = "L", Text = "X", SegmentIndex = 0, SegmentFraction = 0.5 };
        var d = Make(new Link().Add(new Shape(), lbl0), new[] { "A-B" }, ("A", 0, 0), ("B", bx, by));
        var lk = d.Links.First(); var lbl = lk.FindElement("L");
        Log($"labelB {bx} {by}: " + " mid " + lk.MidPoint + " lbl " + lbl.GetDocumentBounds() + " " + lbl.MeasuredBounds + " " + lbl.ActualBounds + " link " + lk.ActualBounds + " " + lk.Path!.ActualBounds);
    }

    [Fact]
    public void Explore3()
    {
        var d = Make(new Link { Routing = LinkRouting.AvoidsNodes }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 300, 0), ("C", 150, 200));
        var lk = d.Links.First();
        Log("avoid-before: " + string.Join(" ", lk.Points));
        d.Model.Commit(m => d.FindNodeForKey("C").Location = new Point(150, -20));
        Log("avoid-moved: " + string.Join(" ", lk.Points));
        d.FindNodeForKey("C").Avoidable = false;
        d.DoUpdate();
        Log("avoid-unavoidable: " + string.Join(" ", lk.Points));
        d = Make(new Link().Add(new Shape()), new[] { "A-B", "A-B" }, ("A", 0, 0), ("B", 200, 0));
        d.Model.Commit(m => ((GModel)m).RemoveLinkData((LinkData)d.Links.First().Data));
        Log("bundle-removed: " + string.Join(" | ", d.Links.Select(l => l.ComputeCurviness() + ": " + string.Join(" ", l.Points))));
        d = Make(new Link { Routing = LinkRouting.Orthogonal, Curve = LinkCurve.JumpGap }.Add(new Shape()), new[] { "A-B", "C-D" }, ("A", 0, 0), ("B", 200, 0), ("C", 100, -100), ("D", 100, 100));
        Log("jumpgap: " + string.Join(" | ", d.Links.Select(Geo)));
        d.Model.Commit(m => d.FindNodeForKey("A").Location = new Point(0, 150));
        Log("jump-after-move: " + string.Join(" | ", d.Links.Select(Geo)));
        var ports = new Link { ToSpot = Spot.LeftSide }.Add(new Shape());
        var dd = H.Headless(600, 400);
        dd.NodeTemplate = new Node("Auto") { PortSpreading = PortSpreading.None }.BindTwoWay("Location").Add(new Shape("Rectangle") { Width = 40, Height = 40 });
        dd.LinkTemplate = ports;
        var mm = new GModel { NodeDataSource = new List<NodeData> { new() { Key = "A", Location = new Point(0, -100) }, new() { Key = "B", Location = new Point(200, 0) }, new() { Key = "C", Location = new Point(0, 100) } } };
        mm.AddLinkData(new LinkData { From = "A", To = "B" }); mm.AddLinkData(new LinkData { From = "C", To = "B" });
        dd.Model = mm; dd.DoUpdate();
        Log("knot-none: " + string.Join(" | ", dd.Links.Select(l => string.Join(" ", l.Points))));
        d = Make(new Link().Add(new Shape(), new Shape { FromArrow = "Standard" }, new Shape { ToArrow = "OpenTriangle" }), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 0));
        lk = d.Links.First();
        Log("fromarrow: " + string.Join(" ", lk.Points) + " " + string.Join(",", lk.Elements.Select(e => e.GetDocumentBounds() + "@" + e.GetDocumentAngle())));
        d = Make(new Link { Routing = LinkRouting.Orthogonal }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        lk = d.Links.First();
        Log("orthomid: " + lk.MidPoint + " midangle " + lk.MidAngle);
        d.Model.Commit(m => { lk.Points = new List<Point> { new(40, 20), new(100, 20), new(100, 200), new(200, 120) }; });
        Log("setpoints: " + string.Join(" ", lk.Points) + " " + lk.ActualBounds);
        d.Model.Commit(m => d.FindNodeForKey("B").Location = new Point(300, 100));
        Log("setpoints-moved: " + string.Join(" ", lk.Points));
    }

    [Fact]
    public void Explore4()
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = Box();
        d.GroupTemplate = new Group("Auto").Add(new Shape("Rectangle") { Fill = null }, new Placeholder { Padding = new Margin(10) });
        d.LinkTemplate = new Link { Routing = LinkRouting.AvoidsNodes }.Add(new Shape());
        var m = new GModel { NodeDataSource = new List<NodeData> {
            new() { Key = "G", IsGroup = true },
            new() { Key = "A", Group = "G", Location = new Point(0, 0) },
            new() { Key = "B", Group = "G", Location = new Point(300, 0) },
            new() { Key = "C", Group = "G", Location = new Point(150, -20) },
            new() { Key = "X", Location = new Point(0, 300) },
            new() { Key = "Y", Location = new Point(300, 300) },
            new() { Key = "H", IsGroup = true },
            new() { Key = "Z", Group = "H", Location = new Point(150, 290) },
        } };
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        m.AddLinkData(new LinkData { From = "X", To = "Y" });
        d.Model = m;
        d.DoUpdate();
        Log("avoid-in-group: " + string.Join(" | ", d.Links.Select(l => string.Join(" ", l.Points))) + " H " + d.FindNodeForKey("H").ActualBounds);
        var d2 = Make(new Link { Adjusting = LinkAdjusting.End, Routing = LinkRouting.Orthogonal }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        var lk = d2.Links.First();
        Log("adjust-before: " + string.Join(" ", lk.Points));
        d2.Model.Commit(mm => d2.FindNodeForKey("B").Location = new Point(200, 130));
        Log("adjust-after: " + string.Join(" ", lk.Points));
        d2 = Make(new Link { Routing = LinkRouting.AvoidsNodesStraight }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 300, 10), ("C", 150, 200));
        Log("straight: " + string.Join(" ", d2.Links.First().Points));
        d2 = Make(new Link { Routing = LinkRouting.AvoidsNodes }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 300, 10), ("C", 150, 200));
        Log("notstraight: " + string.Join(" ", d2.Links.First().Points));
    }
}
