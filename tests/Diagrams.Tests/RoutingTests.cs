using Northwoods.Go;
using Northwoods.Go.Models;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Link panel and labels, arrowheads, routing and advanced routing.
public class RoutingTests
{
    // 40x40 boxes placed by their data's Location
    private static Node Box(PortSpreading spreading = PortSpreading.Evenly) =>
        new Node("Auto") { PortSpreading = spreading }.BindTwoWay("Location")
            .Add(new Shape("Rectangle") { Width = 40, Height = 40, StrokeWidth = 0 }.Bind("Fill", "Color"));

    // a diagram of boxes at the given places, with links "F-T" drawn by the given template (null: the default template)
    private static Diagram Show(Link? template, string[] links, params (string key, double x, double y)[] nodes)
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = Box();
        if (template != null) d.LinkTemplate = template;
        var m = new GModel { NodeDataSource = nodes.Select(n => new NodeData { Key = n.key, Location = new Point(n.x, n.y) }).ToList() };
        foreach (var l in links) m.AddLinkData(new LinkData { From = l.Split('-')[0], To = l.Split('-')[1] });
        d.Model = m;
        d.DoUpdate();
        return d;
    }

    private static void Near(Point expected, Point actual, double tol = 0.01) =>
        Assert.True(Math.Abs(expected.X - actual.X) <= tol && Math.Abs(expected.Y - actual.Y) <= tol, $"expected {expected}, got {actual}");

    private static bool SegmentCrosses(Point a, Point b, Rect r) =>
        Math.Max(a.X, b.X) > r.X && Math.Min(a.X, b.X) < r.Right && Math.Max(a.Y, b.Y) > r.Y && Math.Min(a.Y, b.Y) < r.Bottom;

    private static List<PathSegment> Segments(Link l) => l.Path!.Geometry.Figures.SelectMany(f => f.Segments).ToList();

    // ---- routing ----

    [Fact]
    public void OrthogonalRouteIsAxisAlignedWithSpotsEndSegmentsAndCorners()
    {
        var d = Show(new Link { Routing = LinkRouting.Orthogonal, FromSpot = Spot.Bottom, ToSpot = Spot.Top, FromEndSegmentLength = 30 }.Add(new Shape()),
                     new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        var pts = d.Links.First().Points;
        for (int i = 1; i < pts.Count; i++)
            Assert.True(pts[i - 1].X == pts[i].X || pts[i - 1].Y == pts[i].Y, string.Join(" ", pts));
        Near(new Point(20, 40), pts[0]);     // bottom middle of A
        Near(new Point(20, 70), pts[1]);     // 30 below it
        Near(new Point(220, 100), pts[^1]);  // top middle of B
        Near(new Point(220, 90), pts[^2]);   // the default end segment of 10

        // corners round the turns with curves; without them the path is all lines
        var plain = Show(new Link { Routing = LinkRouting.Orthogonal }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        var round = Show(new Link { Routing = LinkRouting.Orthogonal, Corner = 10 }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        Assert.All(Segments(plain.Links.First()), s => Assert.Equal(SegmentType.Line, s.Type));
        Assert.Equal(2, Segments(round.Links.First()).Count(s => s.Type == SegmentType.QuadraticBezier));
    }

    [Fact]
    public void NormalAndBezierRoutesAndTheirMidPoints()
    {
        var d = Show(new Link().Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
        var link = d.Links.First();
        Assert.Equal(new[] { new Point(40, 30), new Point(200, 110) }, link.Points);  // along the line between the centres
        Near(new Point(120, 70), link.MidPoint);

        // a clipping Spot node is met where the line crosses its main element
        var clip = H.Headless(600, 400);
        clip.NodeTemplate = new Node("Spot") { IsClipping = true }.BindTwoWay("Location")
            .Add(new Shape("Rectangle") { Width = 40, Height = 40, StrokeWidth = 0 });
        clip.Model = new GModel { NodeDataSource = new List<NodeData> { new() { Key = "A", Location = new Point(0, 0) }, new() { Key = "B", Location = new Point(200, 0) } },
                                  LinkDataSource = new List<LinkData> { new() { From = "A", To = "B" } } };
        clip.DoUpdate();
        Assert.Equal(new[] { new Point(40, 20), new Point(200, 20) }, clip.Links.First().Points);

        // a Bezier with positive curviness bulges to the left of its direction: above a rightward link
        d = Show(new Link { Curve = LinkCurve.Bezier, Curviness = 40 }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 0));
        link = d.Links.First();
        Assert.Equal(4, link.PointsCount);
        Assert.Equal(120, link.MidPoint.X, 3);
        Assert.True(link.MidPoint.Y < 0, link.MidPoint.ToString());
        Assert.Equal(SegmentType.Bezier, Assert.Single(Segments(link)).Type);
    }

    [Fact]
    public void AdjustingEndKeepsTheMiddleOfTheRoute()
    {
        foreach (var adjusting in new[] { LinkAdjusting.None, LinkAdjusting.End })
        {
            var d = Show(new Link { Routing = LinkRouting.Orthogonal, Adjusting = adjusting }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 100));
            var link = d.Links.First();
            Assert.Equal(120, link.GetPoint(2).X);
            d.Model.Commit(m => d.FindNodeForKey("B")!.Location = new Point(300, 100));
            // a new route is centred between the nodes again; an adjusted one keeps its middle segment
            Assert.Equal(adjusting == LinkAdjusting.End ? 120 : 170, link.GetPoint(2).X);
            Near(new Point(300, 120), link.GetPoint(link.PointsCount - 1));
        }
    }

    // ---- link panel and labels ----

    [Theory]
    [InlineData(double.NegativeInfinity, 0.25, 0, Orientation.None, 120, 120, 0)]  // no index: at the mid point, fraction unused
    [InlineData(0, 0.25, 0, Orientation.None, 80, 80, 0)]
    [InlineData(-1, 0.25, 0, Orientation.None, 160, 160, 0)]                         // negative index counts from the end
    [InlineData(0, 0.5, -10, Orientation.Along, 127.071, 112.929, 45)]               // offset turns with the segment
    [InlineData(0, 0.5, 0, Orientation.Plus90, 120, 120, 135)]
    public void LinkLabelsFollowSegmentSettings(double index, double fraction, double offsetY, Orientation orient, double x, double y, double angle)
    {
        var template = new Link().Add(new Shape(),
            new TextBlock { Name = "L", Text = "X", SegmentIndex = index, SegmentFraction = fraction, SegmentOffset = new Point(0, offsetY), SegmentOrientation = orient });
        var d = Show(template, new[] { "A-B" }, ("A", 0, 0), ("B", 200, 200));
        var label = d.Links.First().FindElement("L");
        Near(new Point(x, y), label.GetDocumentPoint(Spot.Center), 0.01);
        Assert.Equal(angle, label.GetDocumentAngle(), 3);
    }

    [Fact]
    public void LabelNodeSitsOnItsLinkAndFollowsIt()
    {
        var d = Show(new Link().Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 200, 0));
        var link = d.Links.First();
        var label = new Node("Auto") { SegmentIndex = 0, SegmentFraction = 0.5 }.Add(new Shape("Circle") { Width = 10, Height = 10, StrokeWidth = 0 });
        d.Add(label);
        label.LabeledLink = link;
        d.DoUpdate();
        Assert.Same(label, Assert.Single(link.LabelNodes));
        Near(link.MidPoint, label.ActualBounds.Center);
        d.Model.Commit(m => d.FindNodeForKey("B")!.Location = new Point(200, 200));
        Near(link.MidPoint, label.ActualBounds.Center);
        Near(new Point(120, 120), link.MidPoint);
    }

    // ---- arrowheads ----

    [Fact]
    public void DefaultLinkTemplateDrawsStandardArrowheadAtTheEnd()
    {
        var d = Show(null, new[] { "A-B" }, ("A", 0, 30), ("B", 200, 30));
        var link = d.Links.First();
        var arrow = link.Elements.OfType<Shape>().Single(s => s.ToArrow == "Standard");
        Assert.Equal(200, arrow.GetDocumentBounds().Right, 3);  // tip at the end of the link
        var png = d.GetImageData(new ImageDataProperties { Scale = 1, Padding = new Margin(0), Background = "white" })!;
        using var bmp = SKBitmap.Decode(Convert.FromBase64String(png));
        // the image starts at the document's (0, 30); the link runs along y 50 (row 20) to x 200
        SKColor At(int x, int y) => bmp.GetPixel(x, y - 30);
        Assert.True(At(195, 51).Red < 100, At(195, 51).ToString());   // the arrowhead is wider than the line
        Assert.True(At(195, 48).Red < 100, At(195, 48).ToString());
        Assert.Equal(SKColors.White, At(150, 52));                     // along the line it is only the line
        Assert.True(At(150, 50).Red < 200, At(150, 50).ToString());
    }

    [Fact]
    public void ArrowheadsAlignToTheirEndsAndTurnAlongTheSegment()
    {
        var template = new Link().Add(new Shape(), new Shape { Name = "F", FromArrow = "OpenTriangle" }, new Shape { Name = "T", ToArrow = "Standard" });
        var d = Show(template, new[] { "A-B" }, ("A", 0, 0), ("B", 0, 200));  // straight down from (20,40) to (20,200)
        var link = d.Links.First();
        var from = link.FindElement("F");
        var to = link.FindElement("T");
        Assert.Equal(90, to.GetDocumentAngle(), 3);
        Assert.Equal(90, from.GetDocumentAngle(), 3);
        Assert.Equal(200, to.GetDocumentBounds().Bottom, 1);
        Assert.Equal(40, from.GetDocumentBounds().Top, 1);
        Assert.Equal(20, to.GetDocumentBounds().Center.X, 1);
    }

    // ---- advanced routing ----

    [Fact]
    public void AvoidsNodesRoutesAroundANodeInTheWay()
    {
        var d = Show(new Link { Routing = LinkRouting.AvoidsNodes }.Add(new Shape()), new[] { "A-B" }, ("A", 0, 0), ("B", 300, 0), ("C", 150, -20));
        var link = d.Links.First();
        var c = d.FindNodeForKey("C")!.ActualBounds;
        var pts = link.Points;
        Assert.DoesNotContain(pts, p => c.Contains(p) && !(p.X == c.X || p.X == c.Right || p.Y == c.Y || p.Y == c.Bottom));
        for (int i = 1; i < pts.Count; i++) Assert.False(SegmentCrosses(pts[i - 1], pts[i], c), string.Join(" ", pts));

        // a node that is not Avoidable is gone straight through
        d.FindNodeForKey("C")!.Avoidable = false;
        link.InvalidateRoute();
        d.DoUpdate();
        Assert.All(link.Points, p => Assert.Equal(20, p.Y));
    }

    [Fact]
    public void ParallelLinksAreBundledWithOppositeCurvinessAndUnbundledWhenAlone()
    {
        var d = Show(new Link().Add(new Shape()), new[] { "A-B", "A-B" }, ("A", 0, 0), ("B", 200, 0));
        var links = d.Links.ToList();
        Assert.Equal(2, links.Count);
        Assert.True(links[0].ComputeCurviness() == -links[1].ComputeCurviness() && links[0].ComputeCurviness() != 0);
        var mids = links.Select(l => l.MidPoint.Y).OrderBy(y => y).ToList();
        Assert.True(mids[0] < 20 && mids[1] > 20, string.Join(" ", mids));  // one on each side of the centre line

        d.Model.Commit(m => ((GModel)m).RemoveLinkData((LinkData)links[0].Data!));
        Assert.All(d.Links.Single().Points, p => Assert.Equal(20, p.Y));
    }

    [Theory]
    [InlineData(LinkCurve.None, 1, 0)]
    [InlineData(LinkCurve.JumpOver, 1, 1)]  // a hop in the later link where it crosses the earlier one
    [InlineData(LinkCurve.JumpGap, 2, 0)]   // a break in the path there
    public void JumpOverAndJumpGapAtCrossings(LinkCurve curve, int figures, int hops)
    {
        var d = Show(new Link { Routing = LinkRouting.Orthogonal, Curve = curve }.Add(new Shape()),
                     new[] { "A-B", "C-D" }, ("A", 0, 0), ("B", 200, 0), ("C", 100, -100), ("D", 100, 100));
        var first = d.Links.First(l => ((LinkData)l.Data!).From == "A");
        var second = d.Links.First(l => ((LinkData)l.Data!).From == "C");
        Assert.Single(first.Path!.Geometry.Figures);
        Assert.Equal(figures, second.Path!.Geometry.Figures.Count);
        var segs = Segments(second);
        Assert.Equal(hops, segs.Count(s => s.Type == SegmentType.Bezier));
        if (curve != LinkCurve.None)
        {
            // the path stops short of the crossing at (120, 20) by half the jump length
            var before = second.Path.GetDocumentPoint(new Point(segs[0].EndX, segs[0].EndY));
            Near(new Point(120, 15), before, 1);
        }
    }

    [Theory]
    [InlineData(PortSpreading.Evenly)]
    [InlineData(PortSpreading.None)]
    public void LinksAtASideSpotSpreadAlongThePort(PortSpreading spreading)
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = Box(spreading);
        d.LinkTemplate = new Link { ToSpot = Spot.LeftSide }.Add(new Shape());
        var m = new GModel { NodeDataSource = new List<NodeData> {
            new() { Key = "A", Location = new Point(0, -100) }, new() { Key = "B", Location = new Point(200, 0) }, new() { Key = "C", Location = new Point(0, 100) } } };
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        m.AddLinkData(new LinkData { From = "C", To = "B" });
        d.Model = m;
        d.DoUpdate();
        var ends = d.Links.OrderBy(l => ((LinkData)l.Data!).From).Select(l => l.GetPoint(l.PointsCount - 1)).ToList();
        Assert.All(ends, p => Assert.Equal(200, p.X, 3));
        if (spreading == PortSpreading.None)
            Assert.Equal(ends[0], ends[1]);
        else
        {   // a third and two thirds down B's left side, the upper link from the upper node
            Assert.Equal(40 / 3.0, ends[0].Y, 3);
            Assert.Equal(80 / 3.0, ends[1].Y, 3);
        }
    }
}
