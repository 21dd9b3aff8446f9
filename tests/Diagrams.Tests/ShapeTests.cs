/*
 * Checks Shape geometry: each predefined figure maps to a geometry type and fits the requested
 * size, and path strings parse, round-trip and stretch by GeometryStretch. Hit-testing must follow
 * the filled area, or only the outline when there is no fill. Exported pixels must show the stroke
 * width and dash pattern.
 */
using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Predefined figures, path strings through Geometry, GeometryStretch, strokes, dashes, hit-testing.
public class ShapeTests
{
    [Theory]
    [InlineData("Rectangle", GeometryType.Rectangle)]
    [InlineData("RoundedRectangle", GeometryType.Path)]
    [InlineData("Ellipse", GeometryType.Ellipse)]
    [InlineData("Circle", GeometryType.Ellipse)]
    [InlineData("Triangle", GeometryType.Path)]
    [InlineData("LineH", GeometryType.Line)]
    [InlineData("PlusLine", GeometryType.Path)]
    [InlineData("lineup", GeometryType.Path)]
    public void FiguresFillTheirSize(string figure, GeometryType type)
    {
        // A 2-unit stroke makes the 60x40 figure 62x42 overall, as the later check shows.
        var s = new Shape(figure) { Width = 60, Height = 40, StrokeWidth = 2 };
        H.Show(200, 200, s);
        Assert.Equal(type, s.Geometry.Type);
        var b = s.Geometry.Bounds;
        // The 0.001 allowance absorbs rounding in the computed geometry.
        Assert.True(b.X >= 0 && b.Y >= 0 && b.Right <= 60.001 && b.Bottom <= 40.001, b.ToString());
        // Only one axis has to reach full size, because some figures do not span both.
        Assert.True(b.Width > 59.9 || b.Height > 39.9, b.ToString());
        // the stroke adds half its width on each side
        Assert.Equal(new Size(62, 42), s.ActualBounds.Size);
    }

    [Fact]
    public void TriangleFigurePointsUpAndHitTestsItsArea()
    {
        var tri = new Shape("Triangle") { Width = 100, Height = 100, Fill = "red", StrokeWidth = 0 };
        // With Fill null, only the 4-unit outline counts as the shape.
        var ring = new Shape("Ellipse") { Width = 100, Height = 100, Fill = null, Stroke = "black", StrokeWidth = 4, Position = new Point(200, 0) };
        var d = H.Show(400, 200, tri, ring);
        // inside the triangle near its base; an upper corner of its bounds is empty
        Assert.Same(tri, d.FindElementAt(new Point(50, 90)));
        // (50, 10) lies on the vertical centre line near the apex, inside an upward-pointing
        // triangle.
        Assert.Same(tri, d.FindElementAt(new Point(50, 10)));
        Assert.NotSame(tri, d.FindElementAt(new Point(5, 5)));
        // an unfilled ellipse is hit on its outline only
        Assert.Same(ring, d.FindElementAt(new Point(202, 50)));
        // (250, 50) is the ellipse's centre, which is empty because there is no fill.
        Assert.NotSame(ring, d.FindElementAt(new Point(250, 50)));
        using var bmp = H.Export(d);
        Assert.Equal(SKColors.Red, bmp.GetPixel(50, 90));
        Assert.Equal(SKColors.White, bmp.GetPixel(5, 5));
    }

    [Fact]
    public void PathStringsAndGeometryStretch()
    {
        const string path = "F M0 0 L100 0 L100 50 Z";
        var natural = new Shape { GeometryString = path, StrokeWidth = 0 };
        var fill = new Shape { GeometryString = path, StrokeWidth = 0, Width = 200, Height = 200, GeometryStretch = GeometryStretch.Fill, Position = new Point(0, 100) };
        var uniform = new Shape { GeometryString = path, StrokeWidth = 0, Width = 200, Height = 200, GeometryStretch = GeometryStretch.Uniform, Position = new Point(0, 400) };
        var none = new Shape { GeometryString = path, StrokeWidth = 0, Width = 200, Height = 200, GeometryStretch = GeometryStretch.None, Position = new Point(0, 700) };
        H.Show(300, 1000, natural, fill, uniform, none);

        Assert.Equal(new Size(100, 50), natural.ActualBounds.Size);
        // Fill scales each axis on its own, so the 100x50 path becomes 200x200.
        Assert.Equal(new Rect(0, 0, 200, 200), fill.Geometry.Bounds);
        // Uniform uses the smaller factor, min(200/100, 200/50) = 2, which gives 200x100.
        Assert.Equal(new Rect(0, 0, 200, 100), uniform.Geometry.Bounds);
        Assert.Equal(new Rect(0, 0, 100, 50), none.Geometry.Bounds);
        // With None the geometry keeps 100x50, but the element still takes its requested 200x200.
        Assert.Equal(new Size(200, 200), none.ActualBounds.Size);
        // the string round-trips through the shape's geometry
        Assert.Equal(Geometry.Stringify(Geometry.Parse(path)), natural.GeometryString);
    }

    [Fact]
    public void StrokeWidthAndDashesAreDrawn()
    {
        var solid = new Shape("LineH") { Width = 200, Height = 0, Stroke = "blue", StrokeWidth = 6, Position = new Point(0, 20) };
        var dashed = new Shape("LineH") { Width = 200, Height = 0, Stroke = "blue", StrokeWidth = 6, StrokeDashArray = new float[] { 20, 20 }, Position = new Point(0, 60) };
        var d = H.Show(220, 100, solid, dashed);
        using var bmp = H.Export(d);
        // the solid line's centre is at y = 23, six pixels thick
        Assert.Equal(SKColors.Blue, bmp.GetPixel(30, 21));
        // Rows 21 and 25 fall inside the band from 20 to 26, and row 28 falls outside it.
        Assert.Equal(SKColors.Blue, bmp.GetPixel(30, 25));
        Assert.Equal(SKColors.White, bmp.GetPixel(30, 28));
        // the dashed line alternates every 20 units
        Assert.Equal(SKColors.Blue, bmp.GetPixel(10, 63));
        Assert.Equal(SKColors.White, bmp.GetPixel(30, 63));
        Assert.Equal(SKColors.Blue, bmp.GetPixel(50, 63));
    }
}
