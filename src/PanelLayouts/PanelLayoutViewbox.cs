using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// Methods to support "Viewbox" panels; used only for internal implementation.
/// </summary>
public sealed class PanelLayoutViewbox : PanelLayout
{
    #region static singleton accessor

    /// <summary>
    /// Gets the sole <see cref="PanelLayoutViewbox"/> instance.
    /// </summary>
    public static PanelLayoutViewbox Instance { get { return _Lazy.Value; } }
    private static readonly System.Lazy<PanelLayoutViewbox> _Lazy =
        new System.Lazy<PanelLayoutViewbox>(() => new PanelLayoutViewbox());
    // private ctor
    private PanelLayoutViewbox() : base() { }
    #endregion

    /// <summary>
    /// Measure the contained object, translating and scaling the object as needed, based on the desired width and height.
    /// </summary>
    /// <param name="panel">the Panel that is using this PanelLayout</param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="children"></param>
    /// <param name="union"></param>
    /// <param name="minw"></param>
    /// <param name="minh"></param>
    public override void Measure(
        Panel panel,
        double width,
        double height,
        IList<GraphObject> children,
        ref Rect union,
        double minw,
        double minh)
    {
        if (children.Count > 1) Trace.Error("Viewbox Panel cannot contain more than one GraphObject.");
        // Only the first child is laid out. An empty children list makes this indexing throw.
        GraphObject child = children[0];
        // The scale is reset to 1 before measuring, so the natural size is measured; a scale left
        // from an earlier pass would skew the fit.
        child._Scale = 1;
        child.InvalidateMeasureChildren();
        child.Measure(double.PositiveInfinity, double.PositiveInfinity, minw, minh);
        Rect rect = child.MeasuredBounds;
        Margin margin = child.Margin;
        double mleft = margin.Right + margin.Left;
        double mtop = margin.Top + margin.Bottom;
        // With both sizes infinite the child keeps its natural size, and the union takes that size
        // plus margins.
        if (Util.IsFinite(width) || Util.IsFinite(height))
        {
            double oldscale = child.Scale;
            double w = rect.Width;
            double h = rect.Height;
            double maxW = System.Math.Max(width - mleft, 0);
            double maxH = System.Math.Max(height - mtop, 0);
            double scale = 1;
            if (panel.ViewboxStretch == ViewboxStretch.Uniform)
            {
                // uniform
                if (w != 0 && h != 0)
                {
                    // Uniform uses the smaller ratio so the whole child fits. Example: child
                    // 200x100 into 100x100 gives min(0.5, 1) = 0.5.
                    scale = System.Math.Min(maxW / w, maxH / h);
                }
                // A zero scale would collapse the child and make later ratios divide by zero, so a
                // tiny positive scale is used instead.
                if (scale == 0) scale = .1 / 1000;
                child._Scale *= scale;
            }
            else
            {
                if (w != 0 && h != 0) // if one is zero, both are zero
                {
                    // Any other stretch uses the larger ratio, so the child covers both dimensions
                    // and may overflow one. With 200x100 into 100x100, that gives 1.
                    scale = System.Math.Max(maxW / w, maxH / h);
                }
                if (scale == 0) scale = .1 / 1000; // make sure scale is not zero
                child._Scale *= scale;
            }
            // The child is measured again only when its scale actually changed, so MeasuredBounds
            // shows the scaled size.
            if (oldscale != child.Scale) // this panel is no longer up-to-date
            {
                child.InvalidMeasure = true;
                child.Measure(double.PositiveInfinity, double.PositiveInfinity, minw, minh);
            }
        }
        rect = child.MeasuredBounds;
        // A finite available size is taken as is; only an unbounded one falls back to the child's
        // scaled size plus margins.
        union.Width = Util.IsFinite(width) ? width : System.Math.Max(rect.Width + mleft, 0);
        union.Height = Util.IsFinite(height) ? height : System.Math.Max(rect.Height + mtop, 0);
    }

    /// <summary>
    /// Arrange the contained object, making its desired width and height fit just inside the panel's
    /// width and height, respecting the stretch, if any.
    /// </summary>
    /// <param name="panel">the Panel that is using this PanelLayout</param>
    /// <param name="children"></param>
    /// <param name="union"></param>
    public override void Arrange(
        Panel panel,
        IList<GraphObject> children,
        Rect union)
    {
        GraphObject child = children[0];
        Rect rect = child.MeasuredBounds;
        Margin margin = child.Margin;
        double mleft = margin.Right + margin.Left;
        double mtop = margin.Top + margin.Bottom;
        double w = System.Math.Max(rect.Width + mleft, 0);
        double h = System.Math.Max(rect.Height + mtop, 0);
        Spot F = child.Alignment;
        if (F.IsDefault()) F = panel.DefaultAlignment;
        if (!F.IsSpot()) F = Spot.Center;
        // Alignment places the child with its margins inside the union: (union - size) * F, plus
        // the offset. The child's own margin is not added to the position here.
        child.Arrange(
            (union.Width * F.X - w * F.X) + F.OffsetX,
            (union.Height * F.Y - h * F.Y) + F.OffsetY,
            rect.Width, rect.Height);
    }
}
