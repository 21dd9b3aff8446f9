using Northwoods.Go;
using Xunit;

namespace Diagrams.Tests;

// The viewport, on a headless diagram.
public class ViewportTests
{
    /// <summary>A 50x50 square whose Location and Fill come from the data.</summary>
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
    public void ViewportCallsSetPositionAndScale()
    {
        var d = Grid(("A", 0, 0), ("B", 1000, 800));   // document (-5,-5,1060,860), view 400x300

        d.CenterRect(new Rect(500, 400, 20, 20));
        Assert.Equal(new Point(310, 260), d.Position);
        // a visible rectangle does not scroll; another one is centred, within the document
        d.ScrollToRect(new Rect(400, 300, 10, 10));
        Assert.Equal(new Point(310, 260), d.Position);
        d.ScrollToRect(new Rect(600, 500, 100, 100));
        Assert.Equal(new Point(450, 400), d.Position);
        d.ScrollToRect(new Rect(0, 0, 10, 10));
        Assert.Equal(new Point(-5, -5), d.Position);

        d.ZoomToRect(new Rect(100, 100, 200, 100));
        Assert.Equal(2, d.Scale);
        Assert.Equal(new Point(100, 100), d.Position);
        // pixels and lines are view distances: at scale 2 they move half as far in the document
        d.Scroll("pixel", "down", 100);
        Assert.Equal(new Point(100, 150), d.Position);
        d.Scroll("line", "right", 2);
        Assert.Equal(new Point(100 + 2 * d.ScrollHorizontalLineChange / 2, 150), d.Position);
        d.Scroll("page", "down");
        Assert.Equal(150 + (300 - d.ScrollVerticalLineChange) / 2, d.Position.Y);
        d.Scroll("document", "up");
        Assert.Equal(-5, d.Position.Y);
    }

    [Fact]
    public void TransformDocToViewRoundTrips()
    {
        var d = Grid(("A", 0, 0), ("B", 1000, 800));
        d.Scale = 2;
        d.Position = new Point(10, 20);
        var v = d.TransformDocToView(new Point(30, 45));
        Assert.Equal(new Point(40, 50), v);
        Assert.Equal(new Point(30, 45), d.TransformViewToDoc(v));

        // a turned transform times its own inverse leaves a point where it was
        var t = new Transform().Rotate(30).Translate(5, 7);
        var p = t.Copy().MultiplyInverted(t).TransformPoint(new Point(3, 4));
        Assert.Equal((3.0, 4.0), (Math.Round(p.X, 6), Math.Round(p.Y, 6)));
    }

    [Fact]
    public void AlignmentPaddingBoundsAndScrollMode()
    {
        var d = Grid(("A", 0, 0));   // a 50x50 node in a 400x300 view

        // Padding surrounds the parts, or the FixedBounds in their stead
        d.Padding = new Margin(10);
        d.DoUpdate();
        Assert.Equal(new Rect(-10, -10, 70, 70), d.DocumentBounds);
        d.FixedBounds = new Rect(0, 0, 600, 400);
        d.DoUpdate();
        Assert.Equal(new Rect(-10, -10, 620, 420), d.DocumentBounds);

        // document scrolling keeps the viewport within the document; infinite scrolling does not
        d.Position = new Point(-500, 1000);
        Assert.Equal(new Point(-10, 110), d.Position);
        d.ScrollMode = ScrollMode.Infinite;
        d.Position = new Point(-500, 1000);
        Assert.Equal(new Point(-500, 1000), d.Position);

        // content smaller than the view is placed by ContentAlignment
        d.ScrollMode = ScrollMode.Document;
        d.FixedBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
        d.Padding = new Margin(0);
        d.ContentAlignment = Spot.TopLeft;
        d.DoUpdate();
        Assert.Equal(new Point(0, 0), d.Position);
        d.ContentAlignment = Spot.BottomRight;
        d.DoUpdate();
        Assert.Equal(new Point(50 - 400, 50 - 300), d.Position);
    }
}
