/*
 * Round trips graph and tree models through their JSON text and checks that the spots, sizes,
 * brushes, fonts and geometries set on the nodes come back equal, then follows a diagram's edits
 * through incremental JSON into a second model. JModel and JNode add those value-typed properties
 * to the node data so their serializers are exercised. Sample builds one model that uses each of
 * them and is shared as the source by two of the tests.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

public class JModel : GraphLinksModel<JNode, string, JShared, JLink, string, string> { }
public class JNode : JModel.NodeData
{
    /// <summary>
    /// Starts at Center, so a node that sets no spot still reads back a defined spot.
    /// </summary>
    public Spot Spot { get; set; } = Spot.Center;
    public Size Size { get; set; }
    public Brush Fill { get; set; }
    public Font Font { get; set; }
    public Geometry Geo { get; set; }
}
public class JLink : JModel.LinkData { }
public class JShared { public string Title { get; set; } }

public class JsonTests
{
    /// <summary>
    /// Group G holds A, which sets every extra property; B has a solid brush and an ellipse
    /// geometry, R a radial gradient, and the one link carries a port, text and category.
    /// </summary>
    static JModel Sample() => new JModel {
        Name = "sample",
        SharedData = new JShared { Title = "T" },
        NodeDataSource = new List<JNode> {
            new() { Key = "G", IsGroup = true },
            new() {
                Key = "A", Text = "a", Group = "G", Location = new Point(10, 20), Spot = new Spot(0.25, 1, 3, -4),
                Size = new Size(30, 40),
                Fill = new Brush(new LinearGradientPaint(new Dictionary<float, string> { { 0, "red" }, { 1, "blue" } }, Spot.Left, Spot.Right)),
                Font = new Font("Arial", 14, FontWeight.Bold),
                Geo = Geometry.Parse("M0 0 L10 0 L10 10 Z"),
            },
            new() { Key = "B", Spot = Spot.BottomRight, Fill = new Brush("green"), Geo = new Geometry(GeometryType.Ellipse) { EndX = 5, EndY = 6 } },
            new() { Key = "R", Fill = new Brush(new RadialGradientPaint(new Dictionary<float, string> { { 0, "white" }, { 1, "black" } }, Spot.Center, Spot.Center, 2, 9)) },
        },
        LinkDataSource = new List<JLink> { new() { Key = "L1", From = "A", To = "B", FromPort = "out", Text = "x", Category = "c" } },
    };

    [Fact]
    public void GraphLinksModelRoundTripsThroughJson()
    {
        var json = Sample().ToJson();
        var m = JModel.FromJson<JModel>(json);
        Assert.Equal("sample", m.Name);
        Assert.Equal("T", m.SharedData.Title);
        // Nodes come back in the order they were written.
        Assert.Equal(new[] { "G", "A", "B", "R" }, m.NodeDataSource.Select(n => n.Key));
        Assert.Null(m.FindNodeDataForKey("G").Fill.Paint);   // an unset brush stays unset
        var a = m.FindNodeDataForKey("A");
        Assert.Equal(("a", "G", new Point(10, 20)), (a.Text, a.Group, a.Location));
        Assert.True(m.FindNodeDataForKey("G").IsGroup);
        // B set no location, and after reading its X is NaN.
        Assert.True(double.IsNaN(m.FindNodeDataForKey("B").Location.X));
        Assert.Equal(new Spot(0.25, 1, 3, -4), a.Spot);
        Assert.Equal(Spot.BottomRight, m.FindNodeDataForKey("B").Spot);
        Assert.Equal(new Size(30, 40), a.Size);
        var lin = Assert.IsType<LinearGradientPaint>(a.Fill.Paint);
        Assert.Equal((Spot.Left, Spot.Right), (lin.Start, lin.End));
        Assert.Equal("blue", lin.ColorStops[1]);
        Assert.Equal("green", Assert.IsType<SolidPaint>(m.FindNodeDataForKey("B").Fill.Paint).Color);
        var rad = Assert.IsType<RadialGradientPaint>(m.FindNodeDataForKey("R").Fill.Paint);
        Assert.Equal((2.0, 9.0, "black"), (rad.StartRadius, rad.EndRadius, rad.ColorStops[1]));
        Assert.Equal(Font.Stringify(new Font("Arial", 14, FontWeight.Bold)), Font.Stringify(a.Font));
        // Geometries are compared through their path strings.
        Assert.Equal(Geometry.Stringify(Geometry.Parse("M0 0 L10 0 L10 10 Z")), Geometry.Stringify(a.Geo));
        var e = m.FindNodeDataForKey("B").Geo;
        Assert.Equal((GeometryType.Ellipse, 5.0, 6.0), (e.Type, e.EndX, e.EndY));
        var l = Assert.Single(m.LinkDataSource);
        // The link data read back is also found by its key.
        Assert.Same(l, m.FindLinkDataForKey("L1"));
        Assert.Equal(("A", "B", "out", "x", "c"), (l.From, l.To, l.FromPort, l.Text, l.Category));
        Assert.Equal(json, m.ToJson());   // writing again gives the same text
        // a property the reader does not know is skipped with its value
        Assert.Equal(json, JModel.FromJson<JModel>("{\"Extra\": [1, {\"a\": 2}]," + json.Substring(1)).ToJson());
    }

    [Fact]
    public void TreeModelRoundTripsThroughJsonWithItsParentKeys()
    {
        // Tree node keys come from the Key property, and each child names its parent.
        var t = new TModel {
            NodeKeyProperty = "Key",
            NodeDataSource = new List<TNode> { new() { Key = "R", Text = "root" }, new() { Key = "K", Parent = "R" }, new() { Key = "J", Parent = "K" } },
        };
        var m = TModel.FromJson<TModel>(t.ToJson());
        Assert.Equal(new[] { "R", "K", "J" }, m.NodeDataSource.Select(n => n.Key));
        Assert.Equal("root", m.FindNodeDataForKey("R").Text);
        // J's parent key K survives the round trip.
        Assert.Equal("K", m.GetParentKeyForNodeData(m.FindNodeDataForKey("J")));
    }

    [Fact]
    public void IncrementalJsonAppliedToAnotherModel()
    {
        var src = Sample();
        // dst starts as a full JSON copy of src, so the incremental changes are applied on top of
        // the same starting state.
        var dst = JModel.FromJson<JModel>(src.ToJson());
        var d = H.Headless();
        d.NodeTemplate = new Node().BindTwoWay("Location").Add(new Shape { Width = 10, Height = 10 });
        d.Model = src;
        d.UndoManager.IsEnabled = true;
        d.DoUpdate();
        var jsons = new List<string>();
        // One incremental JSON string is taken at the end of each finished transaction, the undo
        // included.
        src.Changed += (s, e) => { if (e.IsTransactionFinished) jsons.Add(src.ToIncrementalJson(e)); };

        d.Commit(dd => dd.FindNodeForKey("A").Location = new Point(70, 80), "move");   // through a two-way binding

        // One transaction holding a property change, a node added, a node removed and a link
        // added.
        src.Commit(m => {
            src.Set(src.FindNodeDataForKey("A"), "Text", "changed");
            src.AddNodeData(new JNode { Key = "C", Text = "c", Spot = Spot.Top });
            src.RemoveNodeData(src.FindNodeDataForKey("B"));
            src.AddLinkData(new JLink { Key = "L2", From = "A", To = "C" });
        }, "edit");
        src.Commit(m => src.RemoveLinkData(src.FindLinkDataForKey("L1")), "unlink");   // links only
        src.UndoManager.Undo();    // undoing sends the reverse change
        // Four transactions finished: move, edit, unlink and the undo.
        Assert.Equal(4, jsons.Count);
        foreach (var j in jsons) dst.ApplyIncrementalJson(j);

        Assert.Equal("changed", dst.FindNodeDataForKey("A").Text);
        Assert.Equal(new Point(70, 80), dst.FindNodeDataForKey("A").Location);
        Assert.Equal(Spot.Top, dst.FindNodeDataForKey("C").Spot);
        Assert.Null(dst.FindNodeDataForKey("B"));
        Assert.Equal(("A", "C"), (dst.FindLinkDataForKey("L2").From, dst.FindLinkDataForKey("L2").To));
        // L1 was removed and then restored by the undo, so together with L2 the copy holds two
        // links.
        Assert.NotNull(dst.FindLinkDataForKey("L1"));
        Assert.Equal(2, dst.LinkDataSource.Count());
        Assert.Equal("T", dst.SharedData.Title);   // no change sent for it, so it is kept

        // a transaction that changes no data gives no incremental JSON
        var t = new TModel();
        t.UndoManager.IsEnabled = true;
        // A non-null start means the null check below passes only if the handler ran and returned
        // null.
        string? tj = "";
        t.Changed += (s, e) => { if (e.IsTransactionFinished) tj = t.ToIncrementalJson(e); };
        t.Commit(m => { }, "nothing");
        Assert.Null(tj);
    }
}
