/*
 * Checks how a diagram turns model data into parts. Node, group and link data choose a template by
 * their Category from the template maps. When no entry matches, they fall back to the
 * uncategorised template or the built-in ones. The finders then map keys and data back to the
 * parts that were built. Each test sets the templates first, then the model, and inspects parts
 * only after DoUpdate.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Parts from the model through templates.
public class TemplateTests
{
    /// <summary>
    /// Each node built from this template has a rectangle named S and a text block named T bound to
    /// the data's Text. The tests give each template a different fill, so the fill of S shows which
    /// template built a node.
    /// </summary>
    private static Node Box(string fill) => new Node("Auto")
        .Add(new Shape("Rectangle") { Name = "S", Fill = fill, Width = 40, Height = 30 },
             new TextBlock { Name = "T" }.Bind("Text"));

    [Fact]
    public void CategoriesPickTemplatesAndFindersReturnTheirParts()
    {
        var d = H.Headless();
        d.NodeTemplate = Box("white");
        d.NodeTemplateMap["Big"] = Box("red");
        d.GroupTemplate = new Group("Auto").Add(new Shape("Rectangle") { Name = "GS" }, new Placeholder { Padding = 5 });
        d.LinkTemplateMap["Dashed"] = new Link().Add(new Shape { Name = "DASH", StrokeDashArray = new float[] { 4, 2 } });
        // The group G holds A, B picks the "Big" entry, and L1 picks the "Dashed" link template
        // while L2 has no category.
        var m = new GModel
        {
            NodeDataSource = new List<NodeData>
            {
                new() { Key = "G", IsGroup = true },
                new() { Key = "A", Text = "a", Group = "G" },
                new() { Key = "B", Text = "b", Category = "Big" },
            },
            LinkDataSource = new List<LinkData> { new() { Key = "L1", From = "A", To = "B", Category = "Dashed" }, new() { Key = "L2", From = "B", To = "A" } },
        };
        // Setting LinkKeyProperty lets FindLinkForKey("L1") and FindLinkDataForKey("L1") below
        // find the link by its data's Key.
        m.LinkKeyProperty = "Key";
        d.Model = m;
        d.DoUpdate();

        var a = d.FindNodeForKey("A");
        var b = d.FindNodeForKey("B");
        // A has no Category, so it gets NodeTemplate (white); B's "Big" picks the map entry (red).
        Assert.Equal((Brush)"white", ((Shape)a.FindElement("S")).Fill);
        Assert.Equal((Brush)"red", ((Shape)b.FindElement("S")).Fill);
        Assert.Equal("a", ((TextBlock)a.FindElement("T")).Text);
        var g = Assert.IsType<Group>(d.FindNodeForKey("G"));
        Assert.Same(g, a.ContainingGroup);
        Assert.NotNull(g.FindElement("GS"));
        var l1 = d.FindLinkForKey("L1");
        Assert.NotNull(l1.FindElement("DASH"));
        Assert.Same(a, l1.FromNode);
        Assert.Same(b, l1.ToNode);
        // L2 has no Category, so it is built from the default link template, which has no element
        // named DASH.
        Assert.Null(d.FindLinkForKey("L2").FindElement("DASH"));
        Assert.Same(b, d.FindPartForData(m.FindNodeDataForKey("B")));
        Assert.Same(l1, d.FindPartForData(m.FindLinkDataForKey("L1")));
        // An unknown key gives null rather than an exception.
        Assert.Null(d.FindNodeForKey("nope"));
    }

    [Fact]
    public void RebuildPartsReplacesPartsAndKeepsSelection()
    {
        var d = H.Headless();
        d.NodeTemplate = Box("white");
        d.Model = H.Graph("A");
        d.DoUpdate();
        var old = d.FindNodeForKey("A");
        d.Select(old);
        d.NodeTemplateMap[""] = Box("green");   // editing the map in place does not rebuild
        Assert.Same(old, d.FindNodeForKey("A"));
        // RebuildParts drops the existing parts, and the next DoUpdate makes new ones from the
        // current "" entry. That entry is the one NodeTemplate filled above and the map edit then
        // replaced.
        d.RebuildParts();
        d.DoUpdate();
        var a = d.FindNodeForKey("A");
        Assert.NotSame(old, a);
        Assert.Equal((Brush)"green", ((Shape)a.FindElement("S")).Fill);
        // The new part for A inherits the old part's selection, and only one node exists for A
        // afterwards.
        Assert.True(a.IsSelected);
        Assert.Single(d.Nodes);
    }

    [Fact]
    public void DefaultTemplatesShowTheDataGroupAndCommentLinks()
    {
        // No templates are set, so every part comes from the built-in templates, including those
        // for the "Comment" category.
        var d = H.Headless();
        var m = new GModel
        {
            NodeDataSource = new List<NodeData>
            {
                new() { Key = "G", IsGroup = true },
                new() { Key = "A", Text = "a", Group = "G" },
                new() { Key = "B", Text = "b", Category = "Comment" },
            },
            LinkDataSource = new List<LinkData> { new() { From = "A", To = "B" }, new() { From = "B", To = "A", Category = "Comment" } },
        };
        d.Model = m;
        d.DoUpdate();
        var a = d.FindNodeForKey("A");
        var tb = Assert.IsType<TextBlock>(a.Elements.Single());
        Assert.Equal("a", tb.Text);   // the data's Text, Name or Key
        Assert.Equal((Brush)"brown", ((TextBlock)d.FindNodeForKey("B").Elements.Single()).Stroke);
        Assert.IsType<Group>(d.FindNodeForKey("G"));
        // The group's bounds enclose its member A.
        Assert.True(d.FindNodeForKey("G").ActualBounds.Contains(a.ActualBounds));
        var links = d.Links.ToList();
        Assert.Equal(2, links.Count);
        // Both links touch A; the comment link runs from B to A, so it is the one whose FromNode
        // is not A.
        var comment = links.Single(l => l.FromNode != a);
        Assert.Equal((Brush)"brown", comment.Elements.OfType<Shape>().Single().Stroke);
    }

    [Fact]
    public void UnknownCategoriesFallBackToTheUncategorisedOrBuiltInTemplates()
    {
        var d = H.Headless();
        d.LinkTemplate = new Link().Add(new Shape { Name = "MINE" });
        // The whole map is replaced, so it has no "" entry for uncategorised nodes to use.
        d.NodeTemplateMap = new Dictionary<string, Part> { ["Big"] = Box("red") };   // no "" entry
        var m = H.Graph("A", "B");
        m.AddLinkData(new LinkData { From = "A", To = "B", Category = "Unknown" });
        d.Model = m;
        d.DoUpdate();
        // The link's "Unknown" category has no entry, so it falls back to LinkTemplate and carries
        // MINE.
        Assert.NotNull(d.Links.Single().FindElement("MINE"));
        var a = d.FindNodeForKey("A");
        // A has no category and the map has no "" entry, so A gets the built-in node, whose only
        // element is a TextBlock.
        Assert.IsNotType<Group>(a);
        Assert.IsType<TextBlock>(a.Elements.Single());
    }
}
