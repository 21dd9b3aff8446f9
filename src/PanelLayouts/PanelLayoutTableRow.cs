using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// Methods to support "Table" panels; used only for internal implementation.
/// </summary>
public sealed class PanelLayoutTableRow : PanelLayout
{
    #region static singleton accessor

    /// <summary>
    /// Gets the sole <see cref="PanelLayoutTableRow"/> instance.
    /// </summary>
    public static PanelLayoutTableRow Instance { get { return _Lazy.Value; } }
    /// <summary>
    /// The single instance is created lazily on first access to Instance, and Lazy's default mode
    /// makes that creation thread-safe. Every TableRow panel shares it, so the layout must keep no
    /// per-panel state in fields.
    /// </summary>
    private static readonly System.Lazy<PanelLayoutTableRow> _Lazy =
        new System.Lazy<PanelLayoutTableRow>(() => new PanelLayoutTableRow());
    // private ctor
    private PanelLayoutTableRow() : base() { }
    #endregion

    /// <summary>
    /// Measure each of the objects, remembering the maximum width.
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
    }

    /// <summary>
    /// Arrange each of the visible objects in a TableRow panel in just one row, determining height and width if needed.
    /// </summary>
    /// <param name="panel">the Panel that is using this PanelLayout</param>
    /// <param name="children"></param>
    /// <param name="union"></param>
    public override void Arrange(Panel panel, IList<GraphObject> children, Rect union)
    {
    }
}
