using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Northwoods.Go
{
  /// <summary>
  /// An Animation eases properties of <see cref="GraphObject"/>s and <see cref="Diagram"/>s
  /// from start values to end values over a <see cref="Duration"/>.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Register what to animate with <see cref="Add"/>, giving the target, the name of an animation effect
  /// (such as "Position", "Location", "Opacity", "Scale", "Angle", "Fill", "Stroke" or "Background",
  /// or a name registered with <see cref="AnimationManager.DefineAnimationEffect"/>), and the start and end values.
  /// Then call <see cref="Start"/>.
  /// Frames are requested from the diagram, and each frame calls the effect with the time elapsed and the <see cref="Easing"/> function.
  /// </para>
  /// <para>
  /// When the diagram cannot draw or its <see cref="AnimationManager.IsEnabled"/> is false,
  /// starting an animation applies its end values at once.
  /// </para>
  /// <para>
  /// The <see cref="AnimationManager.DefaultAnimation"/> is filled in by the diagram's automatic animations
  /// (layouts, expanding and collapsing, the initial animation).
  /// Animations created by <see cref="AnimationTrigger"/>s animate single property changes.
  /// </para>
  /// </remarks>
  public class Animation
  {
    // the names of the effects whose values are colors, eased as hue, saturation, lightness and alpha
    private static readonly HashSet<string> _ColorEffects = new(StringComparer.OrdinalIgnoreCase) { "Fill", "Stroke", "Background" };
    // the effect that moves collapsing nodes into their root node; such nodes stay visible while animating
    internal const string _CollapseEffect = "Position:NodeCollapse";

    internal AnimationManager? _AnimationManager;
    internal bool _IsAnimating;
    internal bool _IsSuspended;
    internal Dictionary<object, AnimationState> _ObjectsToAnimate = new(ReferenceEqualityComparer.Instance);
    internal AnimationTrigger? _Trigger;
    internal GraphObject? _TriggerTarget;

    private int _Duration; // 0: use the AnimationManager's Duration
    private EasingFunction _Easing = EaseInOutQuad;
    private int _RunCount = 1;
    private bool _IsViewportUnconstrained;
    private long _StartTime;
    private int _RunsDone;
    // the diagram whose scroll mode is relaxed while a viewport-unconstrained animation runs
    private Diagram? _UnconstrainedDiagram;
    private ScrollMode _SavedScrollMode;

    /// <summary>
    /// Creates an Animation with no objects to animate, a <see cref="RunCount"/> of 1 and the <see cref="EaseInOutQuad"/> easing.
    /// </summary>
    public Animation() { }

    #region Easing functions

    /// <summary>
    /// Linear easing: the value changes at a constant rate.
    /// </summary>
    public static readonly EasingFunction EaseLinear = (t, b, c, d) => c * t / d + b;

    /// <summary>
    /// Quadratic easing in and out: slow at both ends. This is the default <see cref="Easing"/>.
    /// </summary>
    public static readonly EasingFunction EaseInOutQuad = (t, b, c, d) =>
    {
      t /= d / 2;
      if (t < 1) return c / 2 * t * t + b;
      t -= 1;
      return -c / 2 * (t * (t - 2) - 1) + b;
    };

    /// <summary>
    /// Quadratic easing in: slow at the start.
    /// </summary>
    public static readonly EasingFunction EaseInQuad = (t, b, c, d) =>
    {
      t /= d;
      return c * t * t + b;
    };

    /// <summary>
    /// Quadratic easing out: slow at the end.
    /// </summary>
    public static readonly EasingFunction EaseOutQuad = (t, b, c, d) =>
    {
      t /= d;
      return -c * t * (t - 2) + b;
    };

    /// <summary>
    /// Exponential easing in: very slow at the start.
    /// </summary>
    public static readonly EasingFunction EaseInExpo = (t, b, c, d) =>
      t <= 0 ? b : (t >= d ? b + c : c * Math.Pow(2, 10 * (t / d - 1)) + b);

    /// <summary>
    /// Exponential easing out: very slow at the end.
    /// </summary>
    public static readonly EasingFunction EaseOutExpo = (t, b, c, d) =>
      t >= d ? b + c : c * (1 - Math.Pow(2, -10 * t / d)) + b;

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the duration of one run of this animation, in milliseconds.
    /// </summary>
    /// <value>
    /// By default this is the <see cref="AnimationManager.Duration"/> of the diagram's AnimationManager (600 without one).
    /// Must be at least 1.
    /// </value>
    public int Duration
    {
      get
      {
        if (_Duration > 0) return _Duration;
        return _AnimationManager?.Duration ?? 600;
      }
      set
      {
        if (value < 1) Trace.RangeError(value, ">= 1", "Animation.Duration");
        _Duration = value;
      }
    }

    /// <summary>
    /// Gets or sets the easing function, which computes a value from the current time, the start value,
    /// the change, and the duration.
    /// </summary>
    /// <value>The default is <see cref="EaseInOutQuad"/>.</value>
    public EasingFunction Easing
    {
      get => _Easing;
      set
      {
        if (value == null) Trace.Error("Animation.Easing must not be null");
        _Easing = value!;
      }
    }

    /// <summary>
    /// Gets or sets how many times this animation runs before it finishes.
    /// </summary>
    /// <value>The default is 1. <see cref="int.MaxValue"/> means forever. Must be at least 1.</value>
    public int RunCount
    {
      get => _RunCount;
      set
      {
        if (value < 1) Trace.RangeError(value, ">= 1", "Animation.RunCount");
        _RunCount = value;
      }
    }

    /// <summary>
    /// Gets whether this animation is running.
    /// </summary>
    public bool IsAnimating => _IsAnimating;

    /// <summary>
    /// Gets or sets whether the diagram's position may go outside the bounds that scrolling normally allows
    /// while this animation runs, for instance to slide the whole diagram in from outside the viewport.
    /// </summary>
    /// <value>The default is false.</value>
    public bool IsViewportUnconstrained
    {
      get => _IsViewportUnconstrained;
      set => _IsViewportUnconstrained = value;
    }

    #endregion

    #region Adding objects

    /// <summary>
    /// Registers a property of an object to be animated from a start value to an end value.
    /// </summary>
    /// <remarks>
    /// If the object already has this effect registered, its first start value is kept and its end value is replaced.
    /// The values of the color effects "Fill", "Stroke" and "Background" may be color strings or solid <see cref="Brush"/>es;
    /// gradients are not animated.
    /// </remarks>
    /// <param name="target">a <see cref="GraphObject"/> or a <see cref="Diagram"/></param>
    /// <param name="effect">the name of the animation effect, usually the name of the property</param>
    /// <param name="start">the value at the start of the animation</param>
    /// <param name="end">the value at the end of the animation</param>
    /// <param name="cosmetic">if true, the property is restored to its start value when the animation finishes</param>
    public void Add(object target, string effect, object start, object end, bool cosmetic = false)
    {
      if (target == null || string.IsNullOrEmpty(effect)) return;
      if (Diagram.Debug)
      {
        if (!(target is GraphObject) && !(target is Diagram))
          Trace.Warn("Animation.Add: the target should be a GraphObject or a Diagram, not " + target.GetType().Name);
        if (_FindEffect(effect, target) == null)
          Trace.Warn("Animation.Add: unknown animation effect \"" + effect + "\"; define it with AnimationManager.DefineAnimationEffect");
      }
      Add2(target, effect, start, end, cosmetic);
    }

    // Records the effect without checks: keeps the first start value and takes the latest end value.
    internal void Add2(object target, string effect, object start, object end, bool cosmetic)
    {
      if (target == null || effect == null) return;
      // The default animation only gathers values while an automatic animation is pending;
      // otherwise nothing would start it and the values would leak into a later animation.
      var am = _AnimationManager;
      if (am != null && this == am.DefaultAnimation && !am._PendingAnimation && !_IsAnimating) return;
      object? origEnd = null;
      bool isColor = _ColorEffects.Contains(effect);
      if (isColor)
      {
        if (!_ToHsla(start, out var hs) || !_ToHsla(end, out var he)) return; // e.g. gradients: not animated
        if (hs == null && he == null) return;
        origEnd = end;
        start = hs!;
        end = he!;
      }
      if (!_ObjectsToAnimate.TryGetValue(target, out var state))
      {
        state = new AnimationState();
        _ObjectsToAnimate[target] = state;
      }
      if (!state.Start.ContainsKey(effect)) state.Start[effect] = start;
      state.End[effect] = end;
      if (cosmetic) state.SetCosmetic(effect);
      if (isColor) (state.FinalValues ??= new(StringComparer.OrdinalIgnoreCase))[effect] = origEnd;
    }

    // Converts a color value (null, a color string, a solid Brush, or an HSLA array) to an HSLA array.
    private static bool _ToHsla(object? value, out double[]? hsla)
    {
      hsla = null;
      switch (value)
      {
        case null:
          return true;
        case double[] arr:
          if (arr.Length < 4) return false;
          hsla = arr;
          return true;
        case string s:
          hsla = Colors.ToHsla(s);
          return hsla != null;
        case Brush b:
          if (b.Paint == null) return true;
          if (b.Paint is SolidPaint sp)
          {
            hsla = Colors.ToHsla(sp.Color);
            return hsla != null;
          }
          return false;
        default:
          return false;
      }
    }

    // A node revealed by expanding moves out of the center of the node that was expanded.
    internal void AddExpandedNode(Node node, Node rootNode)
    {
      if (node == null || rootNode == null || node == rootNode) return;
      Rect rb = rootNode.ActualBounds;
      if (!rb.IsReal()) return;
      Rect nb = node.ActualBounds;
      double w = double.IsFinite(nb.Width) ? nb.Width : 0;
      double h = double.IsFinite(nb.Height) ? nb.Height : 0;
      var start = new Point(rb.X + rb.Width / 2 - w / 2, rb.Y + rb.Height / 2 - h / 2);
      Add2(node, "Position", start, node.Position, false);
      // start from the root even if the node was already registered, e.g. moved earlier in the same transaction
      _ObjectsToAnimate[node].Start["Position"] = start;
    }

    // A node hidden by collapsing stays visible and moves into the center of the collapsed node,
    // then goes back to its place, invisible.
    internal void AddCollapsedNode(Node node, Node rootNode)
    {
      if (node == null || rootNode == null || node == rootNode) return;
      Point pos = node.Position;
      if (!pos.IsReal()) return;
      Add2(node, _CollapseEffect, pos, rootNode, true);
    }

    #endregion

    #region Running

    /// <summary>
    /// Starts this animation.
    /// </summary>
    /// <remarks>
    /// Does nothing if it is already running.
    /// If the diagram cannot draw or animations are disabled, the end values are applied at once.
    /// </remarks>
    public void Start()
    {
      if (_IsAnimating) return;
      var am = _AnimationManager ?? _FindManager();
      _AnimationManager = am;
      _Prune();
      if (am == null)
      {
        // not in a diagram: nothing draws frames, so just apply the end values
        ModifyObjects(Duration);
        _Complete(false);
        return;
      }
      var diagram = am.Diagram;
      if (_ObjectsToAnimate.Count == 0)
      {
        _Complete(false);
        return;
      }
      if (!am.IsEnabled || diagram == null || diagram._Ctx == null)
      {
        // animations are off: jump to the end state
        _Complete(true);
        return;
      }
      _IsAnimating = true;
      _IsSuspended = false;
      _RunsDone = 0;
      _StartTime = Stopwatch.GetTimestamp();
      if (_IsViewportUnconstrained && _UnconstrainedDiagram == null)
      {
        // Infinite scrolling does not clamp the position to the document bounds.
        _UnconstrainedDiagram = diagram;
        _SavedScrollMode = diagram._ScrollMode;
        diagram._ScrollMode = ScrollMode.Infinite;
      }
      am.AnimateObjects(this);
    }

    /// <summary>
    /// Stops this animation where it is, restoring cosmetic properties.
    /// </summary>
    public void Stop()
    {
      if (!_IsAnimating) return;
      _Complete(false);
    }

    // Finds the AnimationManager of the diagram of the trigger target or of the first animated object.
    private AnimationManager? _FindManager()
    {
      var d = _TriggerTarget?.Diagram;
      if (d != null) return d.AnimationManager;
      foreach (var obj in _ObjectsToAnimate.Keys)
      {
        if (obj is GraphObject go && go.Diagram != null) return go.Diagram.AnimationManager;
        if (obj is Diagram diag) return diag.AnimationManager;
      }
      return null;
    }

    // Drops position effects without real points and objects with nothing left to animate.
    private void _Prune()
    {
      List<object>? emptied = null;
      foreach (var kvp in _ObjectsToAnimate)
      {
        var state = kvp.Value;
        List<string>? bad = null;
        foreach (var eff in state.Start)
        {
          state.End.TryGetValue(eff.Key, out var end);
          if ((eff.Value is Point ps && !ps.IsReal()) || (end is Point pe && !pe.IsReal()))
            (bad ??= new()).Add(eff.Key);
        }
        if (bad != null)
        {
          foreach (var k in bad)
          {
            state.Start.Remove(k);
            state.End.Remove(k);
          }
        }
        if (state.Start.Count == 0) (emptied ??= new()).Add(kvp.Key);
      }
      if (emptied != null) foreach (var obj in emptied) _ObjectsToAnimate.Remove(obj);
    }

    /// <summary>
    /// Called for each frame by the AnimationManager: applies the values for the time elapsed,
    /// starts the next run or completes this animation when a run is over.
    /// </summary>
    /// <param name="finish">if true, applies the end values and completes now</param>
    internal void Tick(bool finish)
    {
      if (!_IsAnimating) return;
      var am = _AnimationManager;
      if (am != null && !am.IsEnabled)
      {
        if (_RunCount == int.MaxValue)
        {
          // A repeating animation halts at its end values and stays active,
          // so that enabling animations again restarts it.
          _Skipping(() => { ModifyObjects(Duration); _RestoreCosmetic(); });
          _IsAnimating = false;
          _RestoreScrollMode();
          return;
        }
        finish = true;
      }
      int duration = Duration;
      double elapsed = Stopwatch.GetElapsedTime(_StartTime).TotalMilliseconds;
      if (!finish && elapsed < duration)
      {
        _Skipping(() => ModifyObjects(elapsed));
        return;
      }
      _Skipping(() => ModifyObjects(duration));
      _RunsDone++;
      if (!finish && (_RunCount == int.MaxValue || _RunsDone < _RunCount))
      {
        _StartTime = Stopwatch.GetTimestamp();
        return;
      }
      _Complete(false);
    }

    /// <summary>
    /// Applies each registered effect for the given time, using the effect functions of
    /// <see cref="AnimationManager"/> and the <see cref="Easing"/> function.
    /// At the end of a run, properties get exactly their end values.
    /// </summary>
    /// <param name="currentTime">the milliseconds since the start of the run</param>
    internal void ModifyObjects(double currentTime)
    {
      int duration = Duration;
      if (currentTime < 0) currentTime = 0;
      bool last = currentTime >= duration;
      if (last) currentTime = duration;
      var easing = _Easing;
      bool inDiagram = _AnimationManager != null;
      // copies, because effects may cause more values to be registered
      foreach (var kvp in _ObjectsToAnimate.ToArray())
      {
        object obj = kvp.Key;
        if (inDiagram && obj is GraphObject go && go.Diagram == null) continue; // removed meanwhile
        var state = kvp.Value;
        foreach (var eff in state.Start.ToArray())
        {
          var fn = _FindEffect(eff.Key, obj);
          if (fn == null) continue;
          state.End.TryGetValue(eff.Key, out var end);
          fn(obj, eff.Value, end!, easing, currentTime, duration, this);
          if (last && !state.IsCosmetic(eff.Key)) _SetFinal(obj, eff.Key, state, end);
        }
      }
    }

    // Finds the effect function for an effect name and an object: "Name:Kind" for the object's
    // type or a base type, else "Name".
    private static AnimationFunction? _FindEffect(string effect, object obj)
    {
      var table = AnimationManager._AnimationProperties;
      if (effect.IndexOf(':') < 0)
      {
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
        {
          if (table.TryGetValue(effect + ":" + t.Name, out var fn)) return fn;
        }
      }
      return table.TryGetValue(effect, out var f) ? f : null;
    }

    // Sets a property to exactly its registered end value, where easing may have left rounding errors
    // or where the value was converted for easing (colors).
    private static void _SetFinal(object obj, string effect, AnimationState state, object? end)
    {
      if (state.FinalValues != null && state.FinalValues.TryGetValue(effect, out var orig))
      {
        Brush brush = orig is Brush b ? b : (Brush)(orig as string);
        if (effect.Equals("Fill", StringComparison.OrdinalIgnoreCase) && obj is Shape fs) fs.Fill = brush;
        else if (effect.Equals("Stroke", StringComparison.OrdinalIgnoreCase) && obj is Shape ss) ss.Stroke = brush;
        else if (effect.Equals("Background", StringComparison.OrdinalIgnoreCase) && obj is GraphObject bg) bg.Background = brush;
        return;
      }
      if (end is Point p)
      {
        if (effect.Equals("Position", StringComparison.OrdinalIgnoreCase))
        {
          if (obj is GraphObject go) go.Position = p;
          else if (obj is Diagram d) d.Position = p;
        }
        else if (effect.Equals("Location", StringComparison.OrdinalIgnoreCase) && obj is Part part)
        {
          part.Location = p;
        }
      }
    }

    // Puts cosmetic effects back to their start values.
    private void _RestoreCosmetic()
    {
      int duration = Duration;
      foreach (var kvp in _ObjectsToAnimate.ToArray())
      {
        var state = kvp.Value;
        if (state.Cosmetic == null) continue;
        foreach (var effect in state.Cosmetic)
        {
          if (!state.Start.TryGetValue(effect, out var start)) continue;
          var fn = _FindEffect(effect, kvp.Key);
          if (fn == null) continue;
          state.End.TryGetValue(effect, out var end);
          fn(kvp.Key, start, end!, _Easing, 0, duration, this);
        }
      }
    }

    // Runs an action with the undo manager and model source bindings skipped, unless already so.
    private void _Skipping(Action action)
    {
      var am = _AnimationManager;
      if (am == null || am._IsTicking || am.Diagram == null)
      {
        action();
        return;
      }
      am.SkipState();
      try { action(); }
      finally { am.RestoreState(); }
    }

    private void _RestoreScrollMode()
    {
      var d = _UnconstrainedDiagram;
      if (d == null) return;
      _UnconstrainedDiagram = null;
      d._ScrollMode = _SavedScrollMode;
    }

    /// <summary>
    /// Completes this animation if it is running.
    /// </summary>
    /// <param name="stopped">true when the animation is cut short: the end values are applied first</param>
    internal void DoCompletion(bool stopped)
    {
      if (!_IsAnimating) return;
      _Complete(stopped);
    }

    // Finishes the animation: optionally applies the end values, restores cosmetic properties,
    // restores the routes that links had at the end of the transaction (for the default animation),
    // and tells the AnimationManager and the trigger target.
    private void _Complete(bool applyEnd)
    {
      var am = _AnimationManager;
      _Skipping(() =>
      {
        if (applyEnd) ModifyObjects(Duration);
        _RestoreCosmetic();
        if (am != null && this == am.DefaultAnimation)
        {
          foreach (var link in am._SavedLinks.ToArray()) link.RestoreSavedRoute();
        }
      });
      _IsAnimating = false;
      _IsSuspended = false;
      _RestoreScrollMode();
      if (am != null)
      {
        if (this == am.DefaultAnimation)
        {
          am._InitialAnimationOngoing = false;
          ClearState(am.Diagram);
        }
        am.DoCompletion(this);
      }
      var target = _TriggerTarget;
      if (_Trigger != null && target != null) target.RemoveTrigger(_Trigger);
    }

    /// <summary>
    /// Forgets the transient state of an animation: the viewport constraint and,
    /// given a diagram, the link routes saved by its AnimationManager.
    /// </summary>
    internal void ClearState(Diagram? diagram)
    {
      _IsViewportUnconstrained = false;
      if (!_IsAnimating) _RestoreScrollMode();
      if (diagram != null)
      {
        var saved = diagram.AnimationManager._SavedLinks;
        foreach (var link in saved) link._SavedRoute = null;
        saved.Clear();
      }
    }

    #endregion

    #region Queries

    /// <summary>
    /// Whether any animated object is still in a diagram (or there is nothing to animate);
    /// if not, the AnimationManager suspends this animation.
    /// </summary>
    internal bool ObjectsHaveDiagram()
    {
      if (_ObjectsToAnimate.Count == 0) return true;
      foreach (var obj in _ObjectsToAnimate.Keys)
      {
        if (obj is GraphObject go)
        {
          if (go.Diagram != null) return true;
        }
        else
        {
          return true; // a Diagram, or another kind of target
        }
      }
      return false;
    }

    /// <summary>
    /// Whether any object has an effect registered.
    /// </summary>
    internal bool IsAnythingAnimating()
    {
      foreach (var state in _ObjectsToAnimate.Values)
      {
        if (state.Start.Count > 0) return true;
      }
      return false;
    }

    /// <summary>
    /// Whether the object is a collapsing node that stays visible while this animation runs.
    /// </summary>
    internal bool ObjRemainsVisible(GraphObject? obj)
    {
      if (obj == null || !_IsAnimating) return false;
      return _ObjectsToAnimate.TryGetValue(obj, out var state) && state.Start.ContainsKey(_CollapseEffect);
    }

    /// <summary>
    /// Whether the position or location of the object is being animated.
    /// </summary>
    internal bool IsAnimatingPosition(GraphObject? obj)
    {
      if (obj == null || !_IsAnimating) return false;
      if (!_ObjectsToAnimate.TryGetValue(obj, out var state)) return false;
      foreach (var key in state.Start.Keys)
      {
        if (key.StartsWith("Position", StringComparison.OrdinalIgnoreCase) || key.Equals("Location", StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    #endregion
  }

  /// <summary>
  /// The start and end values of the effects animated on one object, keyed by effect name (ignoring case).
  /// </summary>
  internal sealed class AnimationState
  {
    /// <summary>The value of each effect at the start of the animation.</summary>
    internal Dictionary<string, object> Start { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The value of each effect at the end of the animation.</summary>
    internal Dictionary<string, object> End { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The effects restored to their start values when the animation finishes.</summary>
    internal HashSet<string>? Cosmetic { get; private set; }

    /// <summary>The original end values of effects whose values were converted for easing (colors).</summary>
    internal Dictionary<string, object?>? FinalValues { get; set; }

    internal void SetCosmetic(string effect) => (Cosmetic ??= new(StringComparer.OrdinalIgnoreCase)).Add(effect);

    internal bool IsCosmetic(string effect) => Cosmetic != null && Cosmetic.Contains(effect);
  }

  /// <summary>
  /// An AnimationTrigger starts an animation when a property of a <see cref="GraphObject"/> changes,
  /// easing the property from its old value to its new value.
  /// </summary>
  /// <remarks>
  /// Register triggers with the Trigger methods of GraphObject and its subclasses.
  /// The property name must be the name of an animation effect (see <see cref="Animation.Add"/>).
  /// Outside a transaction, or with <see cref="StartCondition"/> Immediate, the trigger starts its own <see cref="Animation"/>
  /// configured by the animation settings; inside a transaction, or with Bundled, the change joins the
  /// <see cref="AnimationManager.DefaultAnimation"/>, which runs when the transaction ends.
  /// </remarks>
  public class AnimationTrigger
  {
    private readonly int? _Duration;
    private readonly Action<Animation>? _Configure;
    private readonly EasingFunction? _Easing;

    /// <summary>
    /// Creates a trigger for a property.
    /// </summary>
    /// <param name="propertyName">the name of the property, which is also the animation effect</param>
    /// <param name="animationSettings">optionally the duration in milliseconds, an action that configures the animation
    /// before it starts, and the easing function, each of which may be null</param>
    /// <param name="startCondition">when the animation starts; by default it depends on whether a transaction is ongoing</param>
    public AnimationTrigger(string propertyName, (int?, Action<Animation>, EasingFunction)? animationSettings = null, StartCondition? startCondition = null)
    {
      if (string.IsNullOrEmpty(propertyName)) Trace.Error("AnimationTrigger needs a property name");
      PropertyName = propertyName;
      if (animationSettings.HasValue)
      {
        var settings = animationSettings.Value;
        _Duration = settings.Item1;
        _Configure = settings.Item2;
        _Easing = settings.Item3;
      }
      StartCondition = startCondition ?? default;
    }

    /// <summary>
    /// Gets the name of the property that starts the animation when it changes.
    /// </summary>
    public string PropertyName { get; }

    /// <summary>
    /// Gets or sets when the animation starts.
    /// </summary>
    public StartCondition StartCondition { get; set; }

    /// <summary>
    /// The GraphObject that this trigger is registered with.
    /// </summary>
    internal GraphObject? _TargetElement;

    /// <summary>
    /// Applies the animation settings to an animation that this trigger is about to start.
    /// </summary>
    internal void ApplySettings(Animation anim)
    {
      if (_Duration is int d && d > 0) anim.Duration = d;
      if (_Easing != null) anim.Easing = _Easing;
      _Configure?.Invoke(anim);
    }

    /// <summary>
    /// Makes a copy of this trigger with the same settings, not registered with any GraphObject.
    /// </summary>
    public AnimationTrigger Copy()
    {
      return new AnimationTrigger(PropertyName, (_Duration, _Configure!, _Easing!), StartCondition);
    }
  }
}
