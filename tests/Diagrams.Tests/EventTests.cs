/*
 * Tests the events a diagram raises: the selection changing and changed pair, selection deleting
 * and deleted, Modified, the layout completion events, and model-change listeners that follow the
 * diagram to a new model. Listen hooks one handler to several events and logs each name and
 * subject in the order raised, so the tests can compare that order exactly.
 */
using System.Collections;
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Diagram events and model-change listeners.
public class EventTests
{
    // Records the names of the diagram events raised, with their subjects.
    private static List<(DiagramEventName name, object subject)> Listen(Diagram d)
    {
        var log = new List<(DiagramEventName, object)>();
        // Each handler also checks that the event's Diagram is the diagram it was attached to.
        EventHandler<DiagramEvent> h = (s, e) => { Assert.Same(d, e.Diagram); log.Add((e.Name, e.Subject)); };
        d.ChangingSelection += h;
        d.ChangedSelection += h;
        d.SelectionDeleting += h;
        d.SelectionDeleted += h;
        d.Modified += h;
        return log;
    }

    // No view size: the diagram builds its parts but does no initial layout.
    private static (Diagram, GModel) Linked()
    {
        var d = new Diagram();
        var m = H.Graph("A", "B");
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        d.Model = m;
        return (d, m);
    }

    [Fact]
    public void SelectRaisesChangingThenChangedOnlyWhenTheSelectionChanges()
    {
        var (d, _) = Linked();
        var log = Listen(d);
        var a = d.FindNodeForKey("A");
        d.Select(a);
        // Selecting raises ChangingSelection before ChangedSelection, and the changed event's
        // subject holds the selected part.
        Assert.Equal(new[] { DiagramEventName.ChangingSelection, DiagramEventName.ChangedSelection }, log.Select(x => x.name));
        Assert.Contains(a, (IEnumerable<Part>)log[1].subject);
        log.Clear();
        d.Select(a);                 // already the only selected part
        Assert.Empty(log);
        // Clearing a non-empty selection raises the same pair of events.
        d.ClearSelection();
        Assert.Equal(new[] { DiagramEventName.ChangingSelection, DiagramEventName.ChangedSelection }, log.Select(x => x.name));
        Assert.Empty(d.Selection);
    }

    [Fact]
    public void DeleteSelectionRaisesDeletingDeletedAndModified()
    {
        var (d, m) = Linked();
        var a = d.FindNodeForKey("A");
        var link = d.Links.Single();
        d.Select(a);
        d.IsModified = false;                    // as after loading
        var log = Listen(d);
        d.CommandHandler.DeleteSelection();
        // Deleting runs inside a selection change: ChangingSelection first, then deleting and
        // deleted, then Modified as the diagram becomes modified, and ChangedSelection last.
        Assert.Equal(new[] { DiagramEventName.ChangingSelection, DiagramEventName.SelectionDeleting, DiagramEventName.SelectionDeleted,
                             DiagramEventName.Modified, DiagramEventName.ChangedSelection }, log.Select(x => x.name));
        // the connected link is deleted with the node, and reported with it
        Assert.Equal(new HashSet<Part> { a, link }, ((IEnumerable<Part>)log[2].subject).ToHashSet());
        Assert.True(d.IsModified);
        log.Clear();
        // Resetting IsModified from true to false raises Modified once more.
        d.IsModified = false;
        Assert.Equal(new[] { DiagramEventName.Modified }, log.Select(x => x.name));
        Assert.False(d.IsModified);
    }

    [Fact]
    public void ModelChangedListenersFollowTheDiagramToANewModel()
    {
        var (d, m) = Linked();
        var seen = new List<string>();
        // Only property changes are recorded, by property name.
        d.ModelChanged += (s, e) => { if (e.Change == ChangeType.Property) seen.Add(e.PropertyName); };
        m.Set(m.FindNodeDataForKey("A"), "Color", "red");
        Assert.Equal(new[] { "Color" }, seen);

        var m2 = H.Graph("C");
        // Assigning a new model moves the ModelChanged handler to it, so changes in the old model
        // are no longer heard.
        d.Model = m2;
        seen.Clear();
        m.Set(m.FindNodeDataForKey("B"), "Color", "red");        // the old model is no longer heard
        m2.Set(m2.FindNodeDataForKey("C"), "Text", "c");
        Assert.Equal(new[] { "Text" }, seen);
    }

    [Fact]
    public void UpdateRaisesInitialLayoutCompletedOnceAndLayoutCompletedPerLayout()
    {
        var d = H.Headless();
        var names = new List<DiagramEventName>();
        d.InitialLayoutCompleted += (s, e) => names.Add(e.Name);
        d.LayoutCompleted += (s, e) => names.Add(e.Name);
        var m = H.Graph("A");
        d.Model = m;
        d.DoUpdate();
        // The first update raises InitialLayoutCompleted and LayoutCompleted; adding B makes the
        // next DoUpdate lay out again, raising only LayoutCompleted.
        m.AddNodeData(new NodeData { Key = "B" });
        d.DoUpdate();
        Assert.Equal(new[] { DiagramEventName.InitialLayoutCompleted, DiagramEventName.LayoutCompleted, DiagramEventName.LayoutCompleted }, names);
    }
}
