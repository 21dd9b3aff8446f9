/*
 * Checks data binding between model data and diagram elements: one-way and two-way bindings,
 * converters, bindings to the model's shared data, to the part itself and to another named
 * element, and item lists built from per-item templates. Each test sets a template, assigns a
 * model and calls DoUpdate. It then changes one side, through the model or a target inside a
 * Commit, and reads the other side back. Data changed outside the model is expected to show only
 * after UpdateAllTargetBindings. The classes at the end supply the generic model and data types
 * two of the tests need.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

public class BindingTests
{
    // A node whose location, colour and text come from the data; location and text are saved back.
    static (Diagram, GModel) Make()
    {
        var d = H.Headless();
        // Location is bound two-way, so moving the node writes the point back to the data; Fill
        // takes Color one-way, so a fill set directly on the shape must not reach the data.
        d.NodeTemplate = new Node("Auto")
            .BindTwoWay("Location")
            .Add(
                new Shape("Rectangle") { Name = "SHAPE" }.Bind("Fill", "Color"),
                new TextBlock { Name = "TEXT", Margin = 4 }.BindTwoWay("Text")
            );
        var m = H.Graph("A", "B");
        // The location is set on the data before the model is assigned, so the first binding pass
        // places node A at (10, 20).
        m.FindNodeDataForKey("A").Location = new Point(10, 20);
        d.Model = m;
        d.DoUpdate();
        return (d, m);
    }

    [Fact]
    public void BindingsSetTargetsAndTwoWayWritesBackToTheData()
    {
        var (d, m) = Make();
        var a = m.FindNodeDataForKey("A");
        var node = d.FindNodeForKey("A");
        var text = (TextBlock)node.FindElement("TEXT");
        Assert.Equal("A", text.Text);
        Assert.Equal(new Point(10, 20), node.Location);
        // Make sets no Color, so the lightblue fill comes from the node data itself.
        Assert.Equal("lightblue", ((SolidPaint)((Shape)node.FindElement("SHAPE")).Fill.Paint).Color);

        // a change through the model reaches the target
        d.Model.Commit(mm => mm.Set(a, "Color", "red"), "color");
        // Setting Color through the model inside a Commit reaches the one-way Fill binding at
        // once, with no further DoUpdate.
        Assert.Equal("red", ((SolidPaint)((Shape)node.FindElement("SHAPE")).Fill.Paint).Color);

        // two-way: changing the target writes back, through the model (so it is undoable)
        var changes = new List<ChangedEvent>();
        // Listening to the model's Changed event shows that a two-way write-back goes through the
        // model as a recorded property change.
        m.Changed += (s, e) => changes.Add(e);
        d.Commit(dd => { text.Text = "edited"; node.Location = new Point(50, 60); }, "edit");
        Assert.Equal("edited", a.Text);
        Assert.Equal(new Point(50, 60), a.Location);
        // The write-back of the text block raises a property change for A's Text carrying the new
        // value.
        Assert.Contains(changes, e => e.Object == a && e.PropertyName == "Text" && (string)e.NewValue == "edited");

        // a one-way binding does not write back
        d.Commit(dd => ((Shape)node.FindElement("SHAPE")).Fill = "green", "fill");
        // The shape's fill was set to green, yet Color stays red because the Fill binding is
        // one-way.
        Assert.Equal("red", a.Color);
    }

    [Fact]
    public void ConvertersModelAndElementBindingsAndUpdateAllTargetBindings()
    {
        var d = H.Headless();
        // Four text blocks each take a different binding source: node data through converters, the
        // model's SharedData, the Part itself, and the element named COLOR.
        d.NodeTemplate = new Node("Vertical")
            .Add(
                // a converter each way: the text shows the colour upper-cased, and saves it lower-cased
                new TextBlock { Name = "COLOR" }.BindTwoWay("Text", "Color", c => ((string)c).ToUpper(), t => ((string)t).ToLower()),
                // bound to the model's SharedData
                new TextBlock { Name = "SHARED" }.BindModel("Text", "Title"),
                // bound to a property of the Part itself
                new TextBlock { Name = "SEL" }.BindElement("Stroke", "IsSelected", s => (bool)s ? "red" : "black"),
                // bound to a property of another named element
                new TextBlock { Name = "COPY" }.BindElement("Text", "Text", (TargetConversion)null, (BackConversion)null, "COLOR")
            );
        // JModel2 carries a BShared as SharedData, so the Title binding has a source; node A's
        // Color is pink, so the converter shows PINK.
        var m = new JModel2 { SharedData = new BShared { Title = "title" }, NodeDataSource = new List<NodeData> { new() { Key = "A", Color = "pink" } } };
        d.Model = m;
        d.DoUpdate();
        var node = d.FindNodeForKey("A");
        TextBlock T(string n) => (TextBlock)node.FindElement(n);
        Assert.Equal("PINK", T("COLOR").Text);
        Assert.Equal("title", T("SHARED").Text);
        // COPY mirrors COLOR's displayed text, so it shows the converted PINK rather than the raw
        // pink.
        Assert.Equal("PINK", T("COPY").Text);
        Assert.Equal("black", ((SolidPaint)T("SEL").Stroke.Value.Paint).Color);

        d.Select(node);
        // Selecting the node changes the part's IsSelected, which re-evaluates the element binding
        // and turns the stroke red.
        Assert.Equal("red", ((SolidPaint)T("SEL").Stroke.Value.Paint).Color);

        // The back converter lower-cases ORANGE before it is stored as Color, and COPY follows the
        // edited COLOR text.
        d.Commit(dd => T("COLOR").Text = "ORANGE", "edit");
        Assert.Equal("orange", m.FindNodeDataForKey("A").Color);
        Assert.Equal("ORANGE", T("COPY").Text);

        // data changed behind the model's back shows only after UpdateAllTargetBindings
        m.FindNodeDataForKey("A").Color = "blue";
        // Both assignments bypass the model, so no change is reported and the targets keep their
        // old values.
        m.SharedData.Title = "other";
        Assert.Equal("ORANGE", T("COLOR").Text);
        // UpdateAllTargetBindings re-reads the sources, picking up both the node data and the
        // shared data.
        d.UpdateAllTargetBindings();
        Assert.Equal("BLUE", T("COLOR").Text);
        Assert.Equal("other", T("SHARED").Text);
    }

    [Fact]
    public void ItemListBuildsOneElementPerItemAndFollowsListEdits()
    {
        var d = H.Headless();
        // ItemList is bound to the data's Items; each item gets a panel from ItemTemplate whose
        // text uses an empty source path, which binds to the item itself, so the string x shows as
        // x.
        d.NodeTemplate = new Node("Vertical")
            .Add(new Panel("Vertical") { Name = "LIST", ItemTemplate = new Panel("Auto").Add(new TextBlock().Bind("Text", "")) }
                .Bind("ItemList", "Items"));
        var m = H.Graph("A");
        var items = m.FindNodeDataForKey("A").Items;
        // The items are added before the model is assigned, so the first update builds one panel
        // for each.
        items.AddRange(new[] { "x", "y" });
        d.Model = m;
        d.DoUpdate();
        var list = (Panel)d.FindNodeForKey("A").FindElement("LIST");
        string[] Shown() => list.Elements.Select(p => ((TextBlock)((Panel)p).Elements.First()).Text).ToArray();
        // Each item panel's ItemIndex must match its position in the list after inserts and
        // removals.
        int[] Indexes() => list.Elements.Select(p => ((Panel)p).ItemIndex).ToArray();
        Assert.Equal(new[] { "x", "y" }, Shown());

        // AddListItem appends z and InsertListItem puts w at index 0, giving w, x, y, z, and the
        // panels are reindexed 0 to 3.
        m.Commit(mm => { m.AddListItem(items, "z"); m.InsertListItem(items, 0, "w"); }, "add");
        Assert.Equal(new[] { "w", "x", "y", "z" }, items);
        Assert.Equal(new[] { "w", "x", "y", "z" }, Shown());
        Assert.Equal(new[] { 0, 1, 2, 3 }, Indexes());

        // RemoveListItem at index 1 drops x, leaving w, y, z; without an index it drops the last
        // item, z, leaving w, y.
        m.Commit(mm => { m.RemoveListItem(items, 1); m.RemoveListItem(items); }, "remove");
        Assert.Equal(new[] { "w", "y" }, items);
        Assert.Equal(new[] { "w", "y" }, Shown());
        Assert.Equal(new[] { 0, 1 }, Indexes());
    }

    [Fact]
    public void ItemTemplateMapChoosesTemplateByItemCategory()
    {
        var d = H.Headless();
        // Both templates name their text block T so the test can find it in either; only special
        // adds a Circle, giving it two elements.
        var plain = new Panel("Auto").Add(new TextBlock { Name = "T" }.Bind("Text"));
        var special = new Panel("Auto").Add(new Shape("Circle"), new TextBlock { Name = "T" }.Bind("Text"));
        // ItemTemplateMap chooses a template by each item's Category; the empty key serves items
        // whose Category keeps its empty-string default.
        d.NodeTemplate = new Node("Vertical")
            .Add(new Panel("Vertical") { Name = "LIST", ItemTemplateMap = new Dictionary<string, Panel> { [""] = plain, ["special"] = special } }
                .Bind("ItemList", "Items"));
        // IModel2 uses INode, whose Items are Item objects; the second item asks for the special
        // template.
        var m = new IModel2 { NodeDataSource = new List<INode> { new() { Key = "A", Items = new() { new() { Text = "a" }, new() { Text = "b", Category = "special" } } } } };
        d.Model = m;
        d.DoUpdate();
        var list = (Panel)d.FindNodeForKey("A").FindElement("LIST");
        var panels = list.Elements.Cast<Panel>().ToList();
        Assert.Equal(2, panels.Count);
        // The first item got the plain template with one text block, the second the special one
        // with circle and text.
        Assert.Single(panels[0].Elements);
        Assert.Equal(2, panels[1].Elements.Count());
        Assert.Equal("b", ((TextBlock)panels[1].FindElement("T")).Text);
        // FindItemPanelForData maps an item back to the very panel that was built for it.
        Assert.Same(panels[1], list.FindItemPanelForData(m.FindNodeDataForKey("A").Items[1]));
    }
}

public class JModel2 : GraphLinksModel<NodeData, string, BShared, LinkData, string, string> { }
public class IModel2 : GraphLinksModel<INode, string, object, ILink, string, string> { }
public class INode : IModel2.NodeData { public List<Item> Items { get; set; } = new(); }
public class ILink : IModel2.LinkData { }
public class BShared { public string Title { get; set; } }
/// <summary>
/// Category defaults to an empty string, which matches the empty key of the template map above.
/// </summary>
public class Item { public string Text { get; set; } public string Category { get; set; } = ""; }
