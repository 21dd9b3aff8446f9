/*
 * Checks that geometry value types and parsed paths come back unchanged from text or JSON, and
 * that a parsed path reports the expected bounds, hit tests, positions and angles. Each test
 * builds its own values and shares no state.
 */
using System.Text.Json;
using Northwoods.Go;
using Xunit;

namespace Diagrams.Tests;

// Point, Size, Rect, Margin, Spot with Parse/Stringify, and path strings through Geometry.
public class GeometryTests
{
    [Fact]
    public void ValueTypesStringifyAndParseBack()
    {
        var pt = new Point(1.5, -2);
        Assert.Equal(pt, Point.Parse(Point.Stringify(pt)));
        var sz = new Size(30, 0.25);
        Assert.Equal(sz, Size.Parse(Size.Stringify(sz)));
        var r = new Rect(-1, 2, 30, 40.5);
        Assert.Equal(r, Rect.Parse(Rect.Stringify(r)));
        var m = new Margin(1, 2, 3, 4);
        Assert.Equal(m, Margin.Parse(Margin.Stringify(m)));

        // The four-number spot, a named spot, the None spot and a pipe-joined set of sides must
        // each survive a trip through ToString and Parse.
        var s = new Spot(0.25, 1, 3, -4);
        Assert.Equal(s, Spot.Parse(s.ToString()));
        Assert.Equal(Spot.TopLeft, Spot.Parse("TopLeft"));
        Assert.True(Spot.Parse(Spot.None.ToString()).IsNone());
        var sides = Spot.Parse("LeftSide|RightSide");
        Assert.True(sides.IncludesSide(Spot.LeftSide) && sides.IncludesSide(Spot.RightSide) && !sides.IncludesSide(Spot.TopSide));
        Assert.Equal(sides, Spot.Parse(sides.ToString()));
    }

    [Fact]
    public void MarginParseFillsMissingSides()
    {
        // One value fills all four sides, two values repeat as a pair even with extra spaces
        // between them, and an empty string gives zero.
        Assert.Equal(new Margin(5, 5, 5, 5), Margin.Parse("5"));
        Assert.Equal(new Margin(1, 2, 1, 2), Margin.Parse("1  2"));
        Assert.Equal(new Margin(0), Margin.Parse(""));
    }

    [Fact]
    public void PathStringMakesGeometry()
    {
        var geo = Geometry.Parse("M0 0 L100 0 L100 50 Z", true);
        Assert.Equal(new Rect(0, 0, 100, 50), geo.Bounds);
        // The closed path is a triangle with corners (0,0), (100,0) and (100,50), whose closing
        // side is y = x/2: (80,20) lies above that side and inside, (50,25) lies exactly on it,
        // and (20,40) lies below it, outside.
        Assert.True(geo.ContainsPoint(new Point(80, 20), 0, false, false));
        Assert.True(geo.ContainsPoint(new Point(50, 25), 1, true, false));
        Assert.False(geo.ContainsPoint(new Point(150, 25), 1, true, false));
        Assert.False(geo.ContainsPoint(new Point(20, 40), 1, true, false));

        // Total length 100 + 50 + 111.8; half of it lies 30.9 down the vertical side.
        var half = geo.GetPointAlongPath(0.5);
        Assert.Equal(100, half.X, 3);
        Assert.Equal((100 + 50 + Math.Sqrt(12500)) / 2 - 100, half.Y, 3);
        Assert.Equal(90, geo.GetAngleAlongPath(0.5), 3);

        var back = Geometry.Parse(Geometry.Stringify(geo));
        Assert.Equal(geo.Bounds, back.Bounds);
        Assert.Equal(Geometry.Stringify(geo), Geometry.Stringify(back));
        Assert.True(back.Figures[0].IsFilled);
    }

    [Fact]
    public void PathCommandsRelativeCurvesAndArcs()
    {
        // relative lines, H/V, and a second figure after X
        var geo = Geometry.Parse("M10 10 l20 0 v20 h-20 z X M50 50 L60 60");
        // Traced: l20 0 reaches (30,10), v20 (30,30) and h-20 (10,30); the second figure runs from
        // (50,50) to (60,60), so the union spans (10,10) to (60,60).
        Assert.Equal(2, geo.Figures.Count);
        Assert.Equal(new Rect(10, 10, 50, 50), geo.Bounds);
        // a quadratic curve bulges half way towards its control point
        var q = Geometry.Parse("M0 0 Q50 100 100 0");
        // At its midpoint the curve's y is 0.25·0 + 0.5·100 + 0.25·0 = 50, the greatest y it
        // reaches.
        Assert.Equal(new Rect(0, 0, 100, 50), q.Bounds);
        // an arc: B start sweep cx cy rx ry, a half circle below the centre
        var arc = Geometry.Parse("M60 50 B0 180 50 50 10 10");
        // With centre (50,50) and radius 10, the arc starts at (60,50), passes (50,60) and ends at
        // (40,50).
        Assert.Equal(40, arc.Bounds.X, 3);
        Assert.Equal(60, arc.Bounds.Bottom, 3);
        Assert.Equal(50, arc.Bounds.Y, 3);
    }

    [Fact]
    public void GeometryThroughJsonAndBack()
    {
        var geo = Geometry.Parse("F M0 0 L100 0 L100 50 Z").SetSpots(0.1, 0.2, 0.9, 0.8);
        var json = JsonSerializer.Serialize(geo);
        var back = JsonSerializer.Deserialize<Geometry>(json)!;
        Assert.Equal(GeometryType.Path, back.Type);
        Assert.Equal(Geometry.Stringify(geo), Geometry.Stringify(back));
        Assert.Equal(new Spot(0.1, 0.2), back.Spot1);
        Assert.Equal(new Spot(0.9, 0.8), back.Spot2);
    }
}
