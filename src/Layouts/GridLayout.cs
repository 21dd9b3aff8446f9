using System;
using System.Collections.Generic;

namespace Northwoods.Go.Layouts;

/// <summary>
/// This simple layout places all of the parts in a grid, in the order they are encountered,
/// filling each row before starting the next. A <see cref="Palette" /> uses it by default.
/// </summary>
/// <remarks>
/// <para>
/// Unlike the default <see cref="Layout" />, which only places the parts that have no location yet,
/// this layout places every node and node-like part, whether or not it has a location.
/// Links are not placed; they follow their nodes.
/// </para>
/// <para>
/// When laying out a diagram whose viewport size is known, a row holds as many parts as fit in
/// the viewport's width, at least one. Otherwise the grid is about as wide as it is high, as in
/// the default <see cref="Layout" />. Because the result may depend on the viewport,
/// <see cref="Layout.IsViewportSized" /> is true, so the layout runs again when the viewport
/// changes size.
/// </para>
/// <para>
/// Each cell is at least 50 units wide and high, with 20 units of spacing, as in the default
/// <see cref="Layout" />, and each part is placed at the top-left corner of its cell.
/// </para>
/// </remarks>
public class GridLayout : Layout
{
    /// <summary>
    /// Constructs a GridLayout that depends on the viewport size.
    /// </summary>
    public GridLayout() : base()
    {
        IsViewportSized = true;
    }

    /// <summary>
    /// Places all of the given parts, or else all of the <see cref="Layout.Group" />'s member parts,
    /// or else all of the <see cref="Layout.Diagram" />'s top-level nodes and parts, in a grid.
    /// Then sets <see cref="Layout.IsValidLayout" /> to true.
    /// </summary>
    /// <param name="coll">An optional collection of parts to lay out.</param>
    public override void DoLayout(IEnumerable<Part>? coll = null)
    {
        // Groups without a layout of their own are flattened into their members, and links are
        // left out, as for the default layout.
        var set = new HashSet<Part>();
        if (coll is not null)
            CollectAllParts(set, coll, false, null, true, false, true);
        else if (Group is { } g)
            CollectAllParts(set, g.MemberParts, false, null, true, false, true);
        else if (Diagram is { } d)
        {
            CollectAllParts(set, d.Nodes, true, null, true, false, true);
            CollectAllParts(set, d.Parts, true, null, true, false, true);
        }
        else
            return;

        var parts = new List<Part>(set);
        if (parts.Count > 0)
        {
            var diagram = Diagram;
            diagram?.StartTransaction("Layout");
            ArrangementOrigin = InitialOrigin(ArrangementOrigin);
            double x = ArrangementOrigin.X;
            double y = ArrangementOrigin.Y;

            // The width available for a row: the viewport's, when laying out a whole diagram
            // whose viewport is known; otherwise no limit, and the column count decides.
            double wrap = double.PositiveInfinity;
            if (Group is null && diagram is not null)
            {
                var vb = diagram.ViewportBounds;
                if (vb.Width > 0 && double.IsFinite(vb.Width))
                    wrap = vb.Width;
            }
            int maxcols = double.IsInfinity(wrap) ? (int)Math.Ceiling(Math.Sqrt(parts.Count)) : int.MaxValue;

            double cx = x;
            double cy = y;
            int col = 0;
            double rowheight = 0;
            foreach (var part in parts)
            {
                var bounds = GetLayoutBounds(part);
                double w = double.IsNaN(bounds.Width) ? 0 : bounds.Width;
                double h = double.IsNaN(bounds.Height) ? 0 : bounds.Height;
                double cellw = Math.Max(w, 50);
                // Wrap before a part that would cross the row's width, unless it is the first in
                // its row; also wrap after the column count is reached.
                if (col > 0 && (col >= maxcols || cx - x + cellw > wrap))
                {
                    col = 0;
                    cx = x;
                    cy += rowheight + 20;
                    rowheight = 0;
                }
                MoveLayoutBounds(part, bounds, cx, cy);
                cx += cellw + 20;
                rowheight = Math.Max(rowheight, Math.Max(h, 50));
                col++;
            }

            diagram?.CommitTransaction("Layout");
        }

        IsValidLayout = true;
    }
}
