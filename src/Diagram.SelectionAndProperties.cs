using System;
using System.Collections.Generic;
using System.Linq;

using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go {

  /// <summary>
  /// A Diagram is an interactive graph that displays <see cref="Model" />
  /// data as a network of graph nodes and links.
  /// </summary>
  public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip {

    #region methods

    // assumes we will not have to position relative to an infinite grid,
    // because we will always  have a non-zero size
    internal void _UpdateBackgroundGrid(Rect? viewRect = null) {
      var bg = _Grid;
      if (bg == null || !bg.Visible) return;

      // get diagram panel size
      var part = bg.Part;
      var layer = bg.Layer;
      if (part == null || layer == null) return;

      // when position or scale changes, set the background grid's Width and Height
      // and position so that it covers the entire viewport
      Rect diagramView;
      if (viewRect is not null) {
        diagramView = viewRect.Value;
      } else {
        diagramView = _ViewportBounds;
      }
      // An empty or infinite viewport gives no usable size, so the grid is left as it is.
      if (!diagramView.IsReal()) return;
      var w = diagramView.Width;
      var h = diagramView.Height;

      // The grid's own scale and angle are reset, so that it lines up with the cells and the
      // viewport.
      bg.Scale = 1;
      bg.Angle = 0;

      // Get cell size
      if (layer.IsViewportAligned) {
        // Reposition to the top left of the visible viewport
        bg.Width = w * Scale;
        bg.Height = h * Scale;
        part.Alignment = Spot.TopLeft;
      }
      else {
        // In document-aligned layers the grid is snapped to whole cells; an unusable tile size
        // leaves the grid where it was.
        var cellsize = bg.ComputeTileSize();
        if (!cellsize.IsReal()) return;
        var cellw = cellsize.Width;
        var cellh = cellsize.Height;
        // Reposition to a point in the infinite grid prior to first visible
        // bgGrid is sized to be at least a little larger in each dimension than the viewport
        bg.Width = w + cellw * 2;
        bg.Height = h + cellh * 2;
        var loc = Geo.FindNearestInfiniteGridPoint(diagramView.X, diagramView.Y, 0, 0, cellw, cellh);
        loc = loc.Offset(-cellw, -cellh);
        part.Location = loc;
      }
    }

    /// <summary>
    /// Clears the current collection of selected <see cref="Part"/>s.
    /// </summary>
    /// <para>
    /// Raises the <see cref="ChangingSelection"/> event before clearing the selection,
    /// and the <see cref="ChangedSelection"/> event after the selection has been cleared.
    /// </para>
    /// <remarks>Sets <see cref="Part.IsSelected"/> guaranteeing that adornments are removed if
    /// they exist.</remarks>
    /// <param name="skipsEvents"></param>
    public void ClearSelection(bool skipsEvents = false) {
      var sel = _Selection;
      if (sel.Count == 0) return;
      if (!skipsEvents) RaiseChangingSelection(sel, null);
      // The set is copied before parts are deselected, because clearing IsSelected may change the
      // set while it is being walked.
      foreach (var part in sel.ToArray()) {
        part.IsSelected = false;
      }
      // The set is cleared after each part has been deselected, so no entries remain.
      sel.Clear();
      if (!skipsEvents) RaiseChangedSelection(sel, null);
    }

    /// <summary>
    /// Selects a single <see cref="Part"/>, replacing the collection of selected
    /// <see cref="Part"/>s with the given <paramref name="part"/>.
    /// <para>
    /// Raises the <see cref="ChangingSelection"/> event before the selection has been
    /// modified, and the <see cref="ChangedSelection"/> event after the selection has
    /// been modified.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// Does nothing if the given <paramref name="part"/> is already the only selected part.
    /// </para>
    /// <para>
    /// Does not do <see cref="ClearHighlighteds"/>.
    /// </para>
    /// <para>
    /// The part is not selected if it does not belong to this Diagram.
    /// </para>
    /// </remarks>
    public void Select(Part? part) {
      if (part == null) return;
      if (part.Layer.Diagram == this) {
        // Nothing happens when the part is already the only selected one, so no selection events
        // are raised.
        if (!part.IsSelected || Selection.Count > 1) {
          RaiseChangingSelection(Selection);
          // Events are skipped for the inner clear, so listeners see one changing and one changed
          // pair for the whole replace.
          ClearSelection(true);
          part.IsSelected = true;
          RaiseChangedSelection(Selection);
        }
      }
    }

    /// <summary>
    /// Selects a collection of one or more <see cref="Part"/>s,
    /// replacing the collection of selected parts.
    /// </summary>
    /// <param name="coll"></param>
    /// <para>
    /// Raises the <see cref="ChangingSelection"/> event before the selection has been
    /// modified, and the <see cref="ChangedSelection"/> event after the selection has
    /// been modified.
    /// </para>
    /// <remarks>
    /// <para>
    /// Does not do <see cref="ClearHighlighteds"/>.
    /// </para>
    /// </remarks>
    public void Select(IEnumerable<Part> coll) {
      RaiseChangingSelection(Selection); // use default raised selection
      ClearSelection(true); // clear skipping events
      foreach (var part in coll) {
        part.IsSelected = true;
      }
      // The changed event receives the given collection rather than Selection, so listeners see
      // what was requested even if some parts were not selected.
      RaiseChangedSelection(coll); // use submited collection for selection event
    }

    /// <summary>
    /// Sets the value of <see cref="Part.IsHighlighted" /> to false
    /// on each of the currently highlighted <see cref="Part"/>s in this Diagram.
    /// </summary>
    /// <remarks>
    /// Does not do <see cref="ClearSelection"/>.
    /// </remarks>
    public void ClearHighlighteds() {
      var high = _Highlighteds;
      if (high.Count > 0) {
        // The set is copied before the loop, because clearing IsHighlighted may change it.
        var next = high.ToArray();
        var len = next.Length;
        for (int i = 0; i < len; i++) {
          var part = next[i];
          part.IsHighlighted = false;
        }
        high.Clear();
      }
    }

    /// <summary>
    /// Highlights a single <see cref="Part"/>, replacing the collection of
    /// highlighted <see cref="Part"/>s with the given <paramref name="part"/>.
    /// </summary>
    /// <param name="part"></param>
    /// <remarks>The <see cref="Part"/> is not highlighted if it does not belong to this Diagram.</remarks>
    public void Highlight(Part? part) {
      if (part != null && part.Layer.Diagram == this) {
        // An existing sole highlight is kept, with no clearing.
        if (!part.IsHighlighted || Highlighteds.Count > 1) {
          ClearHighlighteds();
          part.IsHighlighted = true;
        }
      }
    }

    /// <summary>
    /// Highlights a collection of one or more <see cref="Part"/>s,
    /// replacing the collection of highlighted parts.
    /// </summary>
    /// <param name="coll"></param>
    public void Highlight(IEnumerable<Part> coll) {
      // remove parts from highlight collection that are not in submitted collection
      var newParts = coll.Union(new HashSet<Part>()); // for type coercition
      // The current highlights are copied first, so clearing flags does not change the set Except
      // is reading.
      var remParts = (new HashSet<Part>(Highlighteds)).Except(newParts);
      foreach (var remove in remParts) {
        remove.IsHighlighted = false;
      }
      foreach (var add in newParts) {
        if (add == null) Trace.Error("Diagram.HighlightCollection given something that is not a Part: " + add);
        add.IsHighlighted = true;
      }
    }

    /// <summary>
    /// Scroll the diagram by a given amount in the given direction.
    /// </summary>
    /// <param name="unit">
    /// The units are: "pixel", "line", "page", "document".
    /// </param>
    /// <param name="dir">
    /// The direction is on the viewport: "up", "down", "left", "right"
    /// </param>
    /// <param name="dist">
    /// The number of units to scroll; ignored for "document".
    /// </param>
    public void Scroll(string unit, string dir, double dist = 1) {
      var vertical = dir == "up" || dir == "down";
      var pos = 0.0;

      if (unit == "pixel") {
        pos = dist;
      } else if (unit == "line") {
        pos = dist * (vertical ? ScrollVerticalLineChange : ScrollHorizontalLineChange);
      } else if (unit == "page") {
        // A page is the viewport length in pixels less one line, so consecutive pages overlap by
        // one line; a page shorter than a line scrolls zero.
        var len = vertical ? ViewportBounds.Height : ViewportBounds.Width;
        len *= Scale;
        if (len != 0) {
          var page = Math.Max(len - (vertical ? ScrollVerticalLineChange : ScrollHorizontalLineChange), 0);
          pos = dist * page;
        }
      } else if (unit == "document") {
        var bounds = DocumentBounds;
        var posb = ViewportBounds;
        if (dir == "up") {
          var p = new Point(posb.X, bounds.Y);
          Position = p;
          return;
        } else if (dir == "left") {
          var p = new Point(bounds.X, posb.Y);
          Position = p;
          return;
        } else if (dir == "down") {
          // Bottom alignment puts the viewport's bottom on the document's bottom, so Position.Y is
          // the document bottom less the view height.
          var p = new Point(posb.X, bounds.Y + bounds.Height - posb.Height);
          Position = p;
          return;
        } else if (dir == "right") {
          var p = new Point(bounds.X + bounds.Width - posb.Width, posb.Y);
          Position = p;
          return;
        }
        return;
      } else {
        Trace.Error("scrolling unit must be \"pixel\", \"line\", \"page\", or \"document\", not: " + unit);
      }

      // Pixel, line and page amounts are in view pixels, so they are divided by Scale to move
      // Position in document units. Example: 100 pixels at Scale 2 moves 50 units.
      pos /= Scale; // adjust for viewport scaling
      var p1 = Position;
      if (dir == "up") {
        p1.Y = Position.Y - pos;
      } else if (dir == "down") {
        p1.Y = Position.Y + pos;
      } else if (dir == "left") {
        p1.X = Position.X - pos;
      } else if (dir == "right") {
        p1.X = Position.X + pos;
      } else {
        Trace.Error("scrolling direction must be \"up\", \"down\", \"left\", or \"right\", not: " + dir);
      }

      Position = p1;
    }

    /// <summary>
    /// Ensure that the given <see cref="Rect">rectangle</see>
    /// is within the diagram's visible viewport.
    /// </summary>
    /// <param name="r"></param>
    /// <remarks>
    /// If the rectangle is already within the viewport, this diagram is not scrolled.
    /// </remarks>
    public void ScrollToRect(Rect r) {
      var viewb = ViewportBounds;
      // A rectangle already fully visible causes no scroll; otherwise the view is centered on it,
      // not just nudged into view.
      if (viewb.Contains(r)) return;
      var p = r.Center;
      p.X -= viewb.Width / 2;
      p.Y -= viewb.Height / 2;
      Position = p;
    }

    /// <summary>
    /// Center the diagram's viewport upon the given <see cref="Rect">rectangle</see>.
    /// </summary>
    /// <param name="r"></param>
    /// <remarks>
    /// This always scrolls the diagram, whether or not the current viewport
    /// is equal to or contained in the rectangle bounds.
    /// </remarks>
    public void CenterRect(Rect r) {
      var viewb = ViewportBounds;
      var p = r.Center;
      p.X -= viewb.Width / 2;
      p.Y -= viewb.Height / 2;
      Position = p;
    }

    /// <summary>
    /// Transform a point from document coordinates to viewport coordinates.
    /// </summary>
    /// <param name="p"></param>
    public Point TransformDocToView(Point p) {
      var t = _Transform;
      t.Reset();
      // The transform is rebuilt from scale and position on every call, so it never depends on
      // what was left in _Transform.
      if (_Scale != 1) t.Scale(_Scale);
      var pos = _Position;
      if (pos.X != 0 || pos.Y != 0) {
        // A non-finite position is not applied, so the transform stays finite.
        if (Util.IsFinite(pos.X) && Util.IsFinite(pos.Y)) {
          t.Translate(-pos.X, -pos.Y);
        }
      }
      return p.Transform(_Transform);
    }

    /// <summary>
    /// Transform a rectangle from document coordinates to viewport coordinates.
    /// </summary>
    /// <param name="rect"></param>
    internal Rect TransformRectDocToView(Rect rect) {
      // This uses _Transform as last built by a point transform and does not rebuild it.
      var t = _Transform;
      var x0 = rect.X;
      var y0 = rect.Y;
      var x1 = x0 + rect.Width;
      var y1 = y0 + rect.Height;
      var t11 = t.M11;
      var t12 = t.M12;
      var t21 = t.M21;
      var t22 = t.M22;
      var tx = t.Dx;
      var ty = t.Dy;
      // All four corners are mapped and their bounds taken, so the result still encloses the
      // rectangle when the matrix rotates or flips it.
      var xoff0 = x0 * t11 + y0 * t21 + tx;
      var yoff0 = x0 * t12 + y0 * t22 + ty;
      var xoff1 = x1 * t11 + y0 * t21 + tx;
      var yoff1 = x1 * t12 + y0 * t22 + ty;
      var xoff2 = x0 * t11 + y1 * t21 + tx;
      var yoff2 = x0 * t12 + y1 * t22 + ty;
      var xoff3 = x1 * t11 + y1 * t21 + tx;
      var yoff3 = x1 * t12 + y1 * t22 + ty;
      var minX = xoff0; var maxX = xoff0; var minY = yoff0; var maxY = yoff0;
      minX = Math.Min(minX, xoff1);
      maxX = Math.Max(maxX, xoff1);
      minY = Math.Min(minY, yoff1);
      maxY = Math.Max(maxY, yoff1);
      minX = Math.Min(minX, xoff2);
      maxX = Math.Max(maxX, xoff2);
      minY = Math.Min(minY, yoff2);
      maxY = Math.Max(maxY, yoff2);
      minX = Math.Min(minX, xoff3);
      maxX = Math.Max(maxX, xoff3);
      minY = Math.Min(minY, yoff3);
      maxY = Math.Max(maxY, yoff3);
      return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Transform a point from viewport coordinates to document coordinates.
    /// </summary>
    /// <param name="p"></param>
    public Point TransformViewToDoc(Point p) {
      var t = _Transform;
      t.Reset();
      if (_Scale != 1) t.Scale(_Scale);
      var pos = _Position;
      if (pos.X != 0 || pos.Y != 0) {
        if (Util.IsFinite(pos.X) && Util.IsFinite(pos.Y)) {
          t.Translate(-pos.X, -pos.Y);
        }
      }
      // The same matrix as TransformDocToView is built and inverted, so the two conversions stay
      // exact inverses.
      return p.TransformInverted(_Transform);
    }

    #endregion

    #region public properties

    /// <summary>
    /// Gets or sets the opacity of the diagram, a number from 0 (invisible/transparent)
    /// to 1 (opaque).
    /// </summary>
    public double Opacity {
      get => _Opacity;
      set {
        var old = _Opacity;
        if (old != value) {
          // Out-of-range values are reported, and the assignment after the report is still
          // reached.
          if (value < 0 || value > 1) Trace.RangeError(value, "0 <= value <= 1", typeof(Diagram), "Opacity");
          _Opacity = value;
          RaiseChanged("Opacity", old, value);
          InvalidateDraw();
        }
      }
    }
    /// <summary>
    /// Gets or sets what kinds of link cycles are allowed by any attempt to draw a new link.
    /// </summary>
    /// <remarks>
    /// See the <see cref="CycleMode"/> enumeration for the possible values.
    /// </remarks>
    public CycleMode ValidCycle {
      get => _ValidCycle;
      set {
        var old = _ValidCycle;
        if (old != value) {
          _ValidCycle = value;
          RaiseChanged("ValidCycle", old, value);
        }
      }
    }

    /// <summary>
    /// Gets the collection of <see cref="Layer"/>s of this Diagram.
    /// </summary>
    public IEnumerable<Layer> Layers => _Layers;

    /// <summary>
    /// Gets or sets whether data in the <see cref="Model" /> is read-only.
    /// </summary>
    /// <remarks>
    /// This just calls <see cref="IModel.IsReadOnly"/>.
    /// </remarks>
    public bool IsModelReadOnly {
      // With no model the diagram reports not read-only, and setting the value has no effect.
      get => _Model?.IsReadOnly ?? false;
      set {
        if (_Model != null) _Model.IsReadOnly = value;
      }
    }
    /// <summary>
    /// Gets or sets whether the diagram is read-only.
    /// </summary>
    public bool IsReadOnly {
      get => _IsReadOnly;
      set {
        var old = _IsReadOnly;
        if (old != value) {
          _IsReadOnly = value;
          RaiseChanged("IsReadOnly", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the diagram is enabled, which controls whether user actions are honored.
    /// </summary>
    public bool IsEnabled {
      get => _IsEnabled;
      set {
        var old = _IsEnabled;
        if (old != value) {
          _IsEnabled = value;
          RaiseChanged("IsEnabled", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may use the clipboard.
    /// </summary>
    public bool AllowClipboard {
      get => _AllowClipboard;
      set {
        var old = _AllowClipboard;
        if (old != value) {
          _AllowClipboard = value;
          RaiseChanged("AllowClipboard", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may copy <see cref="Part"/>s.
    /// </summary>
    public bool AllowCopy {
      get => _AllowCopy;
      set {
        var old = _AllowCopy;
        if (old != value) {
          _AllowCopy = value;
          RaiseChanged("AllowCopy", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may delete <see cref="Part"/>s.
    /// </summary>
    public bool AllowDelete {
      get => _AllowDelete;
      set {
        var old = _AllowDelete;
        if (old != value) {
          _AllowDelete = value;
          RaiseChanged("AllowDelete", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether <see cref="Part"/>s may be dragged out of this Diagram.
    /// </summary>
    public bool AllowDragOut {
      get => _AllowDragOut;
      set {
        var old = _AllowDragOut;
        if (old != value) {
          _AllowDragOut = value;
          RaiseChanged("AllowDragOut", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether <see cref="Part"/>s may be dropped into this diagram from outside.
    /// </summary>
    public bool AllowDrop {
      get => _AllowDrop;
      set {
        var old = _AllowDrop;
        if (old != value) {
          _AllowDrop = value;
          RaiseChanged("AllowDrop", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may edit text in place.
    /// </summary>
    public bool AllowTextEdit {
      get => _AllowTextEdit;
      set {
        var old = _AllowTextEdit;
        if (old != value) {
          _AllowTextEdit = value;
          RaiseChanged("AllowTextEdit", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may add new <see cref="Group"/>s.
    /// </summary>
    public bool AllowGroup {
      get => _AllowGroup;
      set {
        var old = _AllowGroup;
        if (old != value) {
          _AllowGroup = value;
          RaiseChanged("AllowGroup", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may ungroup <see cref="Group"/>s.
    /// </summary>
    public bool AllowUngroup {
      get => _AllowUngroup;
      set {
        var old = _AllowUngroup;
        if (old != value) {
          _AllowUngroup = value;
          RaiseChanged("AllowUngroup", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may insert new parts.
    /// </summary>
    public bool AllowInsert {
      get => _AllowInsert;
      set {
        var old = _AllowInsert;
        if (old != value) {
          _AllowInsert = value;
          RaiseChanged("AllowInsert", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may create a new <see cref="Link"/>.
    /// </summary>
    public bool AllowLink {
      get => _AllowLink;
      set {
        var old = _AllowLink;
        if (old != value) {
          _AllowLink = value;
          RaiseChanged("AllowLink", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may reconnect a <see cref="Link"/>.
    /// </summary>
    public bool AllowRelink {
      get => _AllowRelink;
      set {
        var old = _AllowRelink;
        if (old != value) {
          _AllowRelink = value;
          RaiseChanged("AllowRelink", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may move <see cref="Part"/>s.
    /// </summary>
    public bool AllowMove {
      get => _AllowMove;
      set {
        var old = _AllowMove;
        if (old != value) {
          _AllowMove = value;
          RaiseChanged("AllowMove", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may reshape <see cref="Shape"/>s and <see cref="Link"/>s.
    /// </summary>
    public bool AllowReshape {
      get => _AllowReshape;
      set {
        var old = _AllowReshape;
        if (old != value) {
          _AllowReshape = value;
          RaiseChanged("AllowReshape", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may resize <see cref="Part"/>s.
    /// </summary>
    public bool AllowResize {
      get => _AllowResize;
      set {
        var old = _AllowResize;
        if (old != value) {
          _AllowResize = value;
          RaiseChanged("AllowResize", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether a user may rotate <see cref="Part"/>s.
    /// </summary>
    public bool AllowRotate {
      get => _AllowRotate;
      set {
        var old = _AllowRotate;
        if (old != value) {
          _AllowRotate = value;
          RaiseChanged("AllowRotate", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may <see cref="Part.IsSelected">select</see> <see cref="Part"/>s.
    /// </summary>
    public bool AllowSelect {
      get => _AllowSelect;
      set {
        var old = _AllowSelect;
        if (old != value) {
          _AllowSelect = value;
          RaiseChanged("AllowSelect", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the  user may undo and redo with <see cref="CommandHandler">CommandHandler</see> commands.
    /// </summary>
    public bool AllowUndo {
      get => _AllowUndo;
      set {
        var old = _AllowUndo;
        if (old != value) {
          _AllowUndo = value;
          RaiseChanged("AllowUndo", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the user may zoom in or out, changing the value of <see cref="Scale" />.
    /// </summary>
    public bool AllowZoom {
      get => _AllowZoom;
      set {
        var old = _AllowZoom;
        if (old != value) {
          _AllowZoom = value;
          RaiseChanged("AllowZoom", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this Diagram will show a vertical scroll bar.
    /// </summary>
    public bool HasVerticalScrollbar {
      get => _HasVerticalScrollbar;
      set {
        var old = _HasVerticalScrollbar;
        if (old != value) {
          _HasVerticalScrollbar = value;
          InvalidateScroll();
          InvalidateDraw();
          RaiseChanged("HasVerticalScrollbar", old, value);
          OnContentAlignmentChanged(false);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether this Diagram will show a horizontal scroll bar.
    /// </summary>
    public bool HasHorizontalScrollbar {
      get => _HasHorizontalScrollbar;
      set {
        var old = _HasHorizontalScrollbar;
        if (old != value) {
          _HasHorizontalScrollbar = value;
          InvalidateScroll();
          InvalidateDraw();
          RaiseChanged("HasHorizontalScrollbar", old, value);
          OnContentAlignmentChanged(false);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the diagram allows scrolling to the left and right.
    /// </summary>
    public bool AllowHorizontalScroll {
      get => _AllowHorizontalScroll;
      set {
        var old = _AllowHorizontalScroll;
        if (old != value) {
          _AllowHorizontalScroll = value;
          RaiseChanged("AllowHorizontalScroll", old, value);
          OnContentAlignmentChanged(false);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether the diagram allows scrolling up and down.
    /// </summary>
    public bool AllowVerticalScroll {
      get => _AllowVerticalScroll;
      set {
        var old = _AllowVerticalScroll;
        if (old != value) {
          _AllowVerticalScroll = value;
          RaiseChanged("AllowVerticalScroll", old, value);
          OnContentAlignmentChanged(false);
        }
      }
    }
    /// <summary>
    /// Gets or sets the amount that horizontal scrolling is changed due to a small change in scroll position.
    /// </summary>
    public double ScrollHorizontalLineChange {
      get => _ScrollHorizontalLineChange;
      set {
        var old = _ScrollHorizontalLineChange;
        if (old != value) {
          // A negative line change is reported, because Scroll multiplies by it and would move the
          // wrong way.
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(Diagram), "ScrollHorizontalLineChange");
          _ScrollHorizontalLineChange = value;
          RaiseChanged("ScrollHorizontalLineChange", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets the amount that vertical scrolling is changed due to a small change in scroll position.
    /// </summary>
    public double ScrollVerticalLineChange {
      get => _ScrollVerticalLineChange;
      set {
        var old = _ScrollVerticalLineChange;
        if (old != value) {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(Diagram), "ScrollVerticalLineChange");
          _ScrollVerticalLineChange = value;
          RaiseChanged("ScrollVerticalLineChange", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the most recent input event.
    /// </summary>
    public InputEvent? LastInput {
      get; set;
    } = null;
    /// <summary>
    /// Gets or sets the first input event, saved at the start of a gesture.
    /// </summary>
    public InputEvent? FirstInput {
      get; set;
    } = null;  // saved starting event, for determining the correct use of tools

    /// <summary>
    /// Gets or sets the default cursor of this Diagram.
    /// An empty string is replaced by "auto".
    /// </summary>
    public string DefaultCursor {
      get => _DefaultCursor;
      set {
        // An empty string is stored as "auto", so the default cursor is never empty.
        if (value == "") value = "auto";
        var old = _DefaultCursor;
        if (old != value) {
          _DefaultCursor = value;
          RaiseChanged("DefaultCursor", old, value);
        }
      }
    }

    /// <summary>
    /// Event handler for gestures that result in a mouse-down followed by the last mouse-up,
    /// for example, a single click of the left mouse button.
    /// </summary>
    public Action<InputEvent>? Click {
      get => _Click;
      set {
        var old = _Click;
        if (old != value) {
          _Click = value;
          RaiseChanged("Click", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler for gestures that result in two mouse-down, mouse-up pairs, with
    /// nothing in between except the same item, such as happens when
    /// double-clicking the left mouse button.
    /// </summary>
    public Action<InputEvent>? DoubleClick {
      get => _DoubleClick;
      set {
        var old = _DoubleClick;
        if (old != value) {
          _DoubleClick = value;
          RaiseChanged("DoubleClick", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler for gestures that result in a mouse-down followed by the last mouse-up,
    /// with no distance moved and a short duration, for the right mouse button.
    /// </summary>
    public Action<InputEvent>? ContextClick {
      get => _ContextClick;
      set {
        var old = _ContextClick;
        if (old != value) {
          _ContextClick = value;
          RaiseChanged("ContextClick", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler for gestures that only includes a mouse-over transition, without click or
    /// movement.
    /// </summary>
    public Action<InputEvent>? MouseOver {
      get => _MouseOver;
      set {
        var old = _MouseOver;
        if (old != value) {
          _MouseOver = value;
          RaiseChanged("MouseOver", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler for gestures where the mouse stays
    /// in one place for awhile.
    /// </summary>
    public Action<InputEvent>? MouseHover {
      get => _MouseHover;
      set {
        var old = _MouseHover;
        if (old != value) {
          _MouseHover = value;
          RaiseChanged("MouseHover", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler for gestures that result in a mouse-down that stays
    /// in one place for awhile without mouse-up.
    /// </summary>
    public Action<InputEvent>? MouseHold {
      get => _MouseHold;
      set {
        var old = _MouseHold;
        if (old != value) {
          _MouseHold = value;
          RaiseChanged("MouseHold", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler called while an object is being dragged over the diagram.
    /// </summary>
    public Action<InputEvent>? MouseDragOver {
      get => _MouseDragOver;
      set {
        var old = _MouseDragOver;
        if (old != value) {
          _MouseDragOver = value;
          RaiseChanged("MouseDragOver", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler called when an object is dropped onto the diagram.
    /// </summary>
    public Action<InputEvent>? MouseDrop {
      get => _MouseDrop;
      set {
        var old = _MouseDrop;
        if (old != value) {
          _MouseDrop = value;
          RaiseChanged("MouseDrop", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets whether this Diagram handles drag and drop for top-level <see cref="Part"/>s.
    /// </summary>
    public bool HandlesDragDropForTopLevelParts {
      get => _HandlesDragDropForTopLevelParts;
      set {
        var old = _HandlesDragDropForTopLevelParts;
        if (old != value) {
          _HandlesDragDropForTopLevelParts = value;
          RaiseChanged("HandlesDragDropForTopLevelParts", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler called when the mouse enters the bounds of this Diagram.
    /// </summary>
    public Action<InputEvent>? MouseEnter {
      get => _MouseEnter;
      set {
        var old = _MouseEnter;
        if (old != value) {
          _MouseEnter = value;
          RaiseChanged("MouseEnter", old, value);
        }
      }
    }
    /// <summary>
    /// Event handler called when the mouse leaves the bounds of this Diagram.
    /// </summary>
    public Action<InputEvent>? MouseLeave {
      get => _MouseLeave;
      set {
        var old = _MouseLeave;
        if (old != value) {
          _MouseLeave = value;
          RaiseChanged("MouseLeave", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets the diagram level tooltip.
    /// </summary>
    public IShowHidable? ToolTip {
      get => _ToolTip;
      set {
        var old = _ToolTip;
        if (old != value) {
          _ToolTip = value;
          RaiseChanged("ToolTip", old, value);
        }
      }
    }
    /// <summary>
    /// Gets or sets the diagram level context menu.
    /// </summary>
    public IShowHidable? ContextMenu {
      get => _ContextMenu;
      set {
        var old = _ContextMenu;
        if (old != value) {
          _ContextMenu = value;
          RaiseChanged("ContextMenu", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the handler for commands such as "Cut" and "Paste".
    /// </summary>
    public CommandHandler CommandHandler {
      get {
        return _CommandHandler!;
      }
      set {
        if (_CommandHandler != value) {
          _CommandHandler = value;
          // The handler is bound back to this diagram only when it changes.
          value.Diagram = this;
        }
      }
    }

    /// <summary>
    /// Gets or sets the tool that handles input events in this <see cref="Diagram" />.
    /// </summary>
    public ToolManager ToolManager {
      get {
        return _ToolManager!;
      }
      set {
        if (_ToolManager != value) {
          _ToolManager = value;
          // The tool manager is bound back to this diagram only when it changes.
          value.Diagram = this;
        }
      }
    }

    /// <summary>
    /// Gets or sets the default tool, which is used by <see cref="CurrentTool">CurrentTool</see>
    /// when it is given no other tool.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If <see cref="CurrentTool">CurrentTool</see> is this tool and you replace this tool with a different tool,
    /// the <see cref="CurrentTool">CurrentTool</see> will also change to the new tool.
    /// </para>
    /// </remarks>
    public Tool DefaultTool {
      get {
        return _DefaultTool!;
      }
      set {
        var old = _DefaultTool;
        if (old != value) {
          _DefaultTool = value;
          value.Diagram = this;
          // A current tool that was the old default is replaced too, so the diagram does not keep
          // running a tool it no longer owns.
          if (CurrentTool == old) CurrentTool = value;
        }
      }
    }
    /// <summary>
    /// Gets or sets the tool responsible for handling input events in this <see cref="Diagram" />.
    /// </summary>
    /// <remarks>
    /// When the tool is changed the old tool will be stopped (<see cref="Northwoods.Go.Tools.Tool.DoStop()">DoStop</see>),
    /// and the new tool is then started (<see cref="Northwoods.Go.Tools.Tool.DoStart()">DoStart</see>).
    /// If the value given is null then the <see cref="DefaultTool">DefaultTool</see> will be started instead.
    /// </remarks>
    public Tool? CurrentTool {
      get => _CurrentTool;
      set {
        var old = _CurrentTool;
        // The old tool is deactivated, has its pending wait cancelled, and is stopped before the
        // new one starts, so two tools never handle input at once.
        if (old != null) {
          if (old.IsActive) old.DoDeactivate();
          old.CancelWaitAfter();
          old.DoStop();
        }
        // Null falls back to DefaultTool, so CurrentTool is normally non-null after a set.
        if (value == null) value = DefaultTool;
        if (value != null) {
          _CurrentTool = value;
          value.Diagram = this;
          value.DoStart();
        }
      }
    }

#region Part selection

    /// <summary>
    /// Gets a readonly collection of the currently selected <see cref="Part"/>s.
    /// </summary>
    public IReadOnlyCollection<Part> Selection => _Selection;
    /// <summary>
    /// Gets or sets the maximum number of selected <see cref="Part">parts</see>
    /// in this Diagram.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When this value is lowered below the count of selected <see cref="Part">parts</see>,
    /// the excess parts are deselected by setting <see cref="Part.IsSelected" /> to false.
    /// </para>
    /// <para>
    /// The value must be a non-negative number or positive Infinity.
    /// </para>
    /// </remarks>
    public double MaxSelectionCount {
      get => _MaxSelectionCount;
      set {
        var old = _MaxSelectionCount;
        if (old != value) {
          // NaN fails every comparison, so it is tested for explicitly; positive infinity passes
          // and means no limit.
          if (value >= 0 && !Double.IsNaN(value)) {
            _MaxSelectionCount = value;
            RaiseChanged("MaxSelectionCount", old, value);
            // During undo or redo the selection is restored by the recorded changes, so parts are
            // not deselected here.
            if (!UndoManager.IsUndoingRedoing) {
              // Example: 5 selected and a limit of 3 gives diff 2, so the first two in the
              // selection order are deselected and the last three stay.
              var diff = Selection.Count - value;
              if (diff > 0) {
                RaiseChangingSelection(Selection);
                var coll = Selection.ToArray();
                for (int i = 0; i < diff; i++) {
                  coll[i].IsSelected = false;
                }
                RaiseChangedSelection(Selection);
              }
            }
          } else {
            Trace.RangeError(value, ">= 0", typeof(Diagram), "MaxSelectionCount");
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets this diagram's adornment applied to all selected <see cref="Node"/>s.
    /// </summary>
    public Adornment? NodeSelectionAdornmentTemplate {
      get => _NodeSelectionAdornmentTemplate;
      set {
        var old = _NodeSelectionAdornmentTemplate;
        if (old != value) {
          _NodeSelectionAdornmentTemplate = value;
          RaiseChanged("NodeSelectionAdornmentTemplate", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets this diagram's adornment applied to all selected <see cref="Group"/>s.
    /// </summary>
    public Adornment? GroupSelectionAdornmentTemplate {
      get => _GroupSelectionAdornmentTemplate;
      set {
        var old = _GroupSelectionAdornmentTemplate;
        if (old != value) {
          _GroupSelectionAdornmentTemplate = value;
          RaiseChanged("GroupSelectionAdornmentTemplate", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets this diagram's adornment applied to all selected <see cref="Link"/>s.
    /// </summary>
    public Adornment? LinkSelectionAdornmentTemplate {
      get => _LinkSelectionAdornmentTemplate;
      set {
        var old = _LinkSelectionAdornmentTemplate;
        if (old != value) {
          _LinkSelectionAdornmentTemplate = value;
          RaiseChanged("LinkSelectionAdornmentTemplate", old, value);
        }
      }
    }

#endregion

#region Part highlighting

    /// <summary>
    /// Gets a readonly collection of the currently highlighted <see cref="Part"/>s.
    /// </summary>
    public IReadOnlyCollection<Part> Highlighteds => _Highlighteds;

#endregion

#region Commands and model

    /// <summary>
    /// Gets whether this Diagram is in a "modified" state by comparing this <see cref="Diagram">diagram's</see> <see cref="UndoManager.HistoryIndex">UndoManager.HistoryIndex</see>
    /// with the HistoryIndex the diagram had when it was last marked as unmodified.
    /// <para>
    /// Set this property to false to do this.
    /// </para>
    /// </summary>
    public bool IsModified {
      get {
        var um = UndoManager;
        // With undo disabled the stored flag is the whole answer; with undo enabled an open
        // transaction always counts as modified, otherwise it is modified unless the history is
        // back at the index saved when last marked unmodified.
        if (!um.IsEnabled) return _IsModified;
        if (um.CurrentTransaction != null) return true;
        return _IsModified && !(_HistoryIndex == um.HistoryIndex);
      }
      set {
        if (_IsModified != value) {
          _IsModified = value;
          var um = UndoManager;
          // Marking as unmodified records the current history index; undoing back to that index
          // then makes IsModified false again.
          if (!value && um.IsEnabled) {
            _HistoryIndex = um.HistoryIndex;
          }
          // Only a reset to false raises the modified notification from here; the notification
          // fires only when the computed state differs from the last one reported.
          if (!value) OnModifiedChanged();
        }
      }
    }
    private void OnModifiedChanged() {
      var modified = IsModified;
      if (_WasModified != modified) {
        _WasModified = modified;
        RaiseModified();
      }
    }

    /// <summary>
    /// Gets or sets the data model that is displayed in this <see cref="Diagram" />.
    /// </summary>
    public IModel Model {
      get {
        return _Model!;
      }
      set {
        if (value == null) Trace.Error("Diagram.Model cannot be set to null.");
        var old = _Model;
        if (old != value) {
          // Any gesture in progress is cancelled first, because a tool may hold parts that are
          // about to be cleared.
          CurrentTool.DoCancel(); // abort any tool activity
          // The new model keeps an open transaction on the old undo manager only when both models
          // share one; a different manager mid-transaction is reported because its history would
          // be cut off by the swap.
          if (old != null && old.UndoManager != value.UndoManager && old.UndoManager.IsInTransaction) {
            Trace.Error("Do not replace a Diagram.Model while a transaction is in progress.");
          }

          this.AnimationManager.StopAnimation(true);
          // Parts not created from model data are detached here and re-added after the part
          // manager is replaced, so unmodeled parts such as the background grid survive a model
          // swap.
          var existingParts = ClearAllParts(true);

          _IsInitialLayoutCompleted = false;
          _FirstUpdate = true;
          // -2 never matches a real HistoryIndex, so IsModified cannot read as unmodified until it
          // is set to false again under the new model.
          _HistoryIndex = -2;
          _UpdateQueued = false;

          var oldaligning = _IsAligning;
          // Alignment is held off while parts are rebuilt, so the viewport is not realigned for
          // every part added; the prior value is restored afterwards instead of forced to false,
          // so nested callers keep their state.
          _IsAligning = true;

          this.AnimationManager.PrepareAutomaticAnimation("Model");

          // disconnect any old model
          if (old != null) {
            // Handlers added by users are moved from the old model to the new one, so
            // subscriptions follow the diagram rather than a single model.
            if (_ModelChangedEvent != null) {
              foreach (var handler in _ModelChangedEvent.GetInvocationList()) {
                old.Changed -= (EventHandler<ChangedEvent>)handler;
              }
            }
            old.Changed -= this._ModelChangedHandler;
          }

          _Model = value;
          this.PartManager = new PartManager();

          for (int i = 0; i < existingParts.Count; i++) {
            var part = existingParts[i];
            this.Add(part);
          }

          // The binding handler is attached only while modeled parts are built and is swapped for
          // the normal change handler afterwards, so the build itself is not seen as user changes.
          value.Changed += this._ModelBindingHandler;
          this.PartManager.AddModeledParts(value.NodeDataSource);
          // Only models that carry link data get links; node-only models skip this step.
          if (value is ILinkDataModel link) {
            this.PartManager.AddModeledLinks(link.LinkDataSource);
          }
          value.Changed -= this._ModelBindingHandler;
          value.Changed += this._ModelChangedHandler;

          if (_ModelChangedEvent != null) {
            foreach (var handler in _ModelChangedEvent.GetInvocationList()) {
              value.Changed += (EventHandler<ChangedEvent>)handler;
            }
          }

          _IsAligning = oldaligning;
          InvalidateDocumentBounds();
          if (!_IsAligning) InvalidateDraw();
          // Undo settings are carried over from the old manager, so swapping models keeps those
          // settings.
          if (old != null) value.UndoManager.CopyProperties(old.UndoManager);
        }
      }
    }

    internal bool IsUpdatingModel {
      get => _IsUpdatingModel;
      set {
        _IsUpdatingModel = value;
      }
    }

    internal HashSet<Part>? LoadedRouteLinks => _LoadedRouteLinks;

#endregion

#endregion
  }

}
