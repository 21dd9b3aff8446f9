using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// Methods to support "Vertical" panels; used only for internal implementation.
/// </summary>
public sealed class PanelLayoutVertical : PanelLayout
{
    #region static singleton accessor

    /// <summary>
    /// Gets the sole <see cref="PanelLayoutVertical"/> instance.
    /// </summary>
    public static PanelLayoutVertical Instance { get { return _Lazy.Value; } }
    private static readonly System.Lazy<PanelLayoutVertical> _Lazy =
        new System.Lazy<PanelLayoutVertical>(() => new PanelLayoutVertical());
    // private ctor
    private PanelLayoutVertical() : base() { }
    #endregion

    /// <summary>
    /// Measure each of the objects vertically, determining width and height,
    /// propagating a given width and deferring any height.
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
        int count = children.Count;
        List<GraphObject> findBestWidth = new List<GraphObject>();
        GraphObject locationelt = panel.GetLocationElement();
        for (int i = 0; i < count; i++)
        {
            // Children that are not visible are still measured when they are the location element,
            // so the panel still gets a size for its location point.
            GraphObject child = children[i];
            if (child.Visible || child == locationelt)
            {
                Stretch effst = child.GetEffectiveStretch(false);
                // Children that stretch horizontally are put off until the fixed-width children
                // have set union.Width, which then becomes the width they stretch to fill.
                if (effst != Stretch.None && effst != Stretch.Vertical)
                {
                    findBestWidth.Add(child);
                }
                else
                {
                    Margin margin = child.Margin;
                    double mleft = margin.Right + margin.Left;
                    double mtop = margin.Top + margin.Bottom;
                    // Height is left unbounded because a vertical stack adds up its children's
                    // heights rather than splitting a fixed height. Margins are added after
                    // measuring, and clamping at zero stops negative margins from shrinking the
                    // union.
                    child.Measure(width, double.PositiveInfinity, minw, 0);
                    Rect rect = child.MeasuredBounds;
                    double childWidth = System.Math.Max(rect.Width + mleft, 0);
                    double childHeight = System.Math.Max(rect.Height + mtop, 0);
                    union.Width = System.Math.Max(union.Width, childWidth);
                    union.Height += childHeight;
                }
            }
        }
        int findBestWidthCount = findBestWidth.Count;
        // When nothing stretches, the union built from the fixed children is already final.
        if (findBestWidthCount == 0) return;

        // The width for stretching children comes first from the panel's own desired width,
        // otherwise from the widest fixed child, and is always capped by MaxSize. If neither gives
        // a value, the incoming width is used unchanged.
        if (!double.IsNaN(panel.DesiredSize.Width))
            width = System.Math.Min(panel.DesiredSize.Width, panel.MaxSize.Width);
        else if (union.Width != 0)
            width = System.Math.Min(union.Width, panel.MaxSize.Width);
        for (int j = 0; j < findBestWidthCount; j++)
        {
            GraphObject child = findBestWidth[j];
            if (child.Visible || child == locationelt)
            {
                Margin margin = child.Margin;
                double mleft = margin.Right + margin.Left;
                double mtop = margin.Top + margin.Bottom;

                child.Measure(width, double.PositiveInfinity, minw, 0);
                Rect rect = child.MeasuredBounds;
                double childWidth = System.Math.Max(rect.Width + mleft, 0);
                double childHeight = System.Math.Max(rect.Height + mtop, 0);
                union.Width = System.Math.Max(union.Width, childWidth);
                union.Height += childHeight;
            }
        }
    }

    /// <summary>
    /// Arrange each of the visible objects in the panel in just one column, determining width and height if needed.
    /// </summary>
    /// <param name="panel">the Panel that is using this PanelLayout</param>
    /// <param name="children"></param>
    /// <param name="union"></param>
    public override void Arrange(
        Panel panel,
        IList<GraphObject> children,
        Rect union)
    {
        int count = children.Count;
        Margin mar = panel.Padding;
        double defleft = mar.Left;
        bool isoppo = panel.IsOpposite;
        double left = defleft;
        // With IsOpposite, children stack upward from the bottom, so top starts at union.Height
        // and is lowered by each child's height before that child is placed.
        double top = isoppo ? union.Height : mar.Top; // bottom!!!, if opposite
        for (int i = 0; i < count; i++)
        {
            GraphObject child = children[i];
            if (child.Visible)
            {
                Rect rect = child.MeasuredBounds;
                Margin margin = child.Margin;
                double mleft = margin.Left + margin.Right;
                double bothpad = defleft + mar.Right; // don't care about top/bottom padding
                double w = rect.Width;
                Stretch effst = child.GetEffectiveStretch(false);
                // A child fills the column width when it stretches horizontally, or when it uses
                // Fill and has no desired width. Example: union width 100, margins 4+4, padding
                // 2+2 gives w = 100 - 8 - 4 = 88.
                if ((double.IsNaN(child.DesiredSize.Width) && effst == Stretch.Fill) || effst == Stretch.Horizontal)
                {
                    w = System.Math.Max(union.Width - mleft - bothpad, 0);
                }
                double totalw = w + mleft + bothpad;
                Spot F = child.Alignment;
                // Use the child's alignment if set, else the panel default, else Center when the
                // value is not a real spot.
                if (F.IsDefault()) F = panel.DefaultAlignment;
                if (!F.IsSpot()) F = Spot.Center;
                if (isoppo) top -= (rect.Height + margin.Bottom + margin.Top);
                // Only the horizontal position uses F.X: (union.Width - totalw) * F.X. With union
                // width 100, totalw 60 and F.X 0.5, the child is shifted 20. Vertical placement
                // follows the running top.
                child.Arrange(
                    left + F.OffsetX + margin.Left + (union.Width * F.X - totalw * F.X),
                    top + F.OffsetY + margin.Top,
                    w, rect.Height);
                if (!isoppo) top += (rect.Height + margin.Bottom + margin.Top);
            }
        }
    }
}
