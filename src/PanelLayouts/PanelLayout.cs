/*
 * Base for panel layouts: Measure, Arrange and Draw do nothing here, so a subclass overrides them
 * and calls the protected helpers, which hand each element's sizing and placement on to the
 * element itself.
 */
using Avalonia;

namespace Northwoods.Go.PanelLayouts;

public abstract class PanelLayout
{
    public PanelLayout()
    {
        Name = "Base";
    }

    internal string Name;

    /// <summary>
    /// Union is passed by ref so an override can write the combined measured area back to the
    /// caller.
    /// </summary>
    public virtual void Measure(Panel panel, double width, double height, IList<GraphObject>? elements, ref Rect union,
        double minw, double minh)
    {
    }

    protected virtual void MeasureElement(GraphObject obj, double width, double height, double minw, double minh)
    {
        obj.Measure(width, height, minw, minh);
    }

    public virtual void Arrange(Panel panel, IList<GraphObject>? elements, Rect union)
    {
    }

    protected virtual void ArrangeElement(GraphObject obj, double x, double y, double width, double height,
        Rect? clipRect = null)
    {
        obj.Arrange(x, y, width, height, clipRect);
    }

    public void RemeasureElement(GraphObject obj)
    {
        obj.InvalidateMeasureChildren();
    }

    internal virtual void Draw(Panel panel, IDrawingContext context, Diagram? diagram)
    {
    }
}
