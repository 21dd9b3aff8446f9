using System;
using System.Collections.Generic;
using Avalonia.Input;
using Avalonia.Media;

namespace Northwoods.Go 
{
  /// <summary>
  /// An AnimationManager controls all animations of Nodes, Links, or Groups, or the whole Diagram.
  /// </summary>
  ///
  /// <para>
  /// This class does not have any methods that are public for use by user code.
  /// You configure it by setting properties.
  /// The animations themselves are not controlled by methods on this class.
  /// Animations are brought about by performing diagram modifications, including layout transitions.
  /// When a node is collapsed or expanded, the change will begin an animation.
  /// There are some cases when you do not want to trigger any animations, including before initialization and when
  /// modifying nodes in a non-transactional fashion, and you may call
  /// <see cref="StopAnimation"/> to end any animation in progress.
  /// </para>
  ///
  /// <para>
  /// There are reasons why you might want to discontinue animations altogether, and to your diagram code
  /// you can check the <see cref="IsEnabled"/> property value to decide whether to show
  /// or hide miscellaneous decorations or to call <see cref="ExpandSubGraph"/>,
  /// <see cref="CollapseSubGraph"/>, and other methods that may cause more animations to start.
  /// </para>
  public class AnimationManager
  {
    internal bool _Undoskip;
    internal bool _Bindskip;
    internal bool _IsTicking;
    internal bool _IsAnimating; // an animation is in progress
    int _FrameLoops; // frame loops started; a step of an earlier loop ends that loop
    internal bool _PendingAnimation; // animation requested, structural changes finished
    internal bool _InitialAnimationOngoing; // initial animation is currently ongoing

    internal bool _UseInitialPositioning; // Used to tell InitialLayoutCompleted to invalidate or animateLayoutTransition
    internal AnimationStyle _InitialAnimationStyle; // used when UseInitialPositioning is false
    internal bool _AvoidTriggers = false; // used internally by methods called by trigger calculations

    private Diagram _Diagram = Diagram.GetLastDiagram();
    private bool _IsEnabled = true;
    private bool _IsInitial = true;

    /// <summary>
    /// Creates a new AnimationManager that owns its default animation.
    /// </summary>
    public AnimationManager()
    {
      _DefaultAnimation._AnimationManager = this;
    }

    /// <summary>
    /// Gets or sets the <see cref="Diagram"/> that owns this AnimationManager.
    /// </summary>
    /// <value>
    /// The default value is the most recently created diagram.
    /// </value>
    internal Diagram Diagram
    {
      get => _Diagram;
      set => _Diagram = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the diagram allows any automatic animations.
    /// </summary>
    /// <remarks>
    /// The default value is true.
    /// If you set this to false, these animations cannot happen:
    /// <list type="bullet">
    /// <item>The automatic layout transition by a Layout when its <see cref="Layout.IsInitial"/> value transitions from true to false because of the diagram being initialized the first time.
    /// Such an animation only occurs if <see cref="IsInitial"/> is also true.</item>
    /// <item>The animated transitions when <see cref="Group.IsSubGraphExpanded"/> or <see cref="Node.IsTreeExpanded"/>
    /// change, resulting in revealed or hidden graph, groups, and nodes.
    /// Note that although they are animations, programmatic repositionings of nodes, links, or groups
    /// do not count as animations in the AnimationManager.
    /// </item>
    /// </list>
    /// Setting this to true restarts active animations that are set to repeat indefinitely and are not running.
    /// </remarks>
    public bool IsEnabled
    {
      get => _IsEnabled;
      set
      {
        _IsEnabled = value;
        if (value)
        {
          foreach (Animation a in _ActiveAnimations)
          {
            // Only indefinitely repeating animations (RunCount int.MaxValue) that are not running
            // are restarted when animation is turned back on.
            if (!a.IsAnimating && a.RunCount == int.MaxValue) a.Start();
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to animate the transition from
    /// not-laid-out-yet to the initial layout of the diagram.
    /// </summary>
    /// <remarks>
    /// The default value is true.
    /// The transition to the initial layout only happens once during the initialization of the diagram
    /// and only if <see cref="IsEnabled"/> is set to true.
    /// </remarks>
    public bool IsInitial
    {
      get => _IsInitial;
      set => _IsInitial = value;
    }

    /// <summary>
    /// Gets or sets the number of milliseconds that a Diagram should spend running animations.
    /// </summary>
    /// <value>
    /// This is 600 by default, but must be a non-negative number.
    /// </value>
    /// <exception cref="T:System.ArgumentOutOfRangeException">
    /// thrown when setting this property to a value that is not a positive number.
    /// </exception>
    public int Duration
    {
      get => _Duration;
      set
      {
        // Values below 1 are reported as a range error, so the duration must be at least 1
        // millisecond.
        if (value < 1) Trace.RangeError(value, ">= 1", "Duration");
        _Duration = value;
      }
    }
    private int _Duration = 600;

    /// <summary>
    /// Gets the default animation for all the animations run by the AnimationManager.
    /// </summary>
    /// <remarks>
    /// This information is filled in by default animations that are preformed automatically.
    /// You can add your own information to the default animation with the <see cref="Animation.Add"/> method,
    /// modify the <see cref="Animation.Easing"/>, and set <see cref="Animation.Duration"/>.
    /// However, you need to do so before the animations begin, typically within a Diagram Model change listener.
    /// The animations begin when the Diagram is no longer performing any transactions, and only if
    /// <see cref="IsEnabled"/> is true.
    /// </remarks>
    public Animation DefaultAnimation => _DefaultAnimation;
    private readonly Animation _DefaultAnimation = new();

    /// <summary>
    /// Gets an enumeration of currently active animations.
    /// </summary>
    public IEnumerable<Animation> ActiveAnimations => _ActiveAnimations;

    readonly HashSet<Animation> _ActiveAnimations = new();
    readonly HashSet<Animation> _SteppingAnimations = new();
    readonly HashSet<Animation> _ToAddSoon = new(); // animations to add when not stepping

    internal HashSet<string> _AnimationReasons = new(StringComparer.OrdinalIgnoreCase);

    // Information saved at the start of animation to support layout and node transitions
    // Not for user customization.
    /// <summary>
    /// Gets a collection of links whose saved routes the AnimationManager uses.
    /// </summary>
    /// <remarks>
    /// For example, the route changes generally when a node is moved.
    /// If you programmatically move a node and wish to animate the from-position move of its connected links,
    /// add the node to this collection first, and then change its position.
    /// </remarks>
    internal HashSet<Link> _SavedLinks = new();

    /// <summary>
    /// Gets a value indicating whether at least one animation is currently running.
    /// </summary>
    public bool IsAnimating
    {
      get => _IsAnimating;
    }
    /// <summary>
    /// Gets a value indicating whether animations are currently being calculated and
    /// applied to positions, etc.
    /// </summary>
    /// <remarks>
    /// When this value is true, results of calculations that have side-effects have been disabled to avoid recursion.
    /// A list of such modifications that have been skipped.
    /// <list type="bullet">
    /// <item>The <see cref="Diagram.UpdatesTemporaryBounds"/> property will be false, and if re-enabled, will cause immediate layout.</item>
    /// <item>The <see cref="Diagram.SkipsUndoManager"/> property will be set to true.</item>
    /// <item>The <see cref="Diagram.SkipsModelSourceBindings"/> property will be set to true.</item>
    /// </list>
    /// </remarks>
    public bool IsTicking
    {
      get => _IsTicking;
    }

    /// <summary>
    /// Gets or sets the style of the animation used when a new model is loaded.
    /// </summary>
    public AnimationStyle InitialAnimationStyle
    {
      get => _InitialAnimationStyle;
      set
      {
        _InitialAnimationStyle = value;
      }
    }

    /// <summary>
    /// Returns whether a given <see cref="Diagram"/> is allowed to automatically animate with a particular reason.
    /// </summary>
    /// <param name="reason"></param>
    /// <remarks>
    /// This function can be overridden to return false to prevent animations of a particular reason.
    /// </remarks>
    public virtual bool CanStart(string reason) => true;

    internal bool PrepareAutomaticAnimation(string reason)
    { // Called from Diagram.AddModelChangeToManager and any when computing layouts.
      if (!IsEnabled)    return false;
      if (this.Diagram._Ctx == null) return false;
      if (!CanStart(reason)) return false;

      _AnimationReasons.Add(reason);
      // A new automatic animation stops the default one first, leaving its values at their ends,
      // so the two never run at the same time on the same objects.
      if (DefaultAnimation.IsAnimating)
      {
        StopAnimation(false);
      }
      // Parts are validated before the flag is set, so the start values recorded later come from
      // settled bounds.
      _Diagram.ValidateParts();
      _PendingAnimation = true;
      return true;
    }

    internal void BeginAnimation() // Called from Diagram.RaiseChanged, at the end if in a transaction
    {
      if (!IsEnabled) return;
      if (!_PendingAnimation) return;
      if (this.Diagram._Ctx == null) return;

      Animation da = _DefaultAnimation;
      Diagram diag = _Diagram;

      if (_AnimationReasons.Contains("Model")) // When a new model is loaded.
      {
        // Use initial positioning unless the diagram position is different from the saved position.
        _InitialAnimationOngoing = true;
        if (_InitialAnimationStyle == AnimationStyle.Default)
        {
          da.IsViewportUnconstrained = true;
          da._ObjectsToAnimate.Clear();
          // The default initial style slides the whole diagram in from 200 units above its final
          // position while fading opacity from 0 to 1.
          da.Add(diag, "Position", diag.Position.Offset(0, -200), diag.Position, false);
          da.Add(diag, "Opacity", 0.0, 1.0, false);
        }
        else if (_InitialAnimationStyle == AnimationStyle.None)
        {
          // Don't animate with _InitialAnimationStyle == AnimationStyle.None, but don't cancel animation either.
          // Otherwise there is a problem with dynamically positioning nodes and groups after triggering animation.
          da._ObjectsToAnimate.Clear();
        }

        // Initial positioning is used only for the AnimateLocations style, and only when the
        // diagram's position has not moved since it was saved.
        if (_InitialAnimationStyle == AnimationStyle.AnimateLocations && diag._SavedPosition.Equals(diag._Position))
        {
          _UseInitialPositioning = true;
        }
        else
        {
          _UseInitialPositioning = false;
        }

        diag.RaiseInitialAnimationStarting(this);
      }


      // If there's no initial animation, or nothing to animate
      if (!_IsInitial && _AnimationReasons.Contains("Model") || da._ObjectsToAnimate.Count == 0)
      {
        _AnimationReasons.Clear();
        _PendingAnimation = false;
        da._ObjectsToAnimate.Clear();
        da.ClearState(_Diagram);
        _InitialAnimationOngoing = false;
        diag.InvalidateDraw();
        return;
      }

      _AnimationReasons.Clear();
      diag._UpdateQueued = false;
      if (diag.AutoScale != AutoScale.None)
      { // compute a good scale if we are autoscaling
        // Scale is dropped from the diagram's state here, so the scale chosen by auto-scaling is
        // kept and not eased from the old value.
        if (da._ObjectsToAnimate.TryGetValue(diag, out AnimationState a))
        { // in case this is the diagram's first auto-scale to fit the whole document
          a.Start.Remove("Scale");
          a.End.Remove("Scale");
        }
      }

      AnimationManager self = this;
      // the animation values are to be assigned right before rendering a new frame
      diag.RequestFrame(() =>
      {
        // The frame callback runs later. If StopAnimation cleared the pending flag, or the default
        // animation already started, in the meantime, this frame does nothing.
        if (!self._PendingAnimation || da._IsAnimating) return;
        // disable temporary pixel ratio upon animation
        if (diag.GetRenderingHint("temporaryPixelRatio") != null) diag.EnableTempPixelRatio();
        diag.MaybeResize();

        // The pending flag is cleared before Start, so that re-entrant requests made while the
        // animation is being built start a new cycle.
        self._PendingAnimation = false;
        da.Start(); // do the rest of the animation construction
        // Start may leave the animation not running, for example on an empty diagram. The
        // state-skipping steps below are then not entered.
        if (!da._IsAnimating) { return; } // if we aren't animating after starting, it's because the diagram may be empty.
        // Frame 0 is applied with undo recording and model source bindings turned off, so the
        // first animated values are neither undoable nor written back to the model. RestoreState
        // must follow on every path.
        self.SkipState();
        diag.InvalidateDocumentBounds();
        da.ModifyObjects(0);
        diag.DoUpdate(true);
        self.RestoreState();
        diag.RaiseAnimationStarting(self);
      });
    }

    private bool _OnlyTriggerAnimation()
    {
      // True only when "Trigger" is the sole reason. Automatic position and scale recording is
      // then skipped, so that a trigger animates just its own properties.
      return _AnimationReasons.Contains("Trigger") && _AnimationReasons.Count == 1;
    }

    internal void AddToAnimation(object? obj, Point start, Point end, bool cosmetic)
    {
      // Values set while ticking come from the animation itself and must not be recorded as new
      // start or end values.
      if (IsTicking) return;
      if (_OnlyTriggerAnimation()) return;
      if (obj is Link l)
      {
        // Only links with neither end connected get a position animation. Connected links follow
        // their nodes, and their routes are restored from saved routes.
        if (l.FromNode != null || l.ToNode != null) return;
      }
      // save the original values for later restoration
      _DefaultAnimation.Add(obj, "Position", start, end, cosmetic);
    }

    internal bool ObjRemainsVisible(GraphObject? obj)
    { // Helper for animation recording
      return _DefaultAnimation.ObjRemainsVisible(obj);
    }

    internal bool IsAnimatingPosition(GraphObject? obj)
    {
      return _DefaultAnimation.IsAnimatingPosition(obj);
    }

    internal void AnimateObjects(Animation animation)
    {
      HashSet<Animation>? animations = _ActiveAnimations;
      if (!_IsAnimating)
      {
        _IsAnimating = true;
        animations.Add(animation);
        int loop = ++_FrameLoops;

        AnimationManager am = this;
        // Step runs once per frame and keeps requesting the next frame while anything is
        // animating. Animations queued during a step join at the start of the next one, so the
        // active set is never changed while it is being iterated.
        void Step()
        {
          if (loop != am._FrameLoops) return; // a newer loop has started: this one ends, so none ticks twice a frame
          if (am._ToAddSoon.Count > 0)
          {
            animations.UnionWith(am._ToAddSoon);
            am._ToAddSoon.Clear();
            am._IsAnimating = true;
          }
          if (!am._IsAnimating) return; // Don't request after animation finishes.
          if (animations.Count == 0) { return; } // Crashes when animation is rerequested after disable.
          // The step iterates over a copy. Tick can complete an animation, which removes it from
          // the active set, and changing a HashSet during foreach throws.
          am._SteppingAnimations.UnionWith(animations);
          foreach (Animation a in am._SteppingAnimations)
            if (a._IsAnimating)
              if (!a.ObjectsHaveDiagram())
                a._IsSuspended = true;
              else a.Tick(false);
          am._SteppingAnimations.Clear();
          // The frame chain keeps running once the flag drops, so that animations added later
          // through the queue are still picked up.
          if (!am._IsAnimating) { am._Diagram.RequestFrame(Step); return; }
          am.SkipState();
          am._Diagram.Immediate();
          am.RestoreState();

          am._Diagram.RequestFrame(Step);
        }
        am._Diagram.RequestFrame(Step);
      }
      else
      {
        // When the frame loop is already running, a new animation is queued and starts on the next
        // step, not in a second loop.
        AddSoon(animation);
      }
    }

    private void AddSoon(Animation animation)
    {
      _ToAddSoon.Add(animation);
    }

    internal void ClearSuspendedAnimations()
    {
      foreach (Animation animation in _ActiveAnimations) { animation._IsSuspended = false; }
    }

    internal void SkipState()
    {
      // The guard keeps nested calls from overwriting the saved flags with the already-forced true
      // values, which would make RestoreState unable to return the real settings.
      if (_IsTicking) return;
      Diagram diag = _Diagram;
      _Undoskip = diag.SkipsUndoManager;
      _Bindskip = diag.SkipsModelSourceBindings;
      diag.SkipsUndoManager = true;
      diag.SkipsModelSourceBindings = true;
      _IsTicking = true;
    }

    internal void RestoreState()
    {
      Diagram diag = _Diagram;
      diag.SkipsUndoManager = _Undoskip;
      diag.SkipsModelSourceBindings = _Bindskip;
      _IsTicking = false;
    }

    /// <summary>
    /// Immediately stop the current animation, if any, and do not launch any new animations.
    /// </summary>
    /// <remarks>
    /// If <paramref name="stopsAllAnimations"/> is true, all active animations stop executing,
    /// stop launching new animations, and are removed from the manager.
    /// This means that the <see cref="ActiveAnimations"/> collection will
    /// be empty afterward and that future calls to <see cref="ExpandSubGraph"/> and <see cref="CollapseSubGraph"/>
    /// will not launch animations.
    /// </remarks>
    /// <param name="stopsAllAnimations"></param>
    public void StopAnimation(bool stopsAllAnimations = false)
    {
      Animation? animation = _DefaultAnimation;
      // Cancelling a pending, not yet started animation drops its reasons. A redraw is requested
      // if objects were already moved to start values.
      if (_PendingAnimation)
      {
        _PendingAnimation = false;
        _InitialAnimationOngoing = false;
        _AnimationReasons.Clear();
        if (animation.IsAnythingAnimating())
        {
          _Diagram.RequestUpdate();
        }
      }
      if (!_IsAnimating)
      {
        animation._ObjectsToAnimate.Clear();
        animation.ClearState(_Diagram);
        return;
      }
      // Completion jumps objects to their end values before the queued objects are dropped.
      animation.DoCompletion(true);
      animation._ObjectsToAnimate.Clear();
      animation.ClearState(null); // needed for moving still-animating objects before StopAnimation is called
      // should also stop all other animations
      if (stopsAllAnimations)
      {
        foreach (Animation a in new List<Animation>(_ActiveAnimations)) // completion removes from the set
        {
          a.DoCompletion(true);
        }
      }
    }

    internal void DoCompletion(Animation animation)
    {
      if (animation == DefaultAnimation)
      {
        DefaultAnimation._ObjectsToAnimate.Clear();
      }
      _ActiveAnimations.Remove(animation);
      // The diagram counts as not animating only after the last active animation has completed.
      if (_ActiveAnimations.Count == 0)
      {
        _IsAnimating = false;
        _Diagram.RequestUpdate();
      }

      if (animation == DefaultAnimation)
      {
        DefaultAnimation._ObjectsToAnimate.Clear();
        _Diagram.RaiseAnimationFinished(this);
      }
    }

    internal void AddExpandedNode(Node node, Node rootNode)
    {
      if (!_PendingAnimation) return;
      if (!_AnimationReasons.Contains("Expand Tree") && !_AnimationReasons.Contains("Expand SubGraph")) return;
      _DefaultAnimation.AddExpandedNode(node, rootNode);

      this._SaveRoutes(node);
    }

    internal void AddCollapsedNode(Node node, Node rootNode)
    {
      if (!_PendingAnimation) return;
      if (!_AnimationReasons.Contains("Collapse Tree") && !_AnimationReasons.Contains("Collapse SubGraph")) return;
      _DefaultAnimation.AddCollapsedNode(node, rootNode);
      // The root node gets an unchanged position entry, so collapsing members can ease toward its
      // bounds, read each frame.
      _DefaultAnimation.Add2(rootNode, "Position", rootNode.Position, rootNode.Position, false);

      this._SaveRoutes(node);
    }

    internal void AddDiagramPos(Point oldpos, Point newpos)
    {
      if (!_PendingAnimation) return;
      if (oldpos.Equals(newpos)) return;
      if (_OnlyTriggerAnimation()) return;
      // Before the initial layout is done there is no real old position, so the move is recorded
      // as no change.
      if (!_Diagram.IsInitialLayoutCompleted) oldpos = newpos;
      _DefaultAnimation.Add2(_Diagram, "Position", oldpos, newpos, false);
    }

    internal void AddDiagramScale(double oldscale, double newscale)
    {
      if (!_PendingAnimation) return;
      if (_OnlyTriggerAnimation()) return;
      _DefaultAnimation.Add(_Diagram, "Scale", oldscale, newscale, false);
    }

    internal void _SaveRoute(Link link, List<Point> route)
    {
      if (!link.ValidRoute) return;
      link._SavedRoute = route;
      _SavedLinks.Add(link);
    }
    // save all points of node's links in the SavedLinks HashSet
    internal void _SaveRoutes(Node node)
    {
      foreach (Link l in node.FindLinksConnected())
      {
        if (l.ValidRoute)
        {
          l._SavedRoute = new List<Point>(l.Points);
          _SavedLinks.Add(l);
        }
      }
    }

    /// <summary>
    /// Keys are property names, optionally followed by ":" and an object kind, and are matched
    /// without regard to case. Every function eases start + (end - start) at currentTime of
    /// duration. Casts without checks assume the start and end types fit the key.
    /// </summary>
    internal static Dictionary<string, AnimationFunction> _AnimationProperties = new(StringComparer.OrdinalIgnoreCase)
    {
      {"Position:Diagram" , _PosAnimation},
      {"Position", _PosAnimation },
      {"Position:Part", (obj, starts, ends, easing, currentTime, duration, animation) =>{
        GraphObject go = obj as GraphObject;
        // consider making (point, rect) structs if performance becomes a problem
        Point fstart = (Point)starts;
        Point fend = (Point)ends;
        // Before the end, positions are set in place without undo. The final frame assigns the
        // property, so the regular change handling runs once with the end value.
        if (currentTime < duration)
        {
          go.SetPosInplace(
            x: easing.Invoke(currentTime, fstart.X, (fend.X-fstart.X), duration),
            y: easing.Invoke(currentTime, fstart.Y, (fend.Y-fstart.Y), duration),
            setloc: false
            );
        }
        else
        {
          go.Position = new Point(
            easing.Invoke(currentTime, fstart.X, (fend.X - fstart.X), duration) ,
            easing.Invoke(currentTime, fstart.Y, (fend.Y - fstart.Y), duration)
          );
        }
        }
      },
      { "Location", (obj, starts, ends, easing, currentTime, duration, animation) => {
        var part = obj as Part;
        // consider making (point, rect) structs if performance becomes a problem
        Point fstart = (Point)starts;
        Point fend = (Point)ends;
        if (currentTime < duration)
        {
          part.SetPosInplace(
            x: easing.Invoke(currentTime, fstart.X, (fend.X-fstart.X), duration),
            y: easing.Invoke(currentTime, fstart.Y, (fend.Y-fstart.Y), duration),
            setloc: true
            );
        }
        else
        {
          part.Location = new Point(
            easing.Invoke(currentTime, fstart.X, (fend.X - fstart.X), duration),
            easing.Invoke(currentTime, fstart.Y, (fend.Y - fstart.Y), duration)
          );
        }
      } },
      { "Position:Placeholder", (obj, starts, ends, easing, currentTime, duration, animation) =>{
        var go = obj as GraphObject;
        // consider making (point, rect) structs if performance becomes a problem
        Point fstart = (Point)starts;
        Point fend = (Point)ends;
        if (currentTime < duration)
        {
          go.SetPosInplace(
            x: easing.Invoke(currentTime, fstart.X, (fend.X-fstart.X), duration),
            y: easing.Invoke(currentTime, fstart.Y, (fend.Y-fstart.Y), duration),
            setloc: false
            );
        }
        else
        {
          go.Position = new Point(
            easing.Invoke(currentTime, fstart.X, (fend.X - fstart.X), duration) ,
            easing.Invoke(currentTime, fstart.Y, (fend.Y - fstart.Y), duration)
          );
        }
        }
      },
      {"Position:NodeCollapse", (obj, starts, ends, easing, currentTime, duration, animation) =>{
        var part = obj as Part;
        // consider making (point, rect) structs if performance becomes a problem
        Point fstart = (Point)starts;
        GraphObject node = ends as GraphObject;
        var partRect = part.ActualBounds;
        var nodeRect = node.ActualBounds;
        // The end point is read again each frame, so that the part's center meets the node's
        // center. Example: node at (100,100) sized 40x20, part sized 10x10, gives an end of
        // (115,105).
        var fendx = (nodeRect.X + nodeRect.Width/2) - (partRect.Width / 2);
        var fendy = (nodeRect.Y + nodeRect.Height/2) - (partRect.Height / 2);
        if (currentTime < duration)
        {
          part.SetPosInplace(
            x: easing.Invoke(currentTime, fstart.X, (fendx-fstart.X), duration),
            y: easing.Invoke(currentTime, fstart.Y, (fendy-fstart.Y), duration),
            setloc: false
            );
        }
        else
        {
          part.Position = new Point(
            easing.Invoke(currentTime, fstart.X, (fendx - fstart.X), duration) ,
            easing.Invoke(currentTime, fstart.Y, (fendy - fstart.Y), duration)
          );
        }
        }
      },
      { "DesiredSize", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          GraphObject go = obj as GraphObject;
          Size fstart = (Size)starts;
          Size fend = (Size)ends;
          go.DesiredSize = new Size(
            easing.Invoke(currentTime, fstart.Width, fend.Width - fstart.Width, duration),
            easing.Invoke(currentTime, fstart.Height, fend.Height - fstart.Height, duration)
          );
        }
      },
      { "Width", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          GraphObject go = obj as GraphObject;
          double fstart = Convert.ToDouble(starts);
          double fend = Convert.ToDouble(ends);
          double val = easing.Invoke(currentTime, fstart, (fend - fstart), duration);
          go.Width = val;
        }
      },
      { "Height", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          GraphObject go = obj as GraphObject;
          double fstart = Convert.ToDouble(starts);
          double fend = Convert.ToDouble(ends);
          double val = easing.Invoke(currentTime, fstart, (fend - fstart), duration);
          go.Height = val;
        }
      },
      {"Fill", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          Shape go = obj as Shape;
          double[]? fstart = starts as double[];
          double[]? fend = ends as double[];
          go.Fill = new Brush(StaticEaseColor(fstart, fend, currentTime, duration, easing)) ;
        }
      },
      {"Stroke", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          Shape go = obj as Shape;
          double[]? fstart = starts as double[];
          double[]? fend = ends as double[];
          go.Stroke = new Brush(StaticEaseColor(fstart, fend, currentTime, duration, easing)) ;
        }
      },
      {"StrokeWidth", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          Shape go = obj as Shape;
          double fstart = Convert.ToDouble(starts);
          double fend = Convert.ToDouble(ends);
          double val = easing.Invoke(currentTime, fstart, (fend - fstart), duration);
          go.StrokeWidth = val;
        }
      },
      {"StrokeDashOffset", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          Shape go = obj as Shape;
          float fstart = Convert.ToSingle(starts);
          float fend = Convert.ToSingle(ends);
          float val = (float)easing.Invoke(currentTime, fstart, (fend - fstart), duration);
          go.StrokeDashOffset = val;
        }
      },
      {
        "Background", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          GraphObject go = obj as GraphObject;
          double[]? fstart = starts as double[];
          double[]? fend = ends as double[];
          go.Background = new Brush(StaticEaseColor(fstart, fend, currentTime, duration, easing));
        }
      },
      {"Opacity", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          double fstart = Convert.ToDouble(starts);
          double fend = Convert.ToDouble(ends);
          double val = easing.Invoke(currentTime, fstart, (fend - fstart), duration);
          GraphObject go = obj as GraphObject;
          if (go != null) { go.Opacity = val; }
          else
          {
            Diagram d = obj as Diagram;
            if (d != null) d.Opacity = val;
          }
        }
      },

      { "Scale", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          double fstart = Convert.ToDouble(starts);
          double fend = Convert.ToDouble(ends);
          double val = easing.Invoke(currentTime, fstart, (fend - fstart), duration);
          GraphObject go = obj as GraphObject;
          if (go != null) { go.Scale = val; }
          else
          {
            Diagram d = obj as Diagram;
            if (d != null) d.Scale = val;
          }
        }
      },
      { "Angle", (obj, starts, ends, easing, currentTime, duration, animation) =>
        {
          GraphObject go = obj as GraphObject;
          double fstart = Convert.ToDouble(starts);
          double fend = Convert.ToDouble(ends);
          double val = easing.Invoke(currentTime, fstart, (fend - fstart), duration) ;
          go.Angle = val;
        }
      }
    };

    /// <summary>
    /// Define an easing function to be used with animations.
    /// </summary>
    /// <remarks>
    ///
    /// The <paramref name="animationFunction"/> takes two parameters, an <paramref name="obj"/>
    /// (which is a <see cref="GraphObject"/> or <see cref="Diagram"/>) and <paramref name="easing"/>,
    /// which is the entire <see cref="Animation.Easing"/>;
    /// see the above examples for how to access the other properties and variables.
    /// </remarks>
    /// <code><![CDATA[
    /// public static Diagram DefineAnimationEffects(Diagram diagram) {
    ///   AnimationManager am = diagram.AnimationManager;
    ///   diagram.AnimationManager.DefineAnimationEffect("ChangeWidth", (obj, easing) => {
    ///     Dictionary<object, double[]> starts = set1;
    ///     Dictionary<object, double[]> ends = set2;
    ///     Dictionary<object, double[]> isIdentityX = set3;
    ///     Dictionary<object, double[]> isIdentityY = set4;
    ///     double i = easing.Invoke(am.Value, starts[obj][0], (ends[obj][0] - starts[obj][0]), am.Duration);
    ///     GraphObject go = obj as GraphObject;
    ///     if (go != null) { go. Scale = i; go, isIdentityX = z == 0; }
    ///     else {
    ///       Diagram d = obj as Diagram;
    ///       if (d != null) d.Scale = i;
    ///     }};
    ///   return diagram
    /// }
    /// Make an animation:
    /// var animation = diagram.AnimationManager.DefaultAnimation;
    /// node.Height = 400;
    /// animation.Add(node, "ChangeWidth", node.Width, 5);
    /// ]]>
    /// </code>
    /// <param name="effectName">the name of the story board property to add to those that can be animated</param>
    /// <param name="animationFunction">A function that takes an animation effect and object, starting values and ending values,
    /// and easing function, along with current time and duration.</param>
    public static void DefineAnimationEffect(string effectName, AnimationFunction animationFunction)
    {
      // This sets or replaces the entry in a static table, so it affects every AnimationManager in
      // the process.
      _AnimationProperties[effectName] = animationFunction;
    }

    private static void _PosAnimation(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation)
    {
      // both start and end are Point objects
      var fstart = (Point)starts;
      var fend = (Point)ends;
      if (obj is GraphObject graphObj)
      {
        graphObj.Position = new Point(
          easing.Invoke(currentTime, fstart.X, (fend.X - fstart.X), duration),
          easing.Invoke(currentTime, fstart.Y, (fend.Y - fstart.Y), duration)
        );
      }
      else if (obj is Diagram diag)
      {
        diag.Position = new Point(
          easing.Invoke(currentTime, fstart.X, (fend.X - fstart.X), duration),
          easing.Invoke(currentTime, fstart.Y, (fend.Y - fstart.Y), duration)
        );
      }
    }

    internal static string StaticEaseColor(double[]? starts, double[]? ends, double currentTime, int duration, EasingFunction easing)
    {
      // A missing start or end color becomes four zeros, so a null value eases from or to hue 0,
      // saturation 0, lightness 0, alpha 0.
      starts ??= new double[4];
      ends ??= new double[4];
      double start0 = starts[0];
      double start1 = starts[1];
      double start2 = starts[2];
      double start3 = starts[3];
      double end0 = ends[0];
      double end1 = ends[1];
      double end2 = ends[2];
      double end3 = ends[3];
      // At lightness 0 or 100 (black or white) hue and saturation have no visible effect. The
      // other end's hue and saturation are copied so that only lightness and alpha change, and no
      // stray hue shows in between.
      if (start2 == 0 || start2 == 100)
      {
        start0 = end0;
        start1 = end1;
      }
      else if (end2 == 0 || end2 == 100)
      {
        end0 = start0;
        end1 = start1;
      }

      // Handle the case where the change in hue is >180. The change needs to happen towards the other end instead.
      if (Math.Abs(end0 - start0) > 180)
      {
        if (end0 > start0)
        {
          start0 += 360;
        }
        else
        {
          end0 += 360;
        }
      }
      // The hue is taken modulo 360 because the shifted endpoint can push it past a full turn.
      // Example: start 350, end 10 is a change of 340, so end becomes 370; halfway the hue is 360,
      // which wraps to 0.
      double hue = easing.Invoke(currentTime, start0, (end0 - start0), duration) % 360;
      double sat = easing.Invoke(currentTime, start1, (end1 - start1), duration);
      double light = easing.Invoke(currentTime, start2, (end2 - start2), duration);
      double alpha = easing.Invoke(currentTime, start3, (end3 - start3), duration);
      return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"hsla({hue}, {sat}%, {light}%, {alpha})");

    }
  }
}
