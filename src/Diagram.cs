using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
  public partial class Diagram : IDiagram, Northwoods.Go.Tools.IHasContextMenu, Northwoods.Go.Tools.IHasToolTip
  {
    ///<summary>
    /// Private.
    ///</summary>
    private void _SetupLayers()
    {
      // setup some standard layers:
      //   "Grid" layer is always first, "Tool" layer is always last
      int pos = 0;
      // Each layer is inserted at the next index, so this order is the z-order: Grid lowest, Tool
      // highest, the default layer between Background and Foreground.
      Layer layer;
      layer = new Layer()
      {
        Name = "Grid",
        AllowSelect = false,
        Pickable = false,
        IsTemporary = true,
        IsInDocumentBounds = false
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "ViewportBackground",
        IsViewportAligned = true,
        IsTemporary = true,
        IsInDocumentBounds = false
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "Background"
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "" // this is the default layer: it should be between "Background" and "Foreground"
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "Foreground"
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "ViewportForeground",
        IsViewportAligned = true,
        IsTemporary = true,
        IsInDocumentBounds = false
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "Adornment",
        IsTemporary = true,
        IsInDocumentBounds = false
      };
      this.AddLayerAt(layer, pos++);
      layer = new Layer()
      {
        Name = "Tool",
        IsTemporary = true,
        IsInDocumentBounds = true
      };
      this.AddLayerAt(layer, pos++);
    }

    private Panel _SetupBackgroundGrid()
    {
      // Three line sets per axis at intervals 1, 5 and 10, each coarser one drawn on top of the
      // finer.
      Panel g = new Panel(PanelLayoutGrid.Instance)
      {
        Name = "GRID"
      };
      Shape s;
      s = new Shape("LineH")
      {
        Stroke = (Brush)"lightgray",
        StrokeWidth = 0.5,
        Interval = 1
      };
      g.Add(s);
      s = new Shape("LineH")
      {
        Stroke = (Brush)"gray",
        StrokeWidth = 0.5,
        Interval = 5
      };
      g.Add(s);
      s = new Shape("LineH")
      {
        Stroke = (Brush)"gray",
        StrokeWidth = 1,
        Interval = 10
      };
      g.Add(s);
      Shape s2;
      s2 = new Shape("LineV")
      {
        Stroke = (Brush)"lightgray",
        StrokeWidth = 0.5,
        Interval = 1
      };
      g.Add(s2);
      s2 = new Shape("LineV")
      {
        Stroke = (Brush)"gray",
        StrokeWidth = 0.5,
        Interval = 5
      };
      g.Add(s2);
      s2 = new Shape("LineV")
      {
        Stroke = (Brush)"gray",
        StrokeWidth = 1,
        Interval = 10
      };
      g.Add(s2);

      Part gp = new Part()
      {
        LayerName = "Grid",  // goes in the "Grid" layer by itself
        ZOrder = 0,
        IsInDocumentBounds = false,
        IsAnimated = false,
        Pickable = false,
        LocationElementName = "GRID"
      };
      gp.Add(g);
      this.Add(gp);
      // The grid part is added so it joins the Grid layer, then dropped from the part manager so
      // it is not treated as a model part.
      this.PartManager.Parts.Remove(gp);
      // Grid is invisible by default
      g.Visible = false;
      return g;
    }

    /// <summary>Gets the actual computed bounds for all of the contents of the diagram.</summary>
    public virtual Rect ComputeBounds()
    {
      // Validate only when needed; ComputeBoundsNoValidate relies on current ActualBounds.
      if (this._InvalidParts.Count > 0) this.ValidateParts();
      return this.ComputeBoundsNoValidate();
    }

    private Rect ComputeBoundsNoValidate()
    {
      // Fixed bounds override content bounds, and padding still applies.
      if (this.FixedBounds.IsReal())
        return this.FixedBounds.Inflate(this._Padding);

      var b = default(Rect);
      var empty = true;

      var layers = this._Layers;
      var lenlayers = layers.Count;
      for (var i = 0; i < lenlayers; i++)
      {
        var L = layers[i];
        if (!L.Visible || !L.IsInDocumentBounds) continue;
        var parts = L._Parts;
        var lenparts = parts.Count;
        for (var j = 0; j < lenparts; j++)
        {
          var p = parts[j];
          // must call isVisible because p.Visible may be true, but p.isVisible() false due to containing group with Visible=false
          if (!p.IsInDocumentBounds || !p.IsVisible()) continue;
          var pb = p.ActualBounds;
          // Parts not yet measured or positioned have NaN bounds and would spoil the union.
          if (!pb.IsReal()) continue;
          if (empty)
          {
            empty = false;
            b = pb;
          }
          else
          {
            b = b.Union(pb);
          }
        }
      }
      // if there are no parts, use an empty Rect at the origin
      if (empty)
      {
        // An empty diagram gives a zero rect at the origin, so the result is only the padding,
        // e.g. padding 5 gives (-5,-5,10,10).
        b = new Rect(0, 0, 0, 0);
      }
      b = b.Inflate(this._Padding);
      return b;
    }

    /// <summary>Compute the union of the bounds of each of the given parts.</summary>
    /// <returns>Returns a Rect with a NaN position when no parts are considered.</returns>
    /// <param name="coll">A mandatory collection of Parts.</param>
    /// <param name="includeLinks">false to only consider Node or Group parts</param>
    public Rect ComputePartsBounds(IEnumerable<Part> coll, bool includeLinks = false)
    {
      Rect b;
      b = default;
      var empty = true;
      foreach (Part p in coll)
      {
        if (!includeLinks && p is Link) continue;
        // Bounds are brought up to date before use because layout may still be pending.
        p.EnsureBounds();
        if (empty)
        {
          empty = false;
          b = p.ActualBounds;
        }
        else
        {
          b = b.Union(p.ActualBounds);
        }
      }
      // NaN position marks "no parts"; callers should test IsReal rather than size.
      if (empty) return new Rect(double.NaN, double.NaN, 0, 0);
      return b;
    }


    private void OnContentAlignmentChanged(bool initial)
    {
      // Before the initial layout a non-initial change does nothing; DoUpdate calls this with
      // initial = true once layout is complete.
      if (!initial && !this._IsInitialLayoutCompleted) return;  // effectively delayed by DoUpdate
      // Setting Scale or Position below can re-enter this method; the flag stops that recursion.
      if (this._IsAligning) return;  // don't call during aligning or it can cause infinite recursion
      if (!this.DocumentBounds.IsReal()) return;
      // ensure the diagram is aligned according to ContentAlignment and other related diagram properties
      // for Middle alignment:
      //   if the diagram point is still at the viewport middle, no need to do a thing; otherwise reposition
      // here we cannot modify .position only when documentBounds or actualBounds or viewportBounds changes
      // because InitialPosition and InitialDocumentSpot and InitialViewportSpot may have changed too.
      // So we have to check every time.

      if (initial)
      {
        var p = this.InitialPosition;
        if (p.IsReal())
        {
          // _IsAligning is cleared before assigning Position so the setter's own alignment and
          // margin logic runs; this path returns before autoscale and content alignment apply.
          this._IsAligning = false;
          this.Position = p;  // applies scrolling margins
          return;
        }
        else
        {
          var dp = default(Point);
          // Map the document spot and the viewport spot to points, then shift the position so they
          // coincide; for a viewport 200 wide with a Center spot and document spot x 50, vp.X = 50
          // - 100 = -50.
          dp = Point.SetSpot(this.DocumentBounds, this.InitialDocumentSpot);
          var vb = this.ViewportBounds;
          var vr = new Rect(0, 0, vb.Width, vb.Height);
          var vp = default(Point);
          vp = Point.SetSpot(vr, this.InitialViewportSpot);
          vp = new Point(dp.X - vp.X, dp.Y - vp.Y);
          this.Position = vp;  // applies scrolling margins
        }
      }  // else non-initial ContentAlignment change

      this._IsAligning = true;
      // if autoScale is in effect, ensure that the Scale is correct
      var AS = this._AutoScale;
      // Initially, InitialAutoScale takes precedence
      if (initial && this._InitialAutoScale != AutoScale.None)
        AS = this._InitialAutoScale;
      // The scale is computed before _SetupPos but assigned after it, so positioning uses the
      // target view size (canvas size / new scale) rather than the current one.
      var scale = (AS != AutoScale.None) ? this._ComputeScaleForStretch(AS) : this.Scale;
      // remember the old diagram position so we can preserve it, because ContentAlignment changes refer to
      // the top-left corner or canvas rather than the viewport
      var lastx = this._Position.X;
      var lasty = this._Position.Y;
      // View size in document units; a 400 px canvas at scale 2 covers 200 units.
      var vw = this._CanvasWidth / scale;
      var vh = this._CanvasHeight / scale;
      // get the updated position
      var align = this._ContentAlignment;
      var initialalign = this._InitialContentAlignment;
      // On the initial pass, when ContentAlignment is not a real spot, InitialContentAlignment is
      // used, and if that is the default it becomes Center.
      if (initial && !align.IsSpot())
      {  // for initial with no specified/non-Spot alignment
        if (initialalign.IsSpot() || initialalign.IsDefault())
        {  // revert to InitialContentAlignment
          align = initialalign.IsDefault() ? Spot.Center : initialalign;
        }
      }
      this._SetupPos(this.DocumentBounds, vw, vh, align, initial);
      // set the diagram's scale
      var oldscale = this.Scale;
      this.Scale = scale;
      this._IsAligning = false;
      this.InvalidateScroll();
      this.UpdateScrollbars(true, false);
      var vb2 = this.ViewportBounds;
      // Rebuilt from the position captured before _SetupPos and the new view size; if it differs
      // from the actual viewport bounds, the change handler is raised explicitly.
      var newvb = new Rect(lastx, lasty, vw, vh);
      // force the new bounds always, because _SetupPos ignores actual changes smaller than a threshold
      if (!vb2.EqualsApprox(newvb))
      {  // call handler like computeViewportBounds() does
        this.OnViewportBoundsChanged(newvb, vb2, oldscale, false);
      }
    }

    /// <summary>
    /// This helper function computes the appropriate scale to use as the initial AutoScale
    /// or from calling ZoomToFit().
    /// </summary>
    /// <remarks>
    /// This accounts for potential visibility of scrollbars.  It also takes into
    /// account MinScale, MaxScale, and the default scale and will not exceed any of them.
    /// If the document is empty or no canvas has been established, this just returns the
    /// default scale.
    /// </remarks>
    /// <param name="policy"></param>
    /// <returns></returns>
    private double _ComputeScaleForStretch(AutoScale policy)
    {
      var defaultscale = this._DefaultScale;
      if (this._Canvas == null) return defaultscale;
      this.EnsureBounds();
      var bounds = this.DocumentBounds;
      if (!bounds.IsReal()) return defaultscale;
      var diagw = bounds.Width;
      var diagh = bounds.Height;
      // Breadths are added back for visible scrollbars so the fit is measured against the full
      // area, as if no scrollbars were shown.
      var viewportWidth = this._CanvasWidth + (this._HasVScroll ? this._ScrollBarBreadth : 0);
      var viewportHeight = this._CanvasHeight + (this._HasHScroll ? this._ScrollBarBreadth : 0);
      // An empty document still has real bounds (padding around a zero rect); a zero width or
      // height makes this ratio infinite, and the clamps below then cap it at the default scale.
      var horizScale = viewportWidth / diagw;
      var vertScale = viewportHeight / diagh;
      var scale = 1.0;
      if (policy == AutoScale.Uniform)
      {
        // uniform scaling -- only shrink to fit if necessary
        scale = Math.Min(vertScale, horizScale);
        // Uniform only shrinks: a small document stays at the default scale instead of being
        // enlarged, then MinScale and MaxScale take precedence.
        if (scale > defaultscale) scale = defaultscale;
        if (scale < this.MinScale) scale = this.MinScale;
        if (scale > this.MaxScale) scale = this.MaxScale;
        return scale;
      }
      else if (policy == AutoScale.UniformToFill)
      {
        // uniform scaling -- ensure whole background is filled
        if (vertScale > horizScale)
        {
          // Fill by the axis that needs more magnification, minus one scrollbar breadth since the
          // other axis will overflow and show a scrollbar.
          scale = (viewportHeight - this._ScrollBarBreadth) / diagh;
        }
        else
        {
          scale = (viewportWidth - this._ScrollBarBreadth) / diagw;
        }
        if (scale > defaultscale) scale = defaultscale;
        if (scale < this.MinScale) scale = this.MinScale;
        if (scale > this.MaxScale) scale = this.MaxScale;
        return scale;
      }
      else  // shouldn't ever happen
      {
        return this.Scale;
      }
    }


    /// <summary>
    /// Try to ensure that all of the content of the diagram is visible without
    /// needing to scroll and that the diagram will be centered in the viewport.
    /// </summary>
    /// <remarks>
    /// To zoom to fit the diagram or a part of it, also consider using
    /// <see cref="ZoomToRect(Rect, AutoScale)"/>.
    /// </remarks>
    public void ZoomToFit()
    {
      // temporarily set scrolling to document
      var oldscroll = this._ScrollMode;
      // _ComputeScaleForStretch and the alignment use document scrolling during the zoom; the mode
      // is put back at the end.
      this._ScrollMode = ScrollMode.Document;
      this.Scale = this._ComputeScaleForStretch(AutoScale.Uniform);
      if (oldscroll != ScrollMode.Document)
      {
        // if not document scrolling center the document
        this.OnContentAlignmentChanged(false);
        this._SetupPos(this.DocumentBounds, this._CanvasWidth / this._Scale, this._CanvasHeight / this._Scale, this._ContentAlignment, false);
      }
      // restore old scroll mode
      this._ScrollMode = oldscroll;
    }

    /// <summary>Modify the <see cref="Scale"/> and <see cref="Position"/> so that the given rectangle fills the viewport.</summary>
    /// <param name="r">a rectangle in document coordinates; a NaN width or height means that only the other dimension is considered.</param>
    /// <param name="scaling">Uniform to show the whole rectangle, UniformToFill to fill the viewport.</param>
    public void ZoomToRect(Rect r, AutoScale scaling = AutoScale.Uniform)
    {
      var rw = r.Width;
      var rh = r.Height;
      // Zero size would divide by zero, and with both dimensions NaN there is nothing to fit.
      if (rw == 0 || rh == 0 || (double.IsNaN(rw) && double.IsNaN(rh))) return;
      var scale = 1.0;
      if (scaling == AutoScale.Uniform || scaling == AutoScale.UniformToFill)
      {
        if (double.IsNaN(rw))
        {
          // A NaN width means fit by height alone: the view height in pixels (doc height * scale)
          // divided by the rect height.
          scale = this.ViewportBounds.Height * this.Scale / rh;
        }
        else if (double.IsNaN(rh))
        {
          scale = this.ViewportBounds.Width * this.Scale / rw;
        }
        else
        {
          var cw = this._CanvasWidth;
          var ch = this._CanvasHeight;
          if (scaling == AutoScale.UniformToFill)
          {
            if (ch / rh > cw / rw)
              scale = (ch - (this._HasHScroll ? this._ScrollBarBreadth : 0)) / rh;
            else
              scale = (cw - (this._HasVScroll ? this._ScrollBarBreadth : 0)) / rw;
          }
          else
          {
            // Any AutoScale other than Uniform or UniformToFill leaves scale at 1.0.
            scale = Math.Min(ch / rh, cw / rw);
          }
        }
      }
      this.Scale = scale;
      // The rect's top-left becomes the position; the rect is not centred in the view.
      this.Position = new Point(r.X, r.Y);
    }

    internal bool IsAligning
    {
      set { this._IsAligning = value; }
      get { return this._IsAligning; }
    }

    /// <summary>Position the viewport so that the given spot in the document is at the given spot in the viewport.</summary>
    /// <param name="documentspot"><see cref="Spot"/> in the document</param>
    /// <param name="viewportspot"><see cref="Spot"/> in the viewport</param>
    public void AlignDocument(Spot documentspot, Spot viewportspot)
    {
      this.EnsureBounds();
      var b = this.DocumentBounds;
      var vb = this.ViewportBounds;
      // Same spot-to-spot alignment as in _SetupPos, but applied unconditionally and through the
      // Position setter.
      this.Position = new Point(
        b.X + (documentspot.X * b.Width + documentspot.OffsetX) - (viewportspot.X * vb.Width - viewportspot.OffsetX),
        b.Y + (documentspot.Y * b.Height + documentspot.OffsetY) - (viewportspot.Y * vb.Height - viewportspot.OffsetY));
    }

    /// <summary>
    /// Remember an element whose position in the viewport is kept when the diagram is repositioned;
    /// null to forget it.
    /// </summary>
    [Undocumented()]
    public void FocusElement(GraphObject obj)
    {
      if (obj != null)
      {
        this._FocusElement = obj;
        // Stored in view coordinates so _SetupPos can restore it after a scale or bounds change.
        this._FocusViewportPoint = this.TransformDocToView(obj.GetDocumentPoint(Spot.TopLeft));
      }
      else
      {
        this._FocusElement = null;
        this._FocusViewportPoint = new Point(double.NaN, double.NaN);
      }
    }

    /// <summary>
    /// Private.
    /// </summary>
    private void _SetupPos(Rect bounds, double viewwidth, double viewheight, Spot contentAlignment, bool initial)
    {
      // starting position to be adjusted below
      var proposal = new Point(this._Position.X, this._Position.Y);
      var dpt = proposal.X;
      var dpl = proposal.Y;
      // reestablish the _FocusElement's position in the viewport
      if (this._FocusElement != null)
      {
        var fp = default(Point);
        fp = this._FocusElement.GetDocumentPoint(Spot.TopLeft);
        // Solve for the position that puts the focus element's top-left back at its remembered
        // view point: view = (doc - pos) * scale, so pos = doc - view / scale.
        dpt = fp.X - (this._FocusViewportPoint.X / this.Scale);
        dpl = fp.Y - (this._FocusViewportPoint.Y / this.Scale);
        // Setting None here means the content-alignment branch below cannot override the
        // focus-preserving position; only the margin clamping still applies.
        contentAlignment = Spot.None;
      }
      if (initial || this.ScrollMode == ScrollMode.Document)
      {
        if (contentAlignment.IsSpot())
        {
          // Only align along an axis where the view is larger than the bounds; otherwise the
          // content overflows and scrolling decides the position.
          if (viewwidth > bounds.Width)  // view is wider than the bounds w/margins
          {
            // Aligns the spot on the bounds with the same spot on the view; X = 0.5 and no offset
            // centres the document, for example bounds.X 0, width 100, view 300 gives dpt = 50 -
            // 150 = -100.
            dpt = bounds.X + (contentAlignment.X * bounds.Width + contentAlignment.OffsetX) -
              (contentAlignment.X * viewwidth - contentAlignment.OffsetX);
          }
          if (viewheight > bounds.Height)
          {
            dpl = bounds.Y + (contentAlignment.Y * bounds.Height + contentAlignment.OffsetY) -
              (contentAlignment.Y * viewheight - contentAlignment.OffsetY);
          }
        }
        // keep the viewport within the bounds plus the scroll margins
        var scrollmargin = this._ScrollMargin;
        var zb = viewwidth - bounds.Width;
        // When the viewport is narrower than the bounds plus both margins, clamp the viewport's
        // centre between the two margin-extended edges; zb is how much wider the view is than the
        // bounds, and when positive it replaces a smaller margin. Example: bounds 0..100, view 40,
        // margins 10: the centre is kept in [-10+20, 110-20] = [10, 90], so dpt lies in [-10, 70].
        if (viewwidth < (bounds.Width + scrollmargin.Left + scrollmargin.Right))
          dpt = Math.Max(
            Math.Min(dpt + (viewwidth / 2), bounds.Right + Math.Max(zb, scrollmargin.Right) - viewwidth / 2),
            bounds.Left - (Math.Max(zb, scrollmargin.Left)) + viewwidth / 2) - viewwidth / 2;
        else if (dpt > bounds.Left) dpt = bounds.Left;
        else if (dpt < bounds.Right - viewwidth) dpt = bounds.Right - viewwidth;
        // the same in vertical plane
        var zb2 = viewheight - bounds.Height;
        if (viewheight < (bounds.Height + scrollmargin.Top + scrollmargin.Bottom))
          dpl = Math.Max(
            Math.Min(dpl + (viewheight / 2), bounds.Bottom + Math.Max(zb2, scrollmargin.Bottom) - viewheight / 2),
            bounds.Top - (Math.Max(zb2, scrollmargin.Top)) + viewheight / 2) - viewheight / 2;
        else if (dpl > bounds.Top) dpl = bounds.Top;
        else if (dpl < bounds.Bottom - viewheight) dpl = bounds.Bottom - viewheight;
      }  // else position was set by user
      // fall back to the padding when the computed position is not finite
      proposal.X = Util.IsFinite(dpt) ? dpt : -this._Padding.Left;
      proposal.Y = Util.IsFinite(dpl) ? dpl : -this._Padding.Top;
      // allow programmers to modify this proposed position
      if (this.PositionComputation != null)
      {
        // PositionComputation gets the last word, after alignment and clamping, so its result is
        // not clamped again.
        var p = this.PositionComputation(this, proposal);
        proposal.X = p.X;
        proposal.Y = p.Y;
      }
      // Record the move before _Position changes so the animation manager has both the old and the
      // new position.
      this._AnimationManager.AddDiagramPos(this._Position, proposal);
      this._Position = new Point(proposal.X, proposal.Y);
      // Viewport bounds are recomputed from the new _Position before layers are notified, so
      // layers see consistent values.
      this.SetViewportBounds();
      this._NotifyLayers();
    }

    /// <summary>Find the topmost Part at the given point, if any.  </summary>
    /// <remarks>
    /// This method does not look in temporary layers; use <see cref="Diagram.FindElementAt"/> to include them.
    /// This method only finds top-level parts.
    /// </remarks>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="selectable">true to only return a Part that <see cref="Part.CanSelect"/></param>
    /// <returns>The topmost <see cref="Part"/>, or null if nothing is there.</returns>
    public Part FindPartAt(Point p, bool selectable = true)
    {
      if (selectable)
      {
        // Temporary layers are skipped, so adornments and tool parts are never returned as parts.
        var e1 = this.FindElementAtNoTemp<Part>(p, (x) => x.Part, (x) => x.CanSelect());
        if (e1 != null) return e1;
      }
      else
      {
        var e1 = this.FindElementAtNoTemp<Part>(p, (x) => x.Part);
        if (e1 != null) return e1;
      }
      return null;
    }

    /// <summary>Find the topmost object at the given <see cref="Point"/>, if any.</summary>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="navig">An optional Func that can navigate to some related object; the function takes and returns a GraphObject (or null).</param>
    /// <param name="pred">optional predicate that objects must conform to; for example, you could provide "(x) => (x is Panel)"); the predicate takes a GraphObject argument.</param>
    /// <returns>The topmost GraphObject that also meets the navigate/predicate criteria, or null if nothing is there.</returns>
    public T FindElementAt<T>(Point p, Func<GraphObject, T> navig = null, Predicate<T> pred = null) where T : GraphObject
    {
      this.ValidateParts();  // make sure layout occurred
      // Layers are searched from last to first, so the topmost layer wins.
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible)
        {
          var found = L.FindElementAt<T>(p, navig, pred);
          if (found != null) return found;
        }
      }
      return null;
    }

    public GraphObject FindElementAt(Point p, Func<GraphObject, GraphObject> navig = null, Predicate<GraphObject> pred = null) => this.FindElementAt<GraphObject>(p, navig, pred);

    // just like findElementAt except does not consider Layers that IsTemporary
    internal T FindElementAtNoTemp<T>(Point p, Func<GraphObject, T> navig = null, Predicate<T> pred = null) where T : GraphObject
    {
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible && !L.IsTemporary)
        {
          var found = L.FindElementAt<T>(p, navig, pred);
          if (found != null) return found;
        }
      }
      return null;
    }

    /// <summary>Find all Parts that are at the given point, if any. </summary>
    /// <remarks>
    /// This method does not look in temporary layers; use <see cref="FindElementsAt"/> to include them.
    /// </remarks>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="selectable">true to only consider Parts that <see cref="Part.CanSelect"/> is true</param>
    /// <param name="coll">a collection object in which to put the results; if not given, use a Set.</param>
    /// <returns>The collection that was passed in or a Set.</returns>
    public S FindPartsAt<T, S>(Point p, bool selectable = true, S coll = null) where T : Part where S : class, System.Collections.Generic.ICollection<T>
    {
      var pred = default(System.Predicate<Part>);
      if (selectable) pred = (part) => part != null && part.CanSelect();
      return this.FindElementsAtNoTemp<T, S>(p, (x) => x.Part as T, pred, coll);
    }

    /// <summary>Finds all Parts that are at the given point, if any.</summary>
    /// <remarks>
    /// This method does not look in temporary layers; use <see cref="FindElementsAt"/> to include them.
    /// </remarks>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="selectable">true to only consider Parts that <see cref="Part.CanSelect"/> is true</param>
    /// <param name="coll">a collection object in which to put the results; if not given, use a Set.</param>
    /// <returns>The collection that was passed in or a Set.</returns>
    public System.Collections.Generic.ICollection<Part> FindPartsAt(Point p, bool selectable = true, System.Collections.Generic.ICollection<Part> coll = null) => this.FindPartsAt<Part, System.Collections.Generic.ICollection<Part>>(p, selectable, coll);

    // just like findElementsAt except does not consider Layers that IsTemporary
    internal S FindElementsAtNoTemp<T, S>(Point p, Func<GraphObject, T> navig, Predicate<T> pred, S coll) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      // If S is not a type HashSet<T> can convert to, the as cast yields null.
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible && !L.IsTemporary)
        {
          L.FindElementsAt<T, S>(p, navig, pred, coll);
        }
      }
      return coll;
    }

    /// <summary>Find all objects that are at the given <see cref="Point"/>, if any. </summary>
    /// <remarks>
    /// You may use this function to finds all GraphObjects at a given point,
    /// </remarks>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="navig">An optional Func that can navigate to some related object; the function takes and returns a GraphObject (or null).</param>
    /// <param name="pred">An optional predicate that objects must conform to; for example, you could provide "(x) => (x is Panel)"); the predicate takes a GraphObject argument.</param>
    /// <param name="coll">a collection object in which to put the results; if not given, use a Set.</param>
    /// <returns>The collection that was passed in or a Set.</returns>
    public S FindElementsAt<T, S>(Point p, Func<GraphObject, T> navig = null, Predicate<T> pred = null, S coll = null) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible)
          L.FindElementsAt<T, S>(p, navig, pred, coll);
      }
      return coll;
    }

    public System.Collections.Generic.ICollection<GraphObject> FindElementsAt(Point p, Func<GraphObject, GraphObject> navig = null, Predicate<GraphObject> pred = null, System.Collections.Generic.ICollection<GraphObject> coll = null) => this.FindElementsAt<GraphObject, System.Collections.Generic.ICollection<GraphObject>>(p, navig, pred, coll);

    /// <summary>Find all Parts whose actual bounds are within a given Rect.</summary>
    /// <param name="r">the Rect, in real document coordinates; not view coordinates.</param>
    /// <param name="partialInclusion">true if a Part only has to intersect with the given rectangle; false if a Part must be completely inside.</param>
    /// <param name="selectable">true to only consider Parts that <see cref="Part.CanSelect"/> is true</param>
    /// <param name="coll">a collection object in which to put the results.</param>
    public S FindPartsIn<T, S>(Rect r, bool partialInclusion = false, bool selectable = true, S coll = null) where T : Part where S : class, System.Collections.Generic.ICollection<T>
      => this.FindElementsInNoTemp<T, S>(r, null,
        (T part) => (part != null && (!selectable || part.CanSelect())),
        partialInclusion, coll);

    public System.Collections.Generic.ICollection<Part> FindPartsIn(Rect r, bool partialInclusion = false, bool selectable = true, System.Collections.Generic.ICollection<Part> coll = null) => this.FindPartsIn<Part, System.Collections.Generic.ICollection<Part>>(r, partialInclusion, selectable, coll);

    /// <summary>Visit objects that are within a given Rect and meet other criteria.</summary>
    /// <param name="r">the Rect, in real document coordinates; not view coordinates.</param>
    /// <param name="navig">An optional Func that can navigate to some related object; the function takes and returns a GraphObject (or null).</param>
    /// <param name="pred">An optional predicate that objects must conform to; for example, you could provide "(x) => (x is Panel)"); the predicate takes a GraphObject argument.</param>
    /// <param name="partialInclusion">true if an object only has to intersect with the given rectangle; false if a object must be completely inside.</param>
    /// <param name="coll">a collection object in which to put the results.</param>
    public S FindElementsIn<T, S>(Rect r, Func<GraphObject, T> navig = null, Predicate<T> pred = null, bool partialInclusion = false, S coll = null) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible)
        {
          L.FindElementsIn<T, S>(r, navig, pred, partialInclusion, coll);
        }
      }
      return coll;
    }

    public System.Collections.Generic.ICollection<GraphObject> FindElementsIn(Rect r, Func<GraphObject, GraphObject> navig = null, Predicate<GraphObject> pred = null, bool partialInclusion = false, ICollection<GraphObject> coll = null) => this.FindElementsIn<GraphObject, System.Collections.Generic.ICollection<GraphObject>>(r, navig, pred, partialInclusion, coll);

    internal S FindElementsIn2<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, Predicate<T> extraPred, bool inView, S coll = null) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible)
        {
          L.FindElementsIn2<T, S>(r, navig, pred, partialInclusion, coll, extraPred, inView);
        }
      }
      return coll;
    }
    internal S FindElementsInNoTemp<T, S>(Rect r, Func<GraphObject, T> navig = null, Predicate<T> pred = null, bool partialInclusion = false, S coll = null) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible && !L.IsTemporary)
        {
          L.FindElementsIn<T, S>(r, navig, pred, partialInclusion, coll);
        }
      }
      return coll;
    }

    /// <summary>Find all parts near a given Point.</summary>
    /// <remarks>
    /// This finds all Parts nearby the given point whose <b>visual elements</b>'
    /// positions with respect to their <b>parent's coordinate system</b> are within
    /// the specified distance from the point.
    /// <para>
    /// A distant Part may return true to <see cref="Part.ActualBounds"/>.containsPoint(p),
    /// perhaps because it is relatively large, but its visual elements might not be near at all.
    /// Conversely this method will find Parts with narrow lines that are near the point
    /// but not within the ActualBounds.
    /// </para>
    /// </remarks>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="dist">The distance, a floating-point number of device-independent pixels.</param>
    /// <param name="partialInclusion">true if an object only has be close to the middle of the given circle radius; false if a object must be completely within the circle's area.</param>
    /// <param name="selectable">true to only consider Parts that <see cref="Part.CanSelect"/> is true</param>
    /// <param name="coll">a collection object in which to put the results; if not given, use a Set.</param>
    public S FindPartsNear<T, S>(Point p, double dist, bool partialInclusion = true, bool selectable = true, S coll = null) where T : Part where S : class, System.Collections.Generic.ICollection<T>
      => this.FindElementsNearNoTemp<T, S>(p, dist, null, (T part) => (part != null && (!selectable || part.CanSelect())), partialInclusion, coll);

    public System.Collections.Generic.ICollection<Part> FindPartsNear(Point p, double dist, bool partialInclusion = true, bool selectable = true, ICollection<Part> coll = null) => this.FindPartsNear<Part, System.Collections.Generic.ICollection<Part>>(p, dist, partialInclusion, selectable, coll);

    /// <summary>Find objects near a given Point and meeting other criteria.</summary>
    /// <remarks>
    /// This finds all objects nearby the given point whose <b>visual elements</b>'
    /// positions with respect to their <b>parent's coordinate system</b> are within
    /// the specified distance from the point.
    /// <para>
    /// A distant object may return true to <see cref="GraphObject.ActualBounds"/>.containsPoint(p),
    /// perhaps because it is relatively large, but its visual elements might not be near at all.
    /// Conversely this method will find objects with narrow lines that are near the point
    /// but not within the ActualBounds.
    /// </para>
    /// </remarks>
    /// <param name="p">a document point in real document coordinates; not view point coordinates!</param>
    /// <param name="dist">The distance, a floating-point number of device-independent pixels.</param>
    /// <param name="navig">An optional Func that can navigate to some related object; the function takes and returns a GraphObject (or null).</param>
    /// <param name="pred">An optional predicate that objects must conform to; for example, you could provide "(x) => (x is Panel)"); the predicate takes a GraphObject argument.</param>
    /// <param name="partialInclusion">true if an object only has be close to the middle of the given circle radius; false if a object must be completely within the circle's area.</param>
    /// <param name="coll">a collection object in which to put the results; if not given, use a Set.</param>
    public S FindElementsNear<T, S>(Point p, double dist, Func<GraphObject, T> navig = null, Predicate<T> pred = null, bool partialInclusion = true, S coll = null) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible)
        {
          L.FindElementsNear<T, S>(p, dist, navig, pred, partialInclusion, coll);
        }
      }
      return coll;
    }

    public System.Collections.Generic.ICollection<GraphObject> FindElementsNear(Point p, double dist, Func<GraphObject, GraphObject> navig = null, Predicate<GraphObject> pred = null, bool partialInclusion = true, ICollection<GraphObject> coll = null) => this.FindElementsNear<GraphObject, System.Collections.Generic.ICollection<GraphObject>>(p, dist, navig, pred, partialInclusion, coll);

    internal S FindElementsNearNoTemp<T, S>(Point p, double dist, Func<GraphObject, T> navig = null, Predicate<T> pred = null, bool partialInclusion = true, S coll = null) where T : GraphObject where S : class, System.Collections.Generic.ICollection<T>
    {
      if (coll == null) coll = new HashSet<T>() as S;
      this.ValidateParts();  // make sure layout occurred
      for (var i = this._Layers.Count - 1; i >= 0; i--)
      {
        var L = this._Layers[i];
        if (L.Visible && !L.IsTemporary)
        {
          L.FindElementsNear<T, S>(p, dist, navig, pred, partialInclusion, coll);
        }
      }
      return coll;
    }

    /// <summary>
    /// Request that the diagram will update its bounds within the next frame.
    /// </summary>
    [Undocumented()]
    public void InvalidateDocumentBounds()
    {
      // Repeated calls before the update runs collapse into one request.
      if (this._InvalidDocBounds) return;
      this._InvalidDocBounds = true;
      // alwaysQueueUpdate is true, so a request made during an update is still queued.
      this.RequestUpdate(true);
    }

    /// <summary>Update the diagram.</summary>
    internal void UpdateBounds()
    {
      if (!this._IsUpdating) this.ValidateParts();
      this.EnsureBounds();
    }

    /// <summary>
    /// Redraw the diagram.
    /// </summary>
    /// <remarks>
    /// This does nothing while the diagram is aligning or updating.
    /// If you change the position or size of some Part, you should not call this method,
    /// but rather, call <see cref="InvalidateDocumentBounds"/>.
    /// </remarks>
    [Undocumented()]
    public virtual void Redraw()
    {
      // Drawing during aligning or updating would show half-updated state; those paths draw at
      // their end.
      if (this._IsAligning || this._IsUpdating) return;
      this.InvalidateDraw();
      this.InvalidateScroll();
      this.Immediate();
    }

    /// <summary>
    /// Redraw the visible part of the diagram.
    /// </summary>
    private void _RedrawLater()
    {
      // Clearing the temporary ratio lets the next draw use the current pixel ratio.
      this._TempPixelRatio = null;
      this.InvalidateDraw();
    }

    internal void RedrawLater()
    {
      // Bursts of calls within 300 ms become one redraw.
      Util.Debounce(this._RedrawLater, 300, this);
    }

    /// <summary>
    /// Private.
    /// </summary>
    internal void ResizeLater()
    {
      Util.Debounce(this.MaybeResize, 250, this);
    }

    internal bool IsUpdateRequested()
    {
      return this._UpdateQueued;
    }

    /// <summary>
    /// Prevent the diagram from drawing while loading nodes and links by setting IsInitialLayoutCompleted = false.
    /// </summary>
    /// <param name="func"></param>
    /// <remarks>Updates are suppressed until the given function is called after a short delay;
    /// if no function is given, updates stay suppressed.
    /// </remarks>
    public void DelayInitialization(System.Action<Diagram> func)
    {
      var AM = AnimationManager;
      var ANON = AM.IsEnabled;
      AM.StopAnimation();
      AM.IsEnabled = false;
      this.Immediate();
      // Clearing this makes the next DoUpdate repeat the initial layout, autoscale and alignment.
      this._IsInitialLayoutCompleted = false;
      this._SavedPosition = new Point(double.NaN, double.NaN);
      AM.IsEnabled = ANON;

      // Suppress updates until func runs; with no func, they stay suppressed until _IsUpdating is
      // cleared elsewhere.
      this._IsUpdating = true;
      // Automatic animation for the model is prepared just before func runs, so func's changes can
      // be animated.
      if (func != null) Util.SetTimeout(() => { this._IsUpdating = false; AM.PrepareAutomaticAnimation("Model"); func(this); }, 1, this);
    }

    /// <summary>
    /// Queue an update for all Parts, Links, and Layers in this diagram to occur before (re)drawing the <see cref="Canvas"/>.
    /// </summary>
    /// <param name="alwaysQueueUpdate">default is false, meaning that no update is queued while the diagram is already updating</param>
    /// <remarks>You should not call this unless you are just changing temporary (Adornment/Tool/Grid) or
    /// transient (Background/ViewportBackground/ViewportForeground) objects in the diagram,
    /// or are modifying top-level Parts in some way that doesn't need or isn't detected as an invalidation
    /// but should trigger a "doUpdate".
    /// To invalidate an existing Part, call <see cref="Part.InvalidateLayout"/>.
    /// To invalidate a Layout, call <see cref="Layout.Invalidate"/>.
    /// To invalidate the diagram's bounds or just request a redraw of existing parts, call <see cref="Diagram.InvalidateDocumentBounds"/>.
    /// To invalidate the viewport because its size has changed, call <see cref="Diagram.ResizeLater"/>.
    ///
    /// The operation happens in the next animation frame.
    /// </remarks>
    public virtual void RequestUpdate(bool alwaysQueueUpdate = false)
    {
      // Only one frame request is outstanding at a time; DoUpdate clears the flag.
      if (this._UpdateQueued) return;  // already waiting
      if (this._IsAligning || (!alwaysQueueUpdate && this._IsUpdating)) return;
      this._UpdateQueued = true;
      // The flag is checked again because a direct DoUpdate may have already done the work.
      this.RequestFrame(() => { if (!this._UpdateQueued) return; this.Immediate(); });
    }

    ///<summary>
    /// Private.
    ///</summary>
    [Undocumented()]
    public void MaybeUpdate()
    {
      // on the first update, only update if someone has asked for an update
      if (this._FirstUpdate && !this._UpdateQueued) return;
      if (this._FirstUpdate) this._FirstUpdate = false;
      this.DoUpdate();
    }

    /// <summary>
    /// Private.
    /// </summary>
    internal void UpdateScrollbars(bool validateparts, bool align)
    {
      // Scrollbars are not updated while the default animation runs, since the viewport moves each
      // frame.
      if (this.AnimationManager.DefaultAnimation.IsAnimating) return;
      if (!this._IsAligning && this._InvalidScrollBars)  // don't call ValidateParts/OnContentAlignmentChanged if UpdateScroll returned a change
      {
        // Only when UpdateScroll reports no change do validation and alignment follow.
        if (!this.UpdateScroll())
        {
          if (validateparts) this.ValidateParts();
          if (align) this.OnContentAlignmentChanged(false);
        }
      }
    }

    /// <summary>
    /// Update all of the state of this diagram, unless this method is already executing,
    /// to redraw the contents of this diagram's <see cref="Canvas"/>.
    /// </summary>
    /// <remarks>
    /// This does nothing if there is neither a canvas nor a real view size.
    /// It validates parts, performs layouts, updates the bounds and scrollbars,
    /// and draws unless <paramref name="avoidDraw"/> is true.
    /// </remarks>
    [Undocumented()]
    public void DoUpdate(bool avoidDraw = false)
    {
      // DoUpdate is not reentrant; calls made during an update return at once.
      if (this._IsUpdating) return;
      this._UpdateQueued = false;
      // With no canvas and no real view size, nothing can be measured or drawn.
      if (this._Canvas == null && !this._ViewSize.IsReal()) return;
      this._FirstUpdate = false;
      this._IsUpdating = true;
      var AM = this.AnimationManager;
      // remeasure all invalidated Pictures
      var invals = this._PicturesToInvalidate;
      if (!AM.IsAnimating && invals.Count > 0)
      {
        var lenpics = invals.Count;
        for (var iip = 0; iip < lenpics; iip++)
        {
          var p = invals[iip];
          // The flag is cleared first so InvalidateMeasure registers the picture again.
          p.InvalidMeasure = false;
          p.InvalidateMeasure();
        }
        invals.Clear();
      }
      // recompute link path of all invalidated LinkBundles
      var invalLbs = this._InvalidLinkBundles;
      if (invalLbs.Count > 0)
      {
        foreach (var lb in invalLbs)
        {
          lb.Validate();
        }
        invalLbs.Clear();
      }
      // analysis phase
      var oldvalidation = false;
      var oldskipsundo = false;
      // During animation, changes made by validation are kept out of the undo manager.
      if (AM.DefaultAnimation.IsAnimating)
      {
        oldvalidation = true;  // ignore side-effects during animations
        oldskipsundo = this.SkipsUndoManager;
        this.SkipsUndoManager = true;
      }
      // Scrollbars are synced first without validating; parts are validated right after.
      this.UpdateScrollbars(false, true);  // We will ValidateParts later, which may change things
      // setup grid if it isn't done yet
      if (this._Grid != null)
      {
        // The grid is rebuilt only when it goes from hidden to visible.
        if (this._Grid.Visible && !this._GridWasVisible)
        {
          this._UpdateBackgroundGrid();
          this._GridWasVisible = true;
        }
        if (!this._Grid.Visible && this._GridWasVisible)
        {
          this._GridWasVisible = false;
        }
      }
      this.ValidateParts();
      var initiallayout = false;
      if (!this._IsInitialLayoutCompleted || this._AnyLayoutInvalid)
      {
        if (!this._IsInitialLayoutCompleted)
        {
          // The initial layout runs inside a transaction, committed after alignment below.
          this.StartTransaction("Initial Layout");
          if (!AM.IsEnabled) AM.StopAnimation();
          this.UpdateAllLayouts(false);
        }
        else
        {
          // Non-realtime layouts run only when requested.
          this.UpdateAllLayouts(!this._DoNonRealtimeLayouts);
        }
        initiallayout = true;
      }
      this._DoNonRealtimeLayouts = false;
      // Layouts may move parts, so they are validated again before bounds.
      this.ValidateParts();
      if (!this._SkipsBoundsUpdates)
        this.UpdateBounds();
      // update scrollbars again if our initial layout changed the visible size
      this.UpdateScrollbars(true, false);
      // do initial alignment and commit;
      // this happens after all bounds have been computed and contents have been laid out.
      var committransaction = false;
      if (initiallayout)
      {
        // If the viewport changed during layout callbacks, the scrollbars must follow.
        var oldvb = this.ViewportBounds;
        if (!this._IsInitialLayoutCompleted)
        {
          this._IsInitialLayoutCompleted = true;
          committransaction = true;
          if (!this.SkipsUndoManager)
          {
            // Undo history from loading is cleared, and the diagram counts as unmodified from
            // here.
            this.UndoManager.IsPendingClear = true;
          }
          // use isUnmodfied to mean that it has not been modified since the initial layout completed,
          // rather than not modified since loaded
          this.UndoManager.IsPendingUnmodified = true;
          // perform the full behavior:
          this.OnInitialLayoutCompleted();
        }
        this.OnLayoutCompleted();
        if (oldvb != this.ViewportBounds)
        {
          this.UpdateScrollbars(true, false);
        }
      }
      else if (AM._InitialAnimationOngoing && AM._UseInitialPositioning)
      {  // though layouts were already done and made valid
        if (this._InitialAutoScale != AutoScale.None)
        {
          this.Scale = this._ComputeScaleForStretch(this._InitialAutoScale);
        }
        else if (this._AutoScale != AutoScale.None)
        {
          this.Scale = this._ComputeScaleForStretch(this._AutoScale);
        }
        else if (Util.IsFinite(this.InitialScale) && this.InitialScale > 0)
        {
          this.Scale = this.InitialScale;
        }
        this.OnContentAlignmentChanged(true);
      }
      if (initiallayout && committransaction)
      {
        this.CommitTransaction("Initial Layout");
      }
      this.ValidateParts();
      // figure out which Parts are in ViewportBounds and which are near by InViewDistance
      var layers = this._Layers;
      var lenlayers = layers.Count;
      // In-view flags are set after validation, before drawing, so culling uses the final
      // viewport.
      SetInView(layers, lenlayers, this, this.ViewportBounds);
      // drawing phase
      if (!avoidDraw) this.Draw(this._Ctx);
      // Restore the undo flag that was saved while animating.
      if (oldvalidation) this.SkipsUndoManager = oldskipsundo;
      this._IsUpdating = false;
    }

    /// <summary>
    /// Private.
    /// </summary>
    internal bool IsInitialLayoutCompleted
    {
      get { return this._IsInitialLayoutCompleted; }
    }

    /// <summary>
    /// This method is called during the first DoUpdate, after nodes and links are loaded into the model and laid out.
    /// </summary>
    /// <remarks>It applies the initial scale and content alignment, determines which Parts are in view,
    /// raises the InitialLayoutCompleted event, remembers the position and updates the background grid.
    /// </remarks>
    private void OnInitialLayoutCompleted()
    {
      // compute initial autoscale scale
      var oldscale = this._Scale;
      if (this._InitialAutoScale != AutoScale.None)
        this.Scale = this._ComputeScaleForStretch(this._InitialAutoScale);
      else if (this._AutoScale != AutoScale.None)
        this.Scale = this._ComputeScaleForStretch(this._AutoScale);
      else if (Util.IsFinite(this.InitialScale) && this.InitialScale > 0) // caller specified it explicitly
        this.Scale = this.InitialScale;
      // A scale change alters scrollbar need before alignment, so scroll is updated first.
      if (this._Scale != oldscale)
      {
        this.InvalidateScroll();
        this.UpdateScrollbars(true, false);
      }

      this.OnContentAlignmentChanged(true);

      // figure out which Parts are in ViewportBounds and which are near by InViewDistance
      var layers = this._Layers;
      var lenlayers = layers.Count;
      SetInView(layers, lenlayers, this, this.ViewportBounds);
      this.RaiseInitialLayoutCompleted();

      // This saved position records where the view stood after initial alignment.
      this._SavedPosition = this._Position;

      this._UpdateBackgroundGrid();
    }

    /// <summary>
    ///  This method is called at the end of a DoUpdate that performed layouts.
    /// </summary>
    /// <remarks>This raises the <see cref="LayoutCompleted"/> event every time it is called.</remarks>
    private void OnLayoutCompleted()
    {
      this.RaiseLayoutCompleted();
    }

    /// <summary>Private. Queue some Part to have its layout validated.</summary>
    internal void InvalidatePart(Part part)
    {
      this._InvalidParts.Add(part);
    }

    /// <summary>Private. Perform extensive validation of Part containment/membership.</summary>
    internal void ValidateParts()
    {
      if (this._InvalidParts.Count == 0) return;
      // While not updating, an animation that is ticking defers validation; the invalid set is
      // kept and handled by a later call or by DoUpdate, which sets _IsUpdating first.
      if (!this._IsUpdating && this.AnimationManager.IsTicking) return;
      // only loop a limited number of times, in case some Part can't have its invalid state resolved
      const int looplimit = 23;
      for (var i = 0; i < looplimit; i++)
      {
        var validating = this._InvalidParts;
        if (this._InvalidParts.Count == 0) break;  // now no parts are invalid
        // Swap in a fresh set before validating, so parts invalidated during this pass go into the
        // next round instead of changing the set being iterated.
        this._InvalidParts = new HashSet<Part>();  // no need to clear old one, since we no longer reference it
        this.Validate(validating, this._InvalidParts);  // careful!  this might add more to _InvalidParts
        // After 23 rounds any parts still invalid stay queued in _InvalidParts; this only traces,
        // and the method goes on to clear the group flags anyway.
        if (i == (looplimit - 1))
        {
          Trace.Debug("failure to validate parts");
        }
      }  // for
      // Runs after every validation pass, even when parts are left invalid, so every Group's
      // connected-routes flag is cleared once per ValidateParts.
      foreach (var n in this.Nodes)
      {
        if (n is Group g)
        {
          g.HasInvalidatedConnectedRoutes = false;
        }
      }
    }
  }
}
