using Northwoods.Go.Layouts;
using System;

namespace Northwoods.Go;

/// <summary>
/// Palettes do not allow modifications by the user
/// and expect to only show Nodes.
/// </summary>
public class Palette : Diagram
{
    /// <summary>
    /// Construct an empty <see cref="Palette"/>.
    /// </summary>
    public Palette() : base()
    {
        SetupPalette();
    }

    /// <summary>
    /// This internal function should be called when initializing or resetting a Palette.
    /// It makes the Palette read-only, allows dragging out of it, and lays it out as a grid.
    /// </summary>
    private void SetupPalette()
    {
        // Dragging out stays allowed while moving and editing are off, so items can only be copied
        // out to other diagrams.
        AllowDragOut = true;
        AllowMove = false;
        IsReadOnly = true;
        // Reset clears these settings, so SetupPalette must run again after base.Reset to keep the
        // palette read-only and grid laid out.
        ContentAlignment = Spot.Top;
        Layout = new GridLayout();
    }

    /// <summary>
    /// Show some GraphObject properties when debugging.
    /// </summary>
    [Undocumented]
    public override String ToString()
    {
        var s = base.ToString(0);
        return "Palette: \n" + s;
    }

    /// <summary>
    /// Remove all Parts and any model data, and revert all properties to their default values.
    /// This virtually creates a new Diagram.
    /// </summary>
    [Undocumented]
    public override void Reset()
    {
        base.Reset();
        SetupPalette();
    }
}
