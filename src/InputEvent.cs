/*
 * Holds the state of one pointer, keyboard or wheel input: its position in view and document
 * coordinates, modifier and button bits, key, click count, wheel deltas, and the target diagram
 * and element. The copy constructor and Clone copy each property one by one, so reference
 * properties such as Event, Diagram and TargetElement end up shared with the source. Control,
 * Shift, Alt and Meta are bit views over Modifiers. Left, Right and Middle read either the Button
 * index or the Buttons bitmask, depending on EventType. Setting Button also sets Buttons whenever
 * Event is null.
 */
using System;

namespace Northwoods.Go;

public class InputEvent
{
  public InputEvent()
  {
    this.Diagram = null;
    ViewPoint = new Point(0, 0);
    DocumentPoint = new Point(0, 0);
    Modifiers = 0;
    Button = 0;
    // Buttons starts with bit 1, meaning the primary button, to match Button 0.
    Buttons = 1;
    Key = "";
    Down = false;
    Up = false;
    ClickCount = 0;
    Delta = 0;
    IsMultiTouch = false;
    Handled = false;
    Bubbles = false;
    Event = null;
    // The timestamp starts at the Unix epoch rather than at the current time.
    Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(0).DateTime;
    TargetDiagram = null;
    TargetElement = null;
    DeltaMode = 0;
    DeltaX = 0;
    DeltaY = 0;
  }

  public InputEvent(InputEvent evt)
  {
    this.Diagram = evt.Diagram;
    ViewPoint = evt.ViewPoint;
    DocumentPoint = evt.DocumentPoint;
    Modifiers = evt.Modifiers;
    // Event is still null here, so the Button setter derives Buttons from it. The next line then
    // replaces that derived value with the source's own bitmask.
    Button = evt.Button;
    Buttons = evt.Buttons;
    Key = evt.Key;
    Down = evt.Down;
    Up = evt.Up;
    ClickCount = evt.ClickCount;
    Delta = evt.Delta;
    DeltaX = evt.DeltaX;
    DeltaY = evt.DeltaY;
    DeltaMode = evt.DeltaMode;
    IsMultiTouch = evt.IsMultiTouch;
    Handled = evt.Handled;
    Bubbles = evt.Bubbles;
    Event = evt.Event;
    Timestamp = evt.Timestamp;
    TargetDiagram = evt.TargetDiagram;
    TargetElement = evt.TargetElement;
  }

  // properties

  public Diagram Diagram { get; set; } = null!;

  public Point ViewPoint { get; set; }

  public Point DocumentPoint { get; set; }

  internal Point GetMultiTouchViewPoint(double n, Point p)
  {
    var diagram = Diagram;
    return p;
  }

  internal Point GetMultiTouchDocumentPoint(double n, Point p)
  {
    // Converts p to document coordinates through the diagram. If there is no diagram, p is
    // returned unchanged.
    var diagram = Diagram;
    if (diagram == null) return p;
    return diagram.TransformViewToDoc(p);
  }

  public int Modifiers { get; set; }

  #region Event.which device buttons

  // double Button means the Event has a "button" property (of type double), and should not be set
  // inside this InputEvent.  Conversely, Event == null means we have to manage the buttons ourselves.

  private double _button;
  /// <summary>
  /// This is the index of the button that changed, while Buttons is a bitmask of the buttons held
  /// down.
  /// </summary>
  public double Button
    {
      get => _button;
      set
      {
        _button = value;
        // When a native Event is attached, Buttons is left as it was assigned.
        if (Event != null) return;
        // The index is mapped to a bit: 0 becomes 1, 2 becomes 2 and 1 becomes 4, so the middle
        // index and the right index swap places. Any other value leaves Buttons unchanged.
        switch (value)
        {
          case 0: Buttons = 1; return;  // primary
          case 2: Buttons = 2; return;
          case 1: Buttons = 4; return;
        }
      }
    }

    public long Buttons { get; set; }
    #endregion

    #region Event.which keyboard keys
    public string Key { get; set; } = string.Empty;
    #endregion

    #region
    public bool Down { get; set; }
    public bool Up { get; set; }

    public double ClickCount { get; set; }

    public double Delta { get; set; }
    [Undocumented] public double DeltaX { get; set; }
    [Undocumented] public double DeltaY { get; set; }
    [Undocumented] public int DeltaMode { get; set; }

    public bool IsMultiTouch { get; set; }

    public bool Handled { get; set; }
    [Undocumented] public bool Bubbles { get; set; }

    public object? Event { get; set; }

    public bool IsTouchEvent { get => false; }

    public DateTime Timestamp { get; set; }

    public Diagram TargetDiagram { get; set; } = null!;
    public GraphObject TargetElement { get; set; } = null!;
    #endregion

    #region bit operations on Modifiers
    public bool Control
    {
      // The modifier bits are Control 1, Alt 2, Shift 4 and Meta 8. For example, Modifiers 5 means
      // Control and Shift.
      get { return ((Modifiers & 1) != 0); }
      set { Modifiers = (value ? (Modifiers | 1) : (Modifiers & ~1)); }
    }

    public bool Shift
    {
      get { return ((Modifiers & 4) != 0); }
      set { Modifiers = (value ? (Modifiers | 4) : (Modifiers & ~4)); }
    }

    public bool Alt
    {
      get { return ((Modifiers & 2) != 0); }
      set { Modifiers = (value ? (Modifiers | 2) : (Modifiers & ~2)); }
    }

    public bool Meta
    {
      get { return ((Modifiers & 8) != 0); }
      set { Modifiers = (value ? (Modifiers | 8) : (Modifiers & ~8)); }
    }

    public bool Left
    {
      get
      {
        // For down and up events, the button that changed state decides the result, not the set of
        // buttons held. For example, with EventType "mouseup" and Button 2, Right is true even
        // though bit 2 is cleared.
        if (EventType == "mousedown" || EventType == "mouseup"
          || EventType == "pointerdown" || EventType == "pointerup")
        {
          return Button == 0;
        }
        return ((Buttons & 1) != 0);
      }
      // The setter changes only the Buttons bitmask, so during down and up events the getter may
      // not reflect it.
      set { if (value) Buttons |= 1; else Buttons &= ~1; }
    }

    [Undocumented] public string? EventType { get; set; } = null;

    public bool Right
    {
      get
      {
        if (EventType == "mousedown" || EventType == "mouseup"
          || EventType == "pointerdown" || EventType == "pointerup")
        {
          return Button == 2;
        }
        return ((Buttons & 2) != 0);
      }
      set { if (value) Buttons |= 2; else Buttons &= ~2; }
    }

    public bool Middle
    {
      get
      {
        if (EventType == "mousedown" || EventType == "mouseup"
          || EventType == "pointerdown" || EventType == "pointerup")
        {
          return Button == 1;
        }
        return ((Buttons & 4) != 0);
      }
      set { if (value) Buttons |= 4; else Buttons &= ~4; }
    }
    #endregion

    // methods

    [Undocumented]
    public InputEvent Clone(InputEvent copy)
    {
      copy.Diagram = this.Diagram;
      copy.ViewPoint = ViewPoint;
      copy.DocumentPoint = DocumentPoint;
      copy.Modifiers = Modifiers;
      // Button is assigned before Buttons, so the copied bitmask overwrites anything the setter
      // derived from Button.
      copy.Button = Button;
      copy.Buttons = Buttons;
      copy.Key = Key;
      copy.Down = Down;
      copy.Up = Up;
      copy.ClickCount = ClickCount;
      copy.Delta = Delta;
      copy.DeltaX = DeltaX;
      copy.DeltaY = DeltaY;
      copy.DeltaMode = DeltaMode;
      copy.IsMultiTouch = IsMultiTouch;
      copy.Handled = Handled;
      copy.Bubbles = Bubbles;
      copy.Event = Event;
      copy.Timestamp = Timestamp;
      copy.TargetDiagram = TargetDiagram;
      copy.TargetElement = TargetElement;
      return copy;
    }

    [Undocumented]
    public override string ToString()
    {
      // The tags are joined without separators, and zero, empty or false values are left out. For
      // example, Modifiers 1 and Button 2 give "^M:1B:2@" followed by the document point.
      string s = "^";
      if (Modifiers != 0) s += "M:" + Modifiers;
      if (Button != 0) s += "B:" + Button;
      if (Key != "") s += "K:" + Key;
      if (ClickCount != 0) s += "C:" + ClickCount;
      if (Delta != 0) s += "D:" + Delta;
      if (Handled) s += "h";
      if (Bubbles) s += "b";
      s += "@" + DocumentPoint.ToString();
      return s;
    }
}
