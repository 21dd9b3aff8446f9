using System;
using System.Diagnostics;

using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Tools;

using static System.Math;

namespace Northwoods.Go
{
  /// <summary>
  /// Hit-testing and measuring depend on the Part that holds this element: a Group gets
  /// member-driven bounds, an Adornment gets bounds driven by the adorned element.
  /// </summary>
  public class Placeholder : GraphObject
  {
    /// <summary>
    /// Extra space around the computed content; it widens the natural bounds in both the Group and
    /// Adornment cases and offsets the measured origin.
    /// </summary>
    private Margin _Padding = Margin.ZeroMargin;

    /// <summary>
    /// Last border rectangle computed for a Group; it starts all-NaN, so ComputeBorder skips the
    /// dragging-tool path until a real rectangle has been saved by a measure.
    /// </summary>
    private Rect _SavedBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);

    public Placeholder() : base() { }

    [Undocumented]
    protected override void CloneProtected(GraphObject c)
    {
      // Copies the base GraphObject state; no Placeholder-specific assignments follow.
      base.CloneProtected(c);
      var copy = (Placeholder)c;
    }

    private protected override bool ContainsProtected(Point p)
    {
      // With no Background there is nothing to hit, so points never count as inside.
      if (this.Background == null) return false;
      Rect bnds = this.NaturalBounds;
      // The test uses local coordinates from 0,0 to the natural width and height, so p must
      // already be in this element's own coordinate space.
      return Rect.Contains(0, 0, bnds.Width, bnds.Height, p.X, p.Y, 0, 0);
    }

    private protected override void MeasureProtected(double width, double height, double minw = 0, double minh = 0)
    {
      // Only Group and Adornment are expected; any other owner is reported through Trace.Error and
      // then measured along the Adornment branch.
      Part part = this.Part;
      if (part == null || (!(part is Group) && !(part is Adornment))) {
        Trace.Error("Placeholder is not inside a Group or Adornment.");
      }
      Group group = part as Group;
      if (group != null) {
        // The border becomes the size of this element and is kept so that a later ComputeBorder
        // during a drag can pass it to the DraggingTool.
        Rect mbrs = this.ComputeBorder();
        this._SavedBounds = mbrs;
        Size minsz = this.MinSize;
        // A finite MinSize can only enlarge the border size, e.g. MinSize 50x50 with a 30x80
        // border gives 50x80; a non-finite MinSize leaves the border size unchanged.
        double mw = double.IsFinite(minsz.Width) ? Max(minsz.Width, mbrs.Width) : mbrs.Width;
        double mh = double.IsFinite(minsz.Height) ? Max(minsz.Height, mbrs.Height) : mbrs.Height;
        this._NaturalBounds.Width = mw;
        this._NaturalBounds.Height = mh;

        // set desired and actual location/size
        _MeasureRect(0, 0, this._NaturalBounds.Width, this._NaturalBounds.Height);

        // The group is moved to follow its members only when at least one member is visible; with
        // none, the loop ends with anyVisibles still false and Location is left alone.
        bool anyVisibles = false;
        foreach (Part p in group.MemberParts) {
          if (p.IsVisible()) {
            anyVisibles = true;
            break;
          }
        }
        var diagram = part.Diagram;
        // Location is not pushed while the group's position is being animated or when the border
        // origin is NaN, e.g. while the saved bounds are still unset.
        if (anyVisibles && diagram != null && !diagram.AnimationManager.IsAnimatingPosition(part) && !double.IsNaN(mbrs.X) && !double.IsNaN(mbrs.Y)) {
          // Picks the point of the border at the group's LocationSpot, e.g. border (10,20,100,50)
          // with a Center spot gives (60,45), with TopLeft gives (10,20).
          var loc = Point.SetSpot(mbrs, group.LocationSpot);
          // Assigning only on a real change avoids setting Location to the value it already has.
          if (loc != group.Location) {
            group.Location = loc;
          }
        }
      } else {
        Adornment adorn = part as Adornment;
        // the Padding affects the natural bounds
        // and is then used to position the adorning element
        double pw = this._Padding.Left + this._Padding.Right;
        // pw and ph are the total horizontal and vertical padding added to the adorned element's
        // size below.
        double ph = this._Padding.Top + this._Padding.Bottom;

        // assume that the placeholder is positioned at the same place as its Adornment
        GraphObject elt = adorn.AdornedElement;

        // The adornment is rotated to the adorned element's angle in document coordinates, so the
        // sizes below can stay in the element's own unrotated frame.
        double ang = elt.GetDocumentAngle();
        adorn.Angle = ang;

        // resize to size of adorned element
        double strokewidth = 0;
        // A Shape's stroke extends past its natural bounds, so its stroke width is added to both
        // dimensions before scaling.
        Shape shape = elt as Shape;
        if (shape != null) {
          strokewidth = shape.StrokeWidth;
        }
        double docscale = elt.GetDocumentScale();
        Rect ebounds = elt.NaturalBounds;
        // Size in document units: e.g. natural 100x40 with stroke 2 at document scale 1.5 gives
        // 153x63, and padding of 5 on each side then makes the natural bounds 163x73.
        double ew = (ebounds.Width + strokewidth) * docscale;
        double eh = (ebounds.Height + strokewidth) * docscale;

        // position the Adornment
        if (adorn.Type != PanelLayoutLink.Instance) {
          // Selection adornments are anchored at the element's top-left, others at the adornment's
          // own LocationSpot; adornments laid out as links are not moved here.
          var opos = adorn.Category == "Selection" ? Spot.TopLeft : adorn.LocationSpot;
          adorn.Location = elt.GetDocumentPoint(opos);
        }
        if (!double.IsNaN(ew) && !double.IsNaN(eh)) {
          // Width and height are replaced while the natural bounds' X and Y are kept.
          this._NaturalBounds = new Rect(this._NaturalBounds.X, this._NaturalBounds.Y,
                                         (ew + pw), (eh + ph));
          // The measured origin is shifted by the negative padding so that the adorned element's
          // area begins at the padding inset, not at this element's corner.
          _MeasureRect(-this._Padding.Left, -this._Padding.Top, this._NaturalBounds.Width, this._NaturalBounds.Height);
          return;
        } else {
          // When the scaled size is NaN, the size falls back to the axis-aligned box that holds
          // the element's four corners in document coordinates.
          elt = adorn.AdornedElement;
          Point tlpos = elt.GetDocumentPoint(Spot.TopLeft);
          Rect abounds = new Rect(tlpos.X, tlpos.Y, 0, 0);
          // Unioning the four corner points also covers a rotated element, whose corners are not
          // aligned with the document axes.
          abounds = abounds.Union(elt.GetDocumentPoint(Spot.BottomRight));
          abounds = abounds.Union(elt.GetDocumentPoint(Spot.TopRight));
          abounds = abounds.Union(elt.GetDocumentPoint(Spot.BottomLeft));
          this._NaturalBounds.Width = (abounds.Width + pw);
          this._NaturalBounds.Height = (abounds.Height + ph);
          _MeasureRect(-this._Padding.Left, -this._Padding.Top, this._NaturalBounds.Width, this._NaturalBounds.Height);
        }
      }
    }

    private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
    {
      // No child layout is needed; the given rectangle becomes the actual bounds as it is.
      ActualBounds = new Rect(fx, fy, fw, fh);
    }

    [Undocumented]
    protected Rect ComputeBorder()
    {
      // identify parent Part this Placeholder belongs to
      var part = this.Part;
      Group group = part as Group;
      // Placeholder bounds are read from the owning Part, so part is dereferenced here without a
      // null check.
      var diagram = part.Diagram;
      Rect memBnds;
      // While a group is being dragged, it can keep the border from the last measure instead of
      // recomputing one from members that are moving; the path is skipped in temporary layers and
      // before any real border was saved.
      if (diagram != null && group != null && !part.Layer.IsTemporary && group.ComputesBoundsAfterDrag && this._SavedBounds.IsReal()) {
        var tool = diagram.ToolManager.FindTool("Dragging") as DraggingTool;
        if (tool != null && tool == diagram.CurrentTool) {
          // A null result from the tool means it supplied no border, and the normal member-based
          // computation below is used.
          Rect? r = tool.ComputeBorder(group, this._SavedBounds);
          if (r != null) return (Rect)r;
        }
      }
      // Member bounds come from ComputeMemberBounds; links are left out whenever the group does
      // not include them, plus links still being measured and links attached to the group itself.
      memBnds = this.ComputeMemberBounds(); // member bounds excluding link geometries
      Margin pl = this._Padding;

      // now we know the member bounds, and can compute the Border rectangle
      if (group != null && !group.IsSubGraphExpanded) {
        // zero (or small) bounds around no-size location (offset by Padding)
        memBnds = new Rect(memBnds.X - pl.Left, memBnds.Y - pl.Top,
                           0, 0);
      } else {
        // Padding grows the member box outward, e.g. members (0,0,100,50) with padding 10 on every
        // side give (-10,-10,120,70); negative padding that would shrink a side below zero is
        // clamped to 0.
        memBnds = new Rect(memBnds.X - pl.Left, memBnds.Y - pl.Top,
                           Max(memBnds.Width + pl.Left + pl.Right, 0), Max(memBnds.Height + pl.Top + pl.Bottom, 0));
      }

      // The group's own location can be forced inside the border, so a location outside the
      // members stretches the rectangle to reach it.
      if (group != null && group.ComputesBoundsIncludingLocation && group.Location.IsReal())
        memBnds = memBnds.Union(part.Location);

      return memBnds;
    }

    [Undocumented]
    protected Rect ComputeMemberBounds()
    {
      // Only groups have members; any other owner yields an empty rectangle at the origin.
      if (!(this.Part is Group)) return new Rect(0, 0, 0, 0);

      Group group = this.Part as Group;
      // Min and max sentinels let the first counted member set all four edges, so the result is
      // the smallest box covering every counted member.
      double minx = double.MaxValue;
      double miny = double.MaxValue;
      double maxx = double.MinValue;
      double maxy = double.MinValue;
      foreach (Part p in group.MemberParts) {
        if (!p.IsVisible()) continue;
        Link l = p as Link;
        // A link is skipped when the group excludes links, when its measure is invalid, or when it
        // connects to the group itself.
        if (l != null && (!group.ComputesBoundsIncludingLinks || l.InvalidMeasure || l.FromNode == group || l.ToNode == group)) continue;

        Rect mbnds = p.ActualBounds;

        // expand bounds based on this member
        if (mbnds.Left < minx) minx = mbnds.Left;
        if (mbnds.Top < miny) miny = mbnds.Top;
        if (mbnds.Right > maxx) maxx = mbnds.Right;
        if (mbnds.Bottom > maxy) maxy = mbnds.Bottom;
      }

      Rect bnds;
      // If nothing was counted, the minimums stay at their sentinels and the result is a zero-size
      // rectangle at the group's location, so an empty or fully hidden group still has a defined
      // origin.
      if (minx == double.MaxValue || miny == double.MaxValue) {
        var grploc = group.Location;
        bnds = new Rect(grploc.X, grploc.Y, 0, 0);
      } else {
        // Edges convert to a rectangle: lefts 0 and 20 with rights 50 and 90 give X 0 and width
        // 90.
        bnds = new Rect(minx, miny, maxx - minx, maxy - miny);
      }
      return bnds;
    }

    public Margin Padding
    {
      get => this._Padding;
      set
      {
        // Setting the same Margin does nothing; a real change raises a change notification and
        // requests a new measure, so the bounds get the new padding.
        var old = this._Padding;
        if (old != value) {
          this._Padding = value;
          RaiseChanged(nameof(this.Padding), old, value);
          this.InvalidateMeasure(false);
        }
      }
    }

    #region misc `this.X` redirects to this.X_method overloads

    /// <summary>
    /// Each overload in this region forwards to a generic helper with Placeholder as the type
    /// argument, so chained configuration calls keep returning a Placeholder; these two bind a list
    /// or sequence of ready-made bindings.
    /// </summary>
    [Undocumented]
    public new Placeholder Bind(params Northwoods.Go.Models.Binding[] bindings) => _Bind<Placeholder>(bindings);
    [Undocumented]
    public new Placeholder Bind(System.Collections.Generic.IEnumerable<Northwoods.Go.Models.Binding> bindings) => _Bind<Placeholder>(bindings);

    /// <summary>
    /// Overloads that take one property name use it as both target and source; they differ only in
    /// whether the conversions are TargetConversion, BackConversion or SimpleConversion delegates.
    /// </summary>
    [Undocumented]
    public new Placeholder Bind(string prop,
                                               Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null)
                                               => _Bind<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder Bind(string prop,
                                               Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                               => _Bind<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder Bind(string prop,
                                               Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null)
                                               => _Bind<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder Bind(string prop,
                                               Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                               => _Bind<Placeholder>(prop, prop, conv, backconv);

    /// <summary>
    /// BindTwoWay variants also let values flow back to the source, using the back conversion when
    /// one is given.
    /// </summary>
    [Undocumented]
    public new Placeholder BindTwoWay(string prop,
                                                     Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null)
                                                     => _BindTwoWay<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder BindTwoWay(string prop,
                                                     Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                     => _BindTwoWay<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder BindTwoWay(string prop,
                                                     Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null)
                                                     => _BindTwoWay<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder BindTwoWay(string prop,
                                                     Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                     => _BindTwoWay<Placeholder>(prop, prop, conv, backconv);

    /// <summary>
    /// BindModel variants bind to the model, passing prop as both target and source names.
    /// </summary>
    [Undocumented]
    public new Placeholder BindModel(string prop,
                                                    Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null)
                                                    => _BindModel<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder BindModel(string prop,
                                                    Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                    => _BindModel<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder BindModel(string prop,
                                                    Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null)
                                                    => _BindModel<Placeholder>(prop, prop, conv, backconv);
    [Undocumented]
    public new Placeholder BindModel(string prop,
                                                    Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                    => _BindModel<Placeholder>(prop, prop, conv, backconv);

    /// <summary>
    /// BindElement variants take their source from another element; elementSrcName names it, and
    /// the default is an empty name.
    /// </summary>
    [Undocumented]
    public new Placeholder BindElement(string prop,
                                                      Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(prop, prop, conv, backconv, elementSrcName);
    [Undocumented]
    public new Placeholder BindElement(string prop,
                                                      Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(prop, prop, conv, backconv, elementSrcName);
    [Undocumented]
    public new Placeholder BindElement(string prop,
                                                      Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(prop, prop, conv, backconv, elementSrcName);
    [Undocumented]
    public new Placeholder BindElement(string prop,
                                                      Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(prop, prop, conv, backconv, elementSrcName);

    // with user-supplied property name for source
    [Undocumented]
    public new Placeholder Bind(string targetprop, string sourceprop,
                                               Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null)
                                               => _Bind<Placeholder>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Same forwarding as above, with separate target and source property names.
    /// </summary>
    [Undocumented]
    public new Placeholder Bind(string targetprop, string sourceprop,
                                               Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                               => _Bind<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder Bind(string targetprop, string sourceprop,
                                               Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null)
                                               => _Bind<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder Bind(string targetprop, string sourceprop,
                                               Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                               => _Bind<Placeholder>(targetprop, sourceprop, conv, backconv);

    /// <summary>
    /// Two-way forms with separate target and source property names, forwarded with both
    /// conversions.
    /// </summary>
    [Undocumented]
    public new Placeholder BindTwoWay(string targetprop, string sourceprop,
                                                     Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null)
                                                     => _BindTwoWay<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder BindTwoWay(string targetprop, string sourceprop,
                                                     Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                     => _BindTwoWay<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder BindTwoWay(string targetprop, string sourceprop,
                                                     Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null)
                                                     => _BindTwoWay<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder BindTwoWay(string targetprop, string sourceprop,
                                                     Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                     => _BindTwoWay<Placeholder>(targetprop, sourceprop, conv, backconv);

    /// <summary>
    /// Model-bound forms with separate target and source property names.
    /// </summary>
    [Undocumented]
    public new Placeholder BindModel(string targetprop, string sourceprop,
                                                    Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null)
                                                    => _BindModel<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder BindModel(string targetprop, string sourceprop,
                                                    Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                    => _BindModel<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder BindModel(string targetprop, string sourceprop,
                                                    Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null)
                                                    => _BindModel<Placeholder>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new Placeholder BindModel(string targetprop, string sourceprop,
                                                    Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv)
                                                    => _BindModel<Placeholder>(targetprop, sourceprop, conv, backconv);

    /// <summary>
    /// Element-bound forms with separate names, still passing elementSrcName through to the helper.
    /// </summary>
    [Undocumented]
    public new Placeholder BindElement(string targetprop, string sourceprop,
                                                      Northwoods.Go.Models.TargetConversion? conv = null, Northwoods.Go.Models.BackConversion? backconv = null, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(targetprop, sourceprop, conv, backconv, elementSrcName);
    [Undocumented]
    public new Placeholder BindElement(string targetprop, string sourceprop,
                                                      Northwoods.Go.Models.TargetConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(targetprop, sourceprop, conv, backconv, elementSrcName);
    [Undocumented]
    public new Placeholder BindElement(string targetprop, string sourceprop,
                                                      Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.BackConversion? backconv = null, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(targetprop, sourceprop, conv, backconv, elementSrcName);
    [Undocumented]
    public new Placeholder BindElement(string targetprop, string sourceprop,
                                                      Northwoods.Go.Models.SimpleConversion? conv, Northwoods.Go.Models.SimpleConversion? backconv, string elementSrcName = "")
                                                      => _BindElement<Placeholder>(targetprop, sourceprop, conv, backconv, elementSrcName);
    /// <summary>
    /// Set, Apply and Trigger forward to their helpers in the same way and return this Placeholder
    /// for chaining.
    /// </summary>
    [Undocumented]
    public new Placeholder Set(string propertyname, object? value)
                                                        => _Set<Placeholder>(propertyname, value);
    /// <summary>
    /// Takes another Placeholder as the source of the settings.
    /// </summary>
    [Undocumented]
    public new Placeholder Set(Placeholder obj)
                                                        => _Set<Placeholder>(obj);
    /// <summary>
    /// Takes a general object of properties to apply.
    /// </summary>
    [Undocumented]
    public new Placeholder Set(object props)
                                                        => _Set<Placeholder>(props);
    /// <summary>
    /// Runs the given action on this Placeholder and returns it.
    /// </summary>
    [Undocumented]
    public new Placeholder Apply(Action<Placeholder> func)
                                                        => _Apply<Placeholder>(func);
    /// <summary>
    /// These Trigger overloads attach animation triggers given as an array or a sequence.
    /// </summary>
    [Undocumented]
    public new Placeholder Trigger(params AnimationTrigger[] triggers)
                                                        => _Trigger<Placeholder>(triggers);
    [Undocumented]
    public new Placeholder Trigger(System.Collections.Generic.IEnumerable<AnimationTrigger> triggers)
                                                        => _Trigger<Placeholder>(triggers);

    /// <summary>
    /// Builds a trigger for one property; the optional tuple can carry duration, render callback
    /// and easing, and the start condition is optional.
    /// </summary>
    [Undocumented]
    public new Placeholder Trigger(string propertyName, (int? duration, Action<Animation>? render, EasingFunction? easing)? animationSettings = null, StartCondition? startCondition = null)
                                                        => _Trigger<Placeholder>(propertyName, animationSettings, startCondition);
    #endregion
  }
}
