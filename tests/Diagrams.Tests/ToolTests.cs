using Northwoods.Go;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Xunit;

namespace Diagrams.Tests;

/// <summary>
/// Fills the diagram's LastInput as the host control (src/Avalonia/DiagramControl.cs) does, then calls the
/// diagram's Do* methods. Points are in document coordinates. Each event is 200 ms after the previous one.
/// </summary>
internal static class In
{
    private static InputEvent Begin(Diagram d, string type, double x, double y, int mods)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var ev = d.LastInput;
        ev.Diagram = d;
        ev.TargetDiagram = d;
        ev.Event = null;
        ev.EventType = type;
        ev.DocumentPoint = new Point(x, y);
        ev.ViewPoint = d.TransformDocToView(ev.DocumentPoint);
        ev.Modifiers = mods;
        ev.Button = 0;
        ev.Buttons = 0;
        ev.Key = "";
        ev.Down = false;
        ev.Up = false;
        ev.ClickCount = 0;
        ev.Delta = 0;
        var now = DateTime.Now;
        var prev = d.PreviousInput.Timestamp.AddMilliseconds(200);
        ev.Timestamp = prev > now ? prev : now;
        ev.Handled = false;
        ev.Bubbles = false;
        return ev;
    }

    private static int Mods(bool ctrl, bool shift, bool alt) => (ctrl ? 1 : 0) | (alt ? 2 : 0) | (shift ? 4 : 0);
    private static int Mask(int button) => button == 0 ? 1 : button == 2 ? 2 : 4;

    /// <summary>button: 0 left, 1 middle, 2 right.</summary>
    public static void Down(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false, bool alt = false)
    {
        var ev = Begin(d, "pointerdown", x, y, Mods(ctrl, shift, alt));
        ev.Button = button;
        ev.Buttons = Mask(button);
        ev.Down = true;
        ev.ClickCount = clicks;
        d.FirstInput = ev.Clone(d.FirstInput);
        d.DoMouseDown();
    }

    /// <summary>A move with the given button held, or with none (button -1).</summary>
    public static void Move(Diagram d, double x, double y, int button = 0, bool ctrl = false, bool shift = false, bool alt = false)
    {
        var ev = Begin(d, "pointermove", x, y, Mods(ctrl, shift, alt));
        ev.Buttons = button < 0 ? 0 : Mask(button);
        d.IsMouseOverDiagram = true;
        d.DoMouseMove();
    }

    public static void Up(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false, bool alt = false)
    {
        var ev = Begin(d, "pointerup", x, y, Mods(ctrl, shift, alt));
        ev.Button = button;
        ev.Buttons = 0;
        ev.Up = true;
        ev.ClickCount = clicks;
        d.DoMouseUp();
    }

    public static void Click(Diagram d, double x, double y, int button = 0, int clicks = 1, bool ctrl = false, bool shift = false)
    {
        Down(d, x, y, button, clicks, ctrl, shift);
        Up(d, x, y, button, clicks, ctrl, shift);
    }

    /// <summary>Press at the first point, move through the steps to the second, release there.</summary>
    public static void Drag(Diagram d, double x1, double y1, double x2, double y2, int button = 0, int steps = 4, bool ctrl = false, bool shift = false)
    {
        Down(d, x1, y1, button, 1, ctrl, shift);
        for (var i = 1; i <= steps; i++)
            Move(d, x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, button, ctrl, shift);
        Up(d, x2, y2, button, 1, ctrl, shift);
    }

    public static void Key(Diagram d, string key, bool ctrl = false, bool shift = false, bool alt = false)
    {
        d.PreviousInput = d.LastInput.Clone(d.PreviousInput);
        var ev = d.LastInput;
        ev.Diagram = d;
        ev.TargetDiagram = d;
        ev.Event = null;
        ev.EventType = "keydown";
        ev.Key = key;
        ev.Modifiers = Mods(ctrl, shift, alt);
        ev.Down = true;
        ev.Up = false;
        ev.Timestamp = DateTime.Now;
        ev.Handled = false;
        ev.Bubbles = false;
        d.DoKeyDown();
    }
}

// Jobs 26, 32-40: selection and adornments, and the standard tools driven through input events.
public class ToolTests
{
}
