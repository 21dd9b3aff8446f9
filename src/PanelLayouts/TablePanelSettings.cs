using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts;

// This class serves two purposes.  It contains a copy of all the values used by Panel for Table layout.
// Copying this object to the PanelStatePool should contain everything needed so that the next time
// this level of recursion is used, LayoutTable will be able to use these copied values, preventing
// memory reallocation.
// It also contains data that is specific to the specific layout of a Table panel.
// The copying is needed so that LayoutTable can use these values from the top of the stack instead
// of allocating new memory each time to recurse.  A recurse happens whenever LayoutTable has to
// change the bounds of the row or column definitions.  We cannot simply return and re-call it
// because we may have already modified the child GraphObjects inside the panel with their new
// bounds, which would be altered in the re-startt of the call.  Doing it this way makes the
// implementation simpler.
internal class TablePanelSettings
{
    #region computed data

    /// <summary>
    /// Both axes default to ProportionalExtra; Copy carries these over, so a pooled copy keeps
    /// whatever sizing the panel had set.
    /// </summary>
    public Sizing _RowSizing = Sizing.ProportionalExtra;
    public Sizing _ColumnSizing = Sizing.ProportionalExtra;

    public SortedDictionary<int, RowDefinition> _RowDefs = new SortedDictionary<int, RowDefinition>();
    public SortedDictionary<int, ColumnDefinition> _ColDefs = new SortedDictionary<int, ColumnDefinition>();

    public int _TopIndex = 0;
    public int _LeftIndex = 0;

    public Margin _DefaultSeparatorPadding = Margin.ZeroMargin;

    public double _DefaultRowSeparatorStrokeWidth = 1.0;
    public Brush _DefaultRowSeparatorStroke = null;
    public float[] _DefaultRowSeparatorDashArray = null;

    public double _DefaultColumnSeparatorStrokeWidth = 1.0;
    public Brush _DefaultColumnSeparatorStroke = null;
    public float[] _DefaultColumnSeparatorDashArray = null;

    /// <summary>
    /// Copy passes this grid by reference, so the copy and this object share the same child lists;
    /// changing one changes what the other sees.
    /// </summary>
    public List<GraphObject>[,] _InRowsCols;

    #endregion

    // copy the value of this object so that it can be copied to a Pool
    public TablePanelSettings Copy(Panel panel)
    {
        // A fresh instance starts with empty dictionaries, which the loops below fill with
        // duplicated definitions.
        TablePanelSettings t = new TablePanelSettings();
        t._RowSizing = _RowSizing;
        t._ColumnSizing = _ColumnSizing;
        t._TopIndex = _TopIndex;
        t._LeftIndex = _LeftIndex;
        t._DefaultSeparatorPadding = _DefaultSeparatorPadding;
        t._DefaultRowSeparatorStrokeWidth = _DefaultRowSeparatorStrokeWidth;
        t._DefaultRowSeparatorStroke = _DefaultRowSeparatorStroke;
        t._DefaultRowSeparatorDashArray = _DefaultRowSeparatorDashArray;
        t._DefaultColumnSeparatorStrokeWidth = _DefaultColumnSeparatorStrokeWidth;
        t._DefaultColumnSeparatorStroke = _DefaultColumnSeparatorStroke;
        t._DefaultColumnSeparatorDashArray = _DefaultColumnSeparatorDashArray;
        // Brushes and dash arrays are also assigned by reference, not cloned, so both copies point
        // at the same objects.
        t._InRowsCols = _InRowsCols;

        SortedDictionary<int, RowDefinition> rowDefs = t._RowDefs;
        if (_RowDefs.Count > 0)
        {
            // Each definition is duplicated and re-pointed at the given panel, so changing a
            // copied row's bounds during a recursive layout leaves the stored originals alone.
            // Keys stay the same, and SortedDictionary keeps them in index order.
            foreach (KeyValuePair<int, RowDefinition> pair in _RowDefs)
            {
                RowDefinition dup = pair.Value.Copy();
                dup.Panel = panel;
                rowDefs[pair.Key] = dup;
            }
        }
        t._RowDefs = rowDefs;

        SortedDictionary<int, ColumnDefinition> colDefs = t._ColDefs;
        if (_ColDefs.Count > 0)
        {
            foreach (KeyValuePair<int, ColumnDefinition> kvp in _ColDefs)
            {
                ColumnDefinition dup = kvp.Value.Copy();
                dup.Panel = panel;
                colDefs[kvp.Key] = dup;
            }
        }
        t._ColDefs = colDefs;

        return t;
    }
}
