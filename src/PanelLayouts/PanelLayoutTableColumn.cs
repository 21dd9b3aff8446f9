using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// Methods to support "Table" panels; used only for internal implementation.
/// </summary>
public sealed class PanelLayoutTableColumn : PanelLayout
{
    #region static singleton accessor

    /// <summary>
    /// Gets the sole <see cref="PanelLayoutTableColumn"/> instance.
    /// </summary>
    public static PanelLayoutTableColumn Instance { get { return _Lazy.Value; } }
    /// <summary>
    /// One shared instance is created lazily and thread-safely on first use. Because all
    /// TableColumn panels use it, per-panel data has to live in the panel or its settings, never in
    /// this object.
    /// </summary>
    private static readonly System.Lazy<PanelLayoutTableColumn> _Lazy =
        new System.Lazy<PanelLayoutTableColumn>(() => new PanelLayoutTableColumn());
    // private ctor
    private PanelLayoutTableColumn() : base() { }
    #endregion

    /// <summary>
    /// Measure each of the objects contained in a TableColumn Panel, remembering the maximum width.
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
    /// Arrange each of the visible objects in a TableColumn panel in just one column,
    /// determining width and height if needed.
    /// </summary>
    /// <param name="panel">the Panel that is using this PanelLayout</param>
    /// <param name="children"></param>
    /// <param name="union"></param>
    public override void Arrange(Panel panel, IList<GraphObject> children, Rect union)
    {
    }
}
