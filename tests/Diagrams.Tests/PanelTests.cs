/*
 * Checks how elements are measured and arranged in each panel layout. Each test builds nodes of
 * gray boxes, brings them up to date in a headless diagram through Show, and compares bounds and
 * points with Near, which allows for rounding. The Grid and Graduated tests also export a PNG and
 * check the colours of single pixels.
 */
using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Measuring and placement, panel layouts, Table, Grid and Graduated panels.
public class PanelTests
{
    /// <summary>
    /// With StrokeWidth 0 a box's bounds are exactly Width by Height; NaN for both lets the panel
    /// choose the size.
    /// </summary>
    private static Shape Box(double w, double h, string name = "") =>
        new Shape { Name = name, Figure = "Rectangle", Width = w, Height = h, StrokeWidth = 0, Fill = "gray" };

    private static Diagram Show(params Part[] parts)
    {
        var d = H.Headless();
        foreach (var p in parts) d.Add(p);
        d.DoUpdate();
        return d;
    }

    /// <summary>
    /// Allows a difference of 0.01 in each coordinate and size, since bounds pass through
    /// transforms and can pick up rounding.
    /// </summary>
    private static void Near(Rect expected, Rect actual)
    {
        Assert.True(Math.Abs(expected.X - actual.X) < 0.01 && Math.Abs(expected.Y - actual.Y) < 0.01 &&
                    Math.Abs(expected.Width - actual.Width) < 0.01 && Math.Abs(expected.Height - actual.Height) < 0.01,
                    $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// A squared distance under 0.0001 means the points are within 0.01 of each other.
    /// </summary>
    private static void Near(Point expected, Point actual) =>
        Assert.True(expected.DistanceSquared(actual) < 0.0001, $"expected {expected}, got {actual}");

    // ---- measuring and placement ----

    [Fact]
    public void ElementsMeasureWithMarginsAndMapToDocument()
    {
        var inner = Box(40, 20, "IN");
        // The margin puts 5 above and below and 10 left and right, so the node is 40+20 by 20+10,
        // that is 60×30, and the inner box starts at (110,55).
        inner.Margin = new Margin(5, 10, 5, 10);
        var node = new Node(PanelLayoutAuto.Instance) { Location = new Point(100, 50) };
        // The NaN-sized box is the Auto panel's main element and is sized to wrap the inner box
        // and its margin.
        node.Add(Box(double.NaN, double.NaN), inner);
        var d = Show(node);

        Near(new Rect(100, 50, 60, 30), node.ActualBounds);
        Near(new Rect(110, 55, 40, 20), inner.GetDocumentBounds());
        // The bottom-right corner is (110+40, 55+20).
        Near(new Point(150, 75), inner.GetDocumentPoint(Spot.BottomRight));
        // (130,65) minus the inner box's origin (110,55) gives local (20,10).
        Near(new Point(20, 10), inner.GetLocalPoint(new Point(130, 65)));

        // Location follows LocationSpot; Move sets Position
        node.LocationSpot = Spot.Center;
        // Location is now the centre of the 60×30 node, so the top-left Position is (100−30,
        // 50−15).
        d.DoUpdate();
        Near(new Point(70, 35), node.Position);
        // Move sets the top-left Position, so the centre Location becomes (30,15).
        node.Move(new Point(0, 0));
        d.DoUpdate();
        Near(new Point(30, 15), node.Location);
        Near(new Rect(0, 0, 60, 30), node.ActualBounds);

        // angle and scale of the part turn and grow its bounds and its elements' document points
        node.Angle = 90;
        // Turned 90° and doubled about its centre (30,15), the 60×30 node becomes 60 wide by 120
        // high, spanning y −45 to 75.
        node.Scale = 2;
        d.DoUpdate();
        Assert.Equal(90, inner.GetDocumentAngle());
        Assert.Equal(2, inner.GetDocumentScale());
        Near(new Point(30, 15), node.Location);
        Near(new Rect(0, -45, 60, 120), node.ActualBounds);
        var p = inner.GetDocumentPoint(Spot.TopLeft);
        // Document and local points convert back and forth under the rotation and scale.
        Near(new Point(0, 0), inner.GetLocalPoint(p));
    }

    [Fact]
    public void SizeLimitsStretchAndVisibility()
    {
        var small = Box(10, 10, "S");
        // MinSize raises the width from 10 to 30; the height stays 10, because 5 is below it.
        small.MinSize = new Size(30, 5);
        var big = Box(100, 100, "B");
        // MaxSize clamps the 100×100 box to 50×40.
        big.MaxSize = new Size(50, 40);
        // This box has no width of its own and stretches to the panel's width of 50.
        var wide = new Shape { Figure = "Rectangle", Height = 5, StrokeWidth = 0, Stretch = Stretch.Horizontal };
        var hidden = Box(200, 200);
        // The invisible element adds nothing to the panel's size.
        hidden.Visible = false;
        var panel = new Node(PanelLayoutVertical.Instance);
        panel.Add(small, big, wide, hidden);
        Show(panel);

        Assert.Equal(new Size(30, 10), small.ActualBounds.Size);
        Assert.Equal(new Size(50, 40), big.ActualBounds.Size);
        Assert.Equal(50, wide.ActualBounds.Width);
        // The height is 10+40+5; the width comes from the widest element, the 50-wide box.
        Near(new Rect(0, 0, 50, 55), new Rect(0, 0, panel.ActualBounds.Width, panel.ActualBounds.Height));
        // default alignment in a Vertical panel centres the narrower element
        Assert.Equal(10, small.ActualBounds.X);
    }

    // ---- panel layouts ----

    [Fact]
    public void PositionAutoAndSpotPanels()
    {
        // Position: elements sit at their Position, the panel covers them all
        var a = Box(10, 10); a.Position = new Point(-5, 0);
        // The elements span x −5 to 30 and y 0 to 40, giving a 35×40 part.
        var b = Box(10, 10); b.Position = new Point(20, 30);
        var pos = new Node(PanelLayoutPosition.Instance) { Location = new Point(0, 0) };
        pos.Add(a, b);

        // Auto: the main element grows around the others plus padding
        var auto = new Node(PanelLayoutAuto.Instance) { Location = new Point(0, 100) };
        var border = Box(double.NaN, double.NaN);
        // The main box grows to the largest other element, 30×10, and the padding of 2 on each
        // side makes the node 34×14.
        auto.Add(border, Box(20, 10), Box(30, 4));
        auto.Padding = new Margin(2);

        // Spot: elements placed at spots of the main element
        var main = Box(100, 50);
        var corner = Box(10, 10);
        // BottomRight puts the corner's centre at the main box's (100,50), so it spans 95 to 105
        // and 45 to 55.
        corner.Alignment = Spot.BottomRight;
        var inside = Box(10, 10);
        // The spot is 5 in from the top-left, and AlignmentFocus puts the element's own top-left
        // there, at (5,5).
        inside.Alignment = new Spot(0, 0, 5, 5);
        inside.AlignmentFocus = Spot.TopLeft;
        var spot = new Node(PanelLayoutSpot.Instance) { Location = new Point(0, 200) };
        spot.Add(main, corner, inside);
        Show(pos, auto, spot);

        // the part's Location is the top-left of its bounds, wherever its elements start
        Near(new Rect(0, 0, 35, 40), pos.ActualBounds);
        Near(new Rect(25, 30, 10, 10), b.GetDocumentBounds());
        // the padding lies between the panel's edge and all its elements, the main one too
        Near(new Rect(0, 100, 34, 14), auto.ActualBounds);
        Near(new Rect(2, 102, 30, 10), border.GetDocumentBounds());
        // the corner sticks out half its size past the main element
        Near(new Rect(0, 200, 105, 55), spot.ActualBounds);
        Near(new Rect(95, 245, 10, 10), corner.GetDocumentBounds());
        Near(new Rect(5, 205, 10, 10), inside.GetDocumentBounds());

        // a child's margins widen the Spot panel on their own sides only
        var tl = Box(10, 10);
        tl.Alignment = Spot.TopLeft;
        // tl's centre sits on the main box's top-left corner, with 2 of margin above and 8 to the
        // left; the panel grows by 5+8 on the left and 5+2 on top, to 113×57, and tl lands at
        // (13−5, 7−5) inside the part.
        tl.Margin = new Margin(2, 8, 2, 8);
        var spot2 = new Node(PanelLayoutSpot.Instance) { Location = new Point(0, 300) };
        spot2.Add(Box(100, 50), tl);
        Show(spot2);
        Near(new Rect(0, 300, 113, 57), spot2.ActualBounds);
        Near(new Rect(8, 302, 10, 10), tl.GetDocumentBounds());
    }

    [Fact]
    public void HorizontalVerticalAndViewboxPanels()
    {
        var h1 = Box(10, 20); var h2 = Box(30, 10);
        // In the 20-high row, the Bottom alignment puts h2 at y 20−10, after h1's width of 10.
        h2.Alignment = Spot.Bottom;
        var hor = new Node(PanelLayoutHorizontal.Instance) { Location = new Point(0, 0) };
        hor.Add(h1, h2);
        var v1 = Box(10, 20); var v2 = Box(30, 10);
        // A top margin of 4 makes the column 20+4+10 high; the narrower v1 is centred in the 30
        // width, at x 10.
        v2.Margin = new Margin(4, 0, 0, 0);
        var ver = new Node(PanelLayoutVertical.Instance) { Location = new Point(0, 100) };
        ver.Add(v1, v2);
        // Viewbox scales its single element uniformly to fit
        var inner = Box(100, 50);
        // The box is scaled by the smaller of 40/100 and 40/50, which is 0.4, to 40×20, and
        // centred vertically at y 210.
        var vb = new Node(PanelLayoutViewbox.Instance) { Location = new Point(0, 200), Width = 40, Height = 40 };
        vb.Add(inner);
        Show(hor, ver, vb);

        Near(new Rect(0, 0, 40, 20), hor.ActualBounds);
        Near(new Rect(10, 10, 30, 10), h2.GetDocumentBounds());
        Near(new Rect(0, 100, 30, 34), ver.ActualBounds);
        Near(new Rect(10, 100, 10, 20), v1.GetDocumentBounds());
        Near(new Rect(0, 124, 30, 10), v2.GetDocumentBounds());
        Assert.Equal(0.4, inner.GetDocumentScale(), 5);
        Near(new Rect(0, 210, 40, 20), inner.GetDocumentBounds());
    }

    // ---- Table panels ----

    [Fact]
    public void TableRowsColumnsSpansAndSeparators()
    {
        var t = new Node(PanelLayoutTable.Instance) { Location = new Point(0, 0) };
        var c00 = Box(20, 10); c00.Row = 0; c00.Column = 0;
        var c01 = Box(30, 15); c01.Row = 0; c01.Column = 1;
        var c10 = Box(10, 10); c10.Row = 1; c10.Column = 0; c10.Alignment = Spot.Left;
        // The spanning shape covers both columns and stretches to their combined width of 70.
        var span = new Shape { Figure = "Rectangle", Height = 5, StrokeWidth = 0, Row = 2, Column = 0, ColumnSpan = 2, Stretch = Stretch.Horizontal };
        t.Add(c00, c01, c10, span);
        // Column 1 is fixed at 50 though its box is 30, so c01 is centred at 20+(50−30)/2 = 30.
        t.Add(new ColumnDefinition { Column = 1, Width = 50 });
        // Row 0 is 15 high, then the 2-wide separator; row 1 runs from 17 to 37, so c10 is centred
        // at y 22 and Left puts it at x 0; row 2 starts at 37.
        t.Add(new RowDefinition { Row = 1, MinHeight = 20, SeparatorStrokeWidth = 2, SeparatorStroke = "black" });
        Show(t);

        Assert.Equal(3, t.RowCount);
        Assert.Equal(2, t.ColumnCount);
        Assert.Equal(50, t.GetColumnDefinition(1).ActualWidth);
        Assert.Equal(20, t.GetRowDefinition(1).ActualHeight);
        // column 0 is 20 wide, column 1 is fixed at 50; row 1 is 20 high, plus its 2-wide separator
        Near(new Rect(0, 0, 70, 15 + 2 + 20 + 5), t.ActualBounds);
        Near(new Rect(30, 0, 30, 15), c01.GetDocumentBounds());
        Near(new Rect(0, 22, 10, 10), c10.GetDocumentBounds());
        Near(new Rect(0, 37, 70, 5), span.GetDocumentBounds());
        // Local y 25 falls in row 1 (17 to 37), x 60 in column 1 (20 to 70), and y 40 in row 2 (37
        // to 42).
        Assert.Equal(1, t.FindRowForLocalY(25));
        Assert.Equal(1, t.FindColumnForLocalX(60));
        Assert.Equal(2, t.FindRowForLocalY(40));
    }

    // ---- Grid panels ----

    [Fact]
    public void GridPanelsAndBackgroundGridAreDrawnInExportedImage()
    {
        var d = H.Headless(300, 100);
        // The background grid draws a red 2-wide vertical line every 20.
        var grid = new Panel(PanelLayoutGrid.Instance) { GridCellSize = new Size(20, 20) };
        grid.Add(new Shape("LineV") { Stroke = "red", StrokeWidth = 2 });
        d.Grid = grid;
        d.Grid.Visible = true;
        // a grid panel in a node: solid horizontal and dashed vertical lines every 25
        var cells = new Panel(PanelLayoutGrid.Instance) { Width = 100, Height = 100, GridCellSize = new Size(25, 25) };
        // The node's grid panel covers x 150 to 250, with lines every 25 in each direction.
        cells.Add(new Shape("LineH") { Stroke = "blue", StrokeWidth = 2 },
                  new Shape("LineV") { Stroke = "lime", StrokeWidth = 2, StrokeDashArray = new float[] { 5, 5 } });
        var node = new Node(PanelLayoutPosition.Instance) { Location = new Point(150, 0) };
        node.Add(cells);
        d.Add(node);
        d.DoUpdate();
        // Exports the same 300×100 view with and without the background grid.
        SKBitmap Export(bool showGrid) => SKBitmap.Decode(Convert.FromBase64String(d.GetImageData(new ImageDataProperties {
            Size = new Size(300, 100), Position = new Point(0, 0), Scale = 1, Padding = new Margin(0), Background = "white", ShowGrid = showGrid })!));
        using var bmp = Export(true);
        // a 2-wide line at x = 40 covers the pixels 39 and 40
        Assert.Equal(SKColors.Red, bmp.GetPixel(39, 50));
        Assert.Equal(SKColors.Red, bmp.GetPixel(40, 50));
        Assert.Equal(SKColors.White, bmp.GetPixel(50, 50));
        // The horizontal line at local y 50 covers pixels 49 and 50; y 37 falls between lines.
        Assert.Equal(SKColors.Blue, bmp.GetPixel(170, 25));
        Assert.Equal(SKColors.Blue, bmp.GetPixel(170, 49));
        Assert.Equal(SKColors.White, bmp.GetPixel(170, 37));
        // the dashed vertical lines: 5 on, 5 off
        Assert.Equal(SKColors.Lime, bmp.GetPixel(175, 12));
        Assert.Equal(SKColors.White, bmp.GetPixel(175, 17));
        // without ShowGrid the background grid is left out, the node's grid panel stays
        using var bmp2 = Export(false);
        // Pixel 40 was red only because of the background grid.
        Assert.Equal(SKColors.White, bmp2.GetPixel(40, 50));
        Assert.Equal(SKColors.Blue, bmp2.GetPixel(170, 25));
    }

    // ---- Graduated panels ----

    [Fact]
    public void GraduatedScaleTicksLabelsAndValues()
    {
        var labels = new List<double>();
        var scale = new Node(PanelLayoutGraduated.Instance) { Location = new Point(0, 0) };
        // The main path is 100 long and the range is 0 to 10, so each unit covers 10 along it.
        var line = new Shape { GeometryString = "M0 0 H100", StrokeWidth = 0, Stroke = "black" };
        // Ticks fall on every unit, and the skip function drops the one at 3.
        var ticks = new Shape { GeometryString = "M0 0 V10", Interval = 1, Stroke = "red", StrokeWidth = 2, GraduatedSkip = (v, s) => v == 3 };
        // A label falls every 5 units, and the function records each value it is called for.
        var labelTb = new TextBlock { Interval = 5, GraduatedFunction = (v, tb) => { labels.Add(v); return v.ToString(); } };
        scale.Add(line, ticks, labelTb);
        var panel = (Panel)scale;
        panel.GraduatedMin = 0;
        panel.GraduatedMax = 10;
        panel.GraduatedTickUnit = 1;
        var d = Show(scale);

        // Distinct keeps the check on which values were labelled, whatever the number of calls.
        Assert.Equal(new[] { 0.0, 5, 10 }, labels.Distinct().ToArray());
        // Five units at 10 each make 50.
        Assert.Equal(50, panel.GraduatedPointForValue(5).X - panel.GraduatedPointForValue(0).X, 5);
        Assert.Equal(2.5, panel.GraduatedValueForPoint(panel.GraduatedPointForValue(2.5)), 5);
        // values outside the range are held to its ends
        Near(panel.GraduatedPointForValue(10), panel.GraduatedPointForValue(12));
        // A panel that is not Graduated returns NaN.
        Assert.True(double.IsNaN(new Panel(PanelLayoutAuto.Instance).GraduatedValueForPoint(new Point(0, 0))));

        // ticks hang below the line at every unit, except the value the skip function drops
        var png = d.GetImageData(new ImageDataProperties { Size = new Size(400, 300), Position = new Point(0, 0), Scale = 1, Padding = new Margin(0), Background = "white" })!;
        using var bmp = SKBitmap.Decode(Convert.FromBase64String(png));
        // Moves 6 down from the value's point on the line, into the 10-long tick that hangs below
        // it.
        Point Tick(double v) => panel.GetDocumentPoint(panel.GraduatedPointForValue(v)).Offset(0, 6);
        var at2 = Tick(2);
        // Any reddish pixel passes the green check, whatever the anti-aliasing; 5 to the right is
        // halfway to the next tick, and should be white.
        Assert.True(bmp.GetPixel((int)at2.X, (int)at2.Y).Green < 100, bmp.GetPixel((int)at2.X, (int)at2.Y).ToString());
        Assert.Equal(SKColors.White, bmp.GetPixel((int)at2.X + 5, (int)at2.Y));
        var at3 = Tick(3);
        // The tick at 3 was skipped, so its place stays white.
        Assert.Equal(SKColors.White, bmp.GetPixel((int)at3.X, (int)at3.Y));
    }
}
