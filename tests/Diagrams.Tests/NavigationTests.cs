using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

// Job 23 (graph navigation and hit-testing).
public class NavigationTests
{
    static void Log(string s) => File.AppendAllText("/tmp/troute/log.txt", s + "\n");

    [Fact]
    public void Explore()
    {
        var d = RoutingTests.Make(new Link().Add(new Shape()), new[] { "A-B", "A-C", "C-A" }, ("A", 0, 0), ("B", 200, 0), ("C", 0, 200));
        var a = d.FindNodeForKey("A");
        Log($"nav: out {a.FindLinksOutOf().Count()} into {a.FindLinksInto().Count()} conn {a.FindLinksConnected().Count()} nodesout {string.Join(",", a.FindNodesOutOf().Select(n => n.Key))} nodesinto {string.Join(",", a.FindNodesInto().Select(n => n.Key))} nodesconn {string.Join(",", a.FindNodesConnected().Select(n => n.Key))} between {a.FindLinksBetween(d.FindNodeForKey("C")).Count()} to {a.FindLinksTo(d.FindNodeForKey("C")).Count()}");
        Log($"at: {d.FindPartAt(new Point(20, 20))?.Key} empty {d.FindPartAt(new Point(100, 100))?.Key} elt {d.FindElementAt(new Point(220, 20))} link {d.FindPartAt(new Point(100, 20))}");
        Log($"in: {string.Join(",", d.FindPartsIn(new Rect(-10, -10, 250, 60)).Select(p => p.Key ?? p.ToString()))} partial {string.Join(",", d.FindPartsIn(new Rect(-10, -10, 250, 30), true).Select(p => p.Key ?? p.ToString()))}");
        Log($"near: {string.Join(",", d.FindPartsNear(new Point(20, 20), 30).Select(p => p.Key ?? p.ToString()))}");
        Log($"bounds: {d.ComputePartsBounds(new Part[] { a, d.FindNodeForKey("B") })} {d.ComputePartsBounds(d.Nodes.Cast<Part>(), true)}");
    }
}
