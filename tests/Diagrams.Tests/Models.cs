using Northwoods.Go;
using Northwoods.Go.Models;

// The library is single-threaded, as a UI library is: its static caches (fonts, images) are not
// shared across threads, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Diagrams.Tests;

// The data classes a caller declares for its models.
public class GModel : GraphLinksModel<NodeData, string, object, LinkData, string, string> { }
public class NodeData : GModel.NodeData
{
    public string Color { get; set; } = "lightblue";
    public List<string> Items { get; set; } = new();
}
public class LinkData : GModel.LinkData { }

public class TModel : TreeModel<TNode, string, object> { }
public class TNode : TModel.NodeData { }

public static class H
{
    public static Diagram Headless(double w = 400, double h = 300)
    {
        var d = new Diagram { ViewSize = new Size(w, h) };
        d.AnimationManager.IsEnabled = false;
        return d;
    }

    // One node at the origin holding the given elements, in a headless diagram of the given size.
    public static Diagram Show(double w, double h, params GraphObject[] elts)
    {
        var d = Headless(w, h);
        var node = new Node(Northwoods.Go.PanelLayouts.PanelLayoutPosition.Instance) { Location = new Point(0, 0) };
        node.Add(elts);
        d.Add(node);
        d.DoUpdate();
        return d;
    }

    // The view exported as a PNG on white, decoded.
    public static SkiaSharp.SKBitmap Export(Diagram d) =>
        SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(d.GetImageData(new ImageDataProperties {
            Size = d.ViewSize, Position = new Point(0, 0), Scale = 1, Padding = new Margin(0), Background = "white" })!));

    public static GModel Graph(params string[] keys) => new GModel {
        NodeDataSource = keys.Select(k => new NodeData { Key = k, Text = k }).ToList(),
    };
}
