/*
 * Checks that animations step a value over several frames and end exactly at the end value, with
 * each diagram shown in a headless Avalonia window. Shown puts the diagram in a window and pumps
 * frames around the test body. Frames drives the dispatcher and the render timer until a condition
 * holds. Squares builds the diagrams with a 100 ms animation duration, and Relayout builds a
 * three-node chain, removes one link and hands the diagram and its recorded animation events to an
 * assertion callback.
 */
using System.Diagnostics;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Northwoods.Go;
using Northwoods.Go.Avalonia;
using Xunit;

namespace Diagrams.Tests;

// Animations, which run only in a diagram shown by its host control.
public class AnimationTests
{
    // Shows the diagram in a window while the body runs.
    private static void Shown(Diagram d, Action body)
    {
        var win = new Avalonia.Controls.Window { Width = 400, Height = 300, Content = new DiagramControl(d) };
        // Closing in the finally block keeps a failed assertion from leaving the window open for
        // later tests.
        win.Show();
        try
        {
            // A condition that never holds just pumps frames for 50 ms, so the first layout and
            // render are done before the body runs.
            Frames(() => false, 50);
            body();
        }
        finally
        {
            win.Close();
        }
    }

    // Runs frames until the condition holds or the time is up.
    private static void Frames(Func<bool> done, int ms = 3000)
    {
        var sw = Stopwatch.StartNew();
        do
        {
            // Jobs run before the forced tick and again after it, so the work the tick posts is
            // done before the condition is checked. If the time runs out, Frames returns without
            // failing, and the caller's asserts catch it.
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
            Thread.Sleep(5);
        } while (sw.ElapsedMilliseconds < ms);
    }

    /// <summary>
    /// A squared distance under 1e-6 means the points are within 0.001 of each other.
    /// </summary>
    private static void Near(Point expected, Point actual) =>
        Assert.True(expected.DistanceSquared(actual) < 1e-6, $"expected {expected}, got {actual}");

    private static Diagram Squares(bool animate, params (string key, Point? loc)[] nodes)
    {
        var d = new Diagram { NodeTemplate = LayoutTests.Square() };
        d.AnimationManager.IsEnabled = animate;
        d.AnimationManager.Duration = 100;
        // A node with no location gets (NaN, NaN).
        d.Model = new GModel { NodeDataSource = nodes.Select(n => new NodeData { Key = n.key, Location = n.loc ?? new Point(double.NaN, double.NaN) }).ToList() };
        return d;
    }

    [AvaloniaFact]
    public void AnimationOfALocationRunsThenEndsAtTheEndValue()
    {
        var d = Squares(true, ("A", new Point(0, 0)));
        Shown(d, () =>
        {
            var a = d.FindNodeForKey("A");
            int calls = 0;   // two per tick, for x and y
            // Wraps linear easing to count its calls per run.
            EasingFunction counted = (t, b, c, dur) => { calls++; return Animation.EaseLinear(t, b, c, dur); };
            var anim = new Animation { Duration = 200, Easing = counted };
            anim.Add(a, "Location", new Point(0, 0), new Point(100, 50));
            var seen = new List<Point>();
            anim.Start();
            Assert.True(anim.IsAnimating);
            // Records each frame's location until the animation ends.
            Frames(() => { seen.Add(a.Location); return !anim.IsAnimating; });
            Assert.False(anim.IsAnimating);
            Assert.Equal(new Point(100, 50), a.Location);
            Assert.Contains(seen, p => p.X > 0 && p.X < 100);   // it went through the places between

            // started again at once, before the frame that follows the end: one frame loop still ticks it once a frame
            int first = calls;
            // `first` is the count from the first run. The second run has the same duration, so it
            // should make about as many calls. For example, 40 first calls allow fewer than 60
            // here, and a count near double would show two ticks per frame.
            calls = 0;
            var again = new Animation { Duration = 200, Easing = counted };
            again.Add(a, "Location", new Point(100, 50), new Point(0, 0));
            again.Start();
            Frames(() => !again.IsAnimating);
            Assert.True(calls < first * 3 / 2, $"{calls} easing calls against {first} for the same time");
            Assert.Equal(new Point(0, 0), a.Location);
        });
    }

    [AvaloniaFact]
    public void TriggerAnimatesAChangedFillToItsNewValue()
    {
        var d = Squares(true, ("A", new Point(0, 0)));
        // Trigger("Fill") makes later changes to Fill animate. The template is replaced before the
        // window is shown.
        d.NodeTemplate = new Node("Auto").Add(new Shape("Rectangle") { Name = "S", Width = 30, Height = 30, Fill = "red" }.Trigger("Fill"));
        Shown(d, () =>
        {
            // Waits out the initial animation so only the fill change is sampled.
            Frames(() => !d.AnimationManager.IsAnimating);
            var s = (Shape)d.FindNodeForKey("A").FindElement("S");
            var seen = new List<string>();
            s.Fill = "blue";
            // Any sampled colour other than blue shows that intermediate colours were drawn.
            Frames(() => { seen.Add(((SolidPaint)s.Fill.Paint).Color); return !d.AnimationManager.IsAnimating; });
            Assert.Equal((Brush)"blue", s.Fill);
            Assert.Contains(seen, c => c != "blue");             // it did not jump there
        });
    }

    // A chain A->B->C laid out by the ChainLayout, shown; then the link A->B is removed, so B and C move left.
    private static void Relayout(bool animate, Action<Diagram, List<DiagramEventName>> after)
    {
        var d = Squares(animate, ("A", null), ("B", null), ("C", null));
        d.Layout = new ChainLayout();
        var m = (GModel)d.Model;
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        m.AddLinkData(new LinkData { From = "B", To = "C" });
        var events = new List<DiagramEventName>();
        d.AnimationStarting += (s, e) => events.Add(e.Name);
        d.AnimationFinished += (s, e) => events.Add(e.Name);
        Shown(d, () =>
        {
            Frames(() => !d.AnimationManager.IsAnimating);
            // Checks the initial chain placement before the link is removed.
            Assert.Equal(new Point(200, 20), d.FindNodeForKey("C").Location);
            events.Clear();
            // Removes the first link data, A->B, in one commit, so the layout runs again.
            d.Commit(x => m.RemoveLinkData(m.LinkDataSource.First()), "unlink");
            after(d, events);
        });
    }

    [AvaloniaFact]
    public void LayoutsAnimateTheMovesOnlyWhenTheManagerIsEnabled()
    {
        Relayout(false, (d, events) =>
        {
            // Without animation the nodes move at once, and 200 ms more of frames raise no
            // animation events.
            Assert.Equal(new Point(100, 10), d.FindNodeForKey("C").Location);   // at once
            Assert.Equal(new Point(0, 0), d.FindNodeForKey("B").Location);
            Frames(() => false, 200);
            Assert.Empty(events);
        });
        Relayout(true, (d, events) =>
        {
            var c = d.FindNodeForKey("C");
            var seen = new List<Point>();
            // Samples C each frame until the finished event arrives.
            Frames(() => { seen.Add(c.Location); return events.Contains(DiagramEventName.AnimationFinished); });
            Assert.Equal(new[] { DiagramEventName.AnimationStarting, DiagramEventName.AnimationFinished }, events);
            Near(new Point(100, 10), c.Location);
            Near(new Point(0, 0), d.FindNodeForKey("B").Location);
            // An X strictly between 100 and 200 shows that C passed through the positions in
            // between.
            Assert.Contains(seen, p => p.X > 100 && p.X < 200);
        });
    }
}
