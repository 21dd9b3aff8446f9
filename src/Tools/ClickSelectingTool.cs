namespace Northwoods.Go.Tools
{
  /// <summary>
  /// Selects the clicked item when the pointer is released without having been dragged.
  /// </summary>
  public class ClickSelectingTool : Tool
  {
    public ClickSelectingTool() : base()
    {
      this.Name = "ClickSelecting";
    }

    /// <summary>
    /// This method determines whether the mouse-down event could be the beginning of select,
    /// not any kind of move or click event.
    /// </summary>
    public override bool CanStart()
    {
      if (!this.IsEnabled) return false;

      // Once the pointer has moved beyond the drag size it is a drag, not a click, so the event is
      // left to other tools.
      if (this.IsBeyondDragSize()) return false;

      return true;
    }

    /// <summary>
    /// This method is an event handler that is called after the user has pressed and released a mouse button.
    /// </summary>
    public override void DoMouseUp()
    {
      if (this.IsActive)
      {
        // didn't drag, so that means this was a click
        this.StandardMouseSelect();  // change selection and do it
        // Selection changes before click handlers run. The touch tooltip shows only when
        // StandardMouseClick returns false.
        if (!this.StandardMouseClick() && this.Diagram.LastInput.IsTouchEvent)
          this.Diagram.ToolManager.DoToolTip();  // for touch-only devices, show "tooltips" on mouse-up
      }
      // Runs whether or not the tool was active.
      this.StopTool();
    }
  }
}
