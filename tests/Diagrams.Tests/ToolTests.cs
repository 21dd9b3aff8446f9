/*
 * Drives the diagram's standard tools through simulated pointer and key input, then checks
 * selection, adornments, linking, relinking, reshaping, rotating, resizing, text editing, context
 * menus, tooltips and element handlers. The In helpers rewrite the diagram's single LastInput
 * object for each event, keep the prior event in PreviousInput, and then call the matching Do*
 * method. Their timestamps advance by a fixed step instead of following the wall clock. Most tests
 * run headless and call DoUpdate, or Frames, before reading adornments. Two tests host the diagram
 * in an Avalonia window to get the host's text editor and timers.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Northwoods.Go;
using Northwoods.Go.Avalonia;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Xunit;

namespace Diagrams.Tests;

/// <summary>
/// Fills the diagram's LastInput as the host control (src/Avalonia/DiagramControl.cs) does, then calls the
/// diagram's Do* methods. Points are in document coordinates. The Timestamps follow a clock of the test's own:
/// each event is 200 ms (or ms) after the previous one.
/// </summary>
internal static class In
{
    /// <summary>
    /// Prepares LastInput for a pointer event. LastInput is first copied into PreviousInput,
    /// because the same object is then overwritten field by field. Every field an earlier event may
    /// have set is reset here, so Down, Move and Up set only what differs. ViewPoint comes from the
    /// diagram's current transform, so after a pan the same document point maps to a different view
    /// point. The Timestamp is PreviousInput's plus ms; three events at the default step land 200,
    /// 400 and 600 ms after the first.
    /// </summary>
    private static InputEvent Begin(Diagram d, string type, double x, double y, int mods, int ms = 200)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var ev = d.LastInput;
        ev.Diagram = d;
        ev.TargetDiagram = d;
        ev.Event = null;
        ev.EventType = type;
        ev.DocumentPoint = new Point(x, y);
        ev.ViewPoint = d.TransformDocToView(ev.DocumentPoint);
        ev.Modifiers = mods;
        ev.Button = 0;
        ev.Buttons = 0;
        ev.Key = "";
        ev.Down = false;
        ev.Up = false;
        ev.ClickCount = 0;
        ev.Delta = 0;
        ev.Timestamp = d.PreviousInput.Timestamp.AddMilliseconds(ms);
        ev.Handled = false;
        ev.Bubbles = false;
        return ev;
    }

    /// <summary>
    /// Modifier bits are Control 1, Alt 2 and Shift 4, so ctrl and shift together give 5.
    /// </summary>
    private static int Mods(bool ctrl, bool shift, bool alt) => (ctrl ? 1 : 0) | (alt ? 2 : 0) | (shift ? 4 : 0);
    /// <summary>
    /// Converts a button number to a Buttons mask: left (0) gives 1, right (2) gives 2, and any
    /// other number, such as middle (1), gives 4.
    /// </summary>
    private static int Mask(int button) => button == 0 ? 1 : button == 2 ? 2 : 4;

    /// <summary>button: 0 left, 1 middle, 2 right.</summary>
    public static void Down(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false, bool alt = false)
    {
        var ev = Begin(d, "pointerdown", x, y, Mods(ctrl, shift, alt));
        ev.Button = button;
        ev.Buttons = Mask(button);
        ev.Down = true;
        ev.ClickCount = clicks;
        // Only a press records FirstInput, so the moves and the release that follow leave the
        // press's point, time and button there.
        d.FirstInput = ev.Clone(d.FirstInput);
        d.DoMouseDown();
    }

    /// <summary>A move with the given button held, or with none (button -1).</summary>
    public static void Move(Diagram d, double x, double y, int button = 0, bool ctrl = false, bool shift = false, bool alt = false, int ms = 200)
    {
        var ev = Begin(d, "pointermove", x, y, Mods(ctrl, shift, alt), ms);
        // A button of -1 means no button is held, which is how the hover and tooltip tests move
        // the pointer without dragging.
        ev.Buttons = button < 0 ? 0 : Mask(button);
        // The pointer is marked as over the diagram on every move, so a hover test needs no
        // separate enter event.
        d.IsMouseOverDiagram = true;
        d.DoMouseMove();
    }

    public static void Up(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false, bool alt = false, int ms = 200)
    {
        var ev = Begin(d, "pointerup", x, y, Mods(ctrl, shift, alt), ms);
        ev.Button = button;
        // Buttons is 0 on release because no button is still held, while Button still names the
        // one that was released.
        ev.Buttons = 0;
        ev.Up = true;
        ev.ClickCount = clicks;
        d.DoMouseUp();
    }

    public static void Click(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false)
    {
        // Down and Up happen at the same point. ClickCount is passed straight through, so clicks:
        // 2 is a single press and release reported as a double click, not two separate clicks.
        Down(d, x, y, button, clicks, ctrl, shift);
        Up(d, x, y, button, clicks, ctrl, shift);
    }

    /// <summary>
    /// Press at the first point, move 3 units towards the second (just beyond the DragSize), then through the steps to it,
    /// release there; ms between events.
    /// </summary>
    public static void Drag(Diagram d, double x1, double y1, double x2, double y2, int button = 0, int steps = 4, bool ctrl = false, bool shift = false, int ms = 200)
    {
        Down(d, x1, y1, button, 1, ctrl, shift);
        // The fraction of the path that covers 3 units along the longer axis. For example, from
        // (-10,-10) to (170,60) the longer span is 180, so f is 1/60 and the first move goes to
        // (-7, -8.83).
        var f = 3 / Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        Move(d, x1 + (x2 - x1) * f, y1 + (y2 - y1) * f, button, ctrl, shift, ms: ms);
        // The steps split the rest of the path evenly. With 4 steps the moves land a quarter, a
        // half and three quarters of the way, then at the end point.
        for (var i = 1; i <= steps; i++)
            Move(d, x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, button, ctrl, shift, ms: ms);
        // The last step has already moved the pointer to the end point, so the release adds no
        // motion.
        Up(d, x2, y2, button, 1, ctrl, shift, ms: ms);
    }

    public static void Key(Diagram d, string key, bool ctrl = false, bool shift = false, bool alt = false)
    {
        // Unlike Begin, this does not reset DocumentPoint, Button, Buttons, ClickCount or Delta. A
        // key pressed during a drag therefore still carries the drag's pointer position.
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var ev = d.LastInput;
        ev.Diagram = d;
        ev.TargetDiagram = d;
        ev.Event = null;
        ev.EventType = "keydown";
        ev.Key = key;
        ev.Modifiers = Mods(ctrl, shift, alt);
        ev.Down = true;
        ev.Up = false;
        ev.Timestamp = d.PreviousInput.Timestamp.AddMilliseconds(200);
        ev.Handled = false;
        ev.Bubbles = false;
        d.DoKeyDown();
    }
}

// Selection and adornments, and the standard tools driven through input events.
public class ToolTests
{
    // Nodes 60x40 whose Location (top-left) is bound two-way; node i at (i * 100, 0) unless placed.
    private static Diagram Make(params string[] keys) => CommandTests.Make(keys);
    /// <summary>
    /// The tests assume every diagram here uses a GModel, and this cast fails otherwise.
    /// </summary>
    private static GModel M(Diagram d) => (GModel)d.Model;
    private static Node N(Diagram d, string key) => d.FindNodeForKey(key);
    /// <summary>
    /// Sorting the keys makes the assertions independent of the order in which parts were selected
    /// or highlighted.
    /// </summary>
    private static string[] Keys(IEnumerable<Part> parts) => parts.Select(p => (string)p.Key).OrderBy(k => k).ToArray();

    // Adornments made while updating are measured in the frame that update requests, which a host runs next.
    private static void Frames(Diagram d)
    {
        d.DoUpdate();
        d.DoUpdate();
    }

    // ---- selection and adornments ----

    [Fact]
    public void SelectionAdornmentFollowsIsSelectedAndCustomAdornmentsAreKeptByCategory()
    {
        var d = Make("A", "B");
        var a = N(d, "A");
        d.Select(a);
        Frames(d);
        // The selection adornment is kept under the category name "Selection" and is looked up by
        // it.
        var sel = a.FindAdornment("Selection");
        Assert.NotNull(sel);
        Assert.Same(a, sel.AdornedPart);
        Assert.Equal("Adornment", sel.Layer.Name);
        Assert.True(sel.ActualBounds.Contains(a.ActualBounds));
        d.Select(N(d, "B"));
        d.DoUpdate();
        Assert.Null(a.FindAdornment("Selection"));
        // The old adornment is removed from the diagram as well as from the part.
        Assert.Null(sel.Diagram);
        Assert.NotNull(N(d, "B").FindAdornment("Selection"));

        // With SelectionAdorned off, the part can still be selected but gets no adornment.
        a.SelectionAdorned = false;
        d.Select(a);
        d.DoUpdate();
        Assert.True(a.IsSelected);
        Assert.Null(a.FindAdornment("Selection"));

        var mark = new Adornment("Auto") { Category = "Mark" }
            .Add(new Shape("Circle") { Fill = null, Stroke = "red" }, new Placeholder { Padding = 4 });
        mark.AdornedElement = a;                  // adds it to A under its Category
        Assert.Same(mark, a.FindAdornment("Mark"));
        // The two updates let the placeholder be measured around A before its bounds are compared.
        Frames(d);
        Assert.Same(d, mark.Diagram);
        Assert.True(mark.ActualBounds.Contains(a.ActualBounds));
        var other = new Adornment("Auto").Add(new Shape("Rectangle"));
        a.AddAdornment("Mark", other);            // replaces the one of the same category
        Assert.Same(other, a.FindAdornment("Mark"));
        // The replaced adornment leaves the diagram, and its successor joins it.
        Assert.Null(mark.Diagram);
        Assert.Same(d, other.Diagram);
        a.RemoveAdornment("Mark");
        Assert.Null(a.FindAdornment("Mark"));
        Assert.Null(other.Diagram);

        d.Highlight(N(d, "B"));
        Assert.True(N(d, "B").IsHighlighted);
        d.Highlight(a);
        // Highlight replaces the highlighted set rather than adding to it, so B is no longer
        // highlighted after A is.
        Assert.Equal(new[] { "A" }, Keys(d.Highlighteds));
        d.ClearHighlighteds();
        Assert.False(a.IsHighlighted);
    }

    // ---- click-creating, click-selecting and drag-selecting tools ----

    [Fact]
    public void ClickSelectingHonoursModifiers()
    {
        var d = Make("A", "B", "C");
        // (30,20) lies inside A, which spans x 0 to 60; (130,20) is in B and (230,20) is in C.
        // Points at y 200 are below every node.
        In.Click(d, 30, 20);
        Assert.Equal(new[] { "A" }, Keys(d.Selection));
        In.Click(d, 130, 20, ctrl: true);
        Assert.Equal(new[] { "A", "B" }, Keys(d.Selection));
        In.Click(d, 30, 20, ctrl: true);          // Control toggles
        Assert.Equal(new[] { "B" }, Keys(d.Selection));
        In.Click(d, 230, 20, shift: true);        // Shift adds
        Assert.Equal(new[] { "B", "C" }, Keys(d.Selection));
        In.Click(d, 130, 20);                     // a plain click on a selected part keeps the selection
        Assert.Equal(new[] { "B", "C" }, Keys(d.Selection));
        In.Click(d, 130, 200, button: 2);         // a right click on the background keeps it too
        Assert.Equal(2, d.Selection.Count);
        In.Click(d, 130, 200);                    // a left click on the background clears it
        Assert.Empty(d.Selection);
        // An unselectable part is not selected by a click on it.
        N(d, "A").Selectable = false;
        In.Click(d, 30, 20);
        Assert.Empty(d.Selection);
    }

    [Fact]
    public void RubberBandSelectsEnclosedPartsAfterTheDelay()
    {
        var d = Make("A", "B", "C");
        // The band from (-10,-10) to (170,60) fully encloses A (x 0 to 60) and B (x 100 to 160)
        // but not C, which starts at 200. The default 200 ms between press and first move is
        // longer than the band's delay.
        In.Drag(d, -10, -10, 170, 60);
        Assert.Equal(new[] { "A", "B" }, Keys(d.Selection));
        Assert.DoesNotContain(d.Parts, p => p.LayerName == "Tool");   // the band is gone

        // partly covered parts count only with IsPartialInclusion
        In.Drag(d, 150, -10, 270, 60);
        // The band from 150 to 270 covers all of C (200 to 260) but only the right edge of B.
        // Without Shift the drag replaces the earlier selection.
        Assert.Equal(new[] { "C" }, Keys(d.Selection));
        d.ToolManager.DragSelectingTool.IsPartialInclusion = true;
        // With Shift the band adds to the current selection, C, and partial inclusion now takes B
        // as well.
        In.Drag(d, 150, -10, 270, 60, shift: true);
        Assert.Equal(new[] { "B", "C" }, Keys(d.Selection));
    }

    [Fact]
    public void DoubleClickOnBackgroundCreatesNodeAtThePoint()
    {
        var d = Make("A");
        d.ToolManager.ClickCreatingTool.ArchetypeNodeData = new NodeData { Text = "new" };
        // The point (300,200) is background, away from A.
        In.Click(d, 300, 200);
        Assert.Single(M(d).NodeDataSource);      // a single click creates nothing
        In.Click(d, 300, 200, clicks: 2);
        var data = M(d).NodeDataSource.Last();
        Assert.Equal("new", data.Text);
        Assert.Equal(new Point(300, 200), data.Location);   // TwoWay Location binding
        Assert.Same(d.FindNodeForData(data), Assert.Single(d.Selection));

        In.Click(d, 30, 20);                      // a double click on a node creates nothing
        In.Click(d, 30, 20, clicks: 2);
        Assert.Equal(2, M(d).NodeDataSource.Count());

        // a single click when IsDoubleClick is off; IsGridSnapEnabled snaps the point to the drag grid
        d.ToolManager.ClickCreatingTool.IsDoubleClick = false;
        d.ToolManager.ClickCreatingTool.IsGridSnapEnabled = true;
        d.ToolManager.DraggingTool.GridSnapCellSize = new Size(40, 40);
        // With 40-unit cells the point snaps to the nearest grid point. 290 / 40 is 7.25, which
        // gives 280, and 109 / 40 is 2.725, which gives 120.
        In.Click(d, 290, 109);
        Assert.Equal(3, M(d).NodeDataSource.Count());
        Assert.Equal(new Point(280, 120), M(d).NodeDataSource.Last().Location);
    }

    // ---- panning tool ----

    [Fact]
    public void PanningMovesPositionByTheDrag()
    {
        var d = Make("A", "B", "C");
        // Infinite scrolling lets Position follow the whole drag without being held to the
        // document bounds.
        d.ScrollMode = ScrollMode.Infinite;
        // a quick drag on the background pans (the rubber band waits 175 ms); the pointer moves in view coordinates
        void Pan(bool escape, params (double X, double Y)[] view)
        {
            var q = d.TransformViewToDoc(new Point(view[0].X, view[0].Y));
            In.Down(d, q.X, q.Y);
            foreach (var v in view.Skip(1))
            {
                // Each view point is converted with the current transform, which changes as the
                // pan moves Position, so the conversion is redone for every point.
                q = d.TransformViewToDoc(new Point(v.X, v.Y));
                // The 20 ms steps keep the whole gesture shorter than the rubber band's delay, so
                // the panning tool starts rather than the band.
                In.Move(d, q.X, q.Y, ms: 20);
            }
            // The tool is checked while the button is still down, before the release or Escape
            // ends it.
            Assert.IsType<PanningTool>(d.CurrentTool);
            q = d.TransformViewToDoc(new Point(view[^1].X, view[^1].Y));
            if (escape) In.Key(d, "ESCAPE");
            else In.Up(d, q.X, q.Y, ms: 20);
            Assert.IsType<ToolManager>(d.CurrentTool);
        }
        var p0 = d.Position;
        Pan(false, (300, 200), (297, 198), (250, 150), (200, 120));
        // The pointer moved from (300,200) to (200,120) in view coordinates, 100 left and 80 up,
        // so Position moves 100 right and 80 down.
        Assert.Equal(new Point(p0.X + 100, p0.Y + 80), d.Position);

        d.AllowHorizontalScroll = false;
        Pan(false, (300, 200), (297, 198), (200, 150));
        // With horizontal scrolling off, only the vertical drag of 50 counts, taking Y from +80 to
        // +130 while X stays at +100.
        Assert.Equal(new Point(p0.X + 100, p0.Y + 130), d.Position);

        Pan(true, (300, 200), (297, 197), (300, 100));   // Escape puts the position back
        // Neither the drag nor the cancel changes the position.
        Assert.Equal(new Point(p0.X + 100, p0.Y + 130), d.Position);
    }

    // ---- linking, relinking, reshaping ----

    // Nodes with an "in" port on the left (ToLinkable) and an "out" port on the right (FromLinkable);
    // node i is at (i * 150, (i % 2) * 100). Links may be relinked at both ends.
    private static Diagram Ported(params string[] keys)
    {
        var d = H.Headless(600, 400);
        d.NodeTemplate = new Node("Spot").BindTwoWay("Location").Add(
            new Shape("Rectangle") { Fill = "white", DesiredSize = new Size(60, 40) },
            new Shape("Rectangle") { PortId = "in", ToLinkable = true, Alignment = Spot.Left, DesiredSize = new Size(10, 10) },
            new Shape("Rectangle") { PortId = "out", FromLinkable = true, Alignment = Spot.Right, DesiredSize = new Size(10, 10) });
        // The link template allows relinking at both ends and reshaping, which the relinking and
        // reshaping tests rely on.
        d.LinkTemplate = new Link { RelinkableFrom = true, RelinkableTo = true, Reshapable = true }.Add(new Shape());
        d.Model = new GModel {
            NodeDataSource = keys.Select((k, i) => new NodeData { Key = k, Location = new Point(i * 150, (i % 2) * 100) }).ToList(),
            LinkDataSource = new List<LinkData>(),
            LinkFromPortIdProperty = "FromPort",
            LinkToPortIdProperty = "ToPort",
        };
        d.DoUpdate();
        return d;
    }

    /// <summary>
    /// The centre of a port element in document coordinates, where the linking and relinking drags
    /// start and end.
    /// </summary>
    private static Point Port(Diagram d, string key, string port) => N(d, key).FindPort(port).GetDocumentPoint(Spot.Center);
    private static void DragTo(Diagram d, Point from, Point to) => In.Drag(d, from.X, from.Y, to.X, to.Y);
    /// <summary>
    /// Links added this way always run from "out" to "in". DoUpdate makes the link part so that
    /// FindLinkForData finds it right away.
    /// </summary>
    private static LinkData AddLink(Diagram d, string from, string to)
    {
        var ld = new LinkData { From = from, FromPort = "out", To = to, ToPort = "in" };
        M(d).AddLinkData(ld);
        d.DoUpdate();
        return ld;
    }
    private static (string, string, string, string) Ends(LinkData ld) => (ld.From, ld.FromPort, ld.To, ld.ToPort);

    [Fact]
    public void DraggingFromAnOutPortToAnInPortDrawsALink()
    {
        var d = Ported("A", "B", "C");
        var drawn = 0;
        d.LinkDrawn += (s, e) => drawn++;
        // The drag starts on A's out port, which is FromLinkable, so the linking tool starts
        // rather than the dragging tool.
        DragTo(d, Port(d, "A", "out"), Port(d, "B", "in"));
        var ld = Assert.Single(M(d).LinkDataSource);
        Assert.Equal(("A", "out", "B", "in"), Ends(ld));
        var link = d.FindLinkForData(ld);
        Assert.Same(N(d, "B"), link.ToNode);
        // The tool selects the new link.
        Assert.Same(link, Assert.Single(d.Selection));
        Assert.Equal(1, drawn);
        Assert.DoesNotContain(d.Parts.Concat(d.Links), p => p.LayerName == "Tool");   // temporary link and nodes are gone
        Assert.IsType<ToolManager>(d.CurrentTool);

        // within PortGravity of a port counts as on it; a drop far from any port draws nothing
        var near = Port(d, "C", "in");
        // The drop lands 30 left of and 20 below C's in port, which is within PortGravity.
        DragTo(d, Port(d, "B", "out"), new Point(near.X - 30, near.Y + 20));
        Assert.Equal(("B", "out", "C", "in"), Ends(M(d).LinkDataSource.Last()));
        // (100,350) is below every node, so no port is near the drop.
        DragTo(d, Port(d, "A", "out"), new Point(100, 350));
        Assert.Equal(2, M(d).LinkDataSource.Count());
        // a drag from the node's body (not a port) moves the node instead
        DragTo(d, new Point(35, 10), new Point(35, 250));
        Assert.Equal(2, M(d).LinkDataSource.Count());
        // The drag moved A down by 240, and the TwoWay binding writes the new Location back to the
        // data.
        Assert.Equal(new Point(0, 240), M(d).FindNodeDataForKey("A").Location);

        // with number port ids, a link between whole nodes gets the default port
        var pd = H.Headless();
        // PModel's last type argument is int. The assertion below expects a link between whole
        // nodes to record FromPort as 0.
        pd.Model = new PModel { LinkFromPortIdProperty = "FromPort", NodeDataSource = new List<NodeData> { new() { Key = "P" }, new() { Key = "Q" } } };
        pd.DoUpdate();
        Node p = pd.FindNodeForKey("P")!, q = pd.FindNodeForKey("Q")!;
        // InsertLink is called directly on the tool, with no input, using each node's default
        // port.
        var pl = pd.ToolManager.LinkingTool!.InsertLink(p, p.Port, q, q.Port);
        Assert.Equal((0, "Q"), (((PLink)pl.Data!).FromPort, ((PLink)pl.Data!).To));
    }

    [Theory]
    [InlineData("duplicate", "A", "B")]
    [InlineData("self", "A", "A")]
    [InlineData("validation", "A", "C")]
    [InlineData("maxlinks", "C", "B")]
    [InlineData("cycle", "C", "A")]
    [InlineData("tree", "C", "B")]
    public void LinkingRefusesWhatTheRulesForbidUntilTheyAreLifted(string rule, string from, string to)
    {
        var d = Ported("A", "B", "C");
        // Every case starts from the existing link A to B.
        AddLink(d, "A", "B");
        var lt = d.ToolManager.LinkingTool;
        // lift removes the rule that refuses each case; every other case name throws.
        Action lift = rule switch {
            "duplicate" => () => { N(d, "A").FindPort("out").FromLinkableDuplicates = true; N(d, "B").FindPort("in").ToLinkableDuplicates = true; },
            "self" => () => { N(d, "A").FindPort("out").FromLinkableSelfNode = true; N(d, "A").FindPort("in").ToLinkableSelfNode = true; },
            "validation" => () => lt.LinkValidation = null,
            "maxlinks" => () => N(d, "B").FindPort("in").ToMaxLinks = double.PositiveInfinity,
            "cycle" or "tree" => () => d.ValidCycle = CycleMode.All,
            _ => throw new ArgumentException(rule),
        };
        // This switch sets up the refusing rule for four cases. Duplicate and self need no setup,
        // since those rules hold by default, as the first drag's assertion shows.
        switch (rule)
        {
            // The predicate accepts a link unless its target node is C.
            case "validation": lt.LinkValidation = (fn, fp, tn, tp, l) => (string)tn.Key != "C"; break;
            case "maxlinks": N(d, "B").FindPort("in").ToMaxLinks = 1; break;
            // With A to B and B to C in place, C to A would close a loop, which NotDirected
            // forbids.
            case "cycle": AddLink(d, "B", "C"); d.ValidCycle = CycleMode.NotDirected; break;
            case "tree": d.ValidCycle = CycleMode.DestinationTree; break;   // B already has a tree parent
        }
        // The count is taken after setup, because the cycle case has already added B to C.
        var count = M(d).LinkDataSource.Count();
        DragTo(d, Port(d, from, "out"), Port(d, to, "in"));
        Assert.Equal(count, M(d).LinkDataSource.Count());
        lift();
        DragTo(d, Port(d, from, "out"), Port(d, to, "in"));
        Assert.Equal(count + 1, M(d).LinkDataSource.Count());
        Assert.Equal((from, "out", to, "in"), Ends(M(d).LinkDataSource.Last()));
    }

    [Fact]
    public void DraggingARelinkHandleReconnectsThatEnd()
    {
        var d = Ported("A", "B", "C");
        var ld = AddLink(d, "A", "B");
        var link = d.FindLinkForData(ld);
        var relinked = 0;
        d.LinkRelinked += (s, e) => relinked++;
        d.Select(link);
        Frames(d);
        // The RelinkTo adornment's first element is the handle, centred on the link's last point.
        var to = link.FindAdornment("RelinkTo");
        Assert.NotNull(to);
        Assert.Equal(link.GetPoint(link.PointsCount - 1), to.Elements.First().GetDocumentPoint(Spot.Center));
        // Dropping that handle on C's in port moves the to end there, and the link data changes
        // with it.
        DragTo(d, link.GetPoint(link.PointsCount - 1), Port(d, "C", "in"));
        Assert.Equal(("A", "out", "C", "in"), Ends(ld));
        Assert.Same(N(d, "C"), link.ToNode);
        Assert.Equal(1, relinked);

        Frames(d);
        DragTo(d, link.GetPoint(0), Port(d, "B", "out"));       // the from end
        Assert.Equal(("B", "out", "C", "in"), Ends(ld));

        // dropping an end far from any port leaves the link as it was
        Frames(d);
        // A drop far from any port is not a valid target.
        DragTo(d, link.GetPoint(0), new Point(300, 350));
        Assert.Equal(("B", "out", "C", "in"), Ends(ld));

        // without RelinkableTo there is no handle at that end
        link.RelinkableTo = false;
        Frames(d);
        Assert.Null(link.FindAdornment("RelinkTo"));
        // The from end keeps its handle, because RelinkableFrom is still true.
        Assert.NotNull(link.FindAdornment("RelinkFrom"));
    }

    [Fact]
    public void DraggingAReshapeHandleMovesThatRoutePoint()
    {
        var d = Ported("A", "B", "C");
        var link = d.FindLinkForData(AddLink(d, "A", "B"));
        // Orthogonal routing gives only horizontal and vertical segments, which the handle
        // constraint below depends on.
        link.Routing = LinkRouting.Orthogonal;
        var reshaped = 0;
        d.LinkReshaped += (s, e) => reshaped++;
        d.Select(link);
        Frames(d);
        var pts = link.Points.ToList();
        var ad = link.FindAdornment("LinkReshaping");
        Assert.NotNull(ad);
        // the handle of the bend after the first end segment; the segment it starts is horizontal here,
        // so the handle moves that segment up or down only
        var i = link.FirstPickIndex + 1;
        Assert.Equal(pts[i].Y, pts[i + 1].Y);
        var h = ad.Elements.First(e => e.SegmentIndex == i);
        Assert.Equal(pts[i], h.GetDocumentPoint(Spot.Center));
        // The drag goes 40 right and 20 down, but the handle moves a horizontal segment. Points i
        // and i+1 both drop by 20 and keep their X values.
        DragTo(d, pts[i], new Point(pts[i].X + 40, pts[i].Y + 20));
        var now = pts.ToList();
        now[i] = new Point(pts[i].X, pts[i].Y + 20);
        now[i + 1] = new Point(pts[i + 1].X, pts[i + 1].Y + 20);
        Assert.Equal(now, link.Points.ToList());
        Assert.Equal(1, reshaped);
        // Escape during a reshape puts the points back
        Frames(d);
        // The handle is found again because Frames rebuilt the adornment after the previous
        // reshape.
        var h2 = link.FindAdornment("LinkReshaping").Elements.First(e => e.SegmentIndex == i);
        var p2 = h2.GetDocumentPoint(Spot.Center);
        In.Down(d, p2.X, p2.Y);
        // The small move starts the reshape, as in In.Drag; the larger one moves the handle before
        // Escape cancels.
        In.Move(d, p2.X + 3, p2.Y + 3);
        In.Move(d, p2.X + 50, p2.Y + 50);
        In.Key(d, "ESCAPE");
        Assert.Equal(now, link.Points.ToList());
    }

    [Fact]
    public void DraggingAMidHandleOfAResegmentableLinkAddsAPointAndStraighteningRemovesIt()
    {
        var d = Ported("A", "B", "C");
        var link = d.FindLinkForData(AddLink(d, "A", "C"));
        link.Resegmentable = true;
        d.Select(link);
        Frames(d);
        var n = link.PointsCount;
        // The diamond-shaped handle sits at the middle of a segment and exists only because the
        // link is Resegmentable.
        var mid = link.FindAdornment("LinkReshaping").Elements.First(e => e is Shape s && s.Figure == "Diamond");
        var at = mid.GetDocumentPoint(Spot.Center);
        // Dragging the mid handle 60 down inserts a new route point at the drop.
        DragTo(d, at, new Point(at.X, at.Y + 60));
        Assert.Equal(n + 1, link.PointsCount);
        Assert.Contains(new Point(at.X, at.Y + 60), link.Points);
        // dragging that bend back onto the line between its neighbours removes it
        Frames(d);
        // One unit off the straight line between its neighbours is close enough for the bend to be
        // removed.
        DragTo(d, new Point(at.X, at.Y + 60), new Point(at.X, at.Y + 1));
        Assert.Equal(n, link.PointsCount);
    }

    // ---- rotating tool ----

    [Fact]
    public void DraggingTheRotateHandleTurnsThePartAroundItsLocation()
    {
        var d = Make("A", "B");
        var a = N(d, "A");
        a.Rotatable = true;
        // With LocationSpot at Center, Location is the part's centre, which is the point the
        // rotation turns around.
        a.LocationSpot = Spot.Center;
        a.Location = new Point(100, 100);
        var rotated = 0;
        d.PartRotated += (s, e) => rotated++;
        d.Select(a);
        Frames(d);
        var ad = a.FindAdornment("Rotating");
        Assert.NotNull(ad);
        var c = a.Location;
        Assert.Equal(new Point(c.X + 30.5 + 50, c.Y), ad.Location);   // east of the part, HandleDistance away
        // Document Y grows downward, so a point straight below the centre lies at 90 degrees.
        DragTo(d, ad.Location, new Point(c.X, c.Y + 80));
        Assert.Equal(90, a.Angle);
        Assert.Equal(c, a.Location);
        Assert.Equal(1, rotated);
        Assert.Equal(41, a.ActualBounds.Width, 6);

        // near a multiple of 45 degrees the angle snaps; Shift turns snapping off
        Frames(d);
        var h = a.FindAdornment("Rotating").Location;
        // The target is 80 units from the centre, in the direction of 136 degrees.
        var to = c.Offset(80 * Math.Cos(136 * Math.PI / 180), 80 * Math.Sin(136 * Math.PI / 180));
        DragTo(d, h, to);
        // 136 degrees is close to 135, so the angle snaps to it.
        Assert.Equal(135, a.Angle, 6);
        Frames(d);
        h = a.FindAdornment("Rotating").Location;
        // The same drag with Shift held keeps the exact 136 degrees.
        In.Drag(d, h.X, h.Y, to.X, to.Y, shift: true);
        Assert.Equal(136, a.Angle, 6);

        a.Rotatable = false;
        Frames(d);
        Assert.Null(a.FindAdornment("Rotating"));
    }

    // ---- resizing tool ----

    [Fact]
    public void DraggingAResizeHandleResizesTheNamedElement()
    {
        var d = H.Headless();
        d.NodeTemplate = new Node("Auto") { Resizable = true, ResizeElementName = "SHAPE" }.BindTwoWay("Location").Add(
            new Shape("Rectangle") { Name = "SHAPE", Fill = "white", DesiredSize = new Size(60, 40), StrokeWidth = 0 },
            new TextBlock().Bind("Text"));
        d.Model = new GModel { NodeDataSource = new List<NodeData> { new() { Key = "A", Text = "A", Location = new Point(0, 0) } } };
        d.DoUpdate();
        var a = N(d, "A");
        var shape = a.FindElement("SHAPE");
        var resized = 0;
        d.PartResized += (s, e) => resized++;
        d.Select(a);
        Frames(d);
        var ad = a.FindAdornment("Resizing");
        Assert.NotNull(ad);
        // The handle is looked up again on each call, because the adornment is replaced after
        // every resize and Frames.
        GraphObject Handle(Spot s) => a.FindAdornment("Resizing").Elements.First(e => e.Alignment == s);
        // With StrokeWidth 0, the bottom-right handle is centred on the shape's corner at (60,40).
        Assert.Equal(new Point(60, 40), Handle(Spot.BottomRight).GetDocumentPoint(Spot.Center));

        // the bottom-right handle: the top-left corner stays
        DragTo(d, new Point(60, 40), new Point(100, 60));
        // Dragging the corner from (60,40) to (100,60) gives a 100 by 60 shape.
        Assert.Equal(new Size(100, 60), shape.DesiredSize);
        Assert.Equal(new Point(0, 0), a.Location);
        // The top-left corner stays at (0,0), and the TwoWay binding keeps the data's Location in
        // step.
        Assert.Equal(new Point(0, 0), M(d).FindNodeDataForKey("A").Location);
        Assert.Equal(1, resized);

        // the left handle: only the width changes, and the right side stays
        Frames(d);
        var left = Handle(Spot.Left).GetDocumentPoint(Spot.Center);
        // The left handle moves 20 left and 15 down; only the horizontal part counts, so the width
        // grows from 100 to 120.
        DragTo(d, left, new Point(left.X - 20, left.Y + 15));
        Assert.Equal(new Size(120, 60), shape.DesiredSize);
        Assert.Equal(100, a.ActualBounds.Right, 6);

        // ResizeCellSize rounds the size to whole cells; MinSize limits it
        a.ResizeCellSize = new Size(25, 25);
        shape.MinSize = new Size(30, 30);
        Frames(d);
        var br = Handle(Spot.BottomRight).GetDocumentPoint(Spot.Center);
        DragTo(d, br, new Point(br.X - 8, br.Y + 12));
        // The drag changes 120 by 60 to 112 by 72, which rounds to whole 25-unit cells: 112 gives
        // 4 cells (100) and 72 gives 3 cells (75).
        Assert.Equal(new Size(100, 75), shape.DesiredSize);
        Frames(d);
        br = Handle(Spot.BottomRight).GetDocumentPoint(Spot.Center);
        DragTo(d, br, new Point(br.X - 200, br.Y - 200));
        // A drag past zero is limited by MinSize 30. That is not a whole number of 25-unit cells,
        // so the size ends at 50, the next whole cell above it.
        Assert.Equal(new Size(50, 50), shape.DesiredSize);

        // Escape puts the size back
        Frames(d);
        br = Handle(Spot.BottomRight).GetDocumentPoint(Spot.Center);
        In.Down(d, br.X, br.Y);
        In.Move(d, br.X + 3, br.Y + 3);
        In.Move(d, br.X + 60, br.Y + 60);
        In.Key(d, "ESCAPE");
        // Escape restores the size that was in place when the drag began.
        Assert.Equal(new Size(50, 50), shape.DesiredSize);
    }

    // ---- text editing ----

    /// <summary>A text editor a headless caller installs as TextEditingTool.DefaultTextEditor: it "types" Text.</summary>
    private class Editor : IHostInfo
    {
        /// <summary>
        /// Value returns this string as the typed text, so a test sets it before accepting.
        /// </summary>
        public string Text = "";
        /// <summary>
        /// Show records the block being edited and Hide clears it, so Shown tells whether the
        /// editor is open.
        /// </summary>
        public TextBlock? Shown;
        public void Show(GraphObject obj, Diagram diagram, Tool tool) => Shown = obj as TextBlock;
        public void Hide(Diagram diagram, Tool tool) => Shown = null;
        public object Value() => Text;
    }

    /// <summary>
    /// With a host diagram, the stub editor is not installed, so the host control's own editor is
    /// used.
    /// </summary>
    private static (Diagram, Editor, TextBlock) Editable(Diagram? host = null)
    {
        var d = host == null ? Make("A", "B") : CommandTests.Make(host, "A", "B");
        var ed = new Editor();
        if (host == null) d.ToolManager.TextEditingTool.DefaultTextEditor = ed;
        d.NodeTemplate = new Node("Auto").BindTwoWay("Location").Add(
            new Shape("Rectangle") { Fill = "white", DesiredSize = new Size(60, 40) },
            new TextBlock { Name = "TEXT", Editable = true, IsMultiline = false }.BindTwoWay("Text"));
        // The template is replaced after A and B already have parts, so RebuildParts and DoUpdate
        // rebuild them from the editable template.
        d.RebuildParts();
        d.DoUpdate();
        return (d, ed, (TextBlock)N(d, "A").FindElement("TEXT"));
    }

    [Fact]
    public void ClickingTheTextOfASelectedNodeEditsItAndAcceptsTheEditorsValue()
    {
        var (d, ed, tb) = Editable();
        var edited = new List<string>();
        // Parameter carries the old text, and Subject carries the edited block, which already
        // holds the new text.
        d.TextEdited += (s, e) => edited.Add(((TextBlock)e.Subject).Text + " was " + e.Parameter);
        tb.TextEdited = (t, o, n) => edited.Add(o + " -> " + n);
        var c = tb.GetDocumentPoint(Spot.Center);
        In.Click(d, c.X, c.Y);                    // the first click selects
        Assert.Null(ed.Shown);
        In.Click(d, c.X, c.Y);                    // the second one, on a selected part, edits
        var tool = d.ToolManager.TextEditingTool;
        Assert.Same(tb, ed.Shown);
        Assert.Same(tool, d.CurrentTool);
        Assert.Equal(TextEditingState.Active, tool.State);

        ed.Text = "Alpha";
        // AcceptText runs validation, sets the text, calls the handlers and closes the editor.
        tool.AcceptText(TextEditingAccept.Enter);
        Assert.Equal("Alpha", tb.Text);
        Assert.Equal("Alpha", M(d).FindNodeDataForKey("A").Text);   // TwoWay binding
        // The block's own TextEdited handler runs before the diagram's TextEdited event.
        Assert.Equal(new[] { "A -> Alpha", "Alpha was A" }, edited);
        Assert.Null(ed.Shown);
        Assert.IsType<ToolManager>(d.CurrentTool);

        // a mouse down elsewhere accepts too; F2 edits the selection's first editable TextBlock
        d.Select(N(d, "B"));
        // F2 needs no pointer position; it edits B because B is now selected.
        In.Key(d, "F2");
        Assert.Same(N(d, "B").FindElement("TEXT"), ed.Shown);
        ed.Text = "Beta";
        // (300,250) is background, and a press there accepts the text that is being typed.
        In.Click(d, 300, 250);
        Assert.Equal("Beta", M(d).FindNodeDataForKey("B").Text);
        Assert.Null(ed.Shown);
    }

    [Fact]
    public void InvalidTextKeepsTheEditorOpenAndEscapeCancels()
    {
        var (d, ed, tb) = Editable();
        var errors = new List<string>();
        // The block's validation rejects empty text.
        tb.TextValidation = (t, o, n) => n.Length > 0;
        tb.ErrorFunction = (tool, o, n) => errors.Add(o + "|" + n);
        var tool = d.ToolManager.TextEditingTool;
        d.Select(N(d, "A"));
        d.CommandHandler.EditTextBlock();
        Assert.Same(tb, ed.Shown);
        ed.Text = "";
        // The rejected edit leaves the tool Invalid, passes the old and new text to ErrorFunction,
        // and keeps the block unchanged.
        tool.AcceptText(TextEditingAccept.Tab);
        Assert.Equal(TextEditingState.Invalid, tool.State);
        Assert.Equal(new[] { "A|" }, errors);
        Assert.Same(tb, ed.Shown);                // shown again
        Assert.Equal("A", tb.Text);
        // The tool's validation applies in addition to the block's, so "Z" passes the block's
        // check but fails this one.
        tool.TextValidation = (t, o, n) => n != "Z";
        ed.Text = "Z";
        tool.AcceptText(TextEditingAccept.Tab);
        Assert.Equal(TextEditingState.Invalid, tool.State);
        // Escape cancels the invalid edit and leaves the old text in place.
        In.Key(d, "ESCAPE");
        Assert.Null(ed.Shown);
        Assert.Equal("A", tb.Text);
        Assert.IsType<ToolManager>(d.CurrentTool);

        // Starting = DoubleClick: a double click edits even an unselected part, a click on a selected one does not
        tool.Starting = TextEditingStarting.DoubleClick;
        tool.TextValidation = null;
        d.ClearSelection();
        var c = tb.GetDocumentPoint(Spot.Center);
        In.Click(d, c.X, c.Y);
        In.Click(d, c.X, c.Y);
        // Two single clicks, the second on an already selected part, do not start editing when
        // Starting is DoubleClick.
        Assert.Null(ed.Shown);
        d.ClearSelection();
        // One press with ClickCount 2 edits even though nothing is selected.
        In.Click(d, c.X, c.Y, clicks: 2);
        Assert.Same(tb, ed.Shown);
        In.Key(d, "ESCAPE");                      // no editor is left running: there is only one at a time
    }

    // With a host control in a window (the assembly's AvaloniaTestApplication is in HostTests.cs), which supplies the
    // default text editor and the timers' thread; the pointer input still goes through LastInput, as the host fills it.
    private static (Avalonia.Controls.Window, DiagramControl) Hosted(Diagram d)
    {
        // The control takes the diagram in its constructor; the assertion below checks that the
        // diagram then points back to this control.
        var dc = new DiagramControl(d);
        var win = new Avalonia.Controls.Window { Width = 400, Height = 300, Content = dc };
        win.Show();
        // Running the queued jobs lets the window lay out and attach the control before the test
        // continues.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(dc, d.Control);
        return (win, dc);
    }

    /// <summary>
    /// Polls every 10 ms, running dispatcher jobs each time, for at most 3 seconds. It returns
    /// silently on timeout, so the assertion that follows reports any failure.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(3);
        while (!done() && DateTime.Now < until)
        {
            Thread.Sleep(10);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void TheHostsTextBoxEditsTheTextAndEnterAcceptsIt()
    {
        // A plain Diagram, with animation off so that changes take effect without waiting for
        // animations.
        var d = new Diagram();
        d.AnimationManager.IsEnabled = false;
        var (_, _, tb) = Editable(d);
        var (win, dc) = Hosted(d);
        try
        {
            d.DoUpdate();
            d.Select(N(d, "A"));
            var c = tb.GetDocumentPoint(Spot.Center);
            In.Click(d, c.X, c.Y);
            Dispatcher.UIThread.RunJobs();
            // The host shows its editor as a TextBox among the control's visual children; there
            // must be exactly one.
            var box = dc.GetVisualChildren().OfType<Avalonia.Controls.TextBox>().Single();
            Assert.Equal("A", box.Text);
            Assert.Same(d.ToolManager.TextEditingTool, d.CurrentTool);
            box.Text = "Alpha";
            // Enter is raised on the TextBox itself, the way typing would deliver it, and the host
            // accepts the text.
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Key.Enter, Source = box });
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Alpha", M(d).FindNodeDataForKey("A").Text);
            // Accepting removes the TextBox from the control.
            Assert.Empty(dc.GetVisualChildren().OfType<Avalonia.Controls.TextBox>());
            Assert.IsType<ToolManager>(d.CurrentTool);
        }
        finally { win.Close(); }
    }

    // ---- context menus and tooltips ----

    [AvaloniaFact]
    public void RestingThePointerOnANodeShowsItsToolTipUntilThePointerLeaves()
    {
        var d = new Diagram();
        d.AnimationManager.IsEnabled = false;
        CommandTests.Make(d, "A", "B");
        var tip = new Adornment("Auto").Add(new Shape { Fill = "lightyellow" }, new TextBlock("about A") { Margin = 4 });
        N(d, "A").ToolTip = tip;
        // The hover delay runs on a real timer on the UI thread, so the test waits with WaitFor
        // instead of advancing timestamps.
        d.ToolManager.HoverDelay = 30;
        var (win, _) = Hosted(d);
        try
        {
            d.DoUpdate();
            In.Move(d, 10, 5, button: -1);
            // Two moves over A with no button held; the tooltip needs the pointer to rest, not
            // just arrive.
            In.Move(d, 20, 15, button: -1);
            Assert.Null(d.ToolManager.CurrentToolTip);     // not before the HoverDelay
            WaitFor(() => d.ToolManager.CurrentToolTip != null);
            Assert.Same(tip, d.ToolManager.CurrentToolTip);
            Assert.Same(d, tip.Diagram);
            Assert.Same(N(d, "A"), tip.AdornedPart);
            // The tooltip is placed at the last pointer point, 20 units lower.
            Assert.Equal(new Point(20, 15 + 20), tip.Position);   // 20 below the pointer
            // Moving to the background hides the tooltip at once, with no delay.
            In.Move(d, 300, 200, button: -1);
            Assert.Null(d.ToolManager.CurrentToolTip);
            Assert.Null(tip.Diagram);
        }
        finally { win.Close(); }
    }

    [Fact]
    public void RightClickShowsTheContextMenuWhoseButtonsAreClickable()
    {
        var d = Make("A", "B");
        var clicked = new List<string>();
        var button = new TextBlock("Delete") { Name = "DEL", Margin = 4 };
        // The button's click deletes the selection, which the right click has made A.
        button.Click = (e, o) => { clicked.Add("delete"); d.CommandHandler.DeleteSelection(); };
        var menu = new Adornment("Vertical").Add(button);
        N(d, "A").ContextMenu = menu;
        In.Click(d, 30, 20, button: 2);
        var tool = d.ToolManager.ContextMenuTool;
        Assert.Same(tool, d.CurrentTool);
        Assert.Same(menu, tool.CurrentContextMenu);
        Assert.Same(d, menu.Diagram);
        Assert.Same(N(d, "A"), menu.AdornedPart);
        // The menu lives in the Tool layer, not the Adornment layer used for selection adornments.
        Assert.Equal("Tool", menu.LayerName);
        Assert.Equal(new[] { "A" }, Keys(d.Selection));   // the right click selected A
        // The update measures the menu so that the button's centre can be clicked.
        Frames(d);

        var at = button.GetDocumentPoint(Spot.Center);
        In.Click(d, at.X, at.Y);
        Assert.Equal(new[] { "delete" }, clicked);
        // Deleting A also closes the menu, and the tool manager becomes current again.
        Assert.Null(N(d, "A"));
        Assert.Null(menu.Diagram);
        Assert.IsType<ToolManager>(d.CurrentTool);

        // no menu on B: a right click shows nothing; the diagram's own menu shows on the background,
        // and a left click elsewhere closes it
        In.Click(d, 130, 20, button: 2);
        Assert.IsType<ToolManager>(d.CurrentTool);
        var dmenu = new Adornment("Auto").Add(new TextBlock("Paste"));
        d.ContextMenu = dmenu;
        // (300,200) is background, so the diagram's own ContextMenu is shown there.
        In.Click(d, 300, 200, button: 2);
        Assert.Same(dmenu, tool.CurrentContextMenu);
        Assert.Same(d, dmenu.Diagram);
        In.Click(d, 350, 250);
        Assert.Null(dmenu.Diagram);
        Assert.Null(tool.CurrentContextMenu);

        // the context-menu key opens the menu of the selection
        N(d, "B").ContextMenu = menu;
        d.Select(N(d, "B"));
        // The APPS key opens the context menu of the selected part without any pointer position.
        In.Key(d, "APPS");
        Assert.Same(menu, tool.CurrentContextMenu);
        Assert.Same(N(d, "B"), menu.AdornedPart);
    }

    // ---- action tool and element handlers ----

    [Fact]
    public void ClickHandlersRunFromTheInnermostElementOutwards()
    {
        var d = Make("A", "B");
        var calls = new List<string>();
        var a = N(d, "A");
        // The node's first element is the shape under the point (5,5).
        var shape = (Shape)a.Elements.First();
        shape.Click = (e, o) => calls.Add("shape click " + e.ClickCount);
        a.Click = (e, o) => calls.Add("node click");
        a.DoubleClick = (e, o) => calls.Add("node double");
        a.ContextClick = (e, o) => calls.Add("node context");
        d.Click = e => calls.Add("background click");
        d.ElementSingleClicked += (s, e) => calls.Add("event " + ((GraphObject)e.Subject).GetType().Name);
        In.Click(d, 5, 5);
        // The diagram's ElementSingleClicked event comes first, then the Click handlers from the
        // shape out to its node.
        Assert.Equal(new[] { "event Shape", "shape click 1", "node click" }, calls);
        calls.Clear();
        shape.Click = (e, o) => { calls.Add("shape click, handled"); e.Handled = true; };
        In.Click(d, 5, 5, clicks: 2);
        Assert.Equal(new[] { "shape click, handled" }, calls);   // DoubleClick falls back to Click; Handled stops the walk
        calls.Clear();
        // A right click on A calls only its ContextClick; the left click on the background calls
        // the diagram's Click.
        In.Click(d, 5, 5, button: 2);
        In.Click(d, 300, 250);
        Assert.Equal(new[] { "node context", "background click" }, calls);
        calls.Clear();
        a.IsEnabled = false;                      // a disabled panel's elements get no clicks
        In.Click(d, 5, 5);
        Assert.Empty(calls);
    }

    [Fact]
    public void ActionToolCallsActionHandlersOfAnActionableElement()
    {
        var d = Make("A", "B");
        var calls = new List<string>();
        var a = N(d, "A");
        var shape = (Shape)a.Elements.First();
        shape.IsActionable = true;
        shape.ActionDown = (e, o) => calls.Add("down");
        shape.ActionMove = (e, o) => calls.Add("move");
        shape.ActionUp = (e, o) => calls.Add("up");
        shape.ActionCancel = (e, o) => calls.Add("cancel");
        shape.Click = (e, o) => calls.Add("click");
        In.Down(d, 5, 5);
        Assert.IsType<ActionTool>(d.CurrentTool);
        // The move goes to ActionMove, and A stays at (0,0).
        In.Move(d, 20, 30);                       // an actionable element is not dragged
        In.Up(d, 5, 5);
        // Releasing on the same element adds a Click after ActionUp, and an actionable element is
        // not selected.
        Assert.Equal(new[] { "down", "move", "up", "click" }, calls);
        Assert.Equal(new Point(0, 0), a.Location);
        Assert.Empty(d.Selection);
        calls.Clear();
        In.Down(d, 5, 5);
        // Releasing away from the element still calls ActionUp but not Click.
        In.Up(d, 300, 250);                       // released elsewhere: no click
        Assert.Equal(new[] { "down", "up" }, calls);
        calls.Clear();
        In.Down(d, 5, 5);
        // Escape calls ActionCancel instead of ActionUp and ends the action tool.
        In.Key(d, "ESCAPE");
        Assert.Equal(new[] { "down", "cancel" }, calls);
        Assert.IsType<ToolManager>(d.CurrentTool);
    }

    [Fact]
    public void HoveringCallsMouseEnterOverAndLeave()
    {
        var d = Make("A", "B");
        var calls = new List<string>();
        var a = N(d, "A");
        var shape = (Shape)a.Elements.First();
        a.MouseEnter = (e, o, prev) => calls.Add("enter A");
        a.MouseLeave = (e, o, next) => calls.Add("leave A");
        shape.MouseEnter = (e, o, prev) => calls.Add("enter shape");
        shape.MouseLeave = (e, o, next) => calls.Add("leave shape");
        a.MouseOver = (e, o) => calls.Add("over A");
        a.Cursor = "pointer";
        // The pointer starts on the background, so the next move is an entry into A.
        In.Move(d, 300, 250, button: -1);
        In.Move(d, 5, 5, button: -1);
        // Entry runs from the innermost element outwards, then MouseOver, and the part's Cursor
        // becomes the diagram's current cursor.
        Assert.Equal(new[] { "enter shape", "enter A", "over A" }, calls);
        Assert.Equal("pointer", d.CurrentCursor);
        calls.Clear();
        In.Move(d, 8, 8, button: -1);
        // Moving within A calls only MouseOver.
        Assert.Equal(new[] { "over A" }, calls);
        calls.Clear();
        In.Move(d, 300, 250, button: -1);
        // Leaving runs in the same inner-to-outer order as entering.
        Assert.Equal(new[] { "leave shape", "leave A" }, calls);
    }
}

/// <summary>
/// Graph-links model whose last type argument is int; the linking test expects a whole-node link's
/// FromPort to be 0 with it.
/// </summary>
public class PModel : GraphLinksModel<NodeData, string, object, PLink, string, int> { }
/// <summary>
/// Link data type of PModel, to which the linking test casts the inserted link's data.
/// </summary>
public class PLink : PModel.LinkData { }
