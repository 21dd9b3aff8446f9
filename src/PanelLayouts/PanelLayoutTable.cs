using System;
using System.Collections.Generic;
namespace Northwoods.Go.PanelLayouts {
/** @ignore
* @class
* @constructor
* @extends PanelLayout
* @internal
* @ignore
*/
public sealed class PanelLayoutTable : PanelLayout {
  private static readonly Lazy<PanelLayoutTable> _Lazy = new Lazy<PanelLayoutTable>(() => new PanelLayoutTable());
  private PanelLayoutTable() {
    // nothing needed, this is a singleton
  }

  /** @ignore */
  public static PanelLayoutTable Instance { get { return _Lazy.Value; } }

  /**
   * @ignore
   * Measure all of the children
   */
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    // Measure runs in phases: gather cells, size single-cell non-stretching children, size
    // stretching children from the leftover space, widen spanned rows and columns for multi-cell
    // children, scale by Sizing, then lay out row and column offsets into union.
    int max = children.Count;
    var tlchildren = new List<GraphObject>();
    var tlgrids = new List<Panel>();
    int maxrow = 0;
    int maxcol = 0;
    for (int i = 0; i < max; i++) {
      var child = children[i];
      var grid = child as Panel;
      // A visible TableRow or TableColumn panel is flattened: its elements join the table directly
      // and the panel itself is only sized at the end, from the row or column it covers.
      if (grid != null && grid.IsTableRowCol() && child.Visible) {
        if (Diagram.Debug) {
          if (grid.DesiredSize.IsReal()) Trace.Error(grid+" TableRow/TableColumn Panels cannot set a DesiredSize: "+grid.DesiredSize);
          if (grid.MinSize != Size.ZeroSize) Trace.Error(grid+" TableRow/TableColumn Panels cannot set a MinSize: "+grid.MinSize);
          if (grid.MaxSize != Size.InfiniteSize) Trace.Error(grid+" TableRow/TableColumn Panels cannot set a MaxSize: "+grid.MaxSize);
        }
        tlgrids.Add(grid);
        var zeroth = grid._Elements;
        var fll = zeroth.Count;
        for (var f = 0; f < fll; f ++) {
          var gridchild = zeroth[f];
          // Elements of a TableRow take that panel's Row and elements of a TableColumn take its
          // Column, so they are placed in the grid by their container's index.
          if (grid.Type == PanelLayoutTableRow.Instance) gridchild.Row = child.Row;
          else if (grid.Type == PanelLayoutTableColumn.Instance) gridchild.Column = child.Column;
          maxrow = Math.Max(maxrow, gridchild.Row);
          maxcol = Math.Max(maxcol, gridchild.Column);
          tlchildren.Add(gridchild);
        }
      } else {
        maxrow = Math.Max(maxrow, child.Row);
        maxcol = Math.Max(maxcol, child.Column);
        tlchildren.Add(child);
      }
    }
    max = tlchildren.Count;
    // With no children the grid still gets a row 0 and a column 0, so later lookups never see an
    // empty definition set.
    if (max == 0) { // make sure there is at least one row and column
      panel.GetRowDefinition(0);
      panel.GetColumnDefinition(0);
    }
    // store all of the Elements into their places in a big rectangular array of GraphObject lists
    var inrowscols = new List<GraphObject>[maxrow+1, maxcol+1];
    for (int i = 0; i < max; i++) {
      var child = tlchildren[i];
      // Invisible children are never placed in the array, so they are neither measured nor
      // arranged by the cell loops.
      if (child.Visible) {
        child.InvalidMeasure = true;
        child.InvalidArrange = true;
        if (inrowscols[child.Row, child.Column] == null) inrowscols[child.Row, child.Column] = new List<GraphObject>();
        inrowscols[child.Row, child.Column].Add(child);
      }
    }
    var visitedcols = new HashSet<int>();
    var multicell = new List<GraphObject>();
    var stretchchildren = new List<GraphObject>(); // list of children to stretch within constrained space
    // Values here are -1 when a column first has a stretching child, later the widest such child's
    // width, or null when the column is already sized by non-stretching content.
    var stretchedcols = new Dictionary<int,double?>(); // the maximum *specified* width of H-stretchable GraphObjects in each column
    var stretchedrows = new Dictionary<int,double?>(); // the maximum *specified* height of V-stretchable GraphObjects in each row

    double w = width;
    double h = height;

    // these row/column definitions will be updated to have the ActualX/Y/Width/Height of the corresponding row/column
    SortedDictionary<int,RowDefinition> rowdefs = panel.RowDefs;
    SortedDictionary<int,ColumnDefinition> coldefs = panel.ColDefs;
    foreach (var kvp in rowdefs) kvp.Value.ActualHeight = 0;
    foreach (var kvp in coldefs) kvp.Value.ActualWidth = 0;

    int numrows = inrowscols.GetLength(0);
    int numcols = inrowscols.GetLength(1);
    // TopIndex and LeftIndex may exceed the grid; clamping keeps them inside it. Cells above
    // toprow or left of leftcolumn are still measured but add nothing to row or column sizes.
    int toprow = Math.Min(panel.TopIndex, numrows-1);
    int leftcolumn = Math.Min(panel.LeftIndex, numcols-1);
    double sdh = 0;

    Stretch stretch = Stretch.Default;

    GraphObject locationObj = panel.GetLocationElement();

    // loop through all defined cells to find the actual height of each row and width of each column
    for (int y = 0; y < numrows; y++) {
      RowDefinition rowdef = null;
      for (int x = 0; x < numcols; x++) {
        if (inrowscols[y,x] != null) {
          if (rowdef == null) {
            rowdef = panel.GetRowDefinition(y);
            rowdef.ActualHeight = 0;
            rowdef.MeasuredHeight = 0;
          }
          var coldef = panel.GetColumnDefinition(x);
          if (!visitedcols.Contains(x)) {  // reset each column only once
            coldef.ActualWidth = 0;
            coldef.MeasuredWidth = 0;
            visitedcols.Add(x);
          }
          var olist = inrowscols[y,x];
          for (int n = olist.Count, i = 0; i < n; i++) {
            var child = olist[i];
            // The location element is measured even when invisible, so the part's location can
            // still be computed from it.
            if (child.Visible || child == locationObj) {
              bool spans = child.RowSpan > 1 || child.ColumnSpan > 1;
              if (spans) {
                // Spanning children are sized later, once the single-cell rows and columns are
                // known, and only if their anchor cell is within the visible range.
                if (y >= toprow && x >= leftcolumn) multicell.Add(child);  // save GraphObject with TableSpan > 1
              }
              var margin = child.Margin;
              double sideMargins = margin.Right+margin.Left;
              double topBottomMargins = margin.Top+margin.Bottom;

              // remember whether it can stretch -- both actual Width and actual Height are not stretchable
              stretch = child.GetEffectiveTableStretch(rowdef, coldef);
              Size childDesired = child.DesiredSize;
              bool hasDesiredWidth = !double.IsNaN(childDesired.Width);
              bool hasDesiredHeight = !double.IsNaN(childDesired.Height);
              bool hasDesiredSize = hasDesiredWidth && hasDesiredHeight;
              // A child with both DesiredSize dimensions set never stretches; a stretching
              // single-cell child is measured again in the stretch pass with a constrained size.
              if (!spans &&
                  stretch != Stretch.None &&
                  !hasDesiredSize &&
                  y >= toprow && x >= leftcolumn) {
                if (!stretchedcols.ContainsKey(x)) {
                  if (stretch == Stretch.Fill || stretch == Stretch.Horizontal) {
                    stretchedcols[x] = -1;  // only determine the column width when no explicit width
                  }
                }
                if (!stretchedrows.ContainsKey(y)) {
                  if (stretch == Stretch.Fill || stretch == Stretch.Vertical) {
                    stretchedrows[y] = -1;  // only determine the row height when no explicit height
                  }
                }
                stretchchildren.Add(child);
              }

              // First pass measures unconstrained to learn each child's natural size.
              child.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);

              if (y >= toprow && x >= leftcolumn) {
                Rect b = child.MeasuredBounds;
                double chgwidth = Math.Max(b.Width+sideMargins, 0);  // always >= 0
                double chght = Math.Max(b.Height+topBottomMargins, 0);

                // set this row's height and width as maximums
                if (child.RowSpan == 1) {
                  // Only non-stretching directions contribute here; a Horizontal child still sets
                  // its row's height, but its width waits for the stretch pass.
                  if (stretch == Stretch.None || stretch == Stretch.Horizontal) {
                    RowDefinition rowdef2 = panel.GetRowDefinition(y);
                    double spacer = rowdef2.ComputeEffectiveSpacing();
                    // Only the increase over the row's current height is taken from the remaining
                    // height h. Example: row at 20, child 30 tall, spacing 4: sdh 10, and since
                    // the row was not empty only 10 is subtracted.
                    sdh = Math.Max(chght-rowdef2.ActualHeight, 0);
                    // limit by available height, otherwise it could overflow the available height when a remaining row has a specified height
                    if (sdh+spacer > h) sdh = Math.Max(h-spacer, 0);
                    bool first = (rowdef2.ActualHeight == 0);
                    rowdef2.MeasuredHeight += sdh;
                    rowdef2.ActualHeight += sdh;
                    // Spacing is charged only when the row goes from empty to non-empty, so each
                    // row's spacing is subtracted from h once.
                    h = Math.Max(h - (sdh + (first ? spacer : 0)), 0);
                  }
                }
                if (child.ColumnSpan == 1) {
                  if (stretch == Stretch.None || stretch == Stretch.Vertical) {
                    ColumnDefinition coldef2 = panel.GetColumnDefinition(x);
                    double spacer = coldef2.ComputeEffectiveSpacing();
                    double sdw = Math.Max(chgwidth- coldef2.ActualWidth, 0);
                    // limit by available width, otherwise it could overflow the available width when a remaining column has a specified width
                    if (sdw+spacer > w) sdw = Math.Max(w-spacer, 0);
                    bool first = coldef2.ActualWidth == 0;
                    coldef2.MeasuredWidth += sdw;
                    coldef2.ActualWidth += sdw;
                    w = Math.Max(w-(sdw+(first ? spacer : 0)), 0);
                  }
                }
                if (spans) {
                  // Spanning children will be measured again with a span-sized constraint, so
                  // their cached child measurements must not be reused.
                  child.InvalidateMeasureChildren();
                }
              }
            }
          }
        }
      }
    }

    // add up the known widths
    var totalwidth = 0.0;
    var totalheight = 0.0;
    foreach (var kvp in coldefs) {
      ColumnDefinition coldef = kvp.Value;
      // A column with an explicit Width counts that width; otherwise its measured width. Spacing
      // counts only for columns that got content.
      totalwidth += (double.IsNaN(coldef.Width) ? coldef.MeasuredWidth : coldef.Width);
      if (coldef.MeasuredWidth != 0) {
        totalwidth += coldef.ComputeEffectiveSpacing();
      }
    }
    foreach (var kvp in rowdefs) {
      RowDefinition rowdef = kvp.Value;
      totalheight += (double.IsNaN(rowdef.Height) ? rowdef.MeasuredHeight : rowdef.Height);
      if (rowdef.MeasuredHeight != 0) {
        totalheight += rowdef.ComputeEffectiveSpacing();
      }
    }
    // w and h become the space left for stretching children after all non-stretching content and
    // fixed sizes.
    w = Math.Max(width - totalwidth, 0);
    h = Math.Max(height - totalheight, 0);

    double availableheight = h;
    double availablewidth = w;

    // loop through stretchable children and decide how much to ask them to stretch
    max = stretchchildren.Count;
    if (max > 0) {
      // maximum measured width/height of Horizontal and Vertical stretchable GraphObjects in each column/row
      for (int i = 0; i < max; i++) {
        var child = stretchchildren[i];
        RowDefinition rowdef = panel.GetRowDefinition(child.Row);
        ColumnDefinition coldef = panel.GetColumnDefinition(child.Column);
        Rect childBounds = child.MeasuredBounds;
        Margin cmargin = child.Margin;
        double cmleftright = cmargin.Right+cmargin.Left;
        double cmtopbottom = cmargin.Top+cmargin.Bottom;
        // A column that non-stretching content has already sized does not join the proportional
        // share; null marks that case.
        if (coldef.MeasuredWidth == 0) {
          double? max2;
          if (stretchedcols.TryGetValue(child.Column, out max2) && max2 != null) {
            stretchedcols[child.Column] = Math.Max(childBounds.Width+cmleftright, max2.Value);
          } else {
            stretchedcols[child.Column] = null;  // signify that there's something that stretches but the column can't
          }
        } else {
          stretchedcols[child.Column] = null;  // signify that there's something that stretches but the column can't
        }
        if (rowdef.MeasuredHeight == 0) {
          double? max2;
          if (stretchedrows.TryGetValue(child.Row, out max2) && max2 != null) {
            stretchedrows[child.Row] = Math.Max(childBounds.Height+cmtopbottom, max2.Value);
          } else {
            stretchedrows[child.Row] = null;  // signify that there's something that stretches but the row can't
          }
        } else {
          stretchedrows[child.Row] = null;  // signify that there's something that stretches but the row can't
        }
      }
      // get the total width and height of rows and columns that need stretching in the available space
      double totalstretchablewidth = 0.0;
      double totalstretchableheight = 0.0;
      foreach (var kvp in stretchedcols) {
        double? w2 = kvp.Value;
        if (w2 != null) totalstretchablewidth += w2.Value;
      }
      foreach (var kvp in stretchedrows) {
        double? h2 = kvp.Value;
        if (h2 != null) totalstretchableheight += h2.Value;
      }
      // now measure all children that can stretch using the total width and height of stretchable rows and columns
      Size childDesired = new Size();  // not the same object as GraphObject.DesiredSize!
      for (int i = 0; i < max; i++) {
        var child = stretchchildren[i];
        if (child.Visible || child == locationObj) {
          RowDefinition rowdef = panel.GetRowDefinition(child.Row);
          ColumnDefinition coldef = panel.GetColumnDefinition(child.Column);
          double asrows = 0;
          if (Util.IsFinite(coldef.Width)) {
            asrows = coldef.Width;
          } else if (Util.IsFinite(w) && stretchedcols.TryGetValue(child.Column, out double? mcol) && mcol != null) {  // stretchable column gets reduced width
            // When every stretching column's natural width is 0, the proportion is undefined, so
            // the column gets its current width plus all remaining width.
            if (totalstretchablewidth == 0) asrows = coldef.ActualWidth + w;
            else {
              // Stretching columns share the leftover width in proportion to their natural widths.
              // Example: natural widths 40 and 60 with 200 available give 80 and 120, capped by
              // what is still left in w.
              asrows = (mcol.Value/totalstretchablewidth) * availablewidth;  // max column width over total column widths * total reduced widths
              asrows = Math.Min(asrows, w);
            }
          } else if (stretchedcols.TryGetValue(child.Column, out double? mcol2) && mcol2 != null) {  // non-stretchable column
            asrows = w;
          } else {
            asrows = coldef.ActualWidth != 0 ? coldef.ActualWidth : w;
          }
          // Spacing belongs to the column, so it is taken out of the child's share unless the
          // column has a fixed Width.
          if (!Util.IsFinite(coldef.Width)) asrows = Math.Max(0, asrows - coldef.ComputeEffectiveSpacing());
          double ascols = 0;
          if (Util.IsFinite(rowdef.Height)) {
            ascols = rowdef.Height;
          } else if (Util.IsFinite(h) && stretchedrows.TryGetValue(child.Row, out double? mrow) && mrow != null) {  // stretchable row gets reduced height
            if (totalstretchableheight == 0) ascols = rowdef.ActualHeight + h;  // this avoids a possible divide by zero
            else {
              ascols = (mrow.Value / totalstretchableheight) * availableheight;  // max row height over total row heights * total stretch row heights
              ascols = Math.Min(ascols, h);
            }
          } else if (stretchedrows.TryGetValue(child.Row, out double? mrow2) && mrow2 != null) {  // non-stretchable rows
            ascols = h;
          } else {
            ascols = rowdef.ActualHeight != 0 ? rowdef.ActualHeight : h;
          }
          if (!Util.IsFinite(rowdef.Height)) ascols = Math.Max(0, ascols - rowdef.ComputeEffectiveSpacing());
          // The offered size is clamped between the column's MinWidth/MaxWidth and the row's
          // MinHeight/MaxHeight.
          childDesired = new Size(Math.Max(coldef.MinWidth, Math.Min(asrows, coldef.MaxWidth)), Math.Max(rowdef.MinHeight, Math.Min(ascols, rowdef.MaxHeight)));
          // also limit the child's measurement height by the height of the row if Horizontal, or the width of the column if Vertical
          stretch = child.GetEffectiveTableStretch(rowdef, coldef);
          switch (stretch) {
            // A Horizontal child may use the row's height plus any remaining height, and a
            // Vertical child the column's width plus any remaining width, so the non-stretched
            // direction is not squeezed by the share.
            case Stretch.Horizontal: childDesired.Height = Math.Max(childDesired.Height, rowdef.ActualHeight+h); break;
            case Stretch.Vertical: childDesired.Width = Math.Max(childDesired.Width, coldef.ActualWidth+w); break;
          }
          var margin2 = child.Margin;
          double sideMargins2 = margin2.Right+margin2.Left;
          double topBottomMargins2 = margin2.Top+margin2.Bottom;

          child.InvalidateMeasureChildren();
          child.Measure(childDesired.Width, childDesired.Height, coldef.MinWidth, rowdef.MinHeight);
          Rect b2 = child.MeasuredBounds;
          double chgwidth = Math.Max(b2.Width+sideMargins2, 0);  // always >= 0
          double chght = Math.Max(b2.Height+topBottomMargins2, 0);
          // With finite space the child's contribution is capped at what it was offered, so an
          // oversized child cannot grow the column past its share.
          if (Util.IsFinite(w)) chgwidth = Math.Min(chgwidth, childDesired.Width);
          if (Util.IsFinite(h)) chght = Math.Min(chght, childDesired.Height);

          double total1 = 0;
          // check row height
          total1 = rowdef.ActualHeight;
          rowdef.ActualHeight = Math.Max(rowdef.ActualHeight, chght);
          rowdef.MeasuredHeight = Math.Max(rowdef.MeasuredHeight, chght);
          sdh = rowdef.ActualHeight-total1;
          // Only the growth of the row is charged against the remaining space, keeping w and h as
          // the amount still free.
          h = Math.Max(h-sdh, 0);
          // check column width
          total1 = coldef.ActualWidth;
          coldef.ActualWidth = Math.Max(coldef.ActualWidth, chgwidth);
          coldef.MeasuredWidth = Math.Max(coldef.MeasuredWidth, chgwidth);
          sdh = coldef.ActualWidth-total1;
          w = Math.Max(w - sdh, 0);
        }
      }
    }
    // last chance to stretch a child usefully by allocating already-measured space
    Size measuredCell = new Size();
    {
    double sdw; // amount of size to add for each spanned row or column
    max = multicell.Count;
    if (max > 0) {
      // Despite their names, usedwidths holds each occupied row's height and usedheights each
      // occupied column's width, as measured so far; unoccupied indices stay 0.
      var usedwidths = new double[numrows];
      var usedheights = new double[numcols];
      for (int y = 0; y < numrows; y++) {
        RowDefinition rowdef = null;
        for (int x = 0; x < numcols; x++) {
          if (inrowscols[y,x] != null) {
            if (rowdef == null) {
              rowdef = panel.GetRowDefinition(y);
              usedwidths[y] = rowdef.ActualHeight;
            }
            var coldef = panel.GetColumnDefinition(x);
            usedheights[x] = coldef.ActualWidth;
          }
        }
      }
      for (int i = 0; i < max; i++) {
        var child = multicell[i];
        if (child.Visible || child == locationObj) {
          RowDefinition rowdef = panel.GetRowDefinition(child.Row);
          ColumnDefinition coldef = panel.GetColumnDefinition(child.Column);
          // A spanning child starts with the whole panel size, clamped by its anchor row and
          // column limits, before the spanned tracks are added.
          Size childDesired = new Size(Math.Max(coldef.MinWidth, Math.Min(width, coldef.MaxWidth)), Math.Max(rowdef.MinHeight, Math.Min(height, rowdef.MaxHeight)));
          // limit the child's measurement height by the height of the row if Horizontal, or the width of the column if Vertical
          stretch = child.GetEffectiveTableStretch(rowdef, coldef);
          switch (stretch) {
            case Stretch.Fill:  // check both width and height
              // A nonzero value means the track already has content, so a stretching spanner is
              // limited to that size; 0 means the track is unconstrained.
              if (usedheights[coldef.Column] != 0) childDesired.Width = Math.Min(childDesired.Width, usedheights[coldef.Column]);
              if (usedwidths[rowdef.Row] != 0) childDesired.Height = Math.Min(childDesired.Height, usedwidths[rowdef.Row]);
              break;
            case Stretch.Horizontal:  // check if child measured width is greater than its cell, allocate some column width from the next column/s
              if (usedheights[coldef.Column] != 0) childDesired.Width = Math.Min(childDesired.Width, usedheights[coldef.Column]);
              break;
            case Stretch.Vertical:  // check if child measured height is greater than its cell, allocate some row height from the next row/s
              if (usedwidths[rowdef.Row] != 0) childDesired.Height = Math.Min(childDesired.Height, usedwidths[rowdef.Row]);
              break;
          }
          // or limit the child's measurement height by its specified Width and Height
          if (Util.IsFinite(coldef.Width)) childDesired.Width = coldef.Width;
          if (Util.IsFinite(rowdef.Height)) childDesired.Height = rowdef.Height;
          // add the size of the other rows and columns that the child spans
          measuredCell = new Size();
          double minColWidth = coldef.MinWidth;
          double minRowHeight = rowdef.MinHeight;
          // Each additional spanned row adds its height to the offer; spans past RowCount are cut
          // off.
          for (int sc = 1; sc < child.RowSpan; sc++) {
            if (child.Row + sc >= panel.RowCount) break;
            RowDefinition rd = panel.GetRowDefinition(child.Row + sc);
            sdw = 0;
            if (stretch == Stretch.Fill || stretch == Stretch.Vertical) {
              double used; // height to compare to
              try { used = usedwidths[child.Row + sc]; } catch { used = double.NaN; };
              // A stretching spanner uses the row's current height if it has one, else its
              // MaxHeight, never below MinHeight.
              sdw = Math.Max(rd.MinHeight, used == 0 ? rd.MaxHeight : Math.Min(used, rd.MaxHeight));
            } else {
              sdw = Math.Max(rd.MinHeight, (double.IsNaN(rd.Height) ? rd.MaxHeight : Math.Min(rd.Height, rd.MaxHeight)));
            }
            measuredCell.Height += sdw;
            minRowHeight += rd.MinHeight;
          }
          for (int sc = 1; sc < child.ColumnSpan; sc++) {
            if (child.Column + sc >= panel.ColumnCount) break;
            ColumnDefinition cd = panel.GetColumnDefinition(child.Column + sc);
            sdw = 0;
            if (stretch == Stretch.Fill || stretch == Stretch.Horizontal) {
              double used; // width to compare to
              try { used = usedheights[child.Column + sc]; } catch { used = double.NaN; };
              sdw = Math.Max(cd.MinWidth, used == 0 ? cd.MaxWidth : Math.Min(used, cd.MaxWidth));
            } else {
              sdw = Math.Max(cd.MinWidth, (double.IsNaN(cd.Width) ? cd.MaxWidth : Math.Min(cd.Width, cd.MaxWidth)));
            }
            measuredCell.Width += sdw;
            minColWidth += cd.MinWidth;
          }
          childDesired.Width += measuredCell.Width;
          childDesired.Height += measuredCell.Height;
          var margin = child.Margin;
          double sideMargins = margin.Right+margin.Left;
          double topBottomMargins = margin.Top+margin.Bottom;
          // The sum of spanned MinWidth and MinHeight is passed as the minimum, so the child fills
          // at least the spanned cells' minimums.
          child.Measure(childDesired.Width, childDesired.Height, minColWidth, minRowHeight);
          Rect childBounds = child.MeasuredBounds;
          double chtwidth = Math.Max(childBounds.Width+sideMargins, 0);  // always >= 0
          double chtheight = Math.Max(childBounds.Height+topBottomMargins, 0);

          // minimum amount we need to increase the size of the rows/columns so that this child fits
          // compute the current total height of the rows that the child occupies
          double totalchtheight = 0;
          int singlerow = child.Row;
          // singlerow ends as the last row the span reaches within RowCount, so the upward
          // distribution below starts from the bottom row.
          for (int sc = 0; sc < child.RowSpan; sc++) {
            if (child.Row + sc >= panel.RowCount) break;
            singlerow = child.Row + sc;
            RowDefinition rd = panel.GetRowDefinition(child.Row + sc);
            totalchtheight += rd.TotalHeight;
          }
          RowDefinition rowdef2 = panel.GetRowDefinition(singlerow);
          if (totalchtheight < chtheight) {
            // Only the shortfall between the child's height and the spanned rows' total is
            // distributed.
            double sdh2 = chtheight - totalchtheight;
            double available = chtheight - totalchtheight;
            if (child.RowSpanAllocation != null) {
              var func = child.RowSpanAllocation;
              for (int sc = 0; sc < child.RowSpan; sc++) {
                if (sdh2 <= 0) break;
                if (child.Row + sc >= panel.RowCount) break;
                rowdef2 = panel.GetRowDefinition(child.Row + sc);  // may have already been increased
                double num1 = rowdef2.ActualHeight;
                // RowSpanAllocation decides how much of the shortfall each spanned row receives;
                // results are capped by MaxHeight and the rest falls through to the upward pass.
                double num2 = func(child, rowdef2, available);
                rowdef2.ActualHeight = Math.Min(rowdef2.MaxHeight, num1+num2);
                if (rowdef2.ActualHeight != num1) sdh2 -= rowdef2.ActualHeight-num1;
              }
            }
            // give any remaining height to the rows, going upwards
            while (sdh2 > 0) {
              double tch = rowdef2.ActualHeight;
              if (double.IsNaN(rowdef2.Height)) {  // only increase height of rows that don't have a specified height
                if (rowdef2.MaxHeight > tch) {
                  rowdef2.ActualHeight = Math.Min(rowdef2.MaxHeight, tch+sdh2);
                  if (rowdef2.ActualHeight != tch) sdh2 -= rowdef2.ActualHeight-tch;
                }
              }
              if (rowdef2.Row == 0) break;
              rowdef2 = panel.GetRowDefinition(rowdef2.Row-1);
            }
          }
          // now similarly for the columns
          double totalchtwidth = 0;
          int singlecol = child.Column;
          for (int sc = 0; sc < child.ColumnSpan; sc++) {
            if (child.Column + sc >= panel.ColumnCount) break;
            singlecol = child.Column + sc;
            ColumnDefinition cd = panel.GetColumnDefinition(child.Column + sc);
            totalchtwidth += cd.TotalWidth;
          }
          // Columns follow the same rule as rows: allocation callback first, then the rest from
          // the rightmost spanned column leftward.
          ColumnDefinition coldef2 = panel.GetColumnDefinition(singlecol);
          if (totalchtwidth < chtwidth) {
            double sdw2 = chtwidth - totalchtwidth;
            double available = chtwidth - totalchtwidth;
            if (child.ColumnSpanAllocation != null) {
              var func = child.ColumnSpanAllocation;
              for (int sc = 0; sc < child.ColumnSpan; sc++) {
                if (sdw2 <= 0) break;
                if (child.Column + sc >= panel.ColumnCount) break;
                coldef2 = panel.GetColumnDefinition(child.Column + sc);  // may have already been increased
                double num1 = coldef2.ActualWidth;
                double num2 = func(child, coldef2, available);
                coldef2.ActualWidth = Math.Min(coldef2.MaxWidth, num1+num2);
                if (coldef2.ActualWidth != num1) sdw2 -= coldef2.ActualWidth-num1;
              }
            }
            // give any remaining width to the columns, going leftwards
            while (sdw2 > 0) {
              double twch = coldef2.ActualWidth;
              if (double.IsNaN(coldef2.Width)) {  // only increase width of columns that don't have a specified width
                if (coldef2.MaxWidth > twch) {
                  coldef2.ActualWidth = Math.Min(coldef2.MaxWidth, twch+sdw2);
                  if (coldef2.ActualWidth != twch) sdw2 -= coldef2.ActualWidth-twch;
                }
              }
              // Row 0 stops the leftward walk, so a shortfall that no column can absorb is dropped
              // instead of looping forever.
              if (coldef2.Column == 0) break;
              coldef2 = panel.GetColumnDefinition(coldef2.Column - 1);
            }
          }
        }
      }
    }
    }

    // scale the widths and heights of the columns and rows during Measure,
    // depending on the Sizing value of the rows and columns
    double sizedwidth = 0.0;
    double sizedheight = 0.0;

    Size desired = panel.DesiredSize;
    Size gridmax = panel.MaxSize;
    stretch = panel.GetEffectiveStretch(true);

    // if there is an explicit desired size, make sure that the scaling obeys it
    totalwidth = 0.0;
    totalheight = 0.0;
    double totalknownwidth = 0.0;
    double totalknownheight = 0.0;
    // but before that, find out what the known total width of columns is
    foreach (var kvp in coldefs) {
      ColumnDefinition coldef = kvp.Value;
      if (Util.IsFinite(coldef.Width)) {
        totalknownwidth += coldef.Width + coldef.ComputeEffectiveSpacing();
      } else if (coldef.GetEffectiveSizing() == Sizing.Fixed) {
        totalknownwidth += coldef.ActualWidth + coldef.ComputeEffectiveSpacing();
      } else if (coldef.ActualWidth != 0) {  // is it really part of the grid?
        totalwidth += coldef.ActualWidth + coldef.ComputeEffectiveSpacing();
      }
    }
    // Target width is the DesiredSize capped by MaxSize, else the available width when the panel
    // stretches, else the content width; it is then raised to MinSize.
    if (Util.IsFinite(desired.Width)) {  // if a specific width is desired, use it as available width
      sizedwidth = Math.Min(desired.Width, gridmax.Width);
    } else if (stretch != Stretch.None && Util.IsFinite(width)) {  // or else if there's a specific width available and stretching is enabled
      sizedwidth = width;
    } else {
      sizedwidth = totalwidth;
    }
    Size gridmin = panel.MinSize;
    sizedwidth = Math.Max(sizedwidth, gridmin.Width);
    sizedwidth = Math.Max(sizedwidth - totalknownwidth, 0);  // cannot be negative
    // Scaling only enlarges: the factor is at least 1. Example: 300 target, 50 fixed, 125 scalable
    // gives (300-50)/125 = 2, doubling each scalable column.
    var colstarfactor = (totalwidth == 0) ? 1 : Math.Max(sizedwidth / totalwidth, 1);

    // 3. Set the ActualX/Width of each column
    foreach (var kvp in coldefs) {
      ColumnDefinition coldef = kvp.Value;
      if (!Util.IsFinite(coldef.Width) && coldef.GetEffectiveSizing() != Sizing.Fixed) {
        coldef.ActualWidth = coldef.ActualWidth * colstarfactor;
      }
      // ActualX is the running sum of earlier non-empty columns and their spacing; empty columns
      // take the current X but add no width.
      coldef.ActualX = union.Width;  // available starting X within width
      if (coldef.ActualWidth != 0) {
        union.Width += coldef.ActualWidth;
        union.Width += coldef.ComputeEffectiveSpacing();
      }
    }

    // find out what the known total height of rows is
    foreach (var kvp in rowdefs) {
      RowDefinition rowdef = kvp.Value;
      if (Util.IsFinite(rowdef.Height)) {
        totalknownheight += rowdef.Height + rowdef.ComputeEffectiveSpacing();
      } else if (rowdef.GetEffectiveSizing() == Sizing.Fixed) {
        totalknownheight += rowdef.ActualHeight + rowdef.ComputeEffectiveSpacing();
      } else if (rowdef.ActualHeight != 0) {  // is it really part of the grid?
        totalheight += rowdef.ActualHeight + rowdef.ComputeEffectiveSpacing();
      }
    }
    if (Util.IsFinite(desired.Height)) {  // if a specific height is desired, use it as available height
      sizedheight = Math.Min(desired.Height, gridmax.Height);
    } else if (stretch != Stretch.None && Util.IsFinite(height)) {  // or else if there's a specific height available and stretching is enabled
      sizedheight = height;
    } else {
      sizedheight = totalheight;
    }
    gridmin = panel.MinSize;
    sizedheight = Math.Max(sizedheight, gridmin.Height);
    sizedheight = Math.Max(sizedheight - totalknownheight, 0);  // cannot be negative
    // Rows scale by the same rule as columns: only upward, and never rows with an explicit Height
    // or Fixed sizing.
    var rowstarfactor = (totalheight == 0) ? 1 : Math.Max(sizedheight / totalheight, 1);

    // Set the ActualY/Height of each row
    foreach (var kvp in rowdefs) {
      RowDefinition rowdef = kvp.Value;
      if (!Util.IsFinite(rowdef.Height) && rowdef.GetEffectiveSizing() != Sizing.Fixed) {
        rowdef.ActualHeight = rowdef.ActualHeight * rowstarfactor;
      }
      rowdef.ActualY = union.Height;  // available starting Y within height
      if (rowdef.ActualHeight != 0) {
        union.Height += rowdef.ActualHeight;
        union.Height += rowdef.ComputeEffectiveSpacing();
      }
    }

    // 3b. Set the MeasuredBounds of each TableRow and TableColumn
    max = tlgrids.Count;
    for (int i = 0; i < max; i++) {
      Panel grid = tlgrids[i];
      double initx = 0;
      double inity = 0;
      if (grid.Type == PanelLayoutTableRow.Instance) {
        // A TableRow spans the full table width and its row's height; a TableColumn spans its
        // column's width and the full height.
        initx = union.Width;
        inity = panel.GetRowDefinition(grid.Row).ActualHeight;
      } else {
        initx = panel.GetColumnDefinition(grid.Column).ActualWidth;
        inity = union.Height;
      }
      grid.MeasuredBounds = new Rect(0, 0, initx, inity);
      // These panels get their size here instead of from their own Measure.
      grid.InvalidMeasure = false;
    }

    // Arrange reads this cell array, so Measure must run before Arrange.
    panel.InRowsCols = inrowscols;  // save for Arrange
  }

  /**
   * @ignore
   * Position all of the children
   */
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    int max = children.Count;
    Margin panelPadding = panel.Padding;
    double initx = panelPadding.Left;
    double inity = panelPadding.Top;
    var inrowscols = panel.InRowsCols;
    double xadjust = 0;
    double yadjust = 0;

    int numrows = inrowscols.GetLength(0);
    int numcols = inrowscols.GetLength(1);

    SortedDictionary<int,RowDefinition> rowdefs = panel.RowDefs;
    SortedDictionary<int,ColumnDefinition> coldefs = panel.ColDefs;

    double xmiddle = 0;
    double ymiddle = 0;
    // The first non-empty row at or after TopIndex gets Y 0; rows scrolled above it take negative
    // offsets through ymiddle.
    int r0 = Math.Min(panel.TopIndex, numrows - 1);
    if (rowdefs.Count > 0) {
      // now find out what row the top most row is
      RowDefinition rd;
      for (; r0 < numrows; r0++) {
        rowdefs.TryGetValue(r0, out rd);
        if (rd != null && rd.ActualHeight != 0) break;
      }
      // If no non-empty row follows, the index is clamped back into range so rowdefs[r0] is a
      // valid lookup.
      r0 = Math.Max(Math.Min(r0, numrows-1), 0);
      ymiddle = -rowdefs[r0].ActualY;
    }

    int c0 = Math.Min(panel.LeftIndex, numcols - 1);
    if (coldefs.Count > 0) {
      ColumnDefinition cd;
      for (; c0 < numcols; c0++) {
        coldefs.TryGetValue(c0, out cd);
        if (cd != null && cd.ActualWidth != 0) break;
      }
      c0 = Math.Max(Math.Min(c0, numcols-1), 0);
      xmiddle = -coldefs[c0].ActualX;
    }

    // get the first row and column
    var r = 0;
    var c = 0;
    RowDefinition firstrow;
    // r and c are the lowest defined row and column, used as defaults for whichever index a
    // TableRow or TableColumn panel does not supply.
    for (; r < numrows; r++) {
      rowdefs.TryGetValue(r, out firstrow);
      if (firstrow != null) break;
    }
    ColumnDefinition firstcol;
    for (; c < numcols; c++) {
      coldefs.TryGetValue(c, out firstcol);
      if (firstcol != null) break;
    }
    var pt = panel.Part;
    RowDefinition rowdef = panel.GetRowDefinition(r);
    ColumnDefinition coldef = panel.GetColumnDefinition(c);

    foreach (var child in children) {
      var grid = child as Panel;
      if (grid != null && child.Visible && grid.IsTableRowCol()) {
        if (grid.Type == PanelLayoutTableRow.Instance) {
          rowdef = panel.GetRowDefinition(grid.Row);
          coldef = panel.GetColumnDefinition(c);
        } else {
          rowdef = panel.GetRowDefinition(r);
          coldef = panel.GetColumnDefinition(grid.Column);
        }
        yadjust = rowdef.ActualY+ymiddle+inity;  // initial Y offset
        if (rowdef.ActualHeight != 0) yadjust += rowdef.ComputeEffectiveSpacing(Math.Max(r,r0));
        xadjust = coldef.ActualX+xmiddle+initx;  // initial X offset
        if (coldef.ActualWidth != 0) xadjust += coldef.ComputeEffectiveSpacing(Math.Max(c,c0));
        Rect rectMeasured = child.MeasuredBounds;

        // Clearing the cached transform first keeps ActualBounds.Position from being stale when
        // the new bounds are compared.
        child._InvalidateTransform();  // so that ActualBounds.Position doesn't remain stale
        var oact = child.ActualBounds;
        // A TableRow starts at the left padding and its row's Y; a TableColumn starts at the top
        // padding and its column's X.
        child.ActualBounds = new Rect(
          grid.Type == PanelLayoutTableRow.Instance ? initx : xadjust,
          grid.Type == PanelLayoutTableColumn.Instance ? inity : yadjust,
          rectMeasured.Width,
          rectMeasured.Height);
        child.InvalidArrange = false;

        // Only a real move or resize of a row or column panel invalidates the containing group and
        // notifies ports.
        if (!child.ActualBounds.EqualsApproxClose(oact)) {
          if (pt != null) {
            pt.InvalidateContainingGroup();
            child._NotifyPorts(pt);
          }
        }
      }
    }

    // iterate through collection of rows and columns and arrange elements accordingly
    var visiblesize = new Size();
    for (int y = 0; y < numrows; y++) {
      RowDefinition rd = null;
      for (int x = 0; x < numcols; x++) {
        if (inrowscols[y,x] != null) {
          if (rd == null) {
            rd = panel.GetRowDefinition(y);
            yadjust = rd.ActualY+ymiddle+inity;  // initial Y offset
            if (rd.ActualHeight != 0) yadjust += rd.ComputeEffectiveSpacing(Math.Max(r,r0));
          }
          ColumnDefinition cd = panel.GetColumnDefinition(x);
          xadjust = cd.ActualX+xmiddle+initx;  // initial X offset
          if (cd.ActualWidth != 0) xadjust += cd.ComputeEffectiveSpacing(Math.Max(c,c0));
          var olist = inrowscols[y,x];
          for (int n = olist.Count, i = 0; i < n; i++) {
            var element = olist[i];
            var rectmeasuredbounds = element.MeasuredBounds;

            visiblesize = new Size();
            // compute the total width and height of the span
            for (int sc = 1; sc < element.RowSpan; sc++) {
              if (y+sc >= panel.RowCount) break;
              RowDefinition rd2 = panel.GetRowDefinition(y + sc);
              if (rd2.ActualHeight != 0) visiblesize.Height += rd2.TotalHeight;
            }
            for (int sc = 1; sc < element.ColumnSpan; sc++) {
              if (x+sc >= panel.ColumnCount) break;
              ColumnDefinition cd2 = panel.GetColumnDefinition(x + sc);
              if (cd2.ActualWidth != 0) visiblesize.Width += cd2.TotalWidth;
            }
            // allow the visible span to include the extra size
            var actualwidth = cd.ActualWidth + visiblesize.Width;
            var actualheight = rd.ActualHeight + visiblesize.Height;

            // position of the clipping bounds
            var rectx = xadjust;
            var recty = yadjust;

            // initiate bounds for the child
            var x1 = xadjust;
            var y1 = yadjust;
            var x2 = actualwidth;
            var y2 = actualheight;

            // but make sure the potentially multi-cell child is clipped to the panel's bounds
            if (xadjust+actualwidth > union.Width) x2 = Math.Max(union.Width-xadjust, 0);
            if (yadjust+actualheight > union.Height) y2 = Math.Max(union.Height-yadjust, 0);

            var align = element.Alignment;

            // first compute the relative alignments and the offsets for computed alignments
            var alx = 0.0;
            var aly = 0.0;
            var offx = 0.0;
            var offy = 0.0;
            // Default alignment falls back to the panel's DefaultAlignment, or Center if that is
            // not a spot; a column alignment overrides X and a row alignment overrides Y.
            if (align.IsDefault()) {
              align = panel.DefaultAlignment;
              if (!align.IsSpot()) align = Spot.Center;
              alx = align.X;
              aly = align.Y;
              offx = align.OffsetX;
              offy = align.OffsetY;
              var align2 = cd.Alignment;
              var rowalign = rd.Alignment;
              if (align2.IsSpot()) {
                alx = align2.X;
                offx = align2.OffsetX;
              }
              if (rowalign.IsSpot()) {
                aly = rowalign.Y;
                offy = rowalign.OffsetY;
              }
            } else {
              alx = align.X;
              aly = align.Y;
              offx = align.OffsetX;
              offy = align.OffsetY;
            }
            // A non-spot alignment with NaN fractions is treated as centered with no offset.
            if (double.IsNaN(alx) || double.IsNaN(aly)) {
              alx = 0.5; aly = 0.5; offx = 0; offy = 0;
            }

            var w = rectmeasuredbounds.Width;
            var h = rectmeasuredbounds.Height;
            var margin = element.Margin;
            var sideMargins = margin.Left + margin.Right;
            var topBottomMargins = margin.Top + margin.Bottom;
            var alstretch = element.GetEffectiveTableStretch(rd, cd);
            // Stretching fills the cell minus margins only in directions without an explicit
            // DesiredSize.
            if (Double.IsNaN(element.DesiredSize.Width)) {
              if (alstretch == Stretch.Fill || alstretch == Stretch.Horizontal) {
                w = Math.Max(actualwidth - sideMargins, (double)0);
              };
            }
            if (Double.IsNaN(element.DesiredSize.Height)) {
              if (alstretch == Stretch.Fill || alstretch == Stretch.Vertical) {
                h = Math.Max(actualheight - topBottomMargins, (double)0);
              };
            }

            // respect MaxSize and MinSize values
            var maxSize = element.MaxSize;
            var minSize = element.MinSize;
            // Min is applied after Max, so when MinSize is larger than MaxSize the MinSize wins.
            w = Math.Min(maxSize.Width, w);
            h = Math.Min(maxSize.Height, h);
            w = Math.Max(minSize.Width, w);
            h = Math.Max(minSize.Height, h);

            // adjust relative position, based on difference in row/column width versus the child element measured width
            //   plus account for any margins it might have
            var width0 = w + sideMargins;
            var height0 = h + topBottomMargins;
            // The element's free space in the cell is split by the alignment fraction. Example:
            // 100 wide cell, 60 wide element with margins, X 0.5: shifted right by 20.
            x1 += (actualwidth - width0) * alx;
            y1 += (actualheight - height0) * aly;
            // and add any explicit offset
            x1 += offx;
            y1 += offy;
            x1 += margin.Left;
            y1 += margin.Top;

            if (element.Visible) {
              // The clip rectangle is passed only when the element's measured bounds do not fit
              // inside the cell.
              if (Rect.Contains(rectx, recty, x2, y2, x1, y1, rectmeasuredbounds.Width, rectmeasuredbounds.Height)) {
                element.Arrange(x1, y1, w, h);
              } else {
                element.Arrange(x1, y1, w, h, new Rect(rectx, recty, x2, y2));
              }
            }
          }
        }
      }
    }

    // record the natural bounds of each TableRow and TableColumn,
    // doing it after Arrange since the bounds aren't computed until Arrange
    for (int i = 0; i < max; i++) {
      var child = children[i];
      if (child is Panel grid && grid.IsTableRowCol()) {
        var bnds = child.ActualBounds;
        child._NaturalBounds = new Rect(0, 0, bnds.Width, bnds.Height);
      }
    }
  }
}

}
