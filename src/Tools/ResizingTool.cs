using System;

namespace Northwoods.Go.Tools
{
  /// <summary>
  /// Resizes AdornedElement by dragging one of the handles in an adornment tagged with this tool's
  /// Name. One transaction covers the whole drag, from DoActivate to DoDeactivate.
  /// </summary>
  /// <remarks>
  /// The handles are shown around the <see cref="Part.ResizeElement"/> of a selected part that
  /// <see cref="Part.CanResize"/>. Dragging a handle moves the sides of the element at the handle's
  /// spot, while the opposite spot stays in place: a corner handle changes both the width and the
  /// height, a side handle only one of them.
  /// The new size stays within the element's <see cref="GraphObject.MinSize"/> and
  /// <see cref="GraphObject.MaxSize"/>, and goes in steps of the part's
  /// <see cref="Part.ResizeCellSize"/> when that is set.
  /// </remarks>
  public class ResizingTool : Tool
  {
    private Northwoods.Go.GraphObject _HandleArchetype;
    private Northwoods.Go.GraphObject _Handle;
    private Northwoods.Go.GraphObject _AdornedElement;
    private Northwoods.Go.Size _OriginalDesiredSize;
    private Northwoods.Go.Point _OriginalLocation;
    // The natural size of the element when the drag started; the new size is computed from it.
    private Northwoods.Go.Size _OriginalSize;
    // The spot of the element being dragged, and the opposite spot, which stays in place at
    // _FixedPoint (in document coordinates).
    private Northwoods.Go.Spot _HandleSpot;
    private Northwoods.Go.Spot _FixedSpot;
    private Northwoods.Go.Point _FixedPoint;
    // The mouse-down point, in document coordinates; the pointer's movement is measured from it, so
    // grabbing a handle off its center does not make the element jump.
    private Northwoods.Go.Point _StartPoint;

    public ResizingTool()
    {
      this.Name = "Resizing";
      this._AdornedElement = (Northwoods.Go.GraphObject) null;
      Northwoods.Go.Shape shape = new Northwoods.Go.Shape();
      shape.Figure = "Rectangle";
      shape.DesiredSize = Northwoods.Go.Size.SixSize;
      shape.Fill = (Northwoods.Go.Brush) "lightblue";
      shape.Stroke = (Northwoods.Go.Brush) "dodgerblue";
      shape.StrokeWidth = 1.0;
      this._HandleArchetype = (Northwoods.Go.GraphObject) shape;
      this._Handle = (Northwoods.Go.GraphObject) null;
      this._OriginalDesiredSize = new Northwoods.Go.Size(Double.NaN, Double.NaN);
      this._OriginalLocation = new Northwoods.Go.Point(Double.NaN, Double.NaN);
      this._OriginalSize = new Northwoods.Go.Size(Double.NaN, Double.NaN);
      this._FixedPoint = new Northwoods.Go.Point(Double.NaN, Double.NaN);
      this._StartPoint = new Northwoods.Go.Point(Double.NaN, Double.NaN);
    }

    public override void UpdateAdornments(Northwoods.Go.Part part)
    {
      if (part == null) return;
      if (part.IsLinkLike())
      {
        // A link follows its nodes, so only a separate element of it, such as a label, can be
        // resized.
        var resizeElt = part.ResizeElement;
        if (resizeElt == part || resizeElt == ((Link)part).Path || resizeElt.IsPanelMain)
        {
          part.RemoveAdornment(this.Name);
          return;
        }
      }
      if (part.IsSelected && !this.Diagram.IsReadOnly)
      {
        var obj = part.ResizeElement;
        if (obj != null && part.CanResize())
        {  // might not be resizable
          if (part.ActualBounds.IsReal() && part.IsVisible())
          {
            if (obj.ActualBounds.IsReal() && obj.IsVisibleElement())
            {
              var ad = part.FindAdornment(this.Name);
              // An existing adornment is reused only while it adorns this same object; otherwise a
              // new one is made.
              if (ad == null || ad.AdornedElement != obj)
              {
                ad = this.MakeAdornment(obj);
              }
              if (ad != null)
              {
                // The handles of the standard adornment point their cursors along the element's
                // document angle.
                if (part.ResizeAdornmentTemplate == null)
                  this.UpdateResizeCursors(ad, obj.GetDocumentAngle());
                part.AddAdornment(this.Name, ad);
                return;  // success
              }
            }
          }
        }
      }
      // Every failed condition reaches here, so handles left from an earlier selection or state
      // are removed.
      part.RemoveAdornment(this.Name);  // remove any existing adornment
    }

    /// <summary>
    /// Makes the adornment holding the resize handles, from the part's ResizeAdornmentTemplate,
    /// or else a Spot panel around a Placeholder with eight copies of the HandleArchetype at its
    /// corners and sides.
    /// </summary>
    [Undocumented]
    public virtual Northwoods.Go.Adornment MakeAdornment(Northwoods.Go.GraphObject resizeObj)
    {
      Northwoods.Go.Adornment ad = null;
      Northwoods.Go.Adornment template = resizeObj.Part.ResizeAdornmentTemplate;

      if (template == null)
      {  // the Placeholder takes the size and place of the adorned element, and the handles sit on its edges
        ad = new Northwoods.Go.Adornment(Northwoods.Go.PanelLayouts.PanelLayoutSpot.Instance);
        ad.Add(new Northwoods.Go.Placeholder());  // the main element of the Spot panel
        var h = this.HandleArchetype;
        if (h != null)
        {
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.TopLeft));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.Top));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.TopRight));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.Right));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.BottomRight));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.Bottom));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.BottomLeft));
          ad.Add(this.MakeHandle(h, Northwoods.Go.Spot.Left));
        }
      }
      else
      {  // there is an adornment template, equipped to show the resize handle(s) around whatever it's put on
        // The template is copied, so each adorned part gets its own adornment instance.
        template.FreezeBindings();
        ad = (Northwoods.Go.Adornment) template.Copy();
        if (ad == null) return null;
      }

      ad.AdornedElement = resizeObj;
      return ad;
    }

    private Northwoods.Go.GraphObject MakeHandle(Northwoods.Go.GraphObject archetype, Northwoods.Go.Spot spot)
    {
      var handle = archetype.Copy();
      handle.Alignment = spot;
      return handle;
    }

    // Gives each handle of the adornment the resize cursor pointing away from the element's
    // center, turned by the element's angle and rounded to one of the eight compass directions.
    private void UpdateResizeCursors(Northwoods.Go.Adornment ad, double angle)
    {
      foreach (var elt in ad.Elements)
      {
        if (elt is Northwoods.Go.Placeholder) continue;
        var spot = elt.Alignment;
        if (!spot.IsSpot()) continue;
        double dx = spot.X - 0.5;
        double dy = spot.Y - 0.5;
        // The center spot does not move any side.
        if (dx == 0 && dy == 0) continue;
        var dir = Math.Atan2(dy, dx) * 180 / Math.PI + angle;
        dir = Math.Round(dir / 45) * 45 % 360;
        if (dir < 0) dir += 360;
        string cursor;
        switch ((int)dir)
        {
          case 0: cursor = "e-resize"; break;
          case 45: cursor = "se-resize"; break;
          case 90: cursor = "s-resize"; break;
          case 135: cursor = "sw-resize"; break;
          case 180: cursor = "w-resize"; break;
          case 225: cursor = "nw-resize"; break;
          case 270: cursor = "n-resize"; break;
          default: cursor = "ne-resize"; break;
        }
        elt.Cursor = cursor;
      }
    }

    /// <summary>
    /// This tool property determines the template for creating the resize handles around the
    /// selected element.
    /// </summary>
    public Northwoods.Go.GraphObject HandleArchetype
    {
      get { return this._HandleArchetype; }
      set { this._HandleArchetype = value; }
    }

    /// <summary>
    /// This tool property holds a reference to the handle being dragged, which must be in an
    /// Adornment whose category matches this tool's name.
    /// Do not set this property unless you want this tool to operate on behalf of a different tool,
    /// such as when this tool is started by dragging a different adornment rather than this tool's own handle.
    /// </summary>
    public Northwoods.Go.GraphObject Handle
    {
      get { return this._Handle; }
      set
      {
        if (value != null && !(value.Part is Northwoods.Go.Adornment))
        {
          Northwoods.Go.Trace.Error("new handle is not in an Adornment: " + value);
        }
        this._Handle = value;
      }
    }

    /// <summary>
    /// This tool property references the GraphObject that is to be resized.
    /// It's normally not necessary to set this property because the ResizingTool sets it
    /// in DoActivate from the handle that was dragged.
    /// </summary>
    public Northwoods.Go.GraphObject AdornedElement
    {
      get { return this._AdornedElement; }
      set
      {
        if (value != null && value.Part is Northwoods.Go.Adornment)
        {
          Northwoods.Go.Trace.Error("new handle must not be in an Adornment: " + value);
        }
        this._AdornedElement = value;
      }
    }

    /// <summary>
    /// This read-only property is the DesiredSize that the element had when the tool started
    /// resizing it; its width and height may be NaN.
    /// </summary>
    public Northwoods.Go.Size OriginalDesiredSize
    {
      get { return this._OriginalDesiredSize; }
    }

    /// <summary>
    /// This read-only property is the Location of the element's part when the tool started
    /// resizing it.
    /// </summary>
    public Northwoods.Go.Point OriginalLocation
    {
      get { return this._OriginalLocation; }
    }

    /// <summary>
    /// This method determines whether the mouse-down event could be the beginning of a resize,
    /// that is, whether it happened on top of a resize handle.
    /// </summary>
    public override bool CanStart()
    {
      if (!this.IsEnabled) return false;
      var diagram = this.Diagram;
      if (diagram.IsReadOnly) return false;
      if (!diagram.AllowResize) return false;
      if (!diagram.LastInput.Left) return false;  // only left mouse button
      // require first mouse down to be on top of a tool handle (so only happens when there are selected parts)
      if (this.FindToolHandleAt(diagram.FirstInput.DocumentPoint, this.Name) == null) return false;
      return true;
    }

    /// <summary>
    /// This method is called when this tool is in the Diagram.CurrentTool property and the mouse-down event has
    /// occurred.
    /// It records the element's original size and location and which spot of it the handle
    /// drags, starts a transaction, captures the mouse and sets IsActive to true.
    /// </summary>
    public override void DoActivate()
    {
      var diagram = this.Diagram;
      // A preset AdornedElement, set by another tool, skips the handle lookup.
      if (this.AdornedElement == null)
      {
        if (this.Handle == null)
          this.Handle = this.FindToolHandleAt(diagram.FirstInput.DocumentPoint, this.Name);
        if (this.Handle == null) return;
        this.AdornedElement = (this.Handle.Part as Northwoods.Go.Adornment).AdornedElement;
      }
      var obj = this.AdornedElement;
      if (obj == null) return;
      diagram.IsMouseCaptured = true;
      // Set again to false in DoMouseUp and DoCancel.
      diagram.DelaysLayout = true;
      this.StartTransaction(this.Name);
      this._OriginalDesiredSize = obj.DesiredSize;
      this._OriginalLocation = obj.Part.Location;
      this._OriginalSize = new Northwoods.Go.Size(obj.NaturalBounds.Width, obj.NaturalBounds.Height);
      this._HandleSpot = this.ComputeHandleSpot(obj, this.Handle);
      // The opposite spot stays where it is: the bottom-right corner for the top-left handle,
      // the bottom side for the top handle.
      this._FixedSpot = new Northwoods.Go.Spot(1 - this._HandleSpot.X, 1 - this._HandleSpot.Y);
      this._FixedPoint = obj.GetDocumentPoint(this._FixedSpot);
      this._StartPoint = diagram.FirstInput.DocumentPoint;
      this.IsActive = true;
    }

    // The spot of the element that the handle drags: its Alignment in the adornment, or else
    // where the handle lies over the element, as the nearest of its corners, sides and center.
    private Northwoods.Go.Spot ComputeHandleSpot(Northwoods.Go.GraphObject obj, Northwoods.Go.GraphObject handle)
    {
      if (handle == null) return Northwoods.Go.Spot.BottomRight;
      var align = handle.Alignment;
      if (align.IsSpot()) return new Northwoods.Go.Spot(align.X, align.Y);
      var p = obj.GetLocalPoint(handle.GetDocumentPoint(Northwoods.Go.Spot.Center));
      var b = obj.NaturalBounds;
      double fx = b.Width > 0 ? p.X / b.Width : 0.5;
      double fy = b.Height > 0 ? p.Y / b.Height : 0.5;
      return new Northwoods.Go.Spot(fx < 1.0 / 3 ? 0 : (fx > 2.0 / 3 ? 1 : 0.5), fy < 1.0 / 3 ? 0 : (fy > 2.0 / 3 ? 1 : 0.5));
    }

    /// <summary>
    /// This method is called when this tool is in the Diagram.CurrentTool property and
    /// the Diagram.LastInput indicates that the mouse is up.
    /// This method releases the mouse by setting Diagram.IsMouseCaptured to false,
    /// and sets IsActive to false.
    /// </summary>
    public override void DoDeactivate()
    {
      var diagram = this.Diagram;
      this.StopTransaction();
      this.Handle = null;
      this._AdornedElement = null;
      diagram.IsMouseCaptured = false;
      this.IsActive = false;
    }

    /// <summary>
    /// This method stops the current transaction and, if that succeeded,
    /// optimizes the transaction that can now be undone.
    /// </summary>
    public override bool StopTransaction()
    {
      var diagram = this.Diagram;
      var because = base.StopTransaction();
      if (because && diagram.UndoManager.TransactionToUndo != null)
      {
        diagram.UndoManager.TransactionToUndo.Optimize();
      }
      return because;
    }

    /// <summary>
    /// This method is called when this tool is in the Diagram.CurrentTool property and something else happened that
    /// requires this tool to stop.
    /// This implementation restores the element's original DesiredSize and its part's Location,
    /// and stops this tool.
    /// </summary>
    public override void DoCancel()
    {
      this.Diagram.DelaysLayout = false;
      var obj = this.AdornedElement;
      if (obj != null && this.IsActive)
      {
        obj.DesiredSize = this.OriginalDesiredSize;
        obj.Part.Location = this.OriginalLocation;
      }
      this.StopTool();
    }

    /// <summary>
    /// This method is called with every mouse-move event, when this tool is in the Diagram.CurrentTool property,
    /// in order to perform the resize.
    /// </summary>
    public override void DoMouseMove()
    {
      var diagram = this.Diagram;
      if (this.IsActive)
      {
        var newsize = this.ComputeResize(diagram.LastInput.DocumentPoint);
        this.Resize(newsize);
      }
    }

    /// <summary>
    /// This method is called by mouse-up events to finish the previously started resize,
    /// and raises the PartResized diagram event with the element's original DesiredSize.
    /// </summary>
    public override void DoMouseUp()
    {
      var diagram = this.Diagram;
      if (this.IsActive)
      {
        diagram.DelaysLayout = false;
        var newsize = this.ComputeResize(diagram.LastInput.DocumentPoint);
        this.Resize(newsize);
        diagram.InvalidateDocumentBounds();
        // A non-null TransactionResult marks the drag as successful.
        this.TransactionResult = this.Name;  // success
        diagram.RaisePartResized(this.AdornedElement, this.OriginalDesiredSize);
      }
      this.StopTool();
    }

    /// <summary>
    /// This method sets the AdornedElement's DesiredSize to the given size, in the current
    /// transaction, and moves its part so that the spot opposite the dragged handle stays in place.
    /// </summary>
    /// <param name="newsize">the new size, in the element's local coordinates</param>
    public virtual void Resize(Northwoods.Go.Size newsize)
    {
      var obj = this.AdornedElement;
      if (obj == null) return;
      var part = obj.Part;
      obj.DesiredSize = newsize;
      // Bounds are made current so the element's new transform can be read.
      part.EnsureBounds();
      var now = obj.GetDocumentPoint(this._FixedSpot);
      double dx = this._FixedPoint.X - now.X;
      double dy = this._FixedPoint.Y - now.Y;
      // A shrinking or growing element would otherwise grow from wherever its part is located,
      // e.g. dragging the left side would also move the right side.
      if ((dx != 0 || dy != 0) && !Double.IsNaN(dx) && !Double.IsNaN(dy))
      {
        var loc = part.Location;
        part.Location = new Northwoods.Go.Point(loc.X + dx, loc.Y + dy);
      }
      // Applies the change now so the drag shows without delay.
      this.Diagram.Immediate();
    }

    /// <summary>
    /// Computes the new size of the AdornedElement for the given pointer point: the sides at the
    /// dragged handle's spot follow the pointer's movement since the mouse-down, and the result is
    /// limited by the element's MinSize and MaxSize and rounded to the part's ResizeCellSize.
    /// </summary>
    /// <param name="newPoint">the mouse point, in document coordinates</param>
    /// <returns>the new size, in the element's local coordinates</returns>
    public virtual Northwoods.Go.Size ComputeResize(Northwoods.Go.Point newPoint)
    {
      var obj = this.AdornedElement;
      // The pointer's movement is turned back by the element's angle and divided by its scale, so
      // it is measured along the element's own sides.
      var move = new Northwoods.Go.Point(newPoint.X - this._StartPoint.X, newPoint.Y - this._StartPoint.Y);
      move = move.Rotate(-obj.GetDocumentAngle());
      var scale = obj.GetDocumentScale();
      if (scale > 0) move = new Northwoods.Go.Point(move.X / scale, move.Y / scale);

      double w = this._OriginalSize.Width;
      double h = this._OriginalSize.Height;
      // The dragged spot follows the pointer while the fixed spot stays, so the size changes by
      // the movement divided by the fraction between them: by dx for a right handle, by -dx for a
      // left one, and not at all for a top or bottom handle.
      double fx = this._HandleSpot.X - this._FixedSpot.X;
      double fy = this._HandleSpot.Y - this._FixedSpot.Y;
      if (Math.Abs(fx) > 1e-6) w += move.X / fx;
      if (Math.Abs(fy) > 1e-6) h += move.Y / fy;

      var part = obj.Part;
      var cell = part.ResizeCellSize;
      var min = obj.MinSize;
      var max = obj.MaxSize;
      w = this.LimitLength(w, min.Width, max.Width, cell.Width);
      h = this.LimitLength(h, min.Height, max.Height, cell.Height);
      return new Northwoods.Go.Size(w, h);
    }

    // Keeps a length within min and max, at least 1 so the element never vanishes, rounded to a
    // multiple of the cell length when that is set and a multiple fits within the limits.
    private double LimitLength(double len, double min, double max, double cell)
    {
      if (Double.IsNaN(min)) min = 0;
      min = Math.Max(min, 1);
      if (Double.IsNaN(max)) max = Double.PositiveInfinity;
      if (max < min) max = min;
      if (Double.IsNaN(len)) len = min;
      if (!Double.IsNaN(cell) && cell > 0 && !Double.IsInfinity(cell))
      {
        len = Math.Round(len / cell) * cell;
        if (len < min) len = Math.Ceiling(min / cell) * cell;
        if (len > max) len = Math.Floor(max / cell) * cell;
      }
      return Math.Min(Math.Max(len, min), max);
    }
  }
}
