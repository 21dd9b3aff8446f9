/*
 * Tests image export through GetImageData: PNG size and pixel colours at different scales,
 * paddings and backgrounds, export of chosen parts only, the default export of the view, and SVG
 * and PDF files written to disk. TwoNodes builds a red 40-unit square at the origin and a blue one
 * with text at (100, 60), so the document spans 140 by 100. Png decodes the base64 PNG string into
 * a bitmap.
 */
using System.Xml.Linq;
using Northwoods.Go;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Image export through Diagram.GetImageData.
public class ExportTests
{
    /// <summary>
    /// Builds a node holding one borderless rectangle of the given size and fill, located at (x,
    /// y).
    /// </summary>
    internal static Node Square(string fill, double x, double y, double size = 40) =>
        new Node("Auto") { Location = new Point(x, y) }
            .Add(new Shape("Rectangle") { Width = size, Height = size, Fill = fill, StrokeWidth = 0 });

    internal static Diagram TwoNodes()
    {
        var d = H.Headless();
        d.Add(Square("red", 0, 0));
        d.Add(new Node("Auto") { Location = new Point(100, 60) }
            .Add(new Shape("Rectangle") { Width = 40, Height = 40, Fill = "blue", StrokeWidth = 0 },
                 new TextBlock { Text = "Hello" }));
        d.DoUpdate();
        return d;
    }

    internal static SKBitmap Png(Diagram d, ImageDataProperties? p = null) =>
        SKBitmap.Decode(Convert.FromBase64String(d.GetImageData(p)!));

    [Fact]
    public void PngHasTheDocumentSizeAndThePartsColours()
    {
        var d = TwoNodes();
        using var bmp = Png(d, new ImageDataProperties { Scale = 1, Padding = new Margin(0) });
        Assert.Equal(140, bmp.Width);
        Assert.Equal(100, bmp.Height);
        // At scale 1 document points map straight to pixels: (20, 20) falls inside red and (102,
        // 62) inside blue.
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel(20, 20));
        Assert.Equal(new SKColor(0, 0, 255), bmp.GetPixel(102, 62));
        // Nothing is drawn between the parts, and with no background those pixels stay
        // transparent.
        Assert.Equal(0, bmp.GetPixel(70, 20).Alpha);     // between the parts
        Assert.Equal(0, bmp.GetPixel(20, 80).Alpha);

        // at scale 2 with 5 pixels of padding, on a red background
        using var big = Png(d, new ImageDataProperties { Scale = 2, Background = "red", Padding = new Margin(5) });
        // Scale 2 doubles 140 by 100 to 280 by 200, and 5 pixels of padding on each side add 10,
        // giving 290 by 210.
        Assert.Equal(290, big.Width);
        Assert.Equal(210, big.Height);
        // (145, 45) maps back to document point (70, 20), between the squares, so it shows the red
        // background.
        Assert.Equal(new SKColor(255, 0, 0), big.GetPixel(145, 45));
        Assert.Equal(new SKColor(255, 0, 0), big.GetPixel(1, 208));
        // The blue point (102, 62) lands at 5 + 2 × 102 = 209 and 5 + 2 × 62 = 129.
        Assert.Equal(new SKColor(0, 0, 255), big.GetPixel(5 + 204, 5 + 124));

        // a NaN scale with only a width: the height follows from the default scale
        using var wide = Png(d, new ImageDataProperties { Scale = double.NaN, Size = new Size(200, double.NaN), Padding = new Margin(0) });
        // The width 200 fixes the image width, while the height of 100 equals the document height
        // at scale 1.
        Assert.Equal((200, 100), (wide.Width, wide.Height));
    }

    [Fact]
    public void PngOfSomePartsShowsOnlyThose()
    {
        var d = TwoNodes();
        var blue = d.Nodes.Single(n => n.Location.X == 100);
        // Only the blue square is drawn, so the image is just its 40 units wide.
        using var bmp = Png(d, new ImageDataProperties { Parts = new[] { blue }, Padding = new Margin(0) });
        Assert.Equal(40, bmp.Width);
        Assert.Equal(new SKColor(0, 0, 255), bmp.GetPixel(2, 2));
        // Parts takes any enumerable, here an unevaluated LINQ query.
        using var queried = Png(d, new ImageDataProperties { Parts = d.Nodes.Where(n => n == blue), Padding = new Margin(0) });
        Assert.Equal(new SKColor(0, 0, 255), queried.GetPixel(2, 2));
    }

    [Fact]
    public void PngWithNoPropertiesIsTheView()
    {
        var d = TwoNodes();
        var s = d.GetImageData();
        using var bmp = SKBitmap.Decode(Convert.FromBase64String(s!));
        Assert.Equal(402, bmp.Width);   // the view size and one pixel of padding on each side
        Assert.Equal(302, bmp.Height);
    }

    [Fact]
    public void SvgAndPdfFilesAreWritten()
    {
        var d = TwoNodes();
        var dir = Directory.CreateTempSubdirectory("tlife").FullName;
        var svg = Path.Combine(dir, "d.svg");
        var pdf = Path.Combine(dir, "d.pdf");
        // With a format and a file name given, nothing is returned and the output goes to the
        // file.
        Assert.Null(d.GetImageData(new ImageDataProperties { Scale = 1 }, "svg", svg));
        Assert.Null(d.GetImageData(new ImageDataProperties { Scale = 1 }, "pdf", pdf));
        var doc = XDocument.Load(svg);
        Assert.Equal("svg", doc.Root!.Name.LocalName);
        // The SVG keeps the node's text as a text element, so Hello can be found in it.
        Assert.Contains(doc.Descendants(), e => e.Name.LocalName == "text" && e.Value.Contains("Hello"));
        var head = new byte[5];
        using (var f = File.OpenRead(pdf)) f.ReadExactly(head);
        // A PDF file begins with the bytes %PDF-.
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(head));
        // Deletes the temporary directory together with both files.
        Directory.Delete(dir, true);
    }
}
