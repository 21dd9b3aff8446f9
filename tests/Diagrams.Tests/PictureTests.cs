/*
 * Checks that a Picture loads a bitmap or SVG file, measures its natural size and draws the
 * expected colours, and that its success and error callbacks fire. xUnit builds a new instance for
 * each test, so the constructor gives every test its own temporary directory and Dispose removes
 * it afterwards. MakePng and MakeSvg write images with a known colour layout into that directory.
 * Reading pixels at chosen points of the exported image then shows whether cropping, stretching
 * and flipping worked.
 */
using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Pictures: Source (bitmap file, SVG file), SourceRect, ImageStretch, Flip, ErrorFunction/SuccessFunction.
public class PictureTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so test instances running in parallel
    /// get separate directories.
    /// </summary>
    private readonly string _Dir = Path.Combine(Path.GetTempPath(), "pictests-" + Guid.NewGuid().ToString("N"));

    public PictureTests() => Directory.CreateDirectory(_Dir);

    /// <summary>
    /// The recursive flag deletes the written image files too; a non-empty directory would
    /// otherwise make Delete throw.
    /// </summary>
    public void Dispose() => Directory.Delete(_Dir, true);

    // A 20x10 PNG: left half red, right half lime.
    private string MakePng()
    {
        using var bmp = new SKBitmap(20, 10);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Red);
            using var p = new SKPaint { Color = SKColors.Lime };
            // The rectangle covers columns 10 to 19, so pixels with x below 10 stay red and the
            // rest are lime.
            c.DrawRect(10, 0, 10, 10, p);
        }
        var path = Path.Combine(_Dir, "img.png");
        // PNG is lossless, so the exact colour checks in the tests hold after decoding.
        using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private string MakeSvg()
    {
        var path = Path.Combine(_Dir, "img.svg");
        File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"30\" height=\"20\">" +
            "<rect x=\"0\" y=\"0\" width=\"30\" height=\"20\" fill=\"blue\"/></svg>");
        return path;
    }

    [Fact]
    public void BitmapFileGetsItsNaturalSizeAndIsDrawn()
    {
        var png = MakePng();
        object? loaded = null;
        // Object initializers assign in the order written, so the callback is already set when
        // Source is assigned.
        var pic = new Picture { SuccessFunction = (p, e) => loaded = e, Source = png };
        var d = H.Show(200, 200, pic);
        Assert.NotNull(loaded);
        Assert.Equal(new Size(20, 10), pic.NaturalBounds.Size);
        Assert.Equal(new Size(20, 10), pic.ActualBounds.Size);
        using var bmp = H.Export(d);
        Assert.Equal(SKColors.Red, bmp.GetPixel(3, 5));
        Assert.Equal(SKColors.Lime, bmp.GetPixel(16, 5));
        // The picture is only 20 wide, so column 25 shows the background.
        Assert.Equal(SKColors.White, bmp.GetPixel(25, 5));
    }

    [Fact]
    public void SvgFileIsDrawn()
    {
        var svg = MakeSvg();
        var natural = new Picture(svg);
        var scaled = new Picture(svg) { Width = 60, Height = 40, Position = new Point(100, 100) };
        var d = H.Show(200, 200, natural, scaled);
        Assert.Equal(new Size(30, 20), natural.NaturalBounds.Size);
        using var bmp = H.Export(d);
        Assert.Equal(SKColors.Blue, bmp.GetPixel(15, 10));
        Assert.Equal(SKColors.White, bmp.GetPixel(35, 10));
        // The scaled copy covers 100 to 160 across and 100 to 140 down, so (155, 135) lies inside
        // it and (35, 10) lies past the natural 30-wide copy.
        Assert.Equal(SKColors.Blue, bmp.GetPixel(155, 135));
    }

    [Fact]
    public void MissingFileCallsErrorFunctionAndDrawsNothing()
    {
        var errors = new List<object>();
        var loaded = false;
        var missing = Path.Combine(_Dir, "nothing-here.png");
        var pic = new Picture { ErrorFunction = (p, e) => errors.Add(e), SuccessFunction = (p, e) => loaded = true, Source = missing };
        // a second picture with the same source gets the saved error too
        var again = new Picture { ErrorFunction = (p, e) => errors.Add(e) };
        again.Source = missing;
        H.Show(200, 200, pic, again);
        // One error comes from each picture, and SuccessFunction never runs.
        Assert.Equal(2, errors.Count);
        Assert.False(loaded);
        // A picture that fails to load has no natural size.
        Assert.Equal(new Size(0, 0), pic.NaturalBounds.Size);
    }

    [Fact]
    public void SourceRectStretchAndFlip()
    {
        var png = MakePng();
        // only the lime half
        var crop = new Picture(png) { SourceRect = new Rect(10, 0, 10, 10) };
        // uniform: 20x10 into 40x40 gives 40x20, centred vertically
        var uniform = new Picture(png) { Width = 40, Height = 40, ImageStretch = ImageStretch.Uniform, Position = new Point(50, 0) };
        // fill: stretched to 40x40
        var fill = new Picture(png) { Width = 40, Height = 40, ImageStretch = ImageStretch.Fill, Position = new Point(100, 0) };
        var flipped = new Picture(png) { Flip = Flip.Horizontal, Position = new Point(0, 100) };
        var d = H.Show(200, 200, crop, uniform, fill, flipped);
        Assert.Equal(new Size(10, 10), crop.NaturalBounds.Size);
        using var bmp = H.Export(d);
        Assert.Equal(SKColors.Lime, bmp.GetPixel(2, 5));
        // Uniform scaling gives 40x20, centred from y 10 to 30, so y 5 is above the image and x
        // 50–70 is red, 70–90 lime.
        Assert.Equal(SKColors.White, bmp.GetPixel(60, 5));
        Assert.Equal(SKColors.Red, bmp.GetPixel(55, 20));
        Assert.Equal(SKColors.Lime, bmp.GetPixel(85, 20));
        Assert.Equal(SKColors.White, bmp.GetPixel(60, 35));
        // Fill stretches the image to the full 40 height, so y 35 is still inside it.
        Assert.Equal(SKColors.Red, bmp.GetPixel(105, 35));
        // The flipped picture at (0, 100) shows lime on its left half and red on its right.
        Assert.Equal(SKColors.Lime, bmp.GetPixel(3, 105));
        Assert.Equal(SKColors.Red, bmp.GetPixel(16, 105));
        // a new SourceRect after measuring measures anew: the whole image, unsqueezed
        crop.SourceRect = new Rect(0, 0, 20, 10);
        // Setting SourceRect does not re-measure the picture by itself; this update does.
        d.DoUpdate();
        Assert.Equal(new Size(20, 10), crop.NaturalBounds.Size);
        using var whole = H.Export(d);
        // Red at 8 and lime at 12 put the colour boundary at x 10, so the whole image is drawn at
        // its natural scale.
        Assert.Equal(SKColors.Red, whole.GetPixel(8, 5));
        Assert.Equal(SKColors.Lime, whole.GetPixel(12, 5));
    }
}
