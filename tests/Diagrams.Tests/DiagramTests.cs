using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace Diagrams.Tests;

public class DiagramTests
{
    [Fact]
    public void ModelDataBuildsPartsOnUpdate()
    {
        var d = H.Headless();
        var m = H.Graph("A", "B");
        m.AddLinkData(new LinkData { From = "A", To = "B" });
        d.Model = m;
        d.DoUpdate();
        Assert.NotNull(d.FindNodeForKey("A"));
        Assert.NotNull(d.FindNodeForKey("B"));
        Assert.Single(d.Links);
        Assert.True(d.FindNodeForKey("A").ActualBounds.IsReal());
    }
}
