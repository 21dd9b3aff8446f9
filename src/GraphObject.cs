using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Northwoods.Go.Tools;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go {

  // various flags kept on a GraphObject
  internal enum Flags : int {
    Visible = (1 << 0),
    Pickable = (1 << 1),
    FromLinkableDuplicates = (1 << 2),
    FromLinkableSelfNode = (1 << 3),
    ToLinkableDuplicates = (1 << 4),
    ToLinkableSelfNode = (1 << 5),
    IsPanelMain = (1 << 6),
    IsActionable = (1 << 7),
    NotInTable = (1 << 8),
    AlreadyShadowed = (1 << 9),
    BindsTwoWay = (1 << 10),
    InvalidTransform = (1 << 11),
    InvalidAllTransforms = (1 << 12),
    InvalidMeasure = (1 << 13),
    InvalidArrange = (1 << 14)
  }

  /// <summary>
  /// GraphObject is the base class for all classes that can appear in a <see cref="Panel"/> or a <see cref="Diagram"/>.
  /// </summary>
  /// <remarks>
  /// This is an abstract class.
  /// <p>
  /// Examples of graph objects are <see cref="Part"/>, <see cref="Shape"/>, <see cref="TextBlock"/>, <see cref="Panel"/>
  /// and many other derivatives, each of which adds more capabilities.
  /// </p>
  /// <p>
  /// A GraphObject can only belong to one <see cref="Panel"/> (<b>GraphObject.Panel</b>).
  /// An object's <see cref="Part"/> (<b>GraphObject.Part</b>) is the first <see cref="Part"/>
  /// found when traversing up the visual tree.
  /// The <see cref="Layer"/> (<b>GraphObject.Layer</b>) and <see cref="Diagram"/> (<b>GraphObject.Diagram</b>)
  /// are those of that <see cref="Part"/>, and may be null if the <see cref="Part"/> is not in a <see cref="Diagram"/>.
  /// </p>
  /// <p>
  /// Graph objects get a chance to measure themselves first,
  /// and then are given a chance to arrange themselves.
  /// See the DesiredSize, Margin, and Stretch properties for related information.
  /// </p>
  /// <p>
  /// Shapes with a <see cref="Shape.StrokeWidth"/> also need to compute how much space is necessary to accommodate the stroke.
  /// </p>
  /// </remarks>
  /// <category>Diagram</category>
  /// <category>Panel</category>
  public abstract class GraphObject : IHasContextMenu, IHasToolTip {
    private string _Name;
    private string _PortId;
    private int _Row;
    private int _Column;
    private Func<GraphObject, RowDefinition, double, double> _RowSpanAllocation;
    private Func<GraphObject, ColumnDefinition, double, double> _ColumnSpanAllocation;
    private string _Cursor;
    private GraphObjectEventHandlers _EventHandlers;
    private protected LinkSettings _LinkSettings;
    internal Point _Position;
    internal Rect _MeasuredBounds;
    internal ReshapingBehavior _ReshapingBehavior;
    internal GraphObjectFlags _Flags;
    internal double _Opacity;
    internal Panel _Panel;
    internal Brush _Background;
    internal Size _DesiredSize;
    internal Size _MinSize;
    internal Size _MaxSize;
    internal Transform _Transform;
    internal Transform _AllTransforms;
    internal Transform _LocalTransform;
    internal double _DocumentScale;
    internal double _Scale;
    internal double _Angle;
    internal Stretch _Stretch;
    internal Margin _Margin;
    internal Rect _ActualBounds;
    internal Rect _NaturalBounds;
    internal Knot _PortInfo;
    internal Spot _Alignment;
    internal Spot _AlignmentFocus;
    internal int _RowSpan;
    internal int _ColumnSpan;
    private protected LinkElementSettings _LinkElementSettings;
    internal List<Binding> _Binds;
    internal double _BindingId;
    internal List<Binding> _Srcbinds;
    internal Rect? _ClipRect;
    internal bool? _ShadowVisible;
    internal Part _Part;
    private Dictionary<string, object> _Properties;
    internal Dictionary<string, AnimationTrigger> _AnimationTriggers;
    private Dictionary<AnimationTrigger, Animation> _RunningTriggers;

    private static readonly Dictionary<Type, GraphObject> _CachedInstances = new Dictionary<Type, GraphObject>();

    #region GraphObject Initialization

    /// <summary>
    /// Normally you should not have to construct any GraphObjects.
    /// </summary>
    public GraphObject() {
      _Flags = Flags.Visible | Flags.Pickable | Flags.InvalidTransform | Flags.InvalidAllTransforms | Flags.InvalidMeasure | Flags.InvalidArrange;
      _Opacity = 1.0;
      _Panel = null;
      _Name = "";
      _Background = null;  // null means no background behind GraphObject
      _Position = new Point(Double.NaN, Double.NaN);
      _DesiredSize = Size.NoSize;
      _MinSize = Size.ZeroSize;
      _MaxSize = Size.InfiniteSize;
      _Transform = new Transform();
      _AllTransforms = new Transform();
      _LocalTransform = null;
      _DocumentScale = 1;
      _Scale = 1;
      _Angle = 0;
      _Stretch = Stretch.Default;
      _Margin = Margin.ZeroMargin;
      _MeasuredBounds = new Rect(Double.NaN, Double.NaN, Double.NaN, Double.NaN);
      _ActualBounds = new Rect(Double.NaN, Double.NaN, Double.NaN, Double.NaN);
      _NaturalBounds = new Rect(0, 0, Double.NaN, Double.NaN);  // undefined Width and Height
      _PortInfo = null;
      _PortId = null;
      _LinkSettings = null;
      _Alignment = Spot.Default;
      _AlignmentFocus = Spot.Default;
      _Row = 0;
      _RowSpan = 1;
      _Column = 0;
      _ColumnSpan = 1;
      _RowSpanAllocation = null;
      _ColumnSpanAllocation = null;
      _LinkElementSettings = null;
      _Cursor = "";
      _EventHandlers = null;
      _Binds = null;
      _BindingId = -1;
      _Srcbinds = null;
      _ClipRect = null;
      _ShadowVisible = null;  // default: determined by Panel.IsShadowed or Part.IsShadowed
      _ReshapingBehavior = ReshapingBehavior.None;
      _Part = null;
      _Properties = null;

      // animations
      _AnimationTriggers = null;
      _RunningTriggers = null;
    }
    #endregion GraphObject Initialization

    #region GraphObject CloneProtected & ApplyProtected
    /// <summary>
    /// This is a virtual method subclasses may override to copy values that it added in addition to what this method copies.
    /// </summary>
    /// <param name="copy"></param>
    /// <remarks>
    /// Overriding methods should include a call to "base.CloneProtected(copy);".
    /// </remarks>
    protected virtual void CloneProtected(GraphObject copy) {
      // The copy keeps every flag but is forced to recompute both transforms, because the
      // _Transform and _AllTransforms it gets below are fresh identity transforms that do not yet
      // match its bounds.
      copy._Flags = _Flags | (Flags.InvalidTransform | Flags.InvalidAllTransforms);
      copy._Panel = null;
      copy._Part = null;
      // MemberwiseClone shares reference fields, so a copy that kept the original's Transform
      // objects would have them mutated in place by the original's layout, and the other way
      // round.
      copy._Transform = new Transform();
      copy._AllTransforms = new Transform();
      copy._DocumentScale = 1;
      // Source bindings and running animation triggers are tied to the original's position in a
      // live diagram, so the copy starts without them and gains its own once it is placed.
      copy._Srcbinds = null;  // reset on copies
      copy._RunningTriggers = null;

      // The knot is connection state for links attached to the original port; a copy has no links
      // yet, so sharing it would mix two ports' link lists.
      copy._PortInfo = null;  // don't copy the "knot"

      if (_LocalTransform != null) copy._LocalTransform = _LocalTransform.Copy();
      else copy._LocalTransform = null;
      // Link settings and event handlers are mutable holders, so each copy gets its own instance;
      // otherwise setting FromSpot or Click on the copy would also change the original.
      if (_LinkSettings != null) copy._LinkSettings = _LinkSettings.Copy();
      if (_EventHandlers != null) copy._EventHandlers = _EventHandlers.Copy();  // autocreated on demand
      if (_LinkElementSettings != null) copy._LinkElementSettings = _LinkElementSettings.Copy();  // autocreated on demand

      // Custom properties are not shared by reference here; Clone copies them one by one through
      // the indexer, which raises change events and builds a separate dictionary.
      copy._Properties = null;  // do not copy custom properties
    }

    /// <summary>
    /// Unlike CloneProtected, this overwrites an existing target with this object's values. Bounds
    /// and measured sizes are carried over but transforms are not, so the target must recompute its
    /// transforms from the copied bounds.
    /// </summary>
    private protected virtual void ApplyProtected(GraphObject target) {
      // These bits forcibly invalidate all transforms.
      target._Flags = _Flags | (Flags.InvalidTransform | Flags.InvalidAllTransforms);
      target._Opacity = _Opacity;
      target._Name = _Name;
      // don't copy _Panel
      target._Background = _Background;
      // The trigger dictionary is shared by reference, so adding a trigger to either object later
      // affects both.
      target._AnimationTriggers = _AnimationTriggers;  // no .Copy()
      // don't copy _DocumentScale, _Srcbinds, or _RunningTriggers
      // don't copy _Part or _PortInfo

      target._Position = _Position;
      target._DesiredSize = _DesiredSize;
      target._MinSize = _MinSize;
      target._MaxSize = _MaxSize;
      if (_LocalTransform != null) target._LocalTransform = _LocalTransform.Copy();
      else target._LocalTransform = null;
      // don't copy _Transform or _AllTransforms
      target._Scale = _Scale;
      target._Angle = _Angle;
      target._Stretch = _Stretch;
      target._Margin = _Margin;
      target._MeasuredBounds = _MeasuredBounds;
      target._ActualBounds = _ActualBounds;
      target._NaturalBounds = _NaturalBounds;

      target._PortId = _PortId;  // strings are immutable
      if (_LinkSettings != null) target._LinkSettings = _LinkSettings.Copy();
      target._Alignment = _Alignment;
      target._AlignmentFocus = _AlignmentFocus;
      target._Row = _Row;
      target._RowSpan = _RowSpan;
      target._Column = _Column;
      target._ColumnSpan = _ColumnSpan;
      target._RowSpanAllocation = _RowSpanAllocation;
      target._ColumnSpanAllocation = _ColumnSpanAllocation;
      if (_LinkElementSettings != null) target._LinkElementSettings = _LinkElementSettings.Copy();
      target._Cursor = _Cursor;
      if (_EventHandlers != null) target._EventHandlers = _EventHandlers.Copy();

      // The bindings list is shared by reference with the target; bindings describe a template,
      // and template panels are frozen once copied, so the list is not expected to change
      // afterwards.
      target._Binds = _Binds;
      target._BindingId = _BindingId;

      // A new dictionary is made so later custom property changes on the target do not show up on
      // this object.
      if (_Properties != null) target._Properties = new Dictionary<string, object>(_Properties);

      if (_ClipRect.HasValue) target._ClipRect = _ClipRect;  // only created on demand
      target._ShadowVisible = _ShadowVisible;
    }

    /// <summary>
    /// Used when a copied element moves to a new owner: the knot and cached Part belong to the old
    /// owner, and the element must be measured again in its new container.
    /// </summary>
    private protected virtual void DisplaceProtected(GraphObject copy) {
      copy._PortInfo = null;  // in case of a copied node's port, reset the "knot"
      copy._Part = null;
      // Passing false also invalidates the containing panel, so the whole chain up to the Part is
      // measured again.
      copy.InvalidateMeasure(false);
    }
    #endregion GraphObject CloneProtected & ApplyProtected

    #region GraphObject Cloneable
    /// <summary>
    /// MemberwiseClone copies all fields, including value-typed bounds and sizes, shallowly;
    /// CloneProtected then detaches or replaces whatever must not be shared.
    /// </summary>
    internal GraphObject Clone() {
      GraphObject copy = (GraphObject)MemberwiseClone();
      CloneProtected(copy);
      // Custom properties go through the indexer so the copy raises its own change notifications
      // and gets a dictionary of its own, not the original's.
      if (_Properties != null) {
        foreach (string key in _Properties.Keys) {
          copy[key] = this[key];
        }
      }
      return copy;
    }

    /// <summary>
    /// Construct a copy of this GraphObject.
    /// </summary>
    /// <returns>A new GraphObject.</returns>
    public virtual GraphObject Copy() {
      return Clone();
    }
    #endregion

    #region Object Overrides
    /// <summary>
    /// Make useful information appear in debugger output windows.
    /// </summary>
    /// <returns></returns>
    [Undocumented]
    public override string ToString() {
      return this.GetType().Name + "#" + this.GetHashCode().ToString();
    }
    #endregion

    #region GraphObject Event Handlers

    private void InitEventHandlers() {
      if (_EventHandlers == null) _EventHandlers = new Northwoods.Go.GraphObjectEventHandlers();
    }
    #endregion GraphObject Event Handlers

    #region GraphObject Internal Link/Node Properties
    private protected virtual void InitLinkSettings() {
      if (_LinkSettings == null) {
        LinkSettings settings = new LinkSettings();
        settings._FromSpot = Spot.None;
        settings._ToSpot = Spot.None;
        settings._FromEndSegmentLength = 10;
        settings._ToEndSegmentLength = 10;
        settings._FromShortLength = 0;
        settings._ToShortLength = 0;
        _LinkSettings = settings;
      }
    }
    #endregion GraphObject Internal Link/Node Properties

    #region GraphObject Events

    // Property Changed events and Transaction Mutation tracking
    internal void RaiseChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null) {
      Part part = this.Part;
      if (part != null) {
        part.RaisePartChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
        // if this object is a registered target of a two-way Binding, also update the source object
        if (obj == this && change == ChangeType.Property && BindsTwoWay) {
          UpdateSourceBindings(part, propertyname);
        }

        Diagram diagram = this.Diagram;
        // Animation triggers fire only for user-visible changes. They are skipped before the first
        // layout, while undo or redo replays values, while the animation manager says to avoid
        // triggers, and while an animation is ticking, because that animation itself sets these
        // properties each frame.
        if (_AnimationTriggers != null && diagram != null &&
          diagram.IsInitialLayoutCompleted &&
          !diagram.UndoManager.IsUndoingRedoing &&
          !diagram.AnimationManager._AvoidTriggers &&
          _AnimationTriggers.TryGetValue(propertyname, out AnimationTrigger trigger) &&
          trigger != null &&
          diagram.AnimationManager.IsEnabled && !diagram.AnimationManager.IsTicking) {
          if (_RunningTriggers == null) _RunningTriggers = new Dictionary<AnimationTrigger, Animation>();
          // Outside any transaction the animation must start now, since no transaction end will
          // come to start it. Inside one it is bundled by default, and the trigger's
          // StartCondition can override either case.
          bool _immediateStart = diagram.UndoManager.TransactionLevel == 0;
          if (trigger.StartCondition == StartCondition.Immediate) _immediateStart = true;
          else if (trigger.StartCondition == StartCondition.Bundled) _immediateStart = false;
          if (_immediateStart) {
            // create & start animation immediately
            var anim = new Animation();
            trigger.ApplySettings(anim);
            // A new change to the same property replaces the animation already running for that
            // trigger, so two animations never fight over one value.
            if (_RunningTriggers.TryGetValue(trigger, out var runningAnim)) {
              runningAnim.Stop();
            }
            _RunningTriggers[trigger] = anim;
            anim._TriggerTarget = this;
            anim._Trigger = trigger;
            anim.Add(this, propertyname, oldval, newval, false);
            anim.Start();
          } else {
            // delegate to AnimationManager to start the animation at the end of the transaction
            diagram.AnimationManager.PrepareAutomaticAnimation("Trigger");
            diagram.AnimationManager.DefaultAnimation.Add(this, propertyname, oldval, newval,
              false);
          }
        }

        // finally, if this changed object is actually a Panel, handle any uplevel binding
        var panel = this as Panel;
        // Uplevel bindings let nested panels bind to data of an outer panel. When the Part itself
        // changes, every nested binding panel that has data and opts into uplevel bindings has its
        // targets updated for this property.
        if (panel != null && obj == part && part.UplevelBindings) {
          if (part.Data != null) {
            // The element list is snapshotted because updating bindings can add or remove elements
            // while the loop runs.
            var arr = panel._Elements.ToArray();
            foreach (var elt in arr) {
              var p = elt as Panel;
              if (p == null) continue;
              // traverse entire visual subtree
              p.WalkPanels((sub) => {
                if (sub.Data != null && sub.UplevelBindings) {
                  sub.UpdateTargetBindings(propertyname);
                }
              });
            }
          }
        }
      }
    }
    #endregion

    /// <summary>
    /// Called when a triggered animation finishes, so the next change to the property does not try
    /// to stop an animation that has already ended.
    /// </summary>
    internal void RemoveTrigger(AnimationTrigger trigger) {
      _RunningTriggers.Remove(trigger);
    }

    #region GraphObject Binding methods

    // called by RaiseChangedEvent to set the value of the registered source property
    private protected void UpdateSourceBindings(Part part, string propertyname) {
      // Bindings are resolved against the nearest binding panel. With no binding panel there is no
      // data or named source to write to, and the method does nothing.
      Panel bindingpanel = this.FindBindingPanel();
      if (bindingpanel != null) {
        var binds = _Binds;
        foreach (Binding binding in binds) {
          string elementname = binding.SourceName;
          GraphObject srcelt = null;
          if (elementname != null) {
            // An element-sourced binding writes back to another named GraphObject in the same
            // binding panel. If no element has that name the binding is skipped, not treated as an
            // error.
            srcelt = binding.FindSourceGraphObject(bindingpanel, this);  // find a GraphObject with .Name == elementname
            if (srcelt == null) continue;
            binding.UpdateSource(this, srcelt, propertyname, null);
          } else if (binding.IsToModel) {
            var diagram = part.Diagram;
            // A model binding writes to the model's shared data rather than the per-node data
            // object. The diagram can suppress all source updates through
            // SkipsModelSourceBindings.
            if (diagram != null && !diagram.SkipsModelSourceBindings) binding.UpdateSource(this, diagram.Model.SharedData, propertyname, bindingpanel);  // Model.SharedData (Model-bound)
          } else {
            var srcdata = bindingpanel.Data;
            // A panel without a data object has no source to update, so its data bindings are
            // skipped.
            if (srcdata == null) continue;

            var diagram = part.Diagram;
            if (diagram != null && !diagram.SkipsModelSourceBindings) binding.UpdateSource(this, srcdata, propertyname, bindingpanel);  // this.Data (data-bound)
          }

          // finally, call any bindings on Targets
          if (srcelt == this) {
            // also directly modified the "source object"
            // so need to also directly call any bindings to target objects
            int targetid = binding.TargetId;
            GraphObject targetelt = bindingpanel.FindId(targetid);
            if (targetelt != null) {
              binding.UpdateTarget(targetelt, srcelt, propertyname);
            }
          }
        }
      }
    }

    // allow subclasses (such as a Panel) to override
    internal virtual GraphObject FindId(int id) {
      // A plain element matches only its own binding id; Panel overrides this to search its
      // children. The id starts at -1, so an id of -1 matches elements that were never given one.
      if (_BindingId == id) return this;
      return null;
    }
    #endregion

    #region GraphObject Internal Properties and Methods

    // just a convenience used in many places in GraphObject.cs
    private protected void RaiseChanged(string propertyname, object oldval, object newval) {
      RaiseChangedEvent(ChangeType.Property, propertyname, this, oldval, newval);
    }

    /// <summary>
    /// Records the untransformed box, then replaces it with the box that encloses it after scale
    /// and rotation. A 100x50 box rotated 90 degrees about its centre becomes a 50x100 box centred
    /// at the same point.
    /// </summary>
    internal virtual void _MeasureRect(double x, double y, double w, double h) {
      _MeasuredBounds = new Rect(x, y, w, h);

      if (Scale != 1 || Angle != 0) {
        // The local transform is allocated only when needed and reused after that, to avoid
        // creating a new Transform on every measure of a scaled or rotated element.
        if (_LocalTransform == null) _LocalTransform = new Transform();
        Transform tt = _LocalTransform;
        tt.Reset();
        _SetTransformAngle(tt, x, y, w, h);
        _LocalTransform = tt;
        _MeasuredBounds = tt.TransformRect(_MeasuredBounds);
      }
    }

    // internal method used to recursively descend a subtree, looking for matching elements
    internal bool FindElementIn(Rect r, bool partialInclusion, Transform transform) {
      // Unpickable elements are never found by region searches, however they overlap the
      // rectangle.
      if (!Pickable) return false;

      // The caller's transform is modified in place by appending this element's transform, so the
      // caller must pass a transform it owns.
      transform.Multiply(this.Transform);
      if (!partialInclusion) return ContainedInRect(r, transform);
      return IntersectsRect(r, transform);
    }

    /// <summary>
    /// p and distp are in local coordinates. The search radius is the distance between them, and
    /// squared distances are compared so no square root is needed.
    /// </summary>
    internal virtual bool FindElementNear(Point p, Point distp, bool partialInclusion) {
      if (!Pickable) return false;
      Rect b = NaturalBounds;
      double distl = p.DistanceSquared(distp);

      // Partial inclusion: any edge of the natural bounds lies within the radius. Full inclusion:
      // all four corners lie within it.
      if (partialInclusion) {
        return Point.DistanceLineSegmentSquared(p.X, p.Y, 0, 0, 0, b.Height) <= distl ||
          Point.DistanceLineSegmentSquared(p.X, p.Y, 0, b.Height, b.Width, b.Height) <= distl ||
          Point.DistanceLineSegmentSquared(p.X, p.Y, b.Width, b.Height, b.Width, 0) <= distl ||
          Point.DistanceLineSegmentSquared(p.X, p.Y, b.Width, 0, 0, 0) <= distl;
      } else {
        return p.DistanceSquared(0, 0) <= distl &&
          p.DistanceSquared(0, b.Height) <= distl &&
          p.DistanceSquared(b.Width, 0) <= distl &&
          p.DistanceSquared(b.Width, b.Height) <= distl;
      }
    }

    /// <summary>
    /// Panel subclasses can return false to say their transform is not applied to their children,
    /// as happens for table row and column definitions.
    /// </summary>
    internal virtual bool TrueTransform() { return true; }

    // This determines whether a point falls within an element's bounds.  The point should be in the native Element coordinate system.
    internal bool Contains(Point p) {
      Transform t = this.Transform;
      Point tp = t.TransformPoint(p);
      // An element that has never been arranged has NaN bounds and never contains a point.
      Rect br = ActualBounds;
      if (!br.IsReal()) return false;

      Diagram diagram = this.Diagram;
      // During a touch, elements that look very small on screen get extra hit area. Both
      // thresholds are in screen pixels and are converted back to document units by dividing by
      // the total screen scale.
      if (diagram != null && diagram._IsTouchOngoing) {
        // this input mode provides more leeway for small elements during a touch input

        // extra space in screen coordinates
        double extraThreshold = (double)diagram.GetInputOption("extraTouchThreshold");
        double extraArea = (double)diagram.GetInputOption("extraTouchArea");
        double halfArea = extraArea / 2;

        Rect n_natural = NaturalBounds;

        // Screen scale is the element's document scale times the diagram zoom times the device
        // pixel ratio. For example, 1 x 0.5 x 2 gives 1, so a 10-unit-wide element is 10 screen
        // pixels wide.
        double n_screenScale = (GetDocumentScale() * diagram.Scale) * diagram._PixelRatio;
        double n_screenScaleReverse = 1 / n_screenScale;

        // if the diagram is at a screen scale that makes elements too small,
        // add extra area to the actual bounds
        if (n_natural.Width * n_screenScale < extraThreshold && n_natural.Height * n_screenScale < extraThreshold) {
          return Rect.Contains(br.X - (halfArea * n_screenScaleReverse),
                                       br.Y - (halfArea * n_screenScaleReverse),
                                       br.Width + (extraArea * n_screenScaleReverse),
                                       br.Height + (extraArea * n_screenScaleReverse),
                                       tp.X, tp.Y, 0, 0);
        }
      }

      // from here is the default behavior
      bool contains = false;
      // Shapes and adornments get a fixed 5-unit margin on every side, so a thin line or a handle
      // can be hit without pixel precision. The margin is in the parent's coordinates and does not
      // change with zoom.
      if (this is Adornment || this is Shape) {  // allow an extra margin
        const double extra = 5;
        contains = Rect.Contains(br.X - extra, br.Y - extra, br.Width + (2 * extra), br.Height + (2 * extra), tp.X, tp.Y, 0, 0);
      } else {
        contains = br.Contains(tp);
      }
      if (contains) {
        // An element clipped by its panel can only be hit where it is actually drawn.
        if (_ClipRect.HasValue) {
          if (!_ClipRect.Value.Contains(tp)) {  // clip to _ClipRect
            return false;
          }
        }

        // With a background the whole natural rectangle counts as a hit. Without one, subclasses
        // decide through ContainsProtected, for example by testing the geometry.
        if (_Background != null && _NaturalBounds.Contains(p)) {  // if it has a background, and it's actually inside, it's a found object
          return true;
        } else {
          return ContainsProtected(p);
        }
      }
      return false;
    }

    /// <summary>
    /// The default checks the natural rectangle with its origin at the top-left corner of the local
    /// space. Subclasses with real geometry override this.
    /// </summary>
    private protected virtual bool ContainsProtected(Point p) { // the default implementation just checks the natural bounds
      Rect b = NaturalBounds;
      return Rect.Contains(0, 0, b.Width, b.Height, p.X, p.Y, 0, 0);
    }

    // This determines whether this element contains the given rectangle,
    // where the rectangle should be in the element's parent panel's coordinate system.
    private protected bool Contains(Rect r) {
      // With no rotation the actual bounds are exact. With rotation they over-cover the element,
      // so each corner of r is mapped into local space and tested there instead.
      if (Angle == 0) return ActualBounds.Contains(r);  // if no rotation, just return ActualBounds.Contains

      Rect b = NaturalBounds;
      Rect s = new Rect(0, 0, b.Width, b.Height);
      Transform t = this.Transform;
      bool contains = false;
      Point p = new Point(r.X, r.Y);
      if (s.Contains(t.InvertedTransformPoint(p))) {
        p = new Point(r.X, r.Bottom);
        if (s.Contains(t.InvertedTransformPoint(p))) {
          p = new Point(r.Right, r.Bottom);
          if (s.Contains(t.InvertedTransformPoint(p))) {
            p = new Point(r.Right, r.Y);
            if (s.Contains(t.InvertedTransformPoint(p))) {
              contains = true;
            }
          }
        }
      }
      return contains;
    }

    /// <summary>
    /// With no transform this compares plain actual bounds. With one, all four local corners must
    /// map inside r, which is exact under rotation.
    /// </summary>
    private protected virtual bool ContainedInRect(Rect r, Transform transform = null) {
      if (transform == null) return r.Contains(ActualBounds);

      Rect b = NaturalBounds;
      Transform t = transform;
      bool contains = false;
      Point p = new Point(0, 0);
      if (r.Contains(t.TransformPoint(p))) {
        p = new Point(0, b.Height);
        if (r.Contains(t.TransformPoint(p))) {
          p = new Point(b.Width, b.Height);
          if (r.Contains(t.TransformPoint(p))) {
            p = new Point(b.Width, 0);
            if (r.Contains(t.TransformPoint(p))) {
              contains = true;
            }
          }
        }
      }
      return contains;
    }

    /// <summary>
    /// The test has three steps, from cheapest to most expensive: whether a mapped corner of the
    /// element lies in r, whether a corner of r lies in the element, and whether any pair of edges
    /// cross. Two rectangles can overlap in a cross shape with no corner of either inside the
    /// other, which only the edge step catches.
    /// </summary>
    private protected virtual bool IntersectsRect(Rect r, Transform transform = null) {
      if (transform == null) {
        transform = this.Transform;
        // The unrotated shortcut applies only when no transform was passed in, since a passed
        // transform may include parent rotations.
        if (Angle == 0) return r.Intersects(ActualBounds);
      }
      Rect b = NaturalBounds;  // Native coordinate system
      Transform t = transform;  // position of element's local space in parent space
      Point p1 = t.TransformPoint(new Point(0, 0));
      Point p2 = t.TransformPoint(new Point(0, b.Height));
      Point p3 = t.TransformPoint(new Point(b.Width, b.Height));
      Point p4 = t.TransformPoint(new Point(b.Width, 0));

      bool intersects = false;
      if (r.Contains(p1) || r.Contains(p2) || r.Contains(p3) || r.Contains(p4)) {  // if any corner in parent's bounds
        intersects = true;
      } else {
        Rect s = new Rect(0, 0, b.Width, b.Height);
        Point p = new Point(r.X, r.Y);  // rectangle corner in local space
        if (s.Contains(t.InvertedTransformPoint(p))) {  // inverted transform to get parent coordinate into Native space
          intersects = true;
        } else {
          p = new Point(r.X, r.Bottom);
          if (s.Contains(t.InvertedTransformPoint(p))) {
            intersects = true;
          } else {
            p = new Point(r.Right, r.Bottom);
            if (s.Contains(t.InvertedTransformPoint(p))) {
              intersects = true;
            } else {
              p = new Point(r.Right, r.Y);
              if (s.Contains(t.InvertedTransformPoint(p))) {
                intersects = true;
              }
            }
          }
        }
        if (!intersects) {  // check element sides against parent rectangle
          if (Geo.IntersectsLineSegment(r, p1, p2) || Geo.IntersectsLineSegment(r, p2, p3) || Geo.IntersectsLineSegment(r, p3, p4) || Geo.IntersectsLineSegment(r, p4, p1)) {
            intersects = true;
          }
        }
      }
      return intersects;
    }

    /// <summary>
    /// Gets the point in document coordinates of a spot of this object.
    /// </summary>
    public virtual Point GetDocumentPoint(Spot local) {
      // A no-spot has NaN components and would give a NaN point, so in debug builds it is reported
      // as an error.
      if (Diagram.Debug && local.IsNoSpot()) Trace.Error("GetDocumentPoint:local Spot must be specific: " + local.ToString());
      // Spot fractions scale the natural size and the offsets are added in local units. For
      // example, Spot(0.5, 1, 0, 4) on a 100x40 element gives the local point (50, 44).
      Point tp = new Point((local.X * NaturalBounds.Width) + local.OffsetX, (local.Y * NaturalBounds.Height) + local.OffsetY);
      return this.AllTransforms.TransformPoint(tp);
    }

    /// <summary>
    /// Gets the position of a local point of this object in document coordinates.
    /// </summary>
    public Point GetDocumentPoint(Point local) {
      return this.AllTransforms.TransformPoint(local);
    }

    /// <summary>
    /// Gets the position and size of this object in document coordinates,
    /// including any scaling or rotation.
    /// </summary>
    /// <remarks>
    /// This method computes a bounding rectangle of the four corners after transformation to document coordinates.
    /// </remarks>
    public virtual Rect GetDocumentBounds() {
      // The four mapped corners are merged, so for a rotated element this is the axis-aligned box
      // around it, not its exact area.
      Rect b = NaturalBounds;
      Transform t = AllTransforms;
      Point p = new Point(0, 0).Transform(t);
      Rect r = new Rect(p.X, p.Y, 0, 0);
      p = new Point(b.Width, 0).Transform(t);
      r = r.UnionNoCheck(p.X, p.Y, 0, 0);
      p = new Point(b.Width, b.Height).Transform(t);
      r = r.UnionNoCheck(p.X, p.Y, 0, 0);
      p = new Point(0, b.Height).Transform(t);
      r = r.UnionNoCheck(p.X, p.Y, 0, 0);
      return r;
    }

    /// <summary>
    /// Gets this object's composite angle in the document coordinates.
    /// </summary>
    public double GetDocumentAngle() {
      return this.AllTransforms.GetAngle();
    }

    /// <summary>
    /// Gets this object's composite scale.
    /// </summary>
    public double GetDocumentScale() {
      // _DocumentScale is refreshed only when all transforms are validated. While they are invalid
      // the value is computed by walking the parents instead, without updating the cache.
      if (!InvalidAllTransforms) return _DocumentScale;  // assume already validated
      double sc = _Scale;
      if (this.Panel != null) {
        return sc * this.Panel.GetDocumentScale();
      } else {
        return sc;
      }
    }
    /// <summary>
    /// Calculates a local point from the point <i>p</i> in document coordinates.
    /// </summary>
    public Point GetLocalPoint(Point p) {
      return this.AllTransforms.InvertedTransformPoint(p);
    }

    private protected bool GetNearestIntersectionPoint(Point p1, Point p2, out Point result) {
      return GetNearestIntersectionPoint2(p1.X, p1.Y, p2.X, p2.Y, out result);
    }

    internal virtual bool GetNearestIntersectionPoint2(double p1x, double p1y, double p2x, double p2y,
      out Point result) {
      // map the line into local space and then just do a rect intersection

      // Find the inverse matrix of the Transform
      Transform t = this.Transform;
      // This inverts the 2x2 part of the affine transform directly. A zero determinant, from a
      // scale of 0, gives infinities, which is one reason the Scale setter rejects values of 0 or
      // less.
      double det = 1 / ((t.M11 * t.M22) - (t.M12 * t.M21));
      double m11 = t.M22 * det;
      double m12 = -t.M12 * det;
      double m21 = -t.M21 * det;
      double m22 = t.M11 * det;
      double dx = det * ((t.M21 * t.Dy) - (t.M22 * t.Dx));
      double dy = det * ((t.M12 * t.Dx) - (t.M11 * t.Dy));

      double linep1x = (p1x * m11) + (p1y * m21) + dx;
      double linep1y = (p1x * m12) + (p1y * m22) + dy;
      double linep2x = (p2x * m11) + (p2y * m21) + dx;
      double linep2y = (p2x * m12) + (p2y * m22) + dy;

      var natb = NaturalBounds;
      // The line is tested against the natural rectangle in local space, and the result is mapped
      // back to the parent's space. When found is false, result holds whatever the geometry helper
      // left in it, and the caller should not use it.
      bool found = Geo.GetNearestLineRectIntersection(0, 0, natb.Width, natb.Height,
        linep1x, linep1y, linep2x, linep2y,
        out result);

      // convert it back
      result = result.Transform(t);
      return found;
    }

    /// <summary>
    /// Measure arguments are available space in the parent's coordinates, including margins. They
    /// are reduced to the element's own space before MeasureProtected runs, and nothing happens
    /// unless the measure was invalidated.
    /// </summary>
    internal void Measure(double width = Double.PositiveInfinity, double height = Double.PositiveInfinity, double minw = 0, double minh = 0) {
      if (!InvalidMeasure) return;  // cached

      Margin mar = _Margin;
      double margins_hor = mar.Right + mar.Left;
      double margins_vert = mar.Top + mar.Bottom;
      // reduce width & height (which will both be non-negative real numbers) to account for margins,
      width = Math.Max(width - margins_hor, 0);  // avoids problems of subtracting from Infinity
      height = Math.Max(height - margins_vert, 0);
      minw = Math.Max(minw - margins_hor, 0);
      minh = Math.Max(minh - margins_vert, 0);

      // take DesiredSize into account, including rotation of the element, before considering the Stretch behavior
      double angle = Angle;
      Size ds = DesiredSize;
      // if a Shape has a StrokeWidth, include it
      double strokewidth = 0;
      if (this is Shape sh) strokewidth = sh.StrokeWidth;
      // At 90 or 270 degrees the element's width takes up vertical space in the parent, so desired
      // width and height are applied to the opposite constraints. The constraints are swapped back
      // just before MeasureProtected.
      if (angle == 90 || angle == 270) {
        // A set desired dimension overrides the available space, with the shape's stroke width
        // added so the stroke is not clipped. A NaN dimension leaves the parent's constraint as it
        // is.
        width = !Double.IsNaN(ds.Height) ? ds.Height + strokewidth : width;
        height = !Double.IsNaN(ds.Width) ? ds.Width + strokewidth : height;
      } else {
        width = !Double.IsNaN(ds.Width) ? ds.Width + strokewidth : width;
        height = !Double.IsNaN(ds.Height) ? ds.Height + strokewidth : height;
      }

      double setminw = minw;
      double setminh = minh;
      bool ispanel = this is Panel;
      Stretch es = GetEffectiveStretch(true);
      switch (es) {
        case Stretch.None: {
          setminw = 0;
          setminh = 0;
          // A non-stretching panel is measured without limits so its children decide its natural
          // size; for leaf elements the available size is still passed on.
          if (ispanel) {
            width = Double.PositiveInfinity;
            height = Double.PositiveInfinity;
          }
          break;
        }

        // otherwise the parent panel has given us a width / height to constrain our measure by
        case Stretch.Fill: {
          // Filling means the available size becomes the minimum, but only when it is finite and
          // larger than the existing minimum.
          if (Util.IsFinite(width) && width > minw) setminw = width;
          if (Util.IsFinite(height) && height > minh) setminh = height;
          break;
        }
        case Stretch.Horizontal: {
          if (Util.IsFinite(width) && width > minw) setminw = width;
          setminh = 0;
          if (ispanel) height = Double.PositiveInfinity;
          break;
        }
        case Stretch.Vertical: {
          if (Util.IsFinite(height) && height > minh) setminh = height;
          setminw = 0;
          if (ispanel) width = Double.PositiveInfinity;
          break;
        }
      }

      // enforce MaxSize
      Size max = MaxSize;
      Size min = MinSize;

      // A stretch minimum larger than MaxSize is reduced to MaxSize, unless MinSize itself is at
      // least MaxSize.
      if (setminw > max.Width && min.Width < max.Width) {
        setminw = max.Width;
      }
      if (setminh > max.Height && min.Height < max.Height) {
        setminh = max.Height;
      }
      // The stretch minimum is in parent units and is divided by Scale to reach local units. For
      // example, 200 available at Scale 2 needs only 100 locally. MinSize is already local.
      minw = Math.Max(setminw / this.Scale, min.Width);
      minh = Math.Max(setminh / this.Scale, min.Height);

      // maximum sizes take priority over minimum sizes
      if (max.Width < minw) {
        minw = Math.Min(min.Width, minw);
      }
      if (max.Height < minh) {
        minh = Math.Min(min.Height, minh);
      }

      width = Math.Min(max.Width, width);
      height = Math.Min(max.Height, height);

      // The final available size is bounded as minimum <= size <= maximum, with the minimum
      // applied last so it wins any remaining conflict.
      width = Math.Max(minw, width);
      height = Math.Max(minh, height);

      // if we have 90/ 270 rotation swap the width / height constraints
      if (angle == 90 || angle == 270) {
        double temp = width;
        width = height;
        height = temp;

        double temp2 = minw;
        minw = minh;
        minh = temp2;
      }

      MeasureProtected(width, height, minw, minh);

      // MeasureProtected must leave real bounds. NaN or infinite bounds would later spread into
      // transforms and drawing, so they are reported here.
      if (!_MeasuredBounds.IsReal()) Trace.Error("Non-real MeasuredBounds has been set. Object " + this + ", MeasuredBounds: " + _MeasuredBounds.ToString());
      InvalidMeasure = false;
    }

    // this implementation assumes no size
    // Subclasses that have any geometry need to override this method.
    private protected virtual void MeasureProtected(double width, double height, double minw, double minh) {
    }

    /// <summary>
    /// fx, fy, fw and fh are the final box in the parent's coordinates. The transform is always
    /// invalidated because the position can change even when the arrange is cached.
    /// </summary>
    internal void Arrange(double fx, double fy, double fw, double fh, Rect? clipRect = null) {
      this._InvalidateTransform();
      Rect ob = _ActualBounds;  // for OnBoundsChanged
      // With a valid arrange only the bounds move and the subclass layout is skipped; otherwise
      // ArrangeProtected positions everything again.
      if (!InvalidArrange) {
        _ActualBounds = new Rect(fx, fy, fw, fh);
      } else {
        ArrangeProtected(fx, fy, fw, fh);
      }
      if (!clipRect.HasValue) {
        _ClipRect = null;
      } else {
        _ClipRect = clipRect;
      }

      // see if it needs to be clipped
      bool ishow = false;
      if (clipRect.HasValue) {
        ishow = true;
      } else {
        Panel panel = this.Panel;
        // A table row or column definition is not a real container, so bounds are checked against
        // the table panel above it.
        if (panel != null && panel.IsTableRowCol()) panel = panel.Panel;
        if (panel != null) {
          Rect pb = panel._NaturalBounds;
          Rect mb = MeasuredBounds;
          double fbottom = fy + mb.Height;
          double fright = fx + mb.Width;
          // NotInTable marks an element that sticks out of its panel and must be clipped when
          // drawn. The 0.05 tolerance keeps rounding errors from turning on clipping for elements
          // that fit exactly.
          ishow = !(0 <= fx + 0.05 && fright <= pb.Width + 0.05 && 0 <= fy + 0.05 && fbottom <= pb.Height + 0.05);
          // also check text extent
          if (this is TextBlock tb) {
            var nb = NaturalBounds;
            // Text can overflow its natural bounds even when the bounds fit the panel, so
            // overflowing text also needs clipping.
            if (tb._MaxPosition > nb.Height || tb._MaxLineWidth > nb.Width) {
              ishow = true;
            }
          }
        }
      }
      if (ishow) {
        _Flags |= Flags.NotInTable;
      } else {
        _Flags &= ~Flags.NotInTable;
      }

      if (!_ActualBounds.IsReal()) Trace.Error("Non-real ActualBounds has been set. Object " + this + ", ActualBounds: " + _ActualBounds.ToString());
      // OnBoundsChanged runs before InvalidArrange is cleared, so handlers that invalidate again
      // are not hidden by this call.
      OnBoundsChanged(ob, _ActualBounds);

      InvalidArrange = false;
    }

    /// <summary>
    /// Leaf elements have no arrange work of their own; panels and other subclasses override this.
    /// </summary>
    private protected virtual void ArrangeProtected(double fx, double fy, double fw, double fh) {
    }

    // most GraphObjects ignore any extra size and just are at the top-left corner of the passed-in width & height
    private protected void CommonArrange(double fx, double fy, double fw, double fh) {
      // A fixed DesiredSize means the measured size is already final and extra space is ignored.
      _ActualBounds = new Rect(fx, fy, fw, fh);

      // if the DesiredSize is set, there is nothing more to do
      if (DesiredSize.IsReal()) return;

      Rect mb = this._MeasuredBounds;
      Margin m = this._Margin;

      // first account for margins
      double marginsh = m.Right + m.Left;
      double marginsv = m.Top + m.Bottom;
      // measured width and height including margins
      double mwm = mb.Width + marginsh;
      double mhm = mb.Height + marginsv;

      // and also add margins for the incoming bounds
      fw = fw + marginsh;
      fh = fh + marginsv;

      Stretch es = GetEffectiveStretch(true);
      // When the given space matches exactly, measuring again would give the same result, so it is
      // skipped.
      if (mwm == fw && mhm == fh) {
        es = Stretch.None;  // if we're the same size we can just move on
      }

      switch (es) {
        case Stretch.None: {
          // if we are larger than what was given to us, then we need to measure ourselves again
          if (mwm > fw || mhm > fh) {
            this.InvalidMeasure = true;
            Measure((mwm > fw) ? fw : mwm, (mhm > fh) ? fh : mhm, 0, 0);
          }
          break;
        }
        // For stretch modes the element is forced to measure again so that it grows to the given
        // size; InvalidMeasure is set first because Measure returns at once for a cached measure.
        case Stretch.Fill: {
          this.InvalidMeasure = true;
          Measure(fw, fh, 0, 0);
          break;
        }
        case Stretch.Horizontal: {
          this.InvalidMeasure = true;
          Measure(fw, mhm, 0, 0);
          break;
        }
        case Stretch.Vertical: {
          this.InvalidMeasure = true;
          Measure(mwm, fh, 0, 0);
          break;
        }
      }
    }

    /// <summary>
    /// A redraw is always requested, since a move with no size change still needs repainting.
    /// Containing groups and port links are invalidated only when the bounds really changed, which
    /// saves work on small rounding changes.
    /// </summary>
    private protected virtual void OnBoundsChanged(Rect oldb, Rect newb) {
      Part part = this.Part;
      if (part == null) return;
      if (part.Diagram == null) return;

      // Since selection handles are in temporary layer, they must be redrawn if base bounds change
      if (part.SelectionElement == this || part.ResizeElement == this || part.RotateElement == this) {
        part.NotifyLater = true;
      }
      InvalidateDraw();

      if (oldb.EqualsApproxClose(newb)) return;

      // if size changed, invalidate containing group so that it is arranged
      part.InvalidateContainingGroup();

      _NotifyPorts(part);
    }

    /// <summary>
    /// Only ports have links attached; moving or resizing a port invalidates the routes of its
    /// links on the owning node.
    /// </summary>
    internal virtual void _NotifyPorts(Part part) {
      if (PortId == null) return;
      part.NotifyLater = true;
      Node node = part as Node;
      if (node != null) node.InvalidatePortLinks(this);
    }
    #endregion GraphObject events

    #region GraphObject Properties

    /// <summary>
    /// Gets or sets whether or not the object draws a shadow.
    /// </summary>
    /// <remarks>
    /// The default value is null, which causes <see cref="Part.IsShadowed"/> to determine whether
    /// a shadow is drawn.
    /// When set to true, it will draw a shadow when the part is shadowed.
    /// When set to false, this <see cref="GraphObject"/> will never draw a shadow.
    /// </remarks>
    public bool? ShadowVisible {
      get { return _ShadowVisible; }
      set {
        bool? oldval = _ShadowVisible;
        if (oldval != value) {
          _ShadowVisible = value;
          InvalidateDraw();
          RaiseChanged("ShadowVisible", oldval, value);
        }
      }
    }

    #region Viewport check
    /// <summary>
    /// Fast culling test for whole Parts. It maps the four corners of the natural bounds, with
    /// extraSpace added to the far edges for shadows, and builds an axis-aligned box from them. It
    /// returns true only when that box lies wholly outside the viewport on one axis.
    /// </summary>
    private bool NotInBounds(Diagram diagram, double extraSpace) {
      Rect br = NaturalBounds;
      Transform tr = _AllTransforms;
      double m11 = tr.M11;
      double m21 = tr.M21;
      double dx = tr.Dx;
      double m12 = tr.M12;
      double m22 = tr.M22;
      double dy = tr.Dy;
      double ptmpx = 0;
      double ptmpy = 0;
      double p1x = ptmpx;
      double p1y = ptmpy;

      ptmpx = p1x;
      ptmpy = p1y;
      p1x = (ptmpx * m11) + (ptmpy * m21) + dx;
      p1y = (ptmpx * m12) + (ptmpy * m22) + dy;
      double minx = p1x;
      double miny = p1y;
      double lenx = 0;
      double leny = 0;

      ptmpx = br.Width + extraSpace;
      ptmpy = 0;
      double p2x = (ptmpx * m11) + (ptmpy * m21) + dx;
      double p2y = (ptmpx * m12) + (ptmpy * m22) + dy;
      double mx1 = Math.Min(minx, p2x);
      double my1 = Math.Min(miny, p2y);
      lenx = Math.Max(minx + lenx, p2x) - mx1;
      leny = Math.Max(miny + leny, p2y) - my1;
      minx = mx1;
      miny = my1;

      ptmpx = br.Width + extraSpace;
      ptmpy = br.Height + extraSpace;
      double p3x = (ptmpx * m11) + (ptmpy * m21) + dx;
      double p3y = (ptmpx * m12) + (ptmpy * m22) + dy;
      double mx2 = Math.Min(minx, p3x);
      double my2 = Math.Min(miny, p3y);
      lenx = Math.Max(minx + lenx, p3x) - mx2;
      leny = Math.Max(miny + leny, p3y) - my2;
      minx = mx2;
      miny = my2;

      ptmpx = 0;
      ptmpy = br.Height + extraSpace;
      double p4x = (ptmpx * m11) + (ptmpy * m21) + dx;
      double p4y = (ptmpx * m12) + (ptmpy * m22) + dy;
      double mx3 = Math.Min(minx, p4x);
      double my3 = Math.Min(miny, p4y);
      lenx = Math.Max(minx + lenx, p4x) - mx3;
      leny = Math.Max(miny + leny, p4y) - my3;
      minx = mx3;
      miny = my3;

      Rect dvp = diagram.ViewportBounds;
      double vx = dvp.X;
      double vy = dvp.Y;
      double vw = dvp.Width;
      double vh = dvp.Height;

      // minx and miny store the transformed top-left, lenx and leny the transformed extent
      if (minx > vw + vx || vx > lenx + minx) return true;
      if (miny > vh + vy || vy > leny + miny) return true;
      return false;
    }
    #endregion

    internal virtual void Draw(IDrawingContext context, Diagram diagram) {
      if (!Visible) return;
      double opacity = Opacity;
      // Fully transparent elements, and their children, are skipped completely.
      if (opacity == 0) return;

      bool isrowcol = (this is Panel pan) && pan.IsTableRowCol();

      Rect abounds = _ActualBounds;
      if (!isrowcol) {
        // Zero-size or unarranged elements draw nothing. Row and column definitions are exempt
        // because their own bounds can be degenerate while their backgrounds still span the table.
        if (abounds.Width == 0 || abounds.Height == 0 || Double.IsNaN(abounds.X) || Double.IsNaN(abounds.Y)) return;
      }

      double prevAlpha = 1.0;
      // Opacity multiplies the inherited alpha, so nested opacities combine: 0.5 inside 0.5 draws
      // at 0.25. Every early return below restores the previous alpha.
      if (opacity != 1) {
        prevAlpha = context.GlobalAlpha;
        context.GlobalAlpha = prevAlpha * opacity;
      }

      // Draw appropriately for a RowColDefinition
      if (isrowcol) {
        DrawRowColumn(context, diagram);
        if (opacity != 1) context.GlobalAlpha = prevAlpha;
        return;
      }
      // Shadow blur is set in device pixels, so it is scaled by zoom, element scale and pixel
      // ratio to look the same at any zoom.
      double degree = diagram.Scale * Scale * diagram._PixelRatio;  // blur is affected by PixelRatio as well

      Transform t = this.Transform;
      Panel panel = this.Panel;
      if (InvalidAllTransforms) _ValidateTransforms();
      Part part = this.Part;
      bool isshadowed = false;
      double maxdistance = 0;
      if (part != null) {
        object shadowDraw = diagram.GetRenderingHint("drawShadows");
        if (shadowDraw is bool drawShadows && drawShadows) {
          isshadowed = part.IsShadowed;
          if (isshadowed) {
            Point maxshadow = part.ShadowOffset;
            // Shadows reach beyond the element, so the culling test widens the bounds by the
            // larger shadow offset, in device pixels.
            maxdistance = Math.Max(maxshadow.Y, maxshadow.X) * diagram.Scale * diagram._PixelRatio;  // account for PixelRatio
          }
        }
      }
      // optimization: quick check whether this element as transformed is within the ViewportBounds
      if (!diagram._IsDrawingForeign && this is Part && NotInBounds(diagram, maxdistance)) {
        if (opacity != 1) context.GlobalAlpha = prevAlpha;
        return;
      }

      // set up clipping if needed
      bool dsc = (_Flags & Flags.NotInTable) != 0;
      // When the context only builds a clip path, as during clipping passes, nested clipping would
      // distort the result and is turned off.
      if (context.ClipInsteadOfFill) dsc = false;
      if (this is TextBlock ttb) context.Font = ttb.Font;
      if (dsc) {
        // The clip uses the panel's rectangle in the same coordinates as this element's actual
        // bounds. That is the natural bounds when the panel applies its transform to its children,
        // and the actual bounds otherwise.
        Rect panb = (panel.TrueTransform() ? panel.NaturalBounds : panel.ActualBounds);
        double left;
        double top;
        double width;
        double height;
        if (_ClipRect.HasValue) {
          Rect cr = _ClipRect.Value;
          left = cr.X;
          top = cr.Y;
          width = cr.Width;
          height = cr.Height;
        } else {
          // Without an explicit clip rect, the visible area is where the element's actual bounds
          // and the panel rectangle overlap.
          left = Math.Max(abounds.X, panb.X);
          top = Math.Max(abounds.Y, panb.Y);
          width = Math.Min(abounds.Right, panb.Right) - left;
          height = Math.Min(abounds.Bottom, panb.Bottom) - top;
        }
        // nothing is visible if the clip area lies entirely beside the element
        if (left > abounds.Width + abounds.X || abounds.X > panb.Width + panb.X) {
          if (opacity != 1) context.GlobalAlpha = prevAlpha;
          return;
        }
        context.Save();
        context.BeginPath();
        context.Rect(left, top, width, height);
        context.Clip();
      }

      if (this is Part) {
        // A Part can be non-visible through its own or inherited state, not only through Visible.
        // Any clip Save made above is still open on this path.
        if (!part.IsVisible()) {
          if (opacity != 1) context.GlobalAlpha = prevAlpha;
          return;
        }
        // check whether the part needs to be drawn with shadows
        if (isshadowed) {
          Point offs = part.ShadowOffset;
          // The shadow offset is in document units and is converted to device pixels like the
          // blur, so the shadow keeps its place as the diagram zooms.
          context.ShadowsSet((float)(offs.X * diagram.Scale * Scale * diagram._PixelRatio), (float)(offs.Y * diagram.Scale * Scale * diagram._PixelRatio), part.ShadowBlur);
          context.ShadowsOn(degree);
          context.ShadowColor = part.ShadowColor;
        }
      }
      // ShadowVisible overrides the Part setting for this element only: true forces a shadow,
      // false suppresses it, and null inherits it.
      if (isshadowed && ShadowVisible == true) {
        context.ShadowsOn(degree);
      } else if (isshadowed && ShadowVisible == false) {
        context.ShadowsOff();
      }

      Rect bounds = this.NaturalBounds;
      context.Transform(t.M11, t.M12, t.M21, t.M22, t.Dx, t.Dy);
      // Inside Auto and Spot panels only the main element carries the shadow; other children, and
      // anything in a panel that already drew a shadow, have their shadow turned off unless they
      // ask for one explicitly.
      if (isshadowed && ((panel != null && panel.AlreadyShadowed ||
        (panel != null && (panel.Type == PanelLayoutAuto.Instance || panel.Type == PanelLayoutSpot.Instance)) && panel.FindMainElement() != this))) {
        if (ShadowVisible == null) {
          context.ShadowsOff();
        }
      }
      // draw Background
      if (_Background != null) {
        // The pending transform must be committed before filling the background, or the fill would
        // be placed in the untransformed space.
        context.CommitTransform();
        SetupBackground(context, bounds, abounds);
      }

      // decide whether the main shape gets drawn with a shadow
      if (isshadowed && (_Background != null || (panel != null && panel.AlreadyShadowed ||
          (panel != null && (panel.Type == PanelLayoutAuto.Instance || panel.Type == PanelLayoutSpot.Instance)) && panel.FindMainElement() != this))) {
        AlreadyShadowed = true;
        // only the background gets the shadow, unless ShadowVisible is set
        if (ShadowVisible == null) context.ShadowsOff();
      } else {
        AlreadyShadowed = false;
      }

      DrawProtected(context, diagram);

      // reset the context shadow back to what it was
      if (isshadowed && AlreadyShadowed) {
        context.ShadowsOn(degree);
      }
      // finally set shadow off once we're done with drawing
      if (this is Part && isshadowed) {
        context.ShadowsOff();
      }

      if (dsc) {
        context.Restore();
        // The clip Restore drops context state that the drawing code may have cached, so the cache
        // is cleared. Only panels also clear cached bindings.
        context.ClearContextCache(this is Panel);  // only clear bindings if Panel
      }

      // Inverse of transform
      if (!t.IsIdentity()) {
        double det = 1 / ((t.M11 * t.M22) - (t.M12 * t.M21));
        context.Transform(t.M22 * det, -t.M12 * det, -t.M21 * det, t.M11 * det, det * ((t.M21 * t.Dy) - (t.M22 * t.Dx)), det * ((t.M12 * t.Dx) - (t.M11 * t.Dy)));
      }

      if (opacity != 1) context.GlobalAlpha = prevAlpha;
    }


    /// <summary>
    /// The background covers the geometry bounds of a Shape, grown by half the stroke on each side
    /// so it runs under the stroke. For other elements it covers the natural bounds at the origin.
    /// For example, geometry bounds 0,0,100,50 with stroke 4 give a fill rectangle of -2,-2,104,54.
    /// </summary>
    internal void SetupBackground(IDrawingContext context, Rect nb, Rect ab) {
      double x = 0;
      double y = 0;
      Rect f = NaturalBounds;
      double wid = f.Width;
      double hei = f.Height;
      double sw = 0;
      if (this is Shape shapey) {
        f = shapey._Geometry.Bounds;
        x = f.X;
        y = f.Y;
        wid = f.Width;
        hei = f.Height;
        sw = shapey.StrokeWidth;
      }
      SetBrush(context, _Background, true, nb, ab);
      // Radial gradients are filled through a path so the gradient is positioned relative to that
      // path; other brushes use a plain rectangle fill.
      if (_Background.Paint is RadialGradientPaint) {
        context.BeginPath();
        context.Rect(x - sw / 2, y - sw / 2, wid + sw, hei + sw);
        context.FillContext(_Background);
      } else {
        context.FillRect(x - sw / 2, y - sw / 2, wid + sw, hei + sw); // always fill the Background, not just the Shape's Geometry
      }
    }

    /// <summary>
    /// Row and column definitions have no transform of their own, so their background fills their
    /// actual bounds in table coordinates.
    /// </summary>
    internal void DrawRowColumn(IDrawingContext context, Diagram diagram) {
      Rect ab = _ActualBounds;
      Rect nb = _NaturalBounds;
      // Draw any background
      if (_Background != null) {
        context.CommitTransform();
        SetBrush(context, _Background, true, nb, ab);
        if (_Background.Paint is RadialGradientPaint) {
          context.BeginPath();
          context.Rect(ab.X, ab.Y, ab.Width, ab.Height);
          context.FillContext(_Background);
        } else {
          context.FillRect(ab.X, ab.Y, ab.Width, ab.Height);
        }
      }
      // Draw the specific RowColDefinition
      DrawProtected(context, diagram);
    }

    internal virtual void DrawProtected(IDrawingContext context, Diagram diagram) {
    }

    /// <summary>
    /// Draws one dashed segment from (x,y) to (x2,y2) by walking the dash array in a loop. offset
    /// skips into the pattern at the start. A vertical line is handled by using a tiny dx so the
    /// slope stays finite, and stopping at less than 0.1 remaining keeps rounding from producing
    /// endless tiny steps.
    /// </summary>
    internal static void DrawDash(IDrawingContext context, double x, double y, double x2, double y2, double[] strokeDashArray, double offset) {
      double length = 0.001;
      int n = strokeDashArray.Length;
      int index = 0;
      bool drawLine = true;
      context.MoveTo(x, y);
      double dx = x2 - x;
      double dy = y2 - y;
      if (dx == 0) { dx = 0.001; }
      double m = dy / dx;
      double len = Math.Sqrt(dx * dx + dy * dy);
      length = strokeDashArray[index % n];
      // move current point along as if there's a new point
      while (len >= 0.1) {
        if (offset != 0) {
          // The offset is taken from the first dash. Every whole dash it passes flips between
          // drawing and gap, so the pattern starts in the right phase.
          length = strokeDashArray[index++ % n];
          // adjust beginning stroke size
          length -= offset;
          while (length < 0) {
            length += strokeDashArray[index++ % n];
            drawLine = !drawLine;
          }
          offset = 0;
        } else {
          length = strokeDashArray[index++ % n];
        }
        // The last dash is cut to the remaining length so the line ends exactly at its end point.
        if (length > len) length = len;

        // Moves a distance of length along the slope m. For example, with length 5 and slope 0.75,
        // xDelt is 4 and y changes by 3.
        var xDelt = Math.Sqrt(length * length / (1 + (m * m)));
        if (dx < 0) {
          xDelt = -xDelt;
        }

        x += xDelt;
        y += m * xDelt;

        if (drawLine) {
          context.LineTo(x, y);
        } else {
          context.MoveTo(x, y);
        }
        len -= length;
        drawLine = !drawLine;
      }
    }

    // this sets an appropriate stroke or fill brush,
    // but does not make use of BeginPath nor Fill/Stroke/Rect,
    // as those are used in the calling methods
    internal void SetBrush(IDrawingContext context, Brush? nbrush, bool fill, Rect nb, Rect ab) {
      if (nbrush is not Brush brush) return;  // no brush: nothing to set
      // Solid colours are set directly. Gradients are built in local coordinates sized to the
      // natural bounds plus stroke, and cached per brush and size on the context so they are not
      // rebuilt for every draw.
      if (brush.Paint is SolidPaint solid) {
        if (fill) context.FillStyle = solid.Color;
        else context.StrokeStyle = solid.Color;
      } else if (brush.Paint is GradientPaint gradient) {
        double strokew = 0;
        if (this is Shape me) strokew = me.StrokeWidth;

        double w = nb.Width + strokew;
        double h = nb.Height + strokew;

        GradientRef t;
        // The cache is hit only when this brush has already built a gradient at exactly this width
        // and height; a resized element builds a new one.
        if (context != null && gradient.Constructed && context.ConstructedGradients.TryGetValue((brush, w, h), out var tRef) && tRef.Width == w && tRef.Height == h) {
          t = tRef;
        } else {
          // shapes are drawn about 1/2 stroke width outside their bounds,
          // so gradient shifts must take into account the extra 1/2 stroke width
          double shiftx = 0;
          double shifty = 0;
          // A stroke is drawn centred on the edge, so half the stroke lies outside the natural
          // bounds, and stroke gradients are shifted by half a stroke to line up with it.
          if (!fill) {
            shiftx -= strokew / 2;
            shifty -= strokew / 2;
          }
          // Gradient spots are fractions of the box plus offsets. For example, a start of Spot(0,
          // 0.5) on a 100x40 fill gives (0, 20).
          double startX = gradient.Start.X * w + gradient.Start.OffsetX + shiftx;
          double startY = gradient.Start.Y * h + gradient.Start.OffsetY + shifty;
          double endX = gradient.End.X * w + gradient.End.OffsetX + shiftx;
          double endY = gradient.End.Y * h + gradient.End.OffsetY + shifty;
          // create the gradient
          if (gradient is LinearGradientPaint) {
            t = context.CreateLinearGradient(brush, w, h, startX, startY, endX, endY);
          } else if (gradient is RadialGradientPaint rgp) {
            double startRadius;
#pragma warning disable IDE0054 // Use compound assignment
            // When no radii are given, the gradient goes from the centre at radius 0 out to half
            // the larger side, so it reaches the edges. For example, a 100x40 box gets an end
            // radius of 50. An explicit end radius is replaced by this default whenever the start
            // radius is NaN.
            double endRadius = Double.IsNaN(rgp.EndRadius) ? Math.Max(w, h) / 2 : rgp.EndRadius;
#pragma warning restore IDE0054 // Use compound assignment
            if (Double.IsNaN(rgp.StartRadius)) {
              startRadius = 0;
              endRadius = Math.Max(w, h) / 2;
            } else {
              startRadius = rgp.StartRadius;
            }
            t = context.CreateRadialGradient(brush, w, h, startX, startY, startRadius, endX, endY, endRadius);
          } else {
            Trace.Error("Invalid Brush.Paint");
            return;
          }
          // add the color stops if there are any
          if (gradient.ColorStops != null) context.AddColorStops(t, gradient.ColorStops);
          // Constructed is set on the paint, so the cache lookup above is tried on later draws.
          gradient.Constructed = true;
        }
        if (fill) context.SetGradientFill(t);
        else context.SetGradientStroke(t);
      }
    }

    /// <summary>
    /// Answer whether this object is contained by the specified <see cref="Panel"/>.
    /// </summary>
    /// <param name="panel"></param>
    /// <returns>True if this GraphObject is an immediate or distant member of the given <see cref="Panel"/>.</returns>
    public bool IsContainedBy(GraphObject panel) {
      return (panel is Panel pan) && _IsContainedBy(this, pan);
    }
    private static bool _IsContainedBy(GraphObject obj, Panel panel) {
      // An object is not contained by itself, and a null panel contains nothing.
      if (obj == panel || panel == null) return false;
      Panel pan = obj.Panel;
      while (pan != null) {
        if (pan == panel) return true;
        pan = pan.Panel;
      }
      return false;
    }

    /// <summary>
    /// Answer whether this <see cref="GraphObject"/> is visible and all of its containing panels are also visible.
    /// </summary>
    /// <returns></returns>
    public bool IsVisibleElement() {
      if (!Visible) return false;
      Panel p = this.Panel;
      if (p != null && !p.IsVisibleElement()) return false;
      return true;
    }

    /// <summary>
    /// Answer if this <see cref="GraphObject"/> is enabled and all of its containing panels are also enabled.
    /// </summary>
    /// <returns></returns>
    public bool IsEnabledElement() {
      // Only panels have IsEnabled. A non-panel starts at its parent, and the walk succeeds only
      // when every panel up to the root is enabled. An element with no panel counts as enabled.
      GraphObject p = this is Panel ? this : this.Panel;
      while (p != null && ((Panel)p).IsEnabled) {
        p = p.Panel;
      }
      return p == null;
    }

    /// <summary>
    /// Gets or sets a function that is called when this object is enabled or disabled.
    /// </summary>
    public Action<GraphObject, bool> EnabledChanged {
      get { return _EventHandlers?._EnabledChanged; }
      set {
        Action<GraphObject, bool> old = EnabledChanged;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._EnabledChanged = value;
          RaiseChanged("EnabledChanged", old, value);
        }
      }
    }

    /// <summary>
    /// Local transform: translate from measured bounds to actual bounds, then scale and rotate
    /// about the centre of the natural bounds. All transforms: the parent's all-transforms times
    /// the local one, computed lazily.
    /// </summary>
    internal void _ValidateTransforms() {
      if (InvalidTransform) {
        Transform t = _Transform;
        t.Reset();
        // Unarranged elements keep an identity transform, so they are not built from NaN bounds.
        // InvalidAllTransforms is left as it is in that case.
        if (!_ActualBounds.IsReal() || !_MeasuredBounds.IsReal()) {
          InvalidTransform = false;
          return;
        }
        t.Translate(_ActualBounds.X - _MeasuredBounds.X, _ActualBounds.Y - _MeasuredBounds.Y);
        if (Scale != 1 || Angle != 0) {
          Rect b = NaturalBounds;
          _SetTransformAngle(t, b.X, b.Y, b.Width, b.Height);
        }
        InvalidTransform = false;
        // A new local transform always makes the composite transform stale.
        InvalidAllTransforms = true;
      }
      if (InvalidAllTransforms) {
        Panel p = this.Panel;
        if (p == null) {
          _AllTransforms.Set(_Transform);
          _DocumentScale = Scale;
          InvalidAllTransforms = false;
        } else if (p.AllTransforms != null) {
          Transform at = _AllTransforms;
          at.Reset();
          // A parent that does not apply its transform to its children, such as a row or column
          // definition, is skipped, and the grandparent's transform is used.
          if (p.TrueTransform()) {
            at.Multiply(p._AllTransforms);
          } else if (p.Panel != null) {
            at.Multiply(p.Panel._AllTransforms);
          }
          at.Multiply(_Transform);
          // Document scale is the product of the scales up the tree. For example, Scale 2 inside a
          // panel of document scale 1.5 gives 3.
          _DocumentScale = Scale * p._DocumentScale;
          InvalidAllTransforms = false;
        }
      }
    }

    /// <summary>
    /// Scaling is applied before rotation, so the rotation pivot is the centre of the box being
    /// transformed. Angles are already normalised to [0, 360).
    /// </summary>
    internal virtual void _SetTransformAngle(Transform tt, double x, double y, double w, double h) {
      if (Scale != 1) {  // is not the default value
        tt.Scale(Scale);
      }
      if (_Angle == 0) {
        return;
      }
      var spotPt = Point.SetSpot(x, y, w, h, Spot.Center);
      tt.Rotate(_Angle, spotPt.X, spotPt.Y);
    }

    /// <summary>
    /// Call this whenever a property changes on this object that may affect its measurement.
    /// </summary>
    /// <param name="parent"></param>
    /// <remarks>
    /// The <paramref name="parent"/> parameter is normally <b>false</b>, meaning that
    /// the panel in which this object resides will be measured again as well.
    /// </remarks>
    internal virtual void InvalidateMeasure(bool parent = false) {
      // The early return stops the upward walk once an ancestor is already invalid, since
      // everything above it must be invalid too.
      if (InvalidMeasure) return;

      InvalidMeasure = true;
      InvalidArrange = true;
      Panel p = this.Panel;
      // parent true means the caller is already handling the panel, which avoids walking up twice.
      if (p != null && !parent) p.InvalidateMeasure(false);
    }

    /// <summary>
    /// Marks only this element, without notifying its parent; used when a panel invalidates
    /// downward through its children.
    /// </summary>
    internal virtual void InvalidateMeasureChildren() {
      if (InvalidMeasure) return;
      InvalidMeasure = true;
      InvalidArrange = true;
    }

    /// <summary>
    /// A child's arrange depends on its panel's layout, so the panel is invalidated. A top-level
    /// Part instead tells the diagram, marks its connected links and asks for an update, since it
    /// has no panel to do that.
    /// </summary>
    internal virtual void InvalidateArrange(bool parent = false) {
      if (InvalidArrange) return;
      Panel p = this.Panel;
      if (p != null) {
        if (!parent) p.InvalidateMeasure(false);
      } else {
        // a top-level Part has no parent to recursively invalidate
        Part part = this as Part;
        if (part != null) {
          Diagram diagram = this.Diagram;
          if (diagram != null) {
            diagram.InvalidatePart(part);
            Node nd = this as Node;
            if (nd != null) nd.InvalidateConnectedLinks();
            diagram.RequestUpdate();
          }
        }
      }
      InvalidArrange = true;
    }

    internal virtual void _InvalidateTransform() {
      if (!InvalidTransform) {
        InvalidTransform = true;
        InvalidAllTransforms = true;
      }
    }

    internal virtual void InvalidateAllTransforms() {
      InvalidAllTransforms = true;
    }

    internal virtual void InvalidateDraw() {
      Part part = this.Part;
      if (part != null) part.InvalidateDraw();
    }

    // the below methods are to account for if the object's angle is 90 or 270
    internal Stretch GetEffectiveStretch(bool localcoords = false) {
      // Stretch depends on context. Table cells take it from row, column and panel. The main
      // element of an Auto panel always fills. Default falls back to the main element of a Spot
      // panel filling, then to the panel's DefaultStretch, then to None.
      Stretch es = this.Stretch;
      if (this.Panel != null && this.Panel.Type == PanelLayoutTable.Instance) {
        // get the specific effective table stretch based on the RowDefinition, ColumnDefinition and Panel Stretch
        return GetEffectiveTableStretch(this.Panel.GetRowDefinition(Row), this.Panel.GetColumnDefinition(Column), localcoords);
      }

      // in this case, give this object the maximum size in each dimension
      if (this.Panel != null && this.Panel.Type == PanelLayoutAuto.Instance && this.Panel.FindMainElement() == this) {
        return AmendStretch(Stretch.Fill, localcoords);  // handle Angle == 90 or 270
      }

      if (es == Stretch.Default) {
        if (this.Panel != null) {
          if (this.Panel.Type == PanelLayoutSpot.Instance && this.Panel.FindMainElement() == this) {
            return AmendStretch(Stretch.Fill, localcoords);  // handle Angle == 90 or 270
          }

          Stretch ds = this.Panel.DefaultStretch;
          if (ds == Stretch.Default) {
            return AmendStretch(Stretch.None, localcoords);
          } else {
            return AmendStretch(ds, localcoords);  // handle Angle == 90 or 270
          }
        } else {
          return AmendStretch(Stretch.None, localcoords);
        }
      } else {
        return AmendStretch(es, localcoords);
      }
    }

    // RowDefinition/ColumnDefinition are participating in the decision whether to Stretch or not
    internal Stretch GetEffectiveTableStretch(RowDefinition row, ColumnDefinition col, bool localcoords = false) {
      Stretch es = this.Stretch;
      if (es != Stretch.Default) return AmendStretch(es, localcoords);

      bool? horiz = null;
      bool? vert = null;
      // Row and column settings are considered only when they ask for stretching; otherwise the
      // panel's DefaultStretch decides each direction.
      switch (row.Stretch) {
        case Stretch.Vertical:
        case Stretch.Fill: vert = true; break;
      }
      switch (col.Stretch) {
        case Stretch.Horizontal:
        case Stretch.Fill: horiz = true; break;
      }

      Stretch ds = Panel.DefaultStretch;
      if (!horiz.HasValue) horiz = (ds == Stretch.Horizontal || ds == Stretch.Fill);
      if (!vert.HasValue) vert = (ds == Stretch.Vertical || ds == Stretch.Fill);
      if (horiz.GetValueOrDefault() && vert.GetValueOrDefault()) {
        return AmendStretch(Stretch.Fill, localcoords);  // handle Angle == 90 or 270
      } else if (horiz.GetValueOrDefault()) {
        return AmendStretch(Stretch.Horizontal, localcoords);
      } else if (vert.GetValueOrDefault()) {
        return AmendStretch(Stretch.Vertical, localcoords);
      }
      else return AmendStretch(Stretch.None, localcoords);
    }

    // determines stretch behavior depending on Angle and DesiredSize
    // note that it never alters a .None stretch
    private Stretch AmendStretch(Stretch effectivestretch, bool self) {
      // self true means the caller is measuring this element itself, so the stretch is returned
      // unchanged; the DesiredSize and angle adjustments apply only when others ask.
      if (self) return effectivestretch;
      if (effectivestretch == Stretch.None) return Stretch.None;  // never alter effective stretch if None

      Size ds = DesiredSize;
      // Both dimensions fixed means there is nothing to stretch.
      if (ds.IsReal()) return Stretch.None;

      bool useh = !Double.IsNaN(ds.Width);
      bool usev = !Double.IsNaN(ds.Height);
      double angle = Angle;
      // A fixed width stops stretching along the dimension it occupies in the parent: horizontally
      // normally, vertically at 90 or 270 degrees. Fill is reduced to the other direction.
      if (useh) {
        if (angle != 90 && angle != 270) {
          if (effectivestretch == Stretch.Horizontal) return Stretch.None;
          if (effectivestretch == Stretch.Fill) return Stretch.Vertical;
        } else {
          if (effectivestretch == Stretch.Vertical) return Stretch.None;
          if (effectivestretch == Stretch.Fill) return Stretch.Horizontal;
        }
      }
      if (usev) {
        if (angle != 90 && angle != 270) {
          if (effectivestretch == Stretch.Vertical) return Stretch.None;
          if (effectivestretch == Stretch.Fill) return Stretch.Horizontal;
        } else {
          if (effectivestretch == Stretch.Horizontal) return Stretch.None;
          if (effectivestretch == Stretch.Fill) return Stretch.Vertical;
        }
      }
      return effectivestretch;
    }
    #endregion

    #region Link-related properties

    /// <summary>
    /// Gets or sets the orientation of a <see cref="Link"/>'s label element.
    /// </summary>
    public Orientation SegmentOrientation {
      get {
        return _LinkElementSettings == null ? Orientation.None : _LinkElementSettings._SegmentOrientation;
      }
      set {
        Orientation old = SegmentOrientation;
        if (old != value) {
          if (_LinkElementSettings == null) _LinkElementSettings = new LinkElementSettings();
          _LinkElementSettings._SegmentOrientation = value;
          InvalidateMeasure(false);
          RaiseChanged("SegmentOrientation", old, value);
          // With no segment orientation, the angle that orientation may have set is cleared so the
          // label returns upright.
          if (value == Orientation.None) {
            this.Angle = 0; // undo any changed to angle
          }
        }
      }
    }
    private protected void SegmentOrientationAlong() {
      SegmentOrientation = Orientation.Along;
    }

    /// <summary>
    /// Gets or sets the index of a <see cref="Link"/>'s segment.
    /// </summary>
    /// <remarks>
    /// A negative number counts back from the end of the route.
    /// </remarks>
    public double SegmentIndex {
      get {
        return _LinkElementSettings == null ? double.NegativeInfinity : _LinkElementSettings._SegmentIndex;
      }
      set {
        // Segment indexes are whole numbers; fractional input is rounded, so 2.6 becomes 3.
        // NegativeInfinity, the value when settings are unset, is kept as it is by rounding.
        var val = Math.Round(value);
        var old = SegmentIndex;
        if (old != val) {
          if (_LinkElementSettings == null) _LinkElementSettings = new LinkElementSettings();
          _LinkElementSettings._SegmentIndex = val;
          InvalidateMeasure(false);
          RaiseChanged("SegmentIndex", old, val);
        }
      }
    }

    /// <summary>
    /// Gets or sets the fraction within a <see cref="Link"/>'s segment.
    /// </summary>
    public double SegmentFraction {
      get {
        return _LinkElementSettings == null ? 0 : _LinkElementSettings._SegmentFraction;
      }
      set {
        // Fraction is clamped to [0, 1], and NaN becomes 0. For example, 1.3 is stored as 1.
        if (double.IsNaN(value)) value = 0;
        else if (value < 0) value = 0;
        else if (value > 1) value = 1;
        var old = SegmentFraction;
        if (old != value) {
          if (_LinkElementSettings == null) _LinkElementSettings = new LinkElementSettings();
          _LinkElementSettings._SegmentFraction = value;
          InvalidateMeasure(false);
          RaiseChanged("SegmentFraction", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the offset from the point within a <see cref="Link"/>'s segment.
    /// </summary>
    public Point SegmentOffset {
      get {
        return _LinkElementSettings == null ? Point._Origin : _LinkElementSettings._SegmentOffset;
      }
      set {
        Point old = SegmentOffset;
        if (old != value) {
          if (_LinkElementSettings == null) _LinkElementSettings = new LinkElementSettings();
          _LinkElementSettings._SegmentOffset = value;
          InvalidateMeasure(false);
          RaiseChanged("SegmentOffset", old, value);
        }
      }
    }
    #endregion

    #region GraphObject Layout properties
    /// <summary>
    /// Gets or sets how an object should be sized if its container is sized larger
    /// than its measured size.
    /// </summary>
    /// <remarks>
    /// The default value is <see cref="Stretch.Default"/>.
    /// See also <see cref="DesiredSize"/>.
    /// </remarks>
    public Stretch Stretch {
      get { return _Stretch; }
      set {
        Stretch old = _Stretch;
        if (old != value) {
          _Stretch = value;
          InvalidateMeasure(false);
          RaiseChanged("Stretch", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets an object name that is used in identifying it within its <see cref="Part"/>.
    /// </summary>
    public string Name {
      get { return _Name; }
      set {
        string old = _Name;
        if (old != value) {
          _Name = value;
          // The Part caches a name lookup, which a rename makes stale.
          if (this.Part != null) this.Part.ClearNameMap();
          RaiseChanged("Name", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the visible opacity of the object.
    /// </summary>
    public double Opacity {
      get { return _Opacity; }
      set {
        var old = _Opacity;
        if (old != value) {
          // Out-of-range values are reported but still stored.
          if (value < 0 || value > 1) Trace.RangeError(value, "0 <= value <= 1", typeof(GraphObject), nameof(Opacity));
          _Opacity = value;
          RaiseChanged("Opacity", old, value);
          Diagram diagram = this.Diagram;
          Part part = this.Part;
          if (diagram != null && part != null) {
            // Opacity does not change layout, so only the Part's drawn area, including any shadow,
            // is repainted.
            diagram.InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the object is drawn.
    /// </summary>
    public bool Visible {
      get { return (_Flags & Flags.Visible) > 0; }
      set {
        bool ov = (_Flags & Flags.Visible) > 0;
        if (ov != value) {
          // XOR flips the bit; the check above ensures that the flip gives the requested value.
          _Flags = _Flags ^ Flags.Visible;
          RaiseChanged("Visible", ov, value);
          Panel p = this.Panel;
          if (p != null) {
            // A hidden child takes no space, so its panel must be measured again. A top-level Part
            // has no panel and tells its owner instead.
            p.InvalidateMeasure(false);
          } else {
            Part par = this as Part;
            if (par != null) {
              par.MadeVisible(value);
            }
          }
          this.InvalidateDraw();
          // Hiding an element can hide ports, so link routes that end at contained ports must be
          // recomputed.
          this.InvalidateLinkRoutesForContainedPorts();
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the object can be picked by the mouse.
    /// </summary>
    public bool Pickable {
      get { return (_Flags & Flags.Pickable) > 0; }
      set {
        bool ov = (_Flags & Flags.Pickable) > 0;
        if (ov != value) {
          _Flags = _Flags ^ Flags.Pickable;
          RaiseChanged("Pickable", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this object allows duplicate links to come from it.
    /// </summary>
    /// <remarks>
    /// When the <see cref="FromLinkable"/> property is not <b>true</b>, the value of this
    /// property is ignored.
    /// </remarks>
    public bool FromLinkableDuplicates {
      get { return (_Flags & Flags.FromLinkableDuplicates) > 0; }
      set {
        bool ov = (_Flags & Flags.FromLinkableDuplicates) > 0;
        if (ov != value) {
          _Flags = _Flags ^ Flags.FromLinkableDuplicates;
          RaiseChanged("FromLinkableDuplicates", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this object allows a link to come from it and go to the same node.
    /// </summary>
    /// <remarks>
    /// The value of this property is ignored when <see cref="FromLinkable"/> is not true.
    /// </remarks>
    public bool FromLinkableSelfNode {
      get { return (_Flags & Flags.FromLinkableSelfNode) > 0; }
      set {
        bool ov = (_Flags & Flags.FromLinkableSelfNode) > 0;
        if (ov != value) {
          _Flags = _Flags ^ Flags.FromLinkableSelfNode;
          RaiseChanged("FromLinkableSelfNode", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this object allows duplicate links to go to it.
    /// </summary>
    /// <remarks>
    /// When the <see cref="ToLinkable"/> property is not <b>true</b>, the value of this
    /// property is ignored.
    /// </remarks>
    public bool ToLinkableDuplicates {
      get { return (_Flags & Flags.ToLinkableDuplicates) > 0; }
      set {
        bool ov = (_Flags & Flags.ToLinkableDuplicates) > 0;
        if (ov != value) {
          _Flags = _Flags ^ Flags.ToLinkableDuplicates;
          RaiseChanged("ToLinkableDuplicates", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this object allows a link to go to it and come from the same node.
    /// </summary>
    /// <remarks>
    /// The value of this property is ignored when <see cref="ToLinkable"/> is not true.
    /// </remarks>
    public bool ToLinkableSelfNode {
      get { return (_Flags & Flags.ToLinkableSelfNode) > 0; }
      set {
        bool ov = (_Flags & Flags.ToLinkableSelfNode) > 0;
        if (ov != value) {
          _Flags = _Flags ^ Flags.ToLinkableSelfNode;
          RaiseChanged("ToLinkableSelfNode", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the object is the main element of its <see cref="Panel"/>.
    /// </summary>
    public bool IsPanelMain {
      get { return (_Flags & Flags.IsPanelMain) > 0; }
      set {
        bool ov = (_Flags & Flags.IsPanelMain) > 0;
        if (ov != value) {
          _Flags = _Flags ^ Flags.IsPanelMain;
          InvalidateMeasure(false);
          RaiseChanged("IsPanelMain", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether pressing the mouse or touch screen at this object will capture input on it.
    /// </summary>
    /// <value>Default value is <c>false</c>.</value>
    /// <remarks>
    /// Pressing on an actionable object will not affect selection, but it will call the
    /// <c>ActionDown</c>, <c>ActionMove</c>, <c>ActionUp</c> and <c>ActionCancel</c> event handlers.
    /// </remarks>
    public bool IsActionable {
      get { return (_Flags & Flags.IsActionable) > 0; }
      set {
        bool ov = (_Flags & Flags.IsActionable) > 0;
        if (ov != value) {
          _Flags ^= Flags.IsActionable;
          RaiseChanged("IsActionable", ov, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets a brush used to paint the area of this object.
    /// </summary>
    /// <remarks>
    /// The Background is rendered below the object itself.
    /// When the Background is non-null, hit testing checks inside the natural bounds, not just the object's geometry.
    /// </remarks>
    public Brush Background {
      get => _Background;
      set {
        Brush oldv = _Background;
        if (oldv != value) {
          _Background = value;
          InvalidateDraw();
          RaiseChanged("Background", oldv, value);
        }
      }
    }

    // used during drawing to avoid double shadows
    internal bool AlreadyShadowed {
      get { return (_Flags & Flags.AlreadyShadowed) > 0; }
      set {
        if (value) _Flags |= Flags.AlreadyShadowed;
        else _Flags &= ~Flags.AlreadyShadowed;
      }
    }

    // "BindsTwoWay" is true if the GraphObject is the target of any Binding that is TwoWay
    internal bool BindsTwoWay {
      get {
        return (_Flags & Flags.BindsTwoWay) > 0;
      }
      set {
        if (value) _Flags |= Flags.BindsTwoWay;
        else _Flags &= ~Flags.BindsTwoWay;
      }
    }

    // "InvalidTransform" indicates that the transform from MeasuredBounds to ActualBounds must be recomputed
    internal bool InvalidTransform {
      get {
        return (_Flags & Flags.InvalidTransform) > 0;
      }
      set {
        if (value) _Flags |= Flags.InvalidTransform;
        else _Flags &= ~Flags.InvalidTransform;
      }
    }

    // "InvalidAllTransforms" determines whether this element must recompute its _AllTransforms
    internal bool InvalidAllTransforms {
      get {
        return (_Flags & Flags.InvalidAllTransforms) > 0;
      }
      set {
        if (value) _Flags |= Flags.InvalidAllTransforms;
        else _Flags &= ~Flags.InvalidAllTransforms;
      }
    }

    // "InvalidMeasure" indicates that this element needs to be measured again
    internal bool InvalidMeasure {
      get {
        return (_Flags & Flags.InvalidMeasure) > 0;
      }
      set {
        if (value) _Flags |= Flags.InvalidMeasure;
        else _Flags &= ~Flags.InvalidMeasure;
      }
    }

    // "InvalidArrange" indicates that ArrangeProtected will be called.
    internal bool InvalidArrange {
      get { return (_Flags & Flags.InvalidArrange) > 0; }
      set {
        if (value) _Flags |= Flags.InvalidArrange;
        else _Flags &= ~Flags.InvalidArrange;
      }
    }

    /// <summary>
    /// Gets the first <see cref="Part"/> above this object in the visual tree (including this object itself).
    /// </summary>
    public Part Part {
      // The Part is cached after the first walk up the tree. The cache is cleared when an element
      // is cloned or moved to another owner.
      get {
        Part p = this as Part;
        if (p != null) return p;
        if (_Part != null) return _Part;
        GraphObject o = this;
        o = o.Panel;
        while (o != null) {
          p = o as Part;
          if (p != null) {
            _Part = p;
            return p;
          }
          o = o.Panel;
        }
        return null;
      }
    }
    /// <summary>
    /// Gets the <see cref="Panel"/> that contains this object.
    /// </summary>
    /// <value>
    /// This is null for a top-level <see cref="Part"/>.
    /// </value>
    public Panel Panel {
      get { return _Panel; }
      internal set { _Panel = value; }
    }

    /// <summary>
    /// Gets the <see cref="Layer"/> containing this object.
    /// </summary>
    /// <remarks>
    /// This may be null in case the graph object has not yet been inserted in a diagram.
    /// </remarks>
    public virtual Layer Layer {
      get {
        return this.Part?.Layer;
      }
    }

    /// <summary>
    /// Gets the <see cref="Diagram"/> containing this object.
    /// </summary>
    /// <remarks>
    /// This may be null in case the graph object has not yet been inserted in a diagram.
    /// </remarks>
    public virtual Diagram Diagram {
      get {
        return this.Part?.Diagram;
      }
    }

    /// <summary>
    /// Gets or sets the position of this object relative to its containing panel.
    /// </summary>
    public Point Position {
      get {
        return _Position;
      }
      set {
        double x = value.X;
        double y = value.Y;
        Point op = _Position;
        double opx = op.X;
        double opy = op.Y;
        // NaN never equals NaN, so these checks treat NaN to NaN as no change instead of raising a
        // change event on every set.
        if (((opx != x) && (!Double.IsNaN(opx) || !Double.IsNaN(x))) ||
            ((opy != y) && (!Double.IsNaN(opy) || !Double.IsNaN(y)))) {
          if (SetPos(value, opx, opy)) RaiseChanged("Position", op, value);
        } else {
          // Setting the same position still calls the hook, so subclasses can record that a
          // position was given explicitly.
          SetPositionFlag();
        }
      }
    }

    private protected virtual void SetPositionFlag() { }

    private protected virtual bool SetPos(Point val, double oldx, double oldy) {
      _Position = val;
      InvalidateArrange(false);
      return true;
    }

    // a method that assumes that the position hasn't been changed yet
    internal virtual void SetPosInplace(double x, double y, bool setloc) {
      // Used during layout to move an element without raising change events or invalidating the
      // arrange; only the transform is marked stale.
      if (_Position.X == x && _Position.Y == y) return;
      _Position = new Point(x, y);
      _InvalidateTransform();
    }

    /// <summary>
    /// Gets the bounds of this object in its containing panel's coordinates, as arranged.
    /// </summary>
    /// <remarks>
    /// The value is only meaningful after a measure followed by an arrange operation.
    /// </remarks>
    public Rect ActualBounds {
      get {
        return _ActualBounds;
      }
      protected internal set {
        _ActualBounds = value;
      }
    }

    /// <summary>
    /// Gets or sets the scaling factor to apply to this object.
    /// </summary>
    public double Scale {
      get { return _Scale; }
      set {
        double old = _Scale;
        if (old != value) {
          // A scale of 0 or less is reported but still stored; a 0 scale would make transform
          // inversion divide by zero.
          if (value <= 0) Trace.RangeError(value, "> 0", typeof(GraphObject), nameof(Scale));
          _Scale = value;
          InvalidateMeasure(false);
          RaiseChanged("Scale", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the clockwise rotation angle to apply to this object in degrees, normalized to the interval 0-360.
    /// </summary>
    public double Angle {
      get { return _Angle; }
      set {
        double old = _Angle;
        if (old != value) {
          // Normalises into [0, 360). For example, -90 becomes 270 and 450 becomes 90. A value
          // equal to the old one after normalising is ignored.
          value = value % 360;
          if (value < 0) value = value + 360;
          if (old == value) return;
          _Angle = value;
          this.InvalidateLinkRoutesForContainedPorts();
          InvalidateMeasure(false);
          RaiseChanged("Angle", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the requested size of this object, not including any scaling or rotation.
    /// </summary>
    public Size DesiredSize {
      get {
        return _DesiredSize;
      }
      set {
        double valueWidth = value.Width;
        double valueHeight = value.Height;
        Size oldSize = _DesiredSize;
        double oldWidth = oldSize.Width;
        double oldHeight = oldSize.Height;
        // NaN means unset, so a change is any real difference, ignoring NaN to NaN.
        if (((valueWidth != oldWidth) && (!Double.IsNaN(valueWidth) || !Double.IsNaN(oldWidth))) ||
            ((valueHeight != oldHeight) && (!Double.IsNaN(valueHeight) || !Double.IsNaN(oldHeight)))) {
          _DesiredSize = value;
          InvalidateMeasure(false);
          if (this is Shape shape) shape.InvalidateGeometry();
          RaiseChanged("DesiredSize", oldSize, value);
          // DesiredSize is not a bindable name itself; two-way bindings target Width and Height,
          // so both are pushed back.
          if (this.BindsTwoWay) {
            Part part = this.Part;
            if (part != null) {
              this.UpdateSourceBindings(part, "Width");
              this.UpdateSourceBindings(part, "Height");
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the requested width of this object, not including any scaling or rotation.
    /// </summary>
    /// <remarks>
    /// This provides a convenient way to set the <see cref="DesiredSize"/> <see cref="Size.Width"/>.
    /// </remarks>
    public double Width {
      get {
        return _DesiredSize.Width;
      }
      set {
        double valueWidth = value;
        double oldWidth = _DesiredSize.Width;
        if ((valueWidth != oldWidth) && (!Double.IsNaN(valueWidth) || !Double.IsNaN(oldWidth))) {
          Size oldSize = _DesiredSize;
          Size size = new Size(value, _DesiredSize.Height);
          _DesiredSize = size;
          InvalidateMeasure(false);
          if (this is Shape shape) shape.InvalidateGeometry();
          RaiseChanged("DesiredSize", oldSize, size);
          if (this.BindsTwoWay) {
            Part part = this.Part;
            if (part != null) this.UpdateSourceBindings(part, "Width");
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the requested height of this object, not including any scaling or rotation.
    /// </summary>
    /// <remarks>
    /// This provides a convenient way to set the <see cref="DesiredSize"/> <see cref="Size.Height"/>.
    /// </remarks>
    public double Height {
      get {
        return _DesiredSize.Height;
      }
      set {
        double valueHeight = value;
        double oldHeight = _DesiredSize.Height;
        if ((valueHeight != oldHeight) && (!Double.IsNaN(valueHeight) || !Double.IsNaN(oldHeight))) {
          Size oldSize = _DesiredSize;
          Size size = new Size(_DesiredSize.Width, value);
          _DesiredSize = size;
          InvalidateMeasure(false);
          if (this is Shape shape) shape.InvalidateGeometry();
          RaiseChanged("DesiredSize", oldSize, size);
          if (this.BindsTwoWay) {
            Part part = this.Part;
            if (part != null) this.UpdateSourceBindings(part, "Height");
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the minimum size of this object.
    /// </summary>
    /// <remarks>
    /// A NaN width or height is treated as zero.
    /// This does not take the <see cref="Angle"/> into account.
    /// </remarks>
    public Size MinSize {
      get {
        return _MinSize;
      }
      set {
        Size oldval = _MinSize;
        if (oldval != value) {
          // NaN minimums become 0 and NaN maximums become infinity, so Measure's min and max
          // arithmetic never sees NaN.
          if (Double.IsNaN(value.Width)) value.Width = 0;
          if (Double.IsNaN(value.Height)) value.Height = 0;
          _MinSize = value;
          InvalidateMeasure(false);
          RaiseChanged("MinSize", oldval, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the maximum size of this object.
    /// </summary>
    /// <remarks>
    /// A NaN width or height is treated as infinity.
    /// This does not take the <see cref="Angle"/> into account.
    /// </remarks>
    public Size MaxSize {
      get {
        return _MaxSize;
      }
      set {
        Size oldval = _MaxSize;
        if (oldval != value) {
          if (Double.IsNaN(value.Width)) value.Width = Double.PositiveInfinity;
          if (Double.IsNaN(value.Height)) value.Height = Double.PositiveInfinity;
          _MaxSize = value;
          InvalidateMeasure(false);
          RaiseChanged("MaxSize", oldval, value);
        }
      }
    }

    /// <summary>
    /// Gets the measured position and size of this object.
    /// </summary>
    /// <remarks>
    /// This is in the containing panel's coordinate system and includes any scaling or rotation.
    /// </remarks>
    public Rect MeasuredBounds {
      get { return _MeasuredBounds; }
      internal set { _MeasuredBounds = value; }
    }

    /// <summary>
    /// Gets the position and size of this object in local coordinates,
    /// ignoring any scaling or rotation.
    /// </summary>
    public virtual Rect NaturalBounds {
      get { return _NaturalBounds; }
    }

    internal virtual double _GetStrokeWidth() {
      return 0;
    }

    /// <summary>
    /// Gets or sets the sizes to add to the sides of the measured bounds of this <see cref="GraphObject"/>.
    /// </summary>
    public Margin Margin {
      get { return _Margin; }
      set {
        Margin oldval = _Margin;
        if (oldval != value) {
          _Margin = value;
          InvalidateMeasure(false);
          RaiseChanged("Margin", oldval, value);
        }
      }
    }

    /// <summary>
    /// These getters validate lazily. Reading them can recompute transforms, so they are not free
    /// during drawing loops.
    /// </summary>
    internal Transform Transform { get { if (InvalidTransform) _ValidateTransforms(); return _Transform; } }  // reserved for internal use
    internal Transform AllTransforms { get { if (InvalidAllTransforms) _ValidateTransforms(); return _AllTransforms; } }  // reserved for internal use
    /// <summary>
    /// Gets or sets the alignment of this object within its containing <see cref="Panel"/>.
    /// </summary>
    public Spot Alignment {
      get { return _Alignment; }
      set {
        Spot old = _Alignment;
        if (old != value) {
          // Alignment must be a real spot or Default. Other special spots are reported but still
          // stored.
          if (value.IsNoSpot() && !value.IsDefault()) Trace.Error("GraphObject.Alignment for " + this + " must be a real Spot or Spot.Default, not: " + value.ToString());
          _Alignment = value;
          InvalidateArrange(false);
          RaiseChanged("Alignment", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the zero-based column in a table panel.
    /// </summary>
    public int Column {
      get {
        return _Column;
      }
      set {
        int old = _Column;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(GraphObject), nameof(Column));
          _Column = value;
          InvalidateMeasure(false);
          RaiseChanged("Column", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the number of columns that this element spans.
    /// </summary>
    /// <remarks>
    /// The default value is 1.
    /// </remarks>
    public int ColumnSpan {
      get {
        return _ColumnSpan;
      }
      set {
        int old = _ColumnSpan;
        if (old != value) {
          if (value < 1) Trace.RangeError(value, ">= 1", typeof(GraphObject), nameof(ColumnSpan));
          _ColumnSpan = value;
          InvalidateMeasure(false);
          RaiseChanged("ColumnSpan", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the zero-based row in a table panel.
    /// </summary>
    public int Row {
      get {
        return _Row;
      }
      set {
        int old = _Row;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(GraphObject), nameof(Row));
          _Row = value;
          InvalidateMeasure(false);
          RaiseChanged("Row", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the number of rows that this element spans.
    /// </summary>
    /// <remarks>
    /// The default value is 1.
    /// </remarks>
    public int RowSpan {
      get {
        return _RowSpan;
      }
      set {
        int old = _RowSpan;
        if (old != value) {
          if (value < 1) Trace.RangeError(value, ">= 1", typeof(GraphObject), nameof(RowSpan));
          _RowSpan = value;
          InvalidateMeasure(false);
          RaiseChanged("RowSpan", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets a function that computes how much of this object's height is allocated to a spanned row.
    /// </summary>
    [Undocumented]
    public Func<GraphObject, RowDefinition, double, double> RowSpanAllocation {
      get {
        return _RowSpanAllocation;
      }
      set {
        Func<GraphObject, RowDefinition, double, double> old = _RowSpanAllocation;
        if (old != value) {
          _RowSpanAllocation = value;
          InvalidateMeasure(false);
          RaiseChanged("RowSpanAllocation", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets a function that computes how much of this object's width is allocated to a spanned column.
    /// </summary>
    [Undocumented]
    public Func<GraphObject, ColumnDefinition, double, double> ColumnSpanAllocation {
      get {
        return _ColumnSpanAllocation;
      }
      set {
        Func<GraphObject, ColumnDefinition, double, double> old = _ColumnSpanAllocation;
        if (old != value) {
          _ColumnSpanAllocation = value;
          InvalidateMeasure(false);
          RaiseChanged("ColumnSpanAllocation", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the spot on this object that is aligned with the alignment spot of its containing panel.
    /// </summary>
    public Spot AlignmentFocus {
      get { return _AlignmentFocus; }
      set {
        Spot old = _AlignmentFocus;
        if (old != value) {
          if (Diagram.Debug && value.IsNoSpot() && !value.IsDefault()) {
            // A Node may use Spot.None as its AlignmentFocus; any other no-spot is reported in
            // debug builds.
            if (!value.IsNone() || !(this is Node)) {
              Trace.Error("GraphObject.AlignmentFocus must be a real Spot or Spot.Default, not: " + value.ToString());
            }
          }
          _AlignmentFocus = value;
          InvalidateMeasure(false);
          RaiseChanged("AlignmentFocus", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets an identifier for this object within its <see cref="Node"/> so that <see cref="Link"/>s may connect with it.
    /// </summary>
    /// <remarks>
    /// Null by default, which means this object is not a named port.
    /// </remarks>
    public string PortId {
      get { return _PortId; }
      set {
        string old = _PortId;
        if (old != value) {
          Part part = this.Part;
          // Ports exist only on Nodes. Setting a port id inside a Link is reported, but the id is
          // still stored.
          if (part != null && !(part is Node)) Trace.Error("Cannot set PortID on a Link: " + value);
          Node node = part as Node;
          // The node's port registry is keyed by id, so the old entry is removed before the id
          // changes and the new one is added after.
          if (old != null && node != null) {
            node.InternalRemovePort(this, false);
          }
          _PortId = value;
          if (value != null && node != null) {
            node.HasNamedPorts = true;
            node.InternalAddPort(this);
          }
          RaiseChanged("PortId", old, value);
        }
      }
    }

    // called from setters that may affect how Links ought to be routed
    private void InvalidatePortLinkRoutes() {
      Part part = this.Part;
      Node node = part as Node;
      // Only named ports, or the node's default port, have link routes that depend on this
      // element.
      if (node != null && (this.PortId != null || (this == node.Port))) {
        Diagram diagram = part.Diagram;
        // During undo or redo, routes come back with the recorded state, so they are not
        // invalidated.
        if (diagram != null && !diagram.UndoManager.IsUndoingRedoing) {
          node.InvalidatePortLinks(this);
        }
      }
    }

    // called when this object's angle or visible setter changes value
    private void InvalidateLinkRoutesForContainedPorts() {
      Diagram diagram = this.Diagram;
      if (diagram == null || diagram.UndoManager.IsUndoingRedoing) return;
      // A Node invalidates all its connected links at once. Any other panel walks its subtree,
      // because any element inside may be a port.
      if (this is Panel panel) {
        if (this is Node node) {
          node.InvalidateConnectedLinks();
        } else {
          panel.WalkVisualTreeFrom(this, (obj, _) => obj.InvalidatePortLinkRoutes());
        }
        return;
      }
      this.InvalidatePortLinkRoutes();
    }

    /// <summary>
    /// Gets or sets the preferred spot for links going to this port.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// </remarks>
    public virtual Spot ToSpot {
      get {
        return _LinkSettings == null ? Spot.None : _LinkSettings._ToSpot;
      }
      set {
        Spot old = this.ToSpot;
        if (old != value) {
          InitLinkSettings();
          _LinkSettings._ToSpot = value;
          RaiseChanged("ToSpot", old, value);
          this.InvalidatePortLinkRoutes();  // changes end segment and orthogonality of Links connected to this Port
        }
      }
    }

    /// <summary>
    /// Gets or sets how long the final segment of any link going to this port must be.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports, and
    /// defaults to 10.0.
    /// The value must not be negative.
    /// </remarks>
    public virtual double ToEndSegmentLength {
      get {
        return _LinkSettings == null ? 10 : _LinkSettings._ToEndSegmentLength;
      }
      set {
        double old = this.ToEndSegmentLength;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(GraphObject), nameof(ToEndSegmentLength));
          InitLinkSettings();
          _LinkSettings._ToEndSegmentLength = value;
          RaiseChanged("ToEndSegmentLength", old, value);
          this.InvalidatePortLinkRoutes();  // changes end segment and orthogonality of Links connected to this Port
        }
      }
    }

    /// <summary>
    /// Gets or sets how much shorter a link going to this port should be.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// </remarks>
    public virtual double ToShortLength {
      get {
        return _LinkSettings == null ? 0 : _LinkSettings._ToShortLength;
      }
      set {
        double old = this.ToShortLength;
        if (old != value) {
          InitLinkSettings();
          _LinkSettings._ToShortLength = value;
          RaiseChanged("ToShortLength", old, value);
          this.InvalidatePortLinkRoutes();  // changes end segment and orthogonality of Links connected to this Port
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this object will allow incoming links.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// </remarks>
    public bool? ToLinkable {
      get {
        return _LinkSettings?._ToLinkable;
      }
      set {
        bool? old = this.ToLinkable;
        if (old != value) {
          InitLinkSettings();
          _LinkSettings._ToLinkable = value;
          RaiseChanged("ToLinkable", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets how many links may go to this object.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// The default is infinity.
    /// </remarks>
    public double ToMaxLinks {
      get {
        return _LinkSettings == null ? Double.PositiveInfinity : _LinkSettings._ToMaxLinks;
      }
      set {
        double old = this.ToMaxLinks;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(GraphObject), nameof(ToMaxLinks));
          InitLinkSettings();
          _LinkSettings._ToMaxLinks = value;
          RaiseChanged("ToMaxLinks", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the preferred spot for links coming from this port.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// </remarks>
    public Spot FromSpot {
      get {
        return _LinkSettings == null ? Spot.None : _LinkSettings._FromSpot;
      }
      set {
        Spot old = this.FromSpot;
        if (old != value) {
          InitLinkSettings();
          _LinkSettings._FromSpot = value;
          RaiseChanged("FromSpot", old, value);
          this.InvalidatePortLinkRoutes();  // changes end segment and orthogonality of Links connected to this Port
        }
      }
    }

    /// <summary>
    /// Gets or sets how long the first segment of any link coming from this port must be.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports, and
    /// defaults to 10.0.
    /// The value must not be negative.
    /// </remarks>
    public virtual double FromEndSegmentLength {
      get {
        return _LinkSettings == null ? 10 : _LinkSettings._FromEndSegmentLength;
      }
      set {
        double old = this.FromEndSegmentLength;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(GraphObject), nameof(FromEndSegmentLength));
          InitLinkSettings();
          _LinkSettings._FromEndSegmentLength = value;
          RaiseChanged("FromEndSegmentLength", old, value);
          this.InvalidatePortLinkRoutes();  // changes end segment and orthogonality of Links connected to this Port
        }
      }
    }

    /// <summary>
    /// Gets or sets how much shorter a link coming from this port should be.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// </remarks>
    public virtual double FromShortLength {
      get {
        return _LinkSettings == null ? 0 : _LinkSettings._FromShortLength;
      }
      set {
        double old = this.FromShortLength;
        if (old != value) {
          InitLinkSettings();
          _LinkSettings._FromShortLength = value;
          RaiseChanged("FromShortLength", old, value);
          this.InvalidatePortLinkRoutes();  // changes end segment and orthogonality of Links connected to this Port
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this object will allow outgoing links.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// </remarks>
    public bool? FromLinkable {
      get {
        return _LinkSettings?._FromLinkable;
      }
      set {
        bool? old = this.FromLinkable;
        if (old != value) {
          InitLinkSettings();
          _LinkSettings._FromLinkable = value;
          RaiseChanged("FromLinkable", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets how many links may come from this object.
    /// </summary>
    /// <remarks>
    /// This is only relevant for <see cref="GraphObject"/>s that might be ports.
    /// The default is infinity.
    /// </remarks>
    public double FromMaxLinks {
      get {
        return _LinkSettings == null ? Double.PositiveInfinity : _LinkSettings._FromMaxLinks;
      }
      set {
        double old = this.FromMaxLinks;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(GraphObject), nameof(FromMaxLinks));
          InitLinkSettings();
          _LinkSettings._FromMaxLinks = value;
          RaiseChanged("FromMaxLinks", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the mouse cursor to use when hovering over this object.
    /// </summary>
    /// <remarks>
    /// The valid values for this property are the same as <see href="https://developer.mozilla.org/en-US/docs/Web/CSS/cursor#Values">valid CSS3 values for the cursor</see>.
    /// </remarks>
    public string Cursor {
      get {
        return _Cursor;
      }
      set {
        string old = _Cursor;
        if (old != value) {
          _Cursor = value;
          RaiseChanged("Cursor", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call upon a click on this object.
    /// </summary>
    public Action<InputEvent, GraphObject> Click {
      get {
        return _EventHandlers?._Click;
      }
      set {
        Action<InputEvent, GraphObject> old = Click;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._Click = value;
          RaiseChanged("Click", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call upon a double-click on this object.
    /// </summary>
    public Action<InputEvent, GraphObject> DoubleClick {
      get {
        return _EventHandlers?._DoubleClick;
      }
      set {
        Action<InputEvent, GraphObject> old = DoubleClick;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._DoubleClick = value;
          RaiseChanged("DoubleClick", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call upon a context-click on this object.
    /// </summary>
    public Action<InputEvent, GraphObject> ContextClick {
      get {
        return _EventHandlers?._ContextClick;
      }
      set {
        Action<InputEvent, GraphObject> old = ContextClick;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ContextClick = value;
          RaiseChanged("ContextClick", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse enters this object.
    /// </summary>
    public Action<InputEvent, GraphObject, GraphObject> MouseEnter {
      get {
        return _EventHandlers?._MouseEnter;
      }
      set {
        Action<InputEvent, GraphObject, GraphObject> old = MouseEnter;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseEnter = value;
          RaiseChanged("MouseEnter", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse leaves this object.
    /// </summary>
    public Action<InputEvent, GraphObject, GraphObject> MouseLeave {
      get {
        return _EventHandlers?._MouseLeave;
      }
      set {
        Action<InputEvent, GraphObject, GraphObject> old = MouseLeave;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseLeave = value;
          RaiseChanged("MouseLeave", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse moves over this object.
    /// </summary>
    public Action<InputEvent, GraphObject> MouseOver {
      get {
        return _EventHandlers?._MouseOver;
      }
      set {
        Action<InputEvent, GraphObject> old = MouseOver;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseOver = value;
          RaiseChanged("MouseOver", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse hovers over this object.
    /// </summary>
    public Action<InputEvent, GraphObject> MouseHover {
      get {
        return _EventHandlers?._MouseHover;
      }
      set {
        Action<InputEvent, GraphObject> old = MouseHover;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseHover = value;
          RaiseChanged("MouseHover", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse is held down on this object.
    /// </summary>
    public Action<InputEvent, GraphObject> MouseHold {
      get {
        return _EventHandlers?._MouseHold;
      }
      set {
        Action<InputEvent, GraphObject> old = MouseHold;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseHold = value;
          RaiseChanged("MouseHold", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse is dragged into this object.
    /// </summary>
    public Action<InputEvent, GraphObject, GraphObject> MouseDragEnter {
      get {
        return _EventHandlers?._MouseDragEnter;
      }
      set {
        Action<InputEvent, GraphObject, GraphObject> old = MouseDragEnter;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseDragEnter = value;
          RaiseChanged("MouseDragEnter", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse is dragged out of this object.
    /// </summary>
    public Action<InputEvent, GraphObject, GraphObject> MouseDragLeave {
      get {
        return _EventHandlers?._MouseDragLeave;
      }
      set {
        Action<InputEvent, GraphObject, GraphObject> old = MouseDragLeave;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseDragLeave = value;
          RaiseChanged("MouseDragLeave", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when a drag ends with a drop on this object.
    /// </summary>
    public Action<InputEvent, GraphObject> MouseDrop {
      get {
        return _EventHandlers?._MouseDrop;
      }
      set {
        Action<InputEvent, GraphObject> old = MouseDrop;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._MouseDrop = value;
          RaiseChanged("MouseDrop", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse presses down on this actionable object.
    /// </summary>
    public Action<InputEvent, GraphObject> ActionDown {
      get => _EventHandlers?._ActionDown;
      set {
        Action<InputEvent, GraphObject> old = ActionDown;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ActionDown = value;
          RaiseChanged("ActionDown", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse moves after pressing on this actionable object.
    /// </summary>
    public Action<InputEvent, GraphObject> ActionMove {
      get => _EventHandlers?._ActionMove;
      set {
        Action<InputEvent, GraphObject> old = ActionMove;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ActionMove = value;
          RaiseChanged("ActionMove", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when the mouse button is released after pressing on this actionable object.
    /// </summary>
    public Action<InputEvent, GraphObject> ActionUp {
      get => _EventHandlers?._ActionUp;
      set {
        Action<InputEvent, GraphObject> old = ActionUp;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ActionUp = value;
          RaiseChanged("ActionUp", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the function to call when a press on this actionable object was cancelled.
    /// </summary>
    public Action<InputEvent, GraphObject> ActionCancel {
      get => _EventHandlers?._ActionCancel;
      set {
        Action<InputEvent, GraphObject> old = ActionCancel;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ActionCancel = value;
          RaiseChanged("ActionCancel", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the tool tip shown when the user hovers over this object.
    /// </summary>
    /// <remarks>
    /// This is null by default, which means don't show a tool tip.
    /// </remarks>
    public IShowHidable ToolTip {
      get {
        return _EventHandlers?._ToolTip;
      }
      set {
        IShowHidable old = ToolTip;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ToolTip = value;
          RaiseChanged("ToolTip", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets the context menu shown when the user makes a context-click on this object.
    /// </summary>
    /// <remarks>
    /// This is null by default, which means don't show a context menu.
    /// </remarks>
    public IShowHidable ContextMenu {
      get {
        return _EventHandlers?._ContextMenu;
      }
      set {
        IShowHidable old = ContextMenu;
        if (old != value) {
          InitEventHandlers();
          _EventHandlers._ContextMenu = value;
          RaiseChanged("ContextMenu", old, value);
        }
      }
    }
    #endregion

    #region Generator-support Methods

    private void _InitBinding(Binding binding) {
      binding._TargetElement = this;
      {
        Panel bindingpanel = this.FindBindingPanel();
        // A template panel is frozen after its first copy; bindings added later would reach only
        // some of the copies, so this is reported.
        if (bindingpanel != null && bindingpanel.IsBindingPanelFrozen()) Trace.Error("Cannot add a Binding to a template that has already been copied: " + binding);
      }
      if (_Binds == null) _Binds = new List<Binding>();
      _Binds.Add(binding);
    }
    private protected T _Bind<T>(params Binding[] bindings) where T : GraphObject {
      // A null array or null entries are ignored, so optional bindings can be passed inline.
      if (bindings == null) return (T)(object)this;
      foreach (Binding b in bindings) {
        if (b != null) _InitBinding(b);
      }
      return (T)(object)this;
    }
    private protected T _Bind<T>(IEnumerable<Binding> bindings) where T : GraphObject {
      if (bindings == null) return (T)(object)this;
      foreach (Binding b in bindings) {
        if (b != null) _InitBinding(b);
      }
      return (T)(object)this;
    }

    private protected Binding _MakeBinding(string targetprop, string sourceprop, Delegate conv = null, Delegate backconv = null) {
      if (targetprop != null && sourceprop != null) {
        // handle different delegate signatures
        TargetConversion tc = null;
        // Converters arrive untyped so every Bind overload can share this code. Single-argument
        // converters are wrapped to the full signature, and other delegate types are rejected.
        if (conv is TargetConversion) {
          tc = (TargetConversion)conv;
        }
        else if (conv is SimpleConversion sc) {
          tc = (c, t) => sc(c);
        }
        else if (conv != null) {
          throw new ArgumentException("Unsupported converter delegate type for Binding: " + conv.GetType());
        }
        BackConversion bk = null;
        if (backconv is BackConversion) {
          bk = (BackConversion)backconv;
        }
        else if (backconv is SimpleConversion scb) {
          bk = (d, o, m) => scb(d);
        }
        else if (backconv != null) {
          throw new ArgumentException("Unsupported back-converter delegate type for Binding: " + backconv.GetType());
        }
        Binding b = new Binding(targetprop, sourceprop, tc, bk);
        _InitBinding(b);
        return b;
      }
      // If either property name is null no binding is made and null is returned, so the callers
      // that chain on the result would fail.
      return null;
    }
    private protected T _Bind<T>(string targetprop, string sourceprop, Delegate conv, Delegate backconv) where T : GraphObject {
      _MakeBinding(targetprop, sourceprop, conv, backconv);
      return (T)(object)this;
    }
    private protected T _BindTwoWay<T>(string targetprop, string sourceprop, Delegate conv, Delegate backconv) where T : GraphObject {
      Binding b = _MakeBinding(targetprop, sourceprop, conv, backconv);
      // A supplied back converter is expected to make the binding two-way by itself; without one,
      // the binding is marked two-way here.
      if (backconv == null) b.MakeTwoWay();
      return (T)(object)this;
    }
    private protected T _BindModel<T>(string targetprop, string sourceprop, Delegate conv, Delegate backconv) where T : GraphObject {
      _MakeBinding(targetprop, sourceprop, conv, backconv).OfModel();
      return (T)(object)this;
    }
    private protected T _BindElement<T>(string targetprop, string sourceprop, Delegate conv, Delegate backconv, string elementSrcName) where T : GraphObject {
      _MakeBinding(targetprop, sourceprop, conv, backconv).OfElement(elementSrcName);
      return (T)(object)this;
    }

    /// <summary>
    /// Add data bindings to this <see cref="GraphObject"/>.
    /// </summary>
    public GraphObject Bind(params Binding[] bindings) {
      return _Bind<GraphObject>(bindings);
    }
    /// <summary>
    /// Add data bindings to this <see cref="GraphObject"/>.
    /// </summary>
    public GraphObject Bind(IEnumerable<Binding> bindings) {
      return _Bind<GraphObject>(bindings);
    }
    /// <summary>
    /// Create a data binding from the data property to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string prop, TargetConversion conv = null, BackConversion backconv = null) => _Bind<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a data binding from the data property to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string prop, TargetConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a data binding from the data property to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string prop, SimpleConversion conv, BackConversion backconv = null) => _Bind<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a data binding from the data property to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string prop, SimpleConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(prop, prop, conv, backconv);

    /// <summary>
    /// Create a two-way data binding between the data property and the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a two-way data binding between the data property and the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a two-way data binding between the data property and the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a two-way data binding between the data property and the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);

    /// <summary>
    /// Create a data binding from a property of the model's shared data to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null) => _BindModel<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a data binding from a property of the model's shared data to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string prop, TargetConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a data binding from a property of the model's shared data to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string prop, SimpleConversion conv, BackConversion backconv = null) => _BindModel<GraphObject>(prop, prop, conv, backconv);
    /// <summary>
    /// Create a data binding from a property of the model's shared data to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string prop, SimpleConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(prop, prop, conv, backconv);

    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string prop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to the property of the same name on this object.
    /// </summary>
    /// <param name="prop">the name of the target property, which is also the name of the source property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);

    /// <summary>
    /// Create a data binding from a data property to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a data binding from a data property to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a data binding from a data property to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a data binding from a data property to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);

    /// <summary>
    /// Create a two-way data binding between a data property and a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a two-way data binding between a data property and a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a two-way data binding between a data property and a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a two-way data binding between a data property and a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the data property.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);

    /// <summary>
    /// Create a data binding from a property of the model's shared data to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the model's shared data.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a data binding from a property of the model's shared data to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the model's shared data.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a data binding from a property of the model's shared data to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the model's shared data.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
    /// <summary>
    /// Create a data binding from a property of the model's shared data to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the model's shared data.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    public GraphObject BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);

    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the source element.</param>
    /// <param name="conv">an optional <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the source element.</param>
    /// <param name="conv">a <see cref="TargetConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the source element.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">an optional <see cref="BackConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
    /// <summary>
    /// Create a binding from a property of another named <see cref="GraphObject"/> to a differently named property on this object.
    /// </summary>
    /// <param name="targetprop">the name of the property on this object.</param>
    /// <param name="sourceprop">the name of the property of the source element.</param>
    /// <param name="conv">a <see cref="SimpleConversion"/> from the source value to the target value.</param>
    /// <param name="backconv">a <see cref="SimpleConversion"/> from the target value back to the source value.</param>
    /// <param name="elementSrcName">the <see cref="GraphObject.Name"/> of the source element.</param>
    public GraphObject BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);

    /// <summary>
    /// Set a particular property value.
    /// </summary>
    /// <param name="propertyname">The name of the usually-settable property on the <see cref="GraphObject"/>.</param>
    /// <param name="value">The value that the property should have.</param>
    public GraphObject Set(string propertyname, object value) => _Set<GraphObject>(propertyname, value);
    private protected T _Set<T>(string propertyname, object value) where T : GraphObject {
      if (propertyname == null) return (T)(object)this;
      // Names starting with an underscore are custom properties. Other names with an underscore
      // mean "ElementName_Property" on a panel: the element is found by name and the rest of the
      // string is set on it. For example, "TEXT_Stroke" sets Stroke on the element named TEXT.
      if (propertyname.StartsWith("_")) {  // custom user properties
        this[propertyname] = value;
        return (T)(object)this;
      }
      if (propertyname.Contains("_")) {  // Panel sub-object properties
        Panel panel = this as Panel;
        if (panel != null) {
          int dash = propertyname.IndexOf('_');
          // Only the first underscore splits the name, so the property part may itself contain
          // underscores. An element that is not found is ignored without a report.
          var elt = panel.FindElement(propertyname.Substring(0, dash));
          if (elt != null) {
            string name = propertyname.Substring(dash + 1, propertyname.Length - 1 - dash);
            ModelHelper.PropertySet(elt, name, value);
          }
          return (T)(object)this;
        }
      }
      ModelHelper.PropertySet(this, propertyname, value);
      return (T)(object)this;
    }

    /// <summary>
    /// Copy the non-default settable property values of another <see cref="GraphObject"/> of the same type to this object.
    /// </summary>
    /// <param name="obj">The other <see cref="GraphObject"/> of the same type.</param>
    public GraphObject Set(GraphObject obj) {
      throw Trace.Error(new InvalidOperationException("Set should only be used with GraphObject subclasses."));
    }

    /// <summary>
    /// Copies only values that differ from a default instance of the same type, found by
    /// reflection. The default instance is cached per type so it is built once.
    /// </summary>
    private protected T _Set<T>(T obj) where T : GraphObject, new() {
      if (obj != null) {
        // to get defaults, see if there is a cached instance of this type of object, or create a new one
        GraphObject def;
        if (!_CachedInstances.TryGetValue(obj.GetType(), out def)) {
          def = (GraphObject)Activator.CreateInstance<T>();
          _CachedInstances[obj.GetType()] = def;
        }
        foreach (PropertyInfo pinfo in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
          if (pinfo.CanWrite) {
            // do not set the "Item" indexer
            var dt = pinfo.DeclaringType;
            if (dt == typeof(GraphObject)) {
              // The indexer cannot be read without an argument, and CustomProperties is
              // write-only, so both are handled here and not through the generic get and set.
              if (pinfo.Name == "Item") continue;
              if (pinfo.Name == "CustomProperties") {
                if (obj._Properties != null) {
                  foreach (KeyValuePair<string, object> pair in obj._Properties) {
                    this[pair.Key] = pair.Value;
                  }
                }
                continue;
              }
            }
            object me, def2;
            me = pinfo.GetValue(obj);
            def2 = pinfo.GetValue(def);
            // Null and equal values are skipped, so explicit defaults on obj do not override
            // non-default values already on this object.
            if (me == null && def2 == null) continue;  // both null, ignore
            if (me != null && me.Equals(def2)) continue;  // values equal defaults - ignore
            ModelHelper.SafePropertySet(this, pinfo, me);  // null, or not equal to defaults
          }
        }
      }
      return (T)(object)this;
    }
    /// <summary>
    /// Set some usually-settable properties of this object.
    /// </summary>
    /// <param name="props">An instance of an anonymous type that has property names that
    /// correspond to those of this object.</param>
    public GraphObject Set(Object props) => _Set<GraphObject>(props);
    private protected T _Set<T>(object props) where T : GraphObject {
      if (props != null) {
        // Each property of the anonymous object goes through the string-based Set, so underscore
        // and "Element_Property" names work here too.
        foreach (PropertyInfo pinfo in props.GetType().GetProperties()) {
          _Set<T>(pinfo.Name, pinfo.GetValue(props));
        }
      }
      return (T)(object)this;
    }
    /// <summary>
    /// Gets or sets a custom property with a given name on this object.
    /// </summary>
    /// <param name="prop">The name of the property, which must begin with an underscore.</param>
    public object this[string prop] {
      get {
        if (_Properties == null) return null;
        object val;
        _Properties.TryGetValue(prop, out val);
        return val;
      }
      set {
        // Names without an underscore are reported but still stored.
        if (!prop.StartsWith("_")) Trace.Error("User defined properties must begin with _.");
        if (_Properties != null) {
          object oldval;
          _Properties.TryGetValue(prop, out oldval);
          // Reference comparison: a boxed value type always looks changed, so setting the same
          // number again still raises a change.
          if (oldval != value) {
            _Properties[prop] = value;
            RaiseChanged(prop, oldval, value);
          }
        } else {
          // The dictionary is created only for a non-null value, so setting null on an object
          // without custom properties raises no event.
          if (value != null) {
            _Properties = new Dictionary<string, object>() {
              [prop] = value
            };
            RaiseChanged(prop, null, value);
          }
        }
      }
    }

    /// <summary>
    /// A utility method that applies some function to this <see cref="GraphObject"/>.
    /// </summary>
    /// <param name="func">A function that takes this <see cref="GraphObject"/> as the argument.</param>
    public GraphObject Apply(Action<GraphObject> func) => _Apply<GraphObject>(func);
    private protected T _Apply<T>(Action<T> func) where T : GraphObject {
      func((T)(object)this);
      return (T)(object)this;
    }

    /// <summary>
    /// Set custom properties on this object, given an object whose property names begin with an underscore.
    /// </summary>
    /// <param name="value"></param>
    public object CustomProperties {
      set {
        if (value != null) {
          foreach (PropertyInfo item in value.GetType().GetProperties()) {
            this[item.Name] = item.GetValue(value);
          }
        }
      }
    }

    private void _InitTrigger(AnimationTrigger trigger) {
      trigger._TargetElement = this;
      // Trigger names match case-insensitively, because RaiseChangedEvent looks triggers up by the
      // name of the changed property. A second trigger for the same property replaces the first.
      if (_AnimationTriggers == null) _AnimationTriggers = new Dictionary<string, AnimationTrigger>(StringComparer.OrdinalIgnoreCase);
      _AnimationTriggers[trigger.PropertyName] = trigger;
    }

    private protected T _Trigger<T>(params AnimationTrigger[] triggers) where T : GraphObject {
      if (triggers != null) {
        foreach (AnimationTrigger trigger in triggers) {
          if (trigger != null) _InitTrigger(trigger);
        }
      }
      return (T)(object)this;
    }
    private protected T _Trigger<T>(IEnumerable<AnimationTrigger> triggers) where T : GraphObject {
      if (triggers != null) {
        foreach (AnimationTrigger trigger in triggers) {
          if (trigger != null) _InitTrigger(trigger);
        }
      }
      return (T)(object)this;
    }
    private protected T _Trigger<T>(string propertyName, (int?, Action<Animation>, EasingFunction)? animationSettings = null, StartCondition? startCondition = null) where T : GraphObject {
      if (propertyName != null && propertyName != "") {
        var trigger = new AnimationTrigger(propertyName, animationSettings, startCondition);
        _InitTrigger(trigger);
      }
      return (T)(object)this;
    }

    /// <summary>
    /// Add animation triggers to this <see cref="GraphObject"/>.
    /// </summary>
    /// <remarks>When a property with a trigger changes, it can start an animation on this <see cref="GraphObject"/>.</remarks>
    /// <param name="triggers">The triggers to add.</param>
    /// <returns></returns>
    public GraphObject Trigger(params AnimationTrigger[] triggers) => _Trigger<GraphObject>(triggers);
    /// <summary>
    /// Add animation triggers to this <see cref="GraphObject"/>.
    /// </summary>
    /// <remarks>When a property with a trigger changes, it can start an animation on this <see cref="GraphObject"/>.</remarks>
    /// <param name="triggers">The triggers to add.</param>
    /// <returns></returns>
    public GraphObject Trigger(IEnumerable<AnimationTrigger> triggers) => _Trigger<GraphObject>(triggers);
    /// <summary>
    /// Add an animation trigger for a property to this <see cref="GraphObject"/>.
    /// </summary>
    /// <remarks>When the property changes, it can start an animation on this <see cref="GraphObject"/>.</remarks>
    /// <param name="propertyName">The property on this object to trigger on.</param>
    /// <param name="animationSettings"></param>
    /// <param name="startCondition"></param>
    public GraphObject Trigger(string propertyName, (int? duration, Action<Animation> makeAnimation, EasingFunction easing)? animationSettings = null, StartCondition? startCondition = null) => _Trigger<GraphObject>(propertyName, animationSettings, startCondition);
    #endregion


    /// <summary>
    /// Gets the <see cref="Panel"/> used to define data bindings for this <see cref="GraphObject"/>.
    /// </summary>
    /// <remarks>
    /// This is the first binding panel found going up the visual tree, starting with this object if it is a <see cref="Panel"/>.
    /// </remarks>
    public Panel FindBindingPanel() {
      // Starts at this object only if it is a panel; otherwise it starts at its parent. Returns
      // null when no binding panel is above it.
      for (GraphObject obj = (this is Panel) ? this : this.Panel; obj != null; obj = obj.Panel) {
        Panel panel = obj as Panel;
        if (panel != null && panel.IsBindingPanel()) return panel;
      }
      return null;
    }
  }
}
