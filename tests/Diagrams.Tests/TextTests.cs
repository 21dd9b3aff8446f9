/*
 * Measures and draws text blocks in a headless diagram. Show places each block in its own node 100
 * units below the previous one, then runs one update so that NaturalBounds, LineCount and
 * GetMetrics hold measured values. Most asserts compare blocks with each other, or with a
 * one-character block's height used as the line height, rather than with fixed sizes. The drawing
 * test instead exports a bitmap and reads pixel rows derived from that height.
 */
using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Text blocks: font, wrap, overflow/ellipsis, max lines, alignment, underline/strikethrough, measured bounds, LineCount.
public class TextTests
{
    /// <summary>
    /// Returns the diagram so a caller can export it. The 100-unit spacing is what the pixel test's
    /// row offsets of 100, 200 and 300 rely on, so changing it means changing those offsets too.
    /// </summary>
    private static Diagram Show(params TextBlock[] tbs)
    {
        var d = H.Headless(400, 400);
        var y = 0.0;
        foreach (var tb in tbs)
        {
            var node = new Node(PanelLayoutPosition.Instance) { Location = new Point(0, y) };
            node.Add(tb);
            d.Add(node);
            y += 100;
        }
        d.DoUpdate();
        return d;
    }

    private const string Long = "one two three four five six seven";

    [Fact]
    public void TextMeasuresByContentAndFont()
    {
        var hello = new TextBlock("Hello");
        var hi = new TextBlock("Hi");
        var big = new TextBlock("Hi") { Font = new Font("DejaVu Sans", 40) };
        var two = new TextBlock("Hi\nthere") { IsMultiline = true };
        var single = new TextBlock("Hi\nthere") { IsMultiline = false };
        Show(hello, hi, big, two, single);

        Assert.True(hello.NaturalBounds.Width > hi.NaturalBounds.Width);
        // Height depends on the font and the line count, not on the characters, so "Hello" and
        // "Hi" agree to three decimals.
        Assert.Equal(hello.NaturalBounds.Height, hi.NaturalBounds.Height, 3);
        Assert.True(big.NaturalBounds.Height > 2 * hi.NaturalBounds.Height);
        Assert.True(big.NaturalBounds.Width > 2 * hi.NaturalBounds.Width);
        Assert.Equal(1, hello.LineCount);
        Assert.Equal(2, two.LineCount);
        // Two lines measure exactly twice one line's height, with no extra spacing added between
        // lines.
        Assert.Equal(2 * hi.NaturalBounds.Height, two.NaturalBounds.Height, 3);
        Assert.Equal(1, single.LineCount);
        // With IsMultiline off the block still has one line and is only as wide as "Hi", so the
        // text after the newline adds no width.
        Assert.Equal(hi.NaturalBounds.Width, single.NaturalBounds.Width, 3);
    }

    [Fact]
    public void WrapBreaksLinesWithinTheWidth()
    {
        var wrapped = new TextBlock(Long) { Width = 80 };
        var fit = new TextBlock(Long) { Width = 80, Wrap = Wrap.Fit };
        var none = new TextBlock(Long) { Width = 80, Wrap = Wrap.None };
        var breakAll = new TextBlock("abcdefghijklmnop") { Width = 30, Wrap = Wrap.BreakAll };
        var oneLine = new TextBlock("x");
        Show(wrapped, fit, none, breakAll, oneLine);
        // A one-character block's height serves as the single-line height for the comparisons
        // below.
        var lh = oneLine.NaturalBounds.Height;

        Assert.True(wrapped.LineCount >= 3, wrapped.LineCount.ToString());
        // A block with a set Width keeps that width even when its lines are shorter; the Fit block
        // below is checked against this.
        Assert.Equal(80, wrapped.NaturalBounds.Width);
        Assert.Equal(wrapped.LineCount * lh, wrapped.NaturalBounds.Height, 3);
        // Fit shrinks the width to the longest line
        Assert.Equal(wrapped.LineCount, fit.LineCount);
        Assert.True(fit.NaturalBounds.Width < 80 && fit.NaturalBounds.Width > 40, fit.NaturalBounds.Width.ToString());
        Assert.Equal(1, none.LineCount);
        // BreakAll may break inside a word, so the sixteen unbroken letters still take several
        // lines in a 30-wide block.
        Assert.True(breakAll.LineCount >= 3, breakAll.LineCount.ToString());
    }

    [Fact]
    public void MaxLinesAndEllipsisCutTheText()
    {
        var oneLine = new TextBlock("x");
        var max2 = new TextBlock(Long) { Width = 80, MaxLines = 2 };
        var clip = new TextBlock(Long) { Width = 80, Height = 40 };
        var ellipsis = new TextBlock(Long) { Width = 80, Height = 40, Overflow = Overflow.Ellipsis };
        var ellipsisMax = new TextBlock(Long) { Width = 80, MaxLines = 2, Overflow = Overflow.Ellipsis };
        Show(oneLine, max2, clip, ellipsis, ellipsisMax);
        var lh = oneLine.NaturalBounds.Height;
        // How many whole lines fit in the 40-unit height. With a line height of 15, 40 / 15 is
        // 2.67, so 2 lines fit.
        var linesThatFit = (int)Math.Floor(40 / lh);

        Assert.Equal(2, max2.LineCount);
        // The height is exactly the kept lines, so MaxLines also shrinks the measured bounds.
        Assert.Equal(2 * lh, max2.NaturalBounds.Height, 3);
        // clipping keeps every line, the ellipsis drops those that do not fit the height
        Assert.True(clip.LineCount > linesThatFit);
        Assert.Equal(linesThatFit, ellipsis.LineCount);
        // MaxLines and the ellipsis together still stop at two lines.
        Assert.Equal(2, ellipsisMax.LineCount);
    }

    [Fact]
    public void SingleLineEllipsisEndsWithTheEllipsisCharacter()
    {
        var tb = new TextBlock(Long) { Wrap = Wrap.None, Overflow = Overflow.Ellipsis };
        // The 60 width is set on the Auto node rather than on the block. The asserts expect the
        // block's single line to be cut to fit within it, with "one" kept at the start.
        var node = new Node(PanelLayoutAuto.Instance) { Location = new Point(0, 0), Width = 60 };
        node.Add(tb);
        var d = H.Headless();
        d.Add(node);
        d.DoUpdate();
        // FirstLine is the measured text of the first line, including the ellipsis character.
        var line = tb.GetMetrics().FirstLine!;
        Assert.EndsWith(TextBlock.GetEllipsis(), line);
        Assert.StartsWith("one", line);
        Assert.True(tb.NaturalBounds.Width <= 60);
    }

    /// <summary>
    /// True only when every pixel from x0 to x1 inclusive on row y has a red channel of 128 or
    /// less, so the row is dark across the whole span. On a white background with black strokes, a
    /// single light pixel makes it false.
    /// </summary>
    private static bool DarkRow(SKBitmap bmp, int x0, int x1, int y)
    {
        for (var x = x0; x <= x1; x++) if (bmp.GetPixel(x, y).Red > 128) return false;
        return true;
    }

    [Fact]
    public void UnderlineStrikethroughAndAlignmentAreDrawn()
    {
        var font = new Font("DejaVu Sans", 40);
        // Two i's separated by spaces leave the middle third of the block empty, so only an
        // underline or a strikethrough can darken that span.
        var plain = new TextBlock("i    i") { Font = font, Stroke = "black" };
        var under = new TextBlock("i    i") { Font = font, Stroke = "black", IsUnderline = true };
        var strike = new TextBlock("i    i") { Font = font, Stroke = "black", IsStrikethrough = true };
        var right = new TextBlock("i") { Font = font, Stroke = "black", Width = 300, TextAlign = TextAlign.Right };
        var d = Show(plain, under, strike, right);
        using var bmp = H.Export(d);
        var h = plain.NaturalBounds.Height;
        var w = (int)plain.NaturalBounds.Width;
        // The underline row is taken at 80% of the line height and the strikethrough row somewhat
        // above the middle. For example, a height of 50 gives underY 40 and strikeY floor(50 -
        // 22.7) = 27.
        int underY = (int)(h * 0.8), strikeY = (int)Math.Floor(h - h / 2.2);
        // the gap between the two letters is blank unless a line crosses it
        Assert.False(DarkRow(bmp, w / 3, 2 * w / 3, underY));
        Assert.False(DarkRow(bmp, w / 3, 2 * w / 3, strikeY));
        // Rows offset by 100 and 200 belong to the underlined and struck blocks. Each of those
        // blocks is dark only on the row for its own decoration.
        Assert.True(DarkRow(bmp, w / 3, 2 * w / 3, 100 + underY));
        Assert.False(DarkRow(bmp, w / 3, 2 * w / 3, 100 + strikeY));
        Assert.True(DarkRow(bmp, w / 3, 2 * w / 3, 200 + strikeY));
        // right-aligned text ends at the right edge of its 300-wide block
        var row = 300 + (int)(h / 2);
        // x 5 is near the left edge, so it must show background for right-aligned text. A dark
        // pixel must then lie in columns 280 to 299, just inside the block's 300 width.
        Assert.Equal(SKColors.White, bmp.GetPixel(5, row));
        Assert.Contains(Enumerable.Range(280, 20), x => bmp.GetPixel(x, row).Red < 128);
    }
}
