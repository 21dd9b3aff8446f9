/*
 * Checks which of two overlapping squares is painted on top, as decided by layer order and by
 * ZOrder within a layer, and how layers are inserted, moved, looked up, removed and re-added.
 * Overlap is the shared probe: it brings the diagram up to date, exports it and returns the colour
 * of one pixel inside the overlap. Each test builds its own headless diagram with H.Headless, so
 * no state carries from one test to the next.
 */
using Northwoods.Go;
using SkiaSharp;
using Xunit;

namespace Diagrams.Tests;

// Layers and z-order.
public class LayerTests
{
    private static SKColor Overlap(Diagram d)
    {
        // Layer and ZOrder changes take effect on the next update, so DoUpdate must run before
        // exporting or the pixel shows the old order.
        d.DoUpdate();
        // Scale 1 and zero padding keep the sampled pixel at the same place relative to the two
        // squares in every export.
        using var bmp = ExportTests.Png(d, new ImageDataProperties { Scale = 1, Padding = new Margin(0) });
        return bmp.GetPixel(30, 30);   // where the two squares overlap
    }

    [Fact]
    public void LayersAndZOrderDecideWhatIsDrawnOnTop()
    {
        var d = H.Headless();
        var red = ExportTests.Square("red", 0, 0);
        var blue = ExportTests.Square("blue", 20, 20);
        d.Add(red);
        d.Add(blue);
        // Both squares start in the default layer named "", so paint order there follows order of
        // addition and blue ends up on top.
        Assert.Equal(new SKColor(0, 0, 255), Overlap(d));   // added later, drawn later

        var top = new Layer { Name = "Top" };
        var bottom = new Layer { Name = "Bottom" };
        // Top is placed directly after Foreground and Bottom directly before the default layer;
        // the index assertions below check both neighbours.
        d.AddLayerAfter(top, d.FindLayer("Foreground"));
        d.AddLayerBefore(bottom, d.FindLayer(""));
        var names = d.Layers.Select(l => l.Name).ToList();
        Assert.Equal(names.IndexOf("Foreground") + 1, names.IndexOf("Top"));
        Assert.Equal(names.IndexOf("") - 1, names.IndexOf("Bottom"));
        Assert.Same(top, d.FindLayer("Top"));
        // An unknown layer name gives null rather than throwing.
        Assert.Null(d.FindLayer("Nope"));

        // Setting LayerName moves the part: Top comes after the default layer, so red is now
        // painted over blue.
        red.LayerName = "Top";
        Assert.Same(top, red.Layer);
        Assert.Equal(new SKColor(255, 0, 0), Overlap(d));
        // Bottom comes before the default layer, so blue is on top again.
        red.LayerName = "Bottom";
        Assert.Equal(new SKColor(0, 0, 255), Overlap(d));
        blue.LayerName = "Nope";                           // no such layer: stays where it is
        Assert.Equal("", blue.LayerName);

        // within one layer, ZOrder sorts back to front
        red.LayerName = "";
        // Red was added first but has the higher ZOrder, so within the default layer it sorts
        // after blue and is painted over it.
        red.ZOrder = 2;
        blue.ZOrder = 1;
        Assert.Equal(new[] { blue, red }, d.FindLayer("").Parts.ToArray());
        Assert.Equal(new SKColor(255, 0, 0), Overlap(d));

        // moving an existing layer
        d.AddLayerBefore(top, d.FindLayer("Background"));
        // Adding a layer that is already in the diagram moves it; Assert.Single checks that Top
        // appears only once.
        names = d.Layers.Select(l => l.Name).ToList();
        Assert.Equal(names.IndexOf("Background") - 1, names.IndexOf("Top"));
        Assert.Single(names, "Top");
    }

    [Fact]
    public void RemovedLayerGivesItsPartsToTheDefaultLayerAndCanBeAddedAgain()
    {
        var d = H.Headless();
        var extra = new Layer { Name = "Extra" };
        d.AddLayer(extra);
        var p = ExportTests.Square("red", 0, 0);
        p.LayerName = "Extra";
        d.Add(p);
        Assert.Same(extra, p.Layer);

        // Removing a layer sends its parts to the default layer, resets their LayerName to "" and
        // detaches the layer from the diagram.
        d.RemoveLayer(extra);
        Assert.Null(d.FindLayer("Extra"));
        Assert.Same(d.FindLayer(""), p.Layer);
        Assert.Equal("", p.LayerName);
        Assert.Null(extra.Diagram);

        // Because removal cleared extra.Diagram, the same Layer object can be added again.
        d.AddLayer(extra);
        Assert.Same(extra, d.FindLayer("Extra"));
        Assert.Same(d, extra.Diagram);

        var def = d.FindLayer("");
        // Removing the default layer neither throws nor takes effect.
        d.RemoveLayer(def);                  // the default layer is never removed
        Assert.Same(def, d.FindLayer(""));
        // The name check applies to a different Layer object that reuses a name already in use.
        Assert.Throws<InvalidOperationException>(() => d.AddLayer(new Layer { Name = "Extra" }));   // names are unique
        // extra already belongs to d, so adding it to a second diagram throws.
        Assert.Throws<InvalidOperationException>(() => H.Headless().AddLayer(extra));                // one diagram per layer
    }
}
