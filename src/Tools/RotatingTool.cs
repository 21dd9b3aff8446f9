using System;

namespace Northwoods.Go.Tools
{
  /// <summary>
  /// Rotates AdornedElement by dragging a handle in an adornment tagged with this tool's Name. One
  /// transaction covers the whole drag, from DoActivate to DoDeactivate.
  /// </summary>
  public class RotatingTool : Tool
  {
    private double _SnapAngleMultiple;
    private double _SnapAngleEpsilon;
    private Northwoods.Go.GraphObject _AdornedElement;
    private Northwoods.Go.GraphObject _HandleArchetype;
    private Northwoods.Go.GraphObject _Handle;
    private double _OriginalAngle;
    private Northwoods.Go.Point _RotationPoint;
    private Northwoods.Go.Point _OriginalLocation;
    private double _HandleAngle;
    private double _HandleDistance;

    public RotatingTool()
    {
      this.Name = "Rotating";
      this._SnapAngleMultiple = 45.0;
      this._SnapAngleEpsilon = 2.0;
      this._OriginalLocation = default(Northwoods.Go.Point);
      this._AdornedElement = (Northwoods.Go.GraphObject) null;
      Northwoods.Go.Shape shape = new Northwoods.Go.Shape();
      shape.Figure = "Ellipse";
      shape.DesiredSize = Northwoods.Go.Size.EightSize;
      shape.Fill = (Northwoods.Go.Brush) "lightblue";
      shape.Stroke = (Northwoods.Go.Brush) "dodgerblue";
      shape.StrokeWidth = 1.0;
      shape.Cursor = "pointer";
      this._HandleArchetype = (Northwoods.Go.GraphObject) shape;
      this._Handle = (Northwoods.Go.GraphObject) null;
      this._OriginalAngle = 0.0;
      // NaN marks "not computed". ComputeAdornmentLocation tests IsReal and falls back to
      // ComputeRotationPoint, and DoDeactivate resets it to NaN.
      this._RotationPoint = new Northwoods.Go.Point(Double.NaN, Double.NaN);
      this._HandleAngle = 0.0;
      this._HandleDistance = 50.0;
    }

    public override void UpdateAdornments(Northwoods.Go.Part part)
    {
      if (part == null) return;
      if (part.IsLinkLike())
      {
        // Don't allow node rotation to be changed if the rotation is along the path
        var rotateElt = part.RotateElement;
        // Skip link-like parts whose rotate element is the part itself, its Path, or a panel's
        // main element.
        if (rotateElt == part || rotateElt == ((Link)part).Path || rotateElt.IsPanelMain)
          return;
      }
      if (part.IsSelected && !this.Diagram.IsReadOnly)
      {
        var obj = part.RotateElement;
        if (obj != null && part.CanRotate())
        {  // might not be rotatable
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
                // The adornment takes the element's document angle so the handle turns with the
                // element.
                ad.Angle = obj.GetDocumentAngle();
                if (ad.Placeholder == null)
                {  // no Placeholder: need to position adorning Part in an Adornment.Spot
                  ad.Location = this.ComputeAdornmentLocation(obj);
                }
                part.AddAdornment(this.Name, ad);
                return;  // success
              }
            }
          }
        }
      }
      // Every failed condition reaches here, so a handle left from an earlier selection or state
      // is removed.
      part.RemoveAdornment(this.Name);  // remove any existing adornment
    }

    [Undocumented]
    public virtual Northwoods.Go.Adornment MakeAdornment(Northwoods.Go.GraphObject rotateObj)
    {
      Northwoods.Go.Adornment ad = null;
      Northwoods.Go.Adornment template = rotateObj.Part.RotateAdornmentTemplate;

      if (template == null)
      {  // if there is no adornment template, just use the archetype handle independently of any specific object
        ad = new Northwoods.Go.Adornment();
        ad.Type = Northwoods.Go.PanelLayouts.PanelLayoutPosition.Instance;
        ad.LocationSpot = Northwoods.Go.Spot.Center;
        var h = this.HandleArchetype;
        if (h != null)
        {
          ad.Add(h.Copy());
        }
      }
      else
      {  // there is an adornment template, equipped to show the rotation handle(s) around whatever it's put on
        // The template is copied, so each adorned part gets its own adornment instance.
        template.FreezeBindings();
        ad = (Northwoods.Go.Adornment) template.Copy();
        if (ad == null) return null;
      }

      ad.AdornedElement = rotateObj;
      return ad;
    }

    /// <summary>
    /// This tool property determines the template for creating the rotate handle on top of the selected node.
    /// </summary>
    public Northwoods.Go.GraphObject HandleArchetype
    {
      get { return this._HandleArchetype; }
      set { this._HandleArchetype = value; }
    }

    /// <summary>
    /// This tool property holds a reference to the handle that must have its tagName matching this tool's name.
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
    /// This tool property references the GraphObject that is to be rotated.
    /// It's normally not necessary to set this property because the RotatingTool sets it
    /// in DoActivate from the handle that was dragged.
    /// But if you don't use the standard tool handle, you will need to set this property
    /// to identify the GraphObject that is supposed to be rotated.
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
    /// This method determines whether the mouse-down event could be the beginning of a rotation,
    /// that is, whether it happened on top of a rotation handle.
    /// </summary>
    public override bool CanStart()
    {
      if (!this.IsEnabled) return false;
      var diagram = this.Diagram;
      if (diagram.IsReadOnly) return false;
      if (!diagram.AllowRotate) return false;
      // The handle test uses FirstInput, the mouse-down point, so a pointer that has already moved
      // off the small handle still starts the rotation.
      if (!diagram.LastInput.Left) return false;  // only left mouse button
      // require first mouse down to be on top of a tool handle (so only happens when there are selected Nodes)
      if (this.FindToolHandleAt(diagram.FirstInput.DocumentPoint, this.Name) == null) return false;
      return true;
    }

    /// <summary>
    /// This method is called when this tool is in the Diagram.CurrentTool property and the mouse-down event has
    /// occurred.
    /// This method starts a transaction for changing the angle of the element
    /// &mdash; see Diagram.StartTransaction.
    /// It also captures the mouse by setting Diagram.IsMouseCaptured to true
    /// and sets IsActive to true.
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
      if (this.AdornedElement == null) return;
      diagram.IsMouseCaptured = true;
      // Set again to false in DoMouseUp and DoCancel.
      diagram.DelaysLayout = true;
      this.StartTransaction(this.Name);
      // Angle, rotation point and location are captured once here. Rotate works from these
      // originals on every move, so errors do not build up across moves.
      this._OriginalAngle = this.AdornedElement.Angle;
      this._RotationPoint = this.ComputeRotationPoint(this.AdornedElement);
      this._OriginalLocation = this.AdornedElement.Part.Location;
      this.IsActive = true;
    }

    /// <summary>
    /// This method is used to calculate the point around which we rotate,
    /// given the GraphObject being rotated.
    /// This corresponds to Part.RotationSpot if that is specific,
    /// or Part.LocationElement.Part.LocationSpot for nodes, or else Spot.Center.
    /// </summary>
    /// <param name="obj">a GraphObject in a Part</param>
    /// <returns>a Point in document coordinates</returns>
    public Northwoods.Go.Point ComputeRotationPoint(Northwoods.Go.GraphObject obj)
    {
      var part = obj.Part;
      var locobj = part.LocationElement;
      // Precedence: a specific RotationSpot, then the LocationSpot when rotating the part or its
      // location element, then the element's center.
      if (part.RotationSpot.IsSpot())
      {
        return obj.GetDocumentPoint(part.RotationSpot);
      }
      else if (obj == part || obj == locobj)
      {
        return locobj.GetDocumentPoint(part.LocationSpot);
      }
      else
      {
        return obj.GetDocumentPoint(Northwoods.Go.Spot.Center);
      }
    }

    /// <summary>
    /// This method is used by UpdateAdornments to compute the location of the rotation handle adornment,
    /// placed at HandleDistance from the element in the direction given by HandleAngle.
    /// </summary>
    internal Northwoods.Go.Point ComputeAdornmentLocation(Northwoods.Go.GraphObject obj)
    {
      var pt = this.RotationPoint;
      if (!pt.IsReal()) pt = this.ComputeRotationPoint(obj);
      var p = obj.GetLocalPoint(pt);  // in local coordinates of the rotatable element
      var ang = this.HandleAngle;
      // HandleAngle -90 becomes 270 (North).
      if (ang < 0) ang += 360;
      else if (ang >= 360) ang -= 360;
      // 100 becomes round(2.22)*45 = 90.
      ang = Math.Round(Math.Round(ang / 45) * 45);  // snap to one of 8 main compass directions
      var dist = this.HandleDistance;
      // Offsets are in the element's unrotated local coordinates, measured from its NaturalBounds
      // edges. An axis left unset keeps the rotation point's coordinate. With Width 100 and dist
      // 50, East gives X = 150.
      if (ang == 0)  // East
        p.X = obj.NaturalBounds.Width + dist;
      else if (ang == 45)  // SouthEast
      {
        p.X = obj.NaturalBounds.Width + dist;
        p.Y = obj.NaturalBounds.Height + dist;
      }
      else if (ang == 90)  // South
        p.Y = obj.NaturalBounds.Height + dist;
      else if (ang == 135)  // SouthWest
      {
        p.X = -dist;
        p.Y = obj.NaturalBounds.Height + dist;
      }
      else if (ang == 180)  // West
        p.X = -dist;
      else if (ang == 225)  // NorthWest
      {
        p.X = -dist;
        p.Y = -dist;
      }
      else if (ang == 270)  // North
        p.Y = -dist;
      else if (ang == 315)  // NorthEast
      {
        p.X = obj.NaturalBounds.Width + dist;
        p.Y = -dist;
      }

      return obj.GetDocumentPoint(p);  // in document coordinates (as if obj.Angle==0 and Scale==1)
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
      this._RotationPoint = new Northwoods.Go.Point(Double.NaN, Double.NaN);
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
      // Optimize runs only when the stop succeeded and there is a transaction to undo.
      if (because && diagram.UndoManager.TransactionToUndo != null)
      {
        diagram.UndoManager.TransactionToUndo.Optimize();
      }
      return because;
    }

    /// <summary>
    /// This method is called when this tool is in the Diagram.CurrentTool property and something else happened that
    /// requires this tool to stop.
    /// This implementation restores the previous value of the element's Angle and stops this tool.
    /// </summary>
    public override void DoCancel()
    {
      this.Diagram.DelaysLayout = false;
      // With OriginalAngle the rotation delta is 0, so Rotate also puts the location back where it
      // started.
      this.Rotate(this.OriginalAngle);
      this.StopTool();
    }

    /// <summary>
    /// This method is called with every mouse-move event, when this tool is in the Diagram.CurrentTool property,
    /// in order to perform the rotate.
    /// It just calls ComputeRotate to determine the new angle of the selected object.
    /// </summary>
    public override void DoMouseMove()
    {
      var diagram = this.Diagram;
      if (this.IsActive)
      {
        var newangle = this.ComputeRotate(diagram.LastInput.DocumentPoint);
        this.Rotate(newangle);
      }
    }

    /// <summary>
    /// This method is called by mouse-up events to finish the previously started rotate.
    /// </summary>
    public override void DoMouseUp()
    {
      var diagram = this.Diagram;
      if (this.IsActive)
      {
        diagram.DelaysLayout = false;
        var newangle = this.ComputeRotate(diagram.LastInput.DocumentPoint);
        this.Rotate(newangle);
        diagram.InvalidateDocumentBounds();
        // A non-null TransactionResult marks the drag as successful. The event receives the
        // starting angle so handlers can compare old and new.
        this.TransactionResult = this.Name;  // success
        // Handlers receive the starting angle in this call.
        diagram.RaisePartRotated(this.AdornedElement, this.OriginalAngle);
      }
      this.StopTool();
    }

    /// <summary>
    /// This method is used to update the AdornedObject's rotation angle,
    /// in the `Diagram.currentTransaction`,
    /// given a desired new angle.
    /// </summary>
    /// <param name="newangle">the desired new angle, in degrees</param>
    public virtual void Rotate(double newangle)
    {
      var obj = this.AdornedElement;
      if (obj == null) return;
      obj.Angle = newangle;

      var n = obj.Part;
      // Bounds are made current before the location and rotate elements are read.
      n.EnsureBounds();
      var locobj = n.LocationElement;
      var rotobj = n.RotateElement;
      // Location moves only if the location element turns with the rotated element. Otherwise
      // rotation leaves it unaffected.
      if (locobj == rotobj || locobj.IsContainedBy(rotobj))
      {  // adjust node.Location so that locobj stays in the same place
        // Start from the original location rather than the current one, so each call is absolute.
        // Example: location (100,0), rotation point (50,0), delta 180: subtract gives (50,0),
        // rotate gives (-50,0), add gives (0,0).
        var newLoc = this._OriginalLocation;
        newLoc = newLoc.Subtract(this.RotationPoint);
        newLoc = newLoc.Rotate(newangle - this.OriginalAngle);
        newLoc = newLoc.Add(this.RotationPoint);
        n.Location = newLoc;
      }
      // Applies the change now so the drag shows without delay.
      this.Diagram.Immediate();
    }

    /// <summary>
    /// Compute the actual angle of the rotated Part, given the current point in document coordinates.
    /// </summary>
    /// <param name="newPoint">the mouse point, in document coordinates</param>
    public virtual double ComputeRotate(Northwoods.Go.Point newPoint)
    {
      // Subtracting HandleAngle makes a handle at any compass position yield the element's angle.
      // Subtracting the panel's document angle makes the result relative to the containing panel.
      var angle = this.RotationPoint.Direction(newPoint) - this.HandleAngle;
      var panel = this.AdornedElement.Panel;
      if (panel != null)
        angle -= panel.GetDocumentAngle();
      if (angle >= 360)
        angle -= 360;
      if (angle < 0)
        angle += 360;
      // the operation of this tool can be modified along with several properties
      var m = Math.Min(Math.Abs(this.SnapAngleMultiple), 180);  // degrees
      // The epsilon is clamped to at most m/2 so the snap windows of adjacent multiples never
      // overlap. A zero m or e turns snapping off.
      var e = Math.Min(Math.Abs(this.SnapAngleEpsilon), m / 2);  // degrees
      if (!this.Diagram.LastInput.Shift && m > 0 && e > 0)
      {  // [Shift] key disables the snapping
        // With m=45 and e=2, 46 snaps to 45, 44 snaps up to 45, and 10 stays 10.
        if (angle % m < e)
          angle = Math.Floor(angle / m) * m;
        else if ((angle % m) > (m - e))  // beyond last increment, must round up
          angle = (Math.Floor(angle / m) + 1) * m;
      }
      // Rounding up can give 360, which wraps to 0.
      if (angle >= 360)
        angle -= 360;
      else if (angle < 0)
        angle += 360;
      return angle;
    }

    /// <summary>
    /// Gets or sets the angle to which the angle to rotate is supposed to "snap".
    /// The default value is 45.
    /// </summary>
    public double SnapAngleMultiple
    {
      get { return this._SnapAngleMultiple; }
      set { this._SnapAngleMultiple = value; }
    }

    /// <summary>
    /// Gets or sets the epsilon within which the angle of the rotate is considered to be equal to the snapped angle.
    /// The default value is 2.
    /// </summary>
    public double SnapAngleEpsilon
    {
      get { return this._SnapAngleEpsilon; }
      set { this._SnapAngleEpsilon = value; }
    }

    /// <summary>
    /// This read-only property is the angle that the object had when the tool started rotating it.
    /// </summary>
    public double OriginalAngle
    {
      get { return this._OriginalAngle; }
    }

    /// <summary>
    /// Gets or sets the <see cref="Point"/> in document coordinates around which to rotate an object.
    /// </summary>
    /// <remarks>
    /// Defaults to Part.RotationSpot unless Part.RotationSpot not specifically defined,
    /// for nodes and simple parts other than links,
    /// in which case the Part.LocationSpot is used,
    /// or else Spot.Center.
    /// </remarks>
    public Northwoods.Go.Point RotationPoint
    {
      get { return this._RotationPoint; }
      set
      {
        if (this._RotationPoint != value)
        {
          this._RotationPoint = value;
        }
      }
    }

    /// <summary>
    /// This is an internal, undocumented, rarely used property that determines
    /// the angle of the handle relative to the adorned object.
    /// </summary>
    public double HandleAngle
    {
      get
      {
        return this._HandleAngle;
      }
      set
      {
        this._HandleAngle = value;
      }
    }

    /// <summary>
    /// This is an internal, undocumented, rarely used property that determines
    /// the distance of the rotation handle from the adorned object.
    /// </summary>
    public double HandleDistance
    {
      get
      {
        return this._HandleDistance;
      }
      set
      {
        this._HandleDistance = value;
      }
    }
  }
}
