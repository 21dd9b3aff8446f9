/*
 * Tests the colour helpers: which colour strings parse, lightening, darkening and mixing in
 * several colour spaces, and IsDark on colours, brushes and gradients. It also checks that linear
 * and radial gradient fills appear in exported pixels. Results are compared as colour strings, or
 * by decoding the base64 PNG from GetImageData and sampling pixels.
 */
using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Colour strings, SolidPaint, Linear/RadialGradientPaint, Lighten/Darken/Mix/IsDark.
public class ColorTests
{
    /// <summary>
    /// Accepted forms include 6- and 4-digit hex, rgba, hsl with a slash alpha, and names in any
    /// letter case; a 5-digit hex, rgb with two arguments and the empty string are rejected.
    /// </summary>
    [Theory]
    [InlineData("#ff0000", true)]
    [InlineData("#f008", true)]
    [InlineData("rgba(0, 0, 255, 0.5)", true)]
    [InlineData("hsl(120 50% 50% / 0.2)", true)]
    [InlineData("lightblue", true)]
    [InlineData("LightGrey", true)]
    [InlineData("transparent", true)]
    [InlineData("notacolor", false)]
    [InlineData("#12345", false)]
    [InlineData("rgb(1, 2)", false)]
    [InlineData("", false)]
    public void ValidColorStrings(string color, bool valid)
    {
        Assert.Equal(valid, Colors.IsValidColor(color));
    }

    /// <summary>
    /// Reads the red channel of a #rrggbb string: for #808080 the digits 80 give 128.
    /// </summary>
    private static double Red(string c) => Convert.ToInt32(c.Substring(1, 2), 16);

    [Fact]
    public void LightenDarkenMixAndIsDark()
    {
        // Lab (the default) keeps grey grey and moves it the right way
        var lighter = Colors.Lighten("#808080")!;
        var darker = Colors.Darken("#808080")!;
        // Grey has red 128, so lightening must raise it above 128 and darkening lower it below.
        Assert.True(Red(lighter) > 128 && Red(darker) < 128, lighter + " " + darker);
        // Equal red and green digits show that the lightened grey stays grey.
        Assert.Equal(lighter.Substring(1, 2), lighter.Substring(3, 2));
        // HSL: red at lightness 0.5 + 0.2
        Assert.Equal("#ff6666", Colors.Lighten("red", 0.2, ColorSpace.Hsl));
        // Red has HSL lightness 0.5; darkening by 0.2 gives 0.3, and at full saturation the red
        // channel is 0.6 × 255 = 153, 0x99; lightening to 0.7 gives 255 with green and blue 0.4 ×
        // 255 = 102, 0x66.
        Assert.Equal("#990000", Colors.Darken("red", 0.2, ColorSpace.Hsl));
        // Oklab lightening by 0.1 must raise the red channel above 0x40, that is 64.
        Assert.True(Red(Colors.Lighten("#400000", 0.1, ColorSpace.Oklab)!) > 0x40);
        // not a colour: handed back unchanged
        Assert.Equal("nope", Colors.Lighten("nope"));

        // Mixing black and white half way gives 128 in each channel, #808080.
        Assert.Equal("#808080", Colors.Mix("black", "white", 0.5));
        // Alpha is mixed too: 1 and 0 at 0.5 give 0.5, so the result is written in rgba form.
        Assert.Equal("rgba(255, 0, 0, 0.5)", Colors.Mix("red", "rgba(255,0,0,0)", 0.5));
        // When the first colour does not parse, the result is the second colour.
        Assert.Equal("white", Colors.Mix("nope", "white"));

        // Navy counts as dark, white and yellow as light, and an unparsable string as not dark.
        Assert.True(Colors.IsDark("black"));
        Assert.True(Colors.IsDark("navy"));
        Assert.False(Colors.IsDark("white"));
        Assert.False(Colors.IsDark("yellow"));
        Assert.False(Colors.IsDark("nope"));
    }

    [Fact]
    public void BrushesAndPaints()
    {
        // A string converts implicitly to a solid brush of that colour, equal to one built with
        // the constructor.
        Brush solid = "navy";
        Assert.Equal("navy", ((SolidPaint)solid.Paint).Color);
        Assert.True(solid.IsDark());
        // Lightening navy by 0.8 takes it out of the dark range.
        Assert.False(solid.Lighten(0.8).IsDark());
        Assert.Equal(new Brush("navy"), solid);

        var lin = new LinearGradientPaint(new[] { (0f, "white"), (1f, "black") }, Spot.Left, Spot.Right);
        // Darkening a gradient darkens each stop and keeps its spots: white at lightness 1 minus
        // 0.2 gives 0.8, 204, #cccccc, and the end stays Right.
        var darker = (LinearGradientPaint)lin.Darken(0.2, ColorSpace.Hsl);
        Assert.Equal("#cccccc", darker.ColorStops![0f]);
        Assert.Equal(Spot.Right, darker.End);
        // two stops: the middle of white and black is grey, which is dark
        Assert.True(new Brush(lin).IsDark());
        // This gradient is white across its middle, so it is not dark; a gradient with a single
        // navy stop counts as dark.
        var three = new LinearGradientPaint(new Dictionary<float, string> { { 0f, "black" }, { 0.4f, "white" }, { 0.6f, "white" }, { 1f, "black" } });
        Assert.False(new Brush(three).IsDark());
        Assert.True(new Brush(new LinearGradientPaint(new Dictionary<float, string> { { 0.2f, "navy" } })).IsDark());
        var rad = new RadialGradientPaint(new[] { (0f, "yellow"), (1f, "black") });
        Assert.False(new Brush(rad).IsDark());
        // The string radial selects a RadialGradientPaint for the given stops.
        Assert.Equal(new Brush("radial", new[] { (0f, "yellow"), (1f, "black") }).Paint.GetType(), typeof(RadialGradientPaint));
    }

    [Fact]
    public void GradientFillSeenInExportedPixels()
    {
        // The strip is 200 wide, so pixels at x 5, 100 and 195 sample the left, middle and right
        // of the red-to-blue gradient.
        var d = H.Headless(200, 100);
        var node = new Node(PanelLayoutAuto.Instance) { Location = new Point(0, 0) };
        node.Add(new Shape {
            Figure = "Rectangle", Width = 200, Height = 100, StrokeWidth = 0, Stroke = null,
            Fill = new Brush(new LinearGradientPaint(new[] { (0f, "red"), (1f, "blue") }, Spot.Left, Spot.Right)),
        });
        // a radial gradient, white in the middle and black at the rim, below the linear one
        var round = new Node(PanelLayoutAuto.Instance) { Location = new Point(0, 100) };
        // This square covers x 0 to 100 and y 100 to 200, so (50, 150) is its centre and (98, 150)
        // lies near its edge.
        round.Add(new Shape {
            Figure = "Rectangle", Width = 100, Height = 100, StrokeWidth = 0,
            Fill = new Brush(new RadialGradientPaint(new[] { (0f, "white"), (1f, "black") })),
        });
        d.Add(node);
        d.Add(round);
        d.DoUpdate();
        // Scale 1 and no padding give one pixel per document unit, and the white background fills
        // whatever no part covers.
        var png = d.GetImageData(new ImageDataProperties { Scale = 1, Padding = new Margin(0), Background = "white" })!;
        using var bmp = SKBitmap.Decode(Convert.FromBase64String(png));
        Assert.Equal(200, bmp.Width);
        var left = bmp.GetPixel(5, 50);
        var mid = bmp.GetPixel(100, 50);
        var right = bmp.GetPixel(195, 50);
        Assert.True(left.Red > 230 && left.Blue < 25, left.ToString());
        Assert.True(right.Blue > 230 && right.Red < 25, right.ToString());
        // Half way along, red and blue are each about half strength, hence the 100 to 155 range.
        Assert.InRange(mid.Red, 100, 155);
        Assert.InRange(mid.Blue, 100, 155);
        Assert.True(bmp.GetPixel(50, 150).Red > 230, bmp.GetPixel(50, 150).ToString());
        // At x 75 the point is half way from the centre to the edge at x 100, so red lies between
        // the white centre and the black rim.
        Assert.InRange(bmp.GetPixel(75, 150).Red, 80, 180);
        Assert.True(bmp.GetPixel(98, 150).Red < 30, bmp.GetPixel(98, 150).ToString());
    }
}
