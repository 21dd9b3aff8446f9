using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Platform;
using SkiaSharp;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
	#region Diagram

	/// <summary>
	/// A Diagram displays and lets the user edit a graph of <see cref="Node"/>s, <see cref="Link"/>s and <see cref="Group"/>s
	/// that are created for the data of its <see cref="Model"/>.
	/// </summary>
	/// <remarks>
	/// The top-level <see cref="Part"/>s are drawn in order.
	/// Whenever the model data is modified, or the diagram is scrolled or zoomed, the diagram is redrawn.
	/// <para>
	/// Every <see cref="Diagram"/> is also associated with a <see cref="ToolManager"/>,
	/// which is responsible for managing the collection of tools that operate in the <see cref="Diagram"/>.
	/// If you add custom tools, you will want to add them to the ToolManager instance.
	/// </para>
	/// </remarks>
	public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip
	{
		#region Event Handlers

		/// <summary>
		/// Only reacts to changes of this diagram's own Model. Transaction events whose names start
		/// with 'S' ("Starting..."/"Started...") are handled first, whatever IsUpdatingModel is.
		/// All other events are handled only while IsUpdatingModel is true.
		/// </summary>
		internal void DoModelChanged(ChangedEvent e)
		{
			if (e.Model != Model) return;
			var ch = e.Change;
			var prop = e.PropertyName;
			// The first-character test cheaply filters out most property names before the string
			// compares. An empty PropertyName fails it and goes to the IsUpdatingModel branch.
			if (ch == ChangeType.Transaction && prop.Length > 0 && prop[0] == 'S')
			{
				if (prop == "StartingFirstTransaction")
				{
					// update each Tool
					var dia = this;
					var tm = ToolManager;
					// Tools in all three lists are pointed at this diagram when the first
					// transaction begins.
					foreach (var tool in tm.MouseDownTools) tool.Diagram = dia;
					foreach (var tool in tm.MouseMoveTools) tool.Diagram = dia;
					foreach (var tool in tm.MouseUpTools) tool.Diagram = dia;
					// only the first "Modified" event in a series of events causes a re-layout to occur
					if (!_IsUpdating && !_IsInitialLayoutCompleted)
					{
						_DoNonRealtimeLayouts = true;
						if (_FirstUpdate) _UpdateQueued = true;
					}
				}
				else if (prop == "StartingUndo" || prop == "StartingRedo")
				{
					// update selection instantly
					var anim = this.AnimationManager;
					// A running default animation is cut off before undo/redo, so the restored
					// state isn't mixed with animated positions. This is skipped when
					// SkipsUndoManager is set.
					if (anim.DefaultAnimation.IsAnimating && !SkipsUndoManager) anim.StopAnimation(false);
					// ChangingSelection is raised here and paired with ChangedSelection when
					// FinishedUndo or FinishedRedo arrives.
					RaiseChangingSelection(this.Selection, null);
				}
				else if (prop == "StartedTransaction")
				{
					var anim = this.AnimationManager;
					// A running default animation is stopped as each new transaction starts,
					// unless SkipsUndoManager is set.
					if (anim.DefaultAnimation.IsAnimating && !SkipsUndoManager) anim.StopAnimation(false);
				}
			}
			else if (IsUpdatingModel)
			{
				// Model changes made by the updates below don't re-enter this branch. The finally
				// block restores the flag even if an update throws.
				IsUpdatingModel = false;  // no recursive model change events
				try
				{
					// if not in the middle of anything, do updates before freeing up IsUpdatingModel
					if (e.ModelChange == ModelChangeType.None && ch == ChangeType.Transaction)
					{
						if (prop == "FinishedUndo" || prop == "FinishedRedo")
						{
							// restore selection after changing model and tree structure
							RaiseChangedSelection(this.Selection, null);
							// Parts are revalidated after undo/redo because the model and tree
							// structure may have been restored to a different shape.
							ValidateParts();
						}
						var anim = this.AnimationManager;
						if (prop == "RolledBackTransaction")
						{
							// A rolled-back transaction drops any animation in progress.
							anim.StopAnimation(false);
						}
						ClearDelayedGeometries();
						// Layouts run now, including non-realtime ones, through Immediate.
						_DoNonRealtimeLayouts = true;
						Immediate();
						// Animation starts only at the outermost transaction levels (0 or 1), so
						// nested transactions don't start it again and again.
						if (UndoManager.TransactionLevel == 0 || UndoManager.TransactionLevel == 1)
						{
							anim.BeginAnimation();
						}
						if (prop == "CommittedTransaction" && UndoManager.IsJustDiscarded)
						{
							// When the UndoManager discarded the just-committed transaction, the
							// remembered index is clamped below the manager's index. For example,
							// HistoryIndex 5 caps _HistoryIndex at 4.
							_HistoryIndex = Math.Min(_HistoryIndex, UndoManager.HistoryIndex - 1);
						}
						if ((prop == "CommittedTransaction" || prop == "RolledBackTransaction")
							&& UndoManager.IsPendingUnmodified)
						{
							// IsModified is cleared on a 1 ms timer, so the reset runs after the
							// current change handling has finished.
							Util.SetTimeout(new System.Action(() => { IsModified = false; }), 1, this);
						}
						var flag = e.IsTransactionFinished;
						if (flag)
						{
							// Once per finished transaction: notify the modified state, forget
							// links routed during loading, and drop animations suspended during
							// the transaction.
							OnModifiedChanged();
							LoadedRouteLinks.Clear();
							this.AnimationManager.ClearSuspendedAnimations();
						}
						// update tooltips and cursor - but delay this by 10ms so that fast changes don't
						// keep resetting them; only when the input is currently over this diagram
						if (!_MouseOverQueued && flag && LastInput.TargetDiagram != null)
						{
							_MouseOverQueued = true;
							var dia = this;
							Util.SetTimeout(new System.Action(() =>
							{
								dia.CurrentTool.StandardMouseOver();
								dia._MouseOverQueued = false;
							}), 10, dia);
						}
					}
				}
				finally
				{
					// Restores the flag cleared above, including when an exception escapes.
					IsUpdatingModel = true;
				}
			}
		}

		internal bool SkipsModelSourceBindings
		{
			get { return _SkipsModelSourceBindings; }
			set { _SkipsModelSourceBindings = value; }
		}

		internal bool SkipsBoundsUpdates
		{
			get { return _SkipsBoundsUpdates; }
			set { _SkipsBoundsUpdates = value; }
		}

		internal void RememberPictures(Panel pan)
		{
			// Only the direct elements of the panel are passed on. RememberPicture decides how
			// deeper elements are handled.
			var coll = pan._Elements;
			var len = coll.Count;
			for (var i = 0; i < len; i++)
			{
				RememberPicture(coll[i]);
			}
		}

		internal void ForgetPictures(Panel pan)
		{
			var coll = pan._Elements;
			var len = coll.Count;
			for (var i = 0; i < len; i++)
			{
				ForgetPicture(coll[i]);
			}
		}

		private void _ForgetAllPictures()
		{
			Picture.ClearCache("");
			_PicturesMap.Clear();
		}

		#endregion

		/// <summary>
		/// Force creation and removal of Parts based on the template data associated with each model data.
		/// </summary>
		public void RebuildParts() {
			PartManager.RebuildParts();
		}

		internal void AddCollapsedNode(Node node, Node rootNode) {
			_AnimationManager.AddCollapsedNode(node, rootNode);
		}

		internal void AddExpandedNode(Node node, Node rootNode) {
			_AnimationManager.AddExpandedNode(node, rootNode);
		}

		/// <summary>
		/// Find the <see cref="Part"/> that has a given key value.
		/// </summary>
		/// <param name="key">The desired key value.</param>
		/// <returns>A <see cref="Part"/> in this <see cref="Diagram"/>, or null if not found.</returns>
		public Part FindPartForKey(object key) {
			return PartManager.FindPartForKey(key);
		}
		/// <summary>
		/// Find the <see cref="Node"/> that has a given key value.
		/// </summary>
		/// <param name="key">The desired key value.</param>
		/// <returns>A <see cref="Node"/> in this <see cref="Diagram"/>, or null if not found.</returns>
		public Node FindNodeForKey(object key) {
			return PartManager.FindNodeForKey(key);
		}
		/// <summary>
		/// Find the <see cref="Link"/> that has a given key value.
		/// </summary>
		/// <param name="key">The desired key value.</param>
		/// <returns>A <see cref="Link"/> in this <see cref="Diagram"/>, or null if not found.</returns>
		public Link FindLinkForKey(object key) {
			return PartManager.FindLinkForKey(key);
		}

		/// <summary>
		/// Find the <see cref="Part"/> that has a given data value.
		/// </summary>
		/// <param name="data">The desired <see cref="Part.Data"/> data value.</param>
		/// <returns>A <see cref="Part"/> in this <see cref="Diagram"/>, which may be a <see cref="Node"/> or a <see cref="Link"/>, or null if not found.</returns>
		public Part FindPartForData(object data) {
			return PartManager.FindPartForData(data);
		}
		/// <summary>
		/// Find the <see cref="Node"/> that has a given node data value.
		/// </summary>
		/// <param name="nodedata">The desired <see cref="Part.Data"/> data value.</param>
		/// <returns>A <see cref="Node"/> in this <see cref="Diagram"/>, or null if not found.</returns>
		public Node FindNodeForData(object nodedata) {
			return PartManager.FindNodeForData(nodedata);
		}
		/// <summary>
		/// Find the <see cref="Link"/> that has a given link data value.
		/// </summary>
		/// <param name="linkdata">The desired <see cref="Part.Data"/> data value.</param>
		/// <returns>A <see cref="Link"/> in this <see cref="Diagram"/>, or null if not found.</returns>
		public Link FindLinkForData(object linkdata) {
			return PartManager.FindLinkForData(linkdata, null);
		}

		#region Templates

		/// <summary>
		/// Gets or sets the template <see cref="Part"/> for each node that doesn't specify a category.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Setting this property causes <see cref="Diagram.RebuildParts"/> to be called, unless undoing or redoing.
		/// </para>
		/// </remarks>
		/// <seealso cref="RebuildParts"/>
		/// <seealso cref="NodeTemplateMap"/>
		public Part NodeTemplate
		{
			// The category-less template is the map entry under the empty category name. Setting
			// NodeTemplateMap replaces the map that this property reads from.
			get { return _NodeTemplateMap[""]; }
			set
			{
				var old = _NodeTemplateMap[""];
				if (old != value)
				{
					_NodeTemplateMap[""] = value;
					RaiseChanged("NodeTemplate", old, value);
					// Parts are not rebuilt while the UndoManager is undoing or redoing.
					if (!UndoManager.IsUndoingRedoing) RebuildParts();
				}
			}
		}

		/// <summary>
		/// Gets or sets a map from category names to the <see cref="Part"/>s that control appearance for <see cref="Node"/>s in this diagram.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Setting this property causes <see cref="RebuildParts"/> to be called, unless undoing or redoing.
		/// </para>
		/// </remarks>
		/// <returns>A map from <see cref="Node"/> category name strings to <see cref="Node"/> templates.</returns>
		/// <seealso cref="NodeTemplate"/>
		/// <seealso cref="RebuildParts"/>
		public IDictionary<string, Part> NodeTemplateMap
		{
			get { return _NodeTemplateMap; }
			set
			{
				var old = _NodeTemplateMap;
				if (old != value)
				{
					_NodeTemplateMap = value;
					RaiseChanged("NodeTemplateMap", old, value);
					if (!UndoManager.IsUndoingRedoing) RebuildParts();
				}
			}
		}

		/// <summary>
		/// Gets or sets the template <see cref="Group"/> for each group that doesn't specify a category.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Setting this property causes <see cref="RebuildParts"/> to be called, unless undoing or redoing.
		/// </para>
		/// </remarks>
		/// <seealso cref="GroupTemplateMap"/>
		/// <seealso cref="RebuildParts"/>
		public Group GroupTemplate
		{
			get { return _GroupTemplateMap[""]; }
			set
			{
				var old = _GroupTemplateMap[""];
				if (old != value)
				{
					_GroupTemplateMap[""] = value;
					RaiseChanged("GroupTemplate", old, value);
					if (!UndoManager.IsUndoingRedoing) RebuildParts();
				}
			}
		}

		/// <summary>
		/// Gets or sets a map from category names to the <see cref="Group"/>s that control appearance for <see cref="Group"/>s in this diagram.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Setting this property causes <see cref="RebuildParts"/> to be called, unless undoing or redoing.
		/// </para>
		/// </remarks>
		/// <returns>A map from group category name strings to <see cref="Group"/> templates.</returns>
		/// <seealso cref="GroupTemplate"/>
		/// <seealso cref="RebuildParts"/>
		public IDictionary<string, Group> GroupTemplateMap
		{
			get { return _GroupTemplateMap; }
			set
			{
				var old = _GroupTemplateMap;
				if (old != value)
				{
					_GroupTemplateMap = value;
					RaiseChanged("GroupTemplateMap", old, value);
					if (!UndoManager.IsUndoingRedoing) RebuildParts();
				}
			}
		}

		/// <summary>
		/// Gets or sets the template <see cref="Link"/> for each link that doesn't specify a category.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Setting this property causes <see cref="Diagram.RebuildParts"/> to be called, unless undoing or redoing.
		/// </para>
		/// </remarks>
		/// <seealso cref="Diagram.RebuildParts"/>
		/// <seealso cref="LinkTemplateMap"/>
		public Link LinkTemplate
		{
			get { return _LinkTemplateMap[""]; }
			set
			{
				var old = _LinkTemplateMap[""];
				if (old != value)
				{
					_LinkTemplateMap[""] = value;
					RaiseChanged("LinkTemplate", old, value);
					if (!UndoManager.IsUndoingRedoing) RebuildParts();
				}
			}
		}

		/// <summary>
		/// Gets or sets a map from category names to the <see cref="Link"/>s that control appearance for <see cref="Link"/>s in this diagram.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Setting this property causes <see cref="Diagram.RebuildParts"/> to be called, unless undoing or redoing.
		/// </para>
		/// </remarks>
		/// <returns>A map from <see cref="Link"/> category name strings to <see cref="Link"/> templates.</returns>
		/// <seealso cref="Diagram.RebuildParts"/>
		/// <seealso cref="LinkTemplate"/>
		public IDictionary<string, Link> LinkTemplateMap
		{
			get { return _LinkTemplateMap; }
			set
			{
				var old = _LinkTemplateMap;
				if (old != value)
				{
					_LinkTemplateMap = value;
					RaiseChanged("LinkTemplateMap", old, value);
					if (!UndoManager.IsUndoingRedoing) RebuildParts();
				}
			}
		}
		#endregion

		#region Canvas

		/// <summary>
		/// Gets or sets the location in the diagram that is at the top-left of the viewport.
		/// </summary>
		/// <remarks>
		/// The point is in document coordinates.
		/// </remarks>
		public Point Position
		{
			get { return _Position; }
			set
			{
				var oldpos = _Position;
				if (oldpos != value)
				{
					// The old viewport is captured before the change so that
					// OnViewportBoundsChanged gets both rectangles.
					var oldr = this.ViewportBounds;
					_Position = value;
					AnimationManager.AddDiagramPos(oldpos, _Position);
					// when the diagram has no canvas but a real ViewSize,
					// treat it as the canvas size so the ContentAlignment computation can run.
					if (!_IsAligning && (_Canvas != null || _ViewSize.IsReal()))
					{
						_IsAligning = true;
						double scale_ = Scale;
						// Canvas size is converted to document units. For example, an 800 px
						// canvas at Scale 2 spans 400 units.
						double cw_ = _CanvasWidth / scale_;
						double ch_ = _CanvasHeight / scale_;
						_SetupPos(_DocumentBounds, cw_, ch_, _ContentAlignment, false);
						_IsAligning = false;
					}
					else
					{
						SetViewportBounds();
					}
					// Nested calls made during alignment raise no event. Only the outermost set
					// reports the final viewport.
					if (!_IsAligning)
					{
						var news = ViewportBounds;
						OnViewportBoundsChanged(oldr, news, _Scale, false);
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the initial <see cref="Position"/>: the point that is placed at the upper left of the viewport
		/// when the diagram is created or when it is first drawn.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This is just like <see cref="InitialContentAlignment"/>, except that <see cref="InitialContentAlignment"/> will determine
		/// the initial <see cref="Position"/> property value to align the contents of the document within the viewport, instead of
		/// aligning the viewport within the document.
		/// </para>
		/// </remarks>
		/// <seealso cref="Position"/>
		public Point InitialPosition
		{
			get { return _InitialPosition; }
			set
			{
				if (_InitialPosition != value)
				{
					_InitialPosition = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the initial <see cref="Scale"/>, which is the initial zoom factor applied to all of the content of this <see cref="Diagram"/>.
		/// </summary>
		/// <seealso cref="Scale"/>
		/// <seealso cref="MaxScale"/>
		/// <seealso cref="MinScale"/>
		public double InitialScale
		{
			get { return _InitialScale; }
			set
			{
				if (_InitialScale != value)
				{
					_InitialScale = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the panel that acts as a background grid.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The panel must have a <see cref="Panel.Type"/> of <see cref="PanelLayoutGrid.Instance"/>.
		/// Setting this property names the new panel "GRID" and puts it in place of the old grid panel.
		/// </para>
		/// <para>
		/// If no grid has been set, getting this property creates a default background grid.
		/// </para>
		/// </remarks>
		public Panel Grid
		{
			get
			{
				// A default background grid is created on first access.
				if (_Grid == null) _Grid = _SetupBackgroundGrid();
				return _Grid;
			}
			set {
				var oldgrid = _Grid;
				if (oldgrid != value) {
					// If no grid exists yet, a default one is created first, so the new grid can
					// take its place in the parent panel.
					if (oldgrid == null) {
						_Grid = _SetupBackgroundGrid();
						oldgrid = _Grid;
					}
					if (value.Type != PanelLayoutGrid.Instance) Trace.Error("Diagram.Grid must be a Panel of type PanelLayoutGrid.Instance");
					// The new grid is swapped into the same parent panel as the old one and always
					// gets the name "GRID".
					var coll = oldgrid.Panel;
					if (coll != null) coll.Remove(oldgrid);
					_Grid = value;
					value.Name = "GRID";
					if (coll != null) coll.Add(value);
					_UpdateBackgroundGrid(null);
					InvalidateDraw(null);
					RaiseChanged("Grid", oldgrid, value);
				}
			}
		}

		/// <summary>
		/// Gets the read-only bounding rectangle of the viewport, in document coordinates.
		/// </summary>
		/// <value>
		/// A <see cref="Rect"/> in document coordinates, whose size shrinks as the Scale grows.
		/// </value>
		/// <remarks>
		/// <para>
		/// This considers both Position and Scale.
		/// </para>
		/// </remarks>
		/// <seealso cref="Position"/>
		public Rect ViewportBounds
		{
			get { return _ViewportBounds; }
		}

		private void SetViewportBounds()
		{
			var pos = _Position;
			var scale = _Scale;
			// Viewport size is the canvas size divided by scale. For example, a 1000x600 canvas at
			// scale 2 gives a 500x300 viewport. Negative canvas sizes count as 0.
			_ViewportBounds = new Rect(pos.X, pos.Y,
				 Math.Max(_CanvasWidth, 0) / scale,
				 Math.Max(_CanvasHeight, 0) / scale);
			InvalidateViewportElements();
		}

		/// <summary>
		/// Gets or sets the size of the viewport.
		/// </summary>
		/// <value>
		/// A<see cref="Size"/> in device independent pixels.
		/// </value>
		/// <remarks>
		/// <para>
		/// If ViewSize is set to a real value, it is used as the canvas size.
		/// Otherwise the canvas size is taken from the client width and height.
		/// </para>
		/// </remarks>
		public Size ViewSize
		{
			get { return _ViewSize; }
			set
			{
				var os = ViewSize;
				if (os != value)
				{
					_ViewSize = value;
					// Canvas size is reset, then taken from a real ViewSize or else from the
					// client area.
					_CanvasWidth = 0;
					_CanvasHeight = 0;
					if (value.IsReal())
					{
						_CanvasWidth = value.Width;
						_CanvasHeight = value.Height;
					}
					else
					{
						var w = GetClientWidth();
						var h = GetClientHeight();
						// A zero client dimension becomes 1, so the viewport size derived from it
						// is never zero.
						_CanvasWidth = w != 0 ? w : 1;
						_CanvasHeight = h != 0 ? h : 1;
					}
					SetViewportBounds();
					InvalidateDocumentBounds();
					RaiseChanged("ViewSize", os, value);
					Redraw();
				}
			}
		}

		/// <summary>
		/// Gets or sets the document bounds, in document (unscaled) coordinates.
		/// </summary>
		/// <remarks>If you specify this fixed size, the document will not automatically grow or shrink according to the position and bounds of its Nodes and Links.</remarks>
		/// <returns>A <see cref="Rect"/> whose width and height must not be infinite.</returns>
		public Rect FixedBounds
		{
			get { return _FixedBounds; }
			set
			{
				var old = _FixedBounds;
				if (old != value)
				{
					// Infinite bounds are reported through Trace.Error but still assigned.
					if (Debug && double.IsInfinity(value.Width) || double.IsInfinity(value.Height)) Trace.Error("FixedBounds width/height must not be Infinity");
					_FixedBounds = value;
					InvalidateDocumentBounds();
					RaiseChanged("FixedBounds", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the minimum distance, in device independent pixels, to maintain between the <see cref="DocumentBounds"/> edge
		/// or the edge of the <see cref="Diagram.FixedBounds"/>, and the edge of the viewport.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This margin set is used to compute "minimum" scroll
		/// positions; one is still allowed to scroll more than this minimum distance.
		/// </para>
		/// </remarks>
		public Margin ScrollMargin
		{
			get { return _ScrollMargin; }
			set
			{
				var old = _ScrollMargin;
				if (old != value)
				{
					_ScrollMargin = value;
					RaiseChanged("ScrollMargin", old, value);
					RedrawLater();
				}
			}
		}

		/// <summary>
		/// Gets or sets the scrolling behavior when the user is scrolling.
		/// </summary>
		/// <returns>A <see cref="ScrollMode"/> enumeration value.</returns>
		/// <remarks>
		/// <para>
		/// One can also set or reset <see cref="ScrollMargin"/> to modify the amount of space around the <see cref="Diagram.DocumentBounds"/> that are scrollable.
		/// </para>
		/// </remarks>
		public ScrollMode ScrollMode
		{
			get { return _ScrollMode; }
			set
			{
				var old = _ScrollMode;
				if (old != value)
				{
					_ScrollMode = value;
					// Switching to Document scroll mode re-applies content alignment.
					if (value == ScrollMode.Document) OnContentAlignmentChanged(false);
					RaiseChanged("ScrollMode", old, value);
					InvalidateDraw(null);
				}
			}
		}

		/// <summary>
		/// Gets or sets whether or not to scroll a part into view when it receives focus, for example when the document gets focus.
		/// </summary>
		public bool ScrollsPageOnFocus
		{
			get { return _ScrollsPageOnFocus; }
			set
			{
				var old = _ScrollsPageOnFocus;
				if (old != value)
				{
					_ScrollsPageOnFocus = value;
					RaiseChanged("ScrollsPageOnFocus", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets a function that can alter the spot position within a document, given a point in document coordinates.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This function may be used when <see cref="ContentAlignment"/> has been set in order to allow the diagram to better scroll the content into view.
		/// For example, it might round the x-coordinate to a particular value.
		/// The function is called with the diagram and the Point computed based on the "align" Spot and the <see cref="DocumentBounds"/> before
		/// <see cref="Position"/> is actually modified.
		/// </para>
		/// <para>
		/// Note that the argument point may have NaNs in it if the corresponding x or y component of <see cref="ContentAlignment"/> is not Spot.NoSpot.
		/// </para>
		/// </remarks>
		/// <seealso cref="ContentAlignment"/>
		/// <seealso cref="Position"/>
		public Func<Diagram, Point, Point> PositionComputation
		{
			get { return _PositionComputation; }
			set
			{
				var old = _PositionComputation;
				if (old != value)
				{
					_PositionComputation = value;
					OnContentAlignmentChanged(false);
					RaiseChanged("PositionComputation", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets a function that can adjust the computed scale value.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This property may used when <see cref="AutoScale"/> is used in order to restrict the scale
		/// to values in an expected range, such as step sizes.
		/// The function is called with the diagram and the scale value computed based on the AutoScale mode and the <see cref="DocumentBounds"/> before
		/// <see cref="Scale"/> is actually modified.
		/// </para>
		/// </remarks>
		/// <example>
		/// This example only allows Scale values of 1.5, 1, and 0.5.
		/// <![CDATA[
		///     // this function must not have any side-effects
		///     diagram.ScaleComputation = (diag, scale) => {
		///       if (scale >= 1.5) return 1.5;
		///       if (scale >= 1.0) return 1.0;
		///       return 0.5;
		///     }
		/// ]]>
		/// </example>
		/// <seealso cref="AutoScale"/>
		/// <seealso cref="Scale"/>
		public Func<Diagram, double, double> ScaleComputation
		{
			get { return _ScaleComputation; }
			set
			{
				var old = _ScaleComputation;
				if (old != value)
				{
					_ScaleComputation = value;
					// The current scale is pushed through OnScaleChanged again, so the new
					// computation takes effect immediately.
					OnScaleChanged(Scale, Scale);
					RaiseChanged("ScaleComputation", old, value);
				}
			}
		}

		/// <summary>
		/// Gets the read-only bounds that encompass all of the document's parts,
		/// in document coordinates.
		/// </summary>
		/// <returns>A <see cref="Rect"/> set to the bounds that encompass all of the document's parts. Does not consider the scrolling viewport.</returns>
		/// <remarks>
		/// <para>
		/// The setter is internal.  One must set <see cref="FixedBounds"/> for a fixed document size.
		/// </para>
		/// </remarks>
		public Rect DocumentBounds
		{
			get { return _DocumentBounds; }
			internal set
			{
				// The invalid flag is cleared even when the computed bounds equal the old ones,
				// which prevents repeated recomputation in EnsureBounds.
				_InvalidDocBounds = false;
				var old = _DocumentBounds;
				if (old != value)
				{
					_DocumentBounds = value;
					// New document bounds re-apply content alignment before listeners and
					// scrolling are updated.
					OnContentAlignmentChanged(false);
					RaiseDocumentBoundsChanged(null, old);
					InvalidateScroll();
					InvalidateDraw(null);
				}
			}
		}

		/// <summary>
		/// Computes the document bounds now, if its computation was previously invalidated.
		/// </summary>
		public void EnsureBounds()
		{
			// Does nothing unless the bounds were invalidated since the last computation.
			if (_InvalidDocBounds) DocumentBounds = ComputeBounds();
		}

		/// <summary>
		/// (undocumented) Gets or sets whether or not off-screen parts are virtualized (not instantiated.)
		/// </summary>
		[Undocumented]
		public bool IsVirtualized
		{
			get { return _IsVirtualized; }
			set
			{
				var old = _IsVirtualized;
				if (old != value)
				{
					_IsVirtualized = value;
					RaiseChanged("IsVirtualized", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the zoom factor for all of the content of this diagram.
		/// </summary>
		/// <value>
		/// A positive number.
		/// </value>
		/// <seealso cref="Diagram.AutoScale"/>
		/// <seealso cref="Diagram.MaxScale"/>
		/// <seealso cref="Diagram.MinScale"/>
		/// <seealso cref="Diagram.DefaultScale"/>
		/// <seealso cref="Diagram.Position"/>
		public double Scale
		{
			get { return _Scale; }
			set
			{
				var oldscale = _Scale;
				// All scale handling, including the ScaleComputation hook, happens in
				// OnScaleChanged. Setting the same value does nothing.
				if (oldscale != value) OnScaleChanged(oldscale, value);
			}
		}

		/// <summary>
		/// Gets or sets a default scale to use after any control resize.
		/// </summary>
		/// <remarks>
		/// The value must be greater than zero.
		/// </remarks>
		/// <seealso cref="Scale"/>
		public double DefaultScale
		{
			get { return _DefaultScale; }
			set
			{
				// A non-positive value is reported only when Debug is on and is stored anyway.
				if (Debug && value <= 0) Trace.Error("DefaultScale must be larger than zero, not: " + value);
				_DefaultScale = value;
			}
		}

		/// <summary>
		/// Gets or sets an automatic scale that is computed to fit the document's nodes.
		/// </summary>
		/// <returns>An <see cref="AutoScale"/> value; <see cref="AutoScale.None"/> means no automatic scaling.</returns>
		/// <seealso cref="Diagram.Scale"/>
		public AutoScale AutoScale
		{
			get { return _AutoScale; }
			set
			{
				var old = _AutoScale;
				if (old != value)
				{
					_AutoScale = value;
					RaiseChanged("AutoScale", old, value);
					if (value != AutoScale.None) OnContentAlignmentChanged(false);
				}
			}
		}

		/// <summary>
		/// Gets or sets the initial auto-scale mode for the diagram.
		/// </summary>
		/// <remarks>
		/// This option sets the initial setting for <see cref="Diagram.AutoScale"/>,
		/// allowing the diagram to auto-scale itself when it is initially shown or a new model is assigned.
		/// <para>
		/// For example scaling to fit all content.
		/// </para>
		/// </remarks>
		/// <seealso cref="AutoScale" />
		public AutoScale InitialAutoScale
		{
			get { return _InitialAutoScale; }
			set
			{
				var old = _InitialAutoScale;
				if (old != value)
				{
					_InitialAutoScale = value;
					RaiseChanged("InitialAutoScale", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the initial viewport spot: the viewport point that is set to <see cref="InitialDocumentSpot"/> after the diagram is set and resized.
		/// </summary>
		/// <value>Must be a specific spot.</value>
		/// <seealso cref="Diagram.InitialDocumentSpot"/>
		public Spot InitialViewportSpot
		{
			get { return _InitialViewportSpot; }
			set
			{
				var old = _InitialViewportSpot;
				if (old != value)
				{
					// A non-specific spot is reported but still stored.
					if (!value.IsSpot()) Trace.Error("initialViewportSpot must be a specific Spot: " + value);
					_InitialViewportSpot = value;
					RaiseChanged("InitialViewportSpot", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the initial document spot: the document point that is set to <see cref="InitialViewportSpot"/> after the diagram is set and resized.
		/// </summary>
		/// <value>Must be a specific spot.</value>
		/// <seealso cref="Diagram.InitialViewportSpot"/>
		public Spot InitialDocumentSpot
		{
			get { return _InitialDocumentSpot; }
			set
			{
				var old = _InitialDocumentSpot;
				if (old != value)
				{
					if (!value.IsSpot()) Trace.Error("initialViewportSpot must be a specific Spot: " + value);
					_InitialDocumentSpot = value;
					RaiseChanged("InitialDocumentSpot", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the minimum Scale permitted for the diagram.
		/// </summary>
		/// <returns>A positive number.</returns>
		/// <remarks>
		/// <para>
		/// Setting this value above the current <see cref="Scale"/> will increase the current scale to that limit.
		/// </para>
		/// </remarks>
		/// <seealso cref="Diagram.MaxScale"/>
		/// <seealso cref="Diagram.Scale"/>
		/// <seealso cref="Diagram.DefaultScale"/>
		/// <seealso cref="Diagram.AutoScale" />
		public double MinScale
		{
			get { return _MinScale; }
			set
			{
				var old = _MinScale;
				if (old != value)
				{
					// Non-positive values are rejected with a range error and the old limit is
					// kept.
					if (value > 0)
					{
						_MinScale = value;
						RaiseChanged("MinScale", old, value);
						// Raising MinScale above the current scale pulls Scale up to the new
						// limit.
						if (value > Scale) Scale = value;
					}
					else Trace.RangeError(value, "> 0", typeof(Diagram), "MinScale");
				}
			}
		}

		/// <summary>
		/// Gets or sets the maximum Scale permitted for the diagram.
		/// </summary>
		/// <returns>A positive number.</returns>
		/// <remarks>
		/// <para>
		/// Setting this value below the current <see cref="Scale"/> will reduce the current scale to that limit.
		/// </para>
		/// </remarks>
		/// <seealso cref="Diagram.MinScale"/>
		/// <seealso cref="Diagram.Scale"/>
		/// <seealso cref="Diagram.DefaultScale"/>
		/// <seealso cref="Diagram.AutoScale" />
		public double MaxScale
		{
			get { return _MaxScale; }
			set
			{
				var old = _MaxScale;
				if (old != value)
				{
					if (value > 0)
					{
						_MaxScale = value;
						RaiseChanged("MaxScale", old, value);
						// Lowering MaxScale below the current scale pulls Scale down to the new
						// limit.
						if (value < Scale) Scale = value;
					}
					else Trace.RangeError(value, "> 0", typeof(Diagram), "MaxScale");
				}
			}
		}

		/// <summary>
		/// Gets or sets the point, in document coordinates, to center on when zooming using the mouse/keyboard wheel.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Often one sets the <see cref="ZoomPoint"/> from the last input, for example
		/// <code>
		///     diagram.ZoomPoint = diagram.LastInput.GetPoint()
		/// </code>
		/// </para>
		/// </remarks>
		public Point ZoomPoint
		{
			get { return _ZoomPoint; }
			set
			{
				if (_ZoomPoint != value)
				{
					_ZoomPoint = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the spot used to align the document content within the viewport.
		/// </summary>
		/// <remarks>
		/// When not being restricted (NoSpot), the content is not aligned
		/// while attempting to maintain the <see cref="P:Diagram.Scale"/>.
		/// </remarks>
		public Spot ContentAlignment
		{
			get { return _ContentAlignment; }
			set
			{
				var old = _ContentAlignment;
				if (old != value)
				{
					_ContentAlignment = value;
					RaiseChanged("ContentAlignment", old, value);
					OnContentAlignmentChanged(false);
				}
			}
		}

		/// <summary>
		/// Gets or sets the document spot that is the initial <see cref="ContentAlignment"/>
		/// when the diagram is created or when it is first drawn.
		/// </summary>
		public Spot InitialContentAlignment
		{
			get { return _InitialContentAlignment; }
			set
			{
				var old = _InitialContentAlignment;
				if (old != value)
				{
					_InitialContentAlignment = value;
					RaiseChanged("InitialContentAlignment", old, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the padding around the document's parts that is included in the document bounds.
		/// </summary>
		/// <returns>A <see cref="Margin"/>.</returns>
		public Margin Padding
		{
			get { return _Padding; }
			set
			{
				var old = _Padding;
				if (old != value)
				{
					_Padding = value;
					InvalidateDocumentBounds();
					RaiseChanged("Padding", old, value);
				}
			}
		}

		#endregion

		#region Parts

		/// <summary>
		/// Gets or sets which <see cref="PartManager"/> to use.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Do not set this property to a value that is already set as some other diagram's <see cref="PartManager"/>.
		/// </para>
		/// </remarks>
		internal PartManager PartManager
		{
			get { return _PartManager; }
			set
			{
				var old = _PartManager;
				if (old != value)
				{
					// A PartManager may belong to only one diagram. The previous one is detached
					// before the new one is attached.
					if (value.Diagram != null) Trace.Error("Cannot share PartManagers between Diagrams: " + value);
					if (old != null) old.Diagram = null;
					_PartManager = value;
					value.Diagram = this;
				}
			}
		}

		/// <summary>
		/// Gets the collection of <see cref="Node"/>s in this diagram.
		/// </summary>
		/// <seealso cref="Parts"/>
		public IReadOnlyCollection<Node> Nodes
		{
			get { return PartManager.Nodes; }
		}

		/// <summary>
		/// Gets the collection of <see cref="Link"/>s in this diagram.
		/// </summary>
		/// <seealso cref="Parts"/>
		public IReadOnlyCollection<Link> Links
		{
			get { return PartManager.Links; }
		}

		/// <summary>
		/// Gets the collection of all <see cref="Part"/>s in this diagram.
		/// </summary>
		/// <seealso cref="Nodes"/>
		/// <seealso cref="Links"/>
		public IReadOnlyCollection<Part> Parts
		{
			get { return PartManager.Parts; }
		}

		/// <summary>
		/// Enumerate top-level Parts, that is all Nodes and Links that are not in any Group.
		/// </summary>
		/// <returns></returns>
		internal IEnumerator<Part> FindTopLevelNodesAndLinks()
		{
			// copy the nodes and links collections because they might change during enumeration
			var coll = new HashSet<Part>();
			// The HashSet snapshot lets callers enumerate while parts are added or removed.
			foreach (var n in Nodes) if (n.IsTopLevel) coll.Add(n);
			foreach (var l in Links) if (l.IsTopLevel) coll.Add(l);
			return coll.GetEnumerator();
		}

		/// <summary>
		/// Enumerate all of the top-level Groups.
		/// </summary>
		/// <returns></returns>
		public IEnumerator<Group> FindTopLevelGroups()
		{
			return _TopLevelGroups.GetEnumerator();
		}
		#endregion

		#region layout
		/// <summary>
		/// Gets or sets the <see cref="Layout"/> that this diagram is using
		/// to position all of its top-level nodes and links that aren't in groups.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If you want to change the Layout for a group within the diagram, use the
		/// <see cref="Group.Layout"/> property on an appropriate <see cref="Group"/>.
		/// </para>
		/// </remarks>
		/// <seealso cref="Group.Layout"/>
		public Layout Layout
		{
			get { return _Layout; }
			set
			{
				var old = _Layout;
				if (old != value)
				{
					if (old != null)
					{
						// The old layout is detached from this diagram.
						old.Diagram = null;
						old.Group = null;
					}
					_Layout = value;
					value.Diagram = this;
					// A Group of null marks the new layout as the diagram-level layout.
					value.Group = null;

					// Layouts are flagged invalid and an update is requested, so the new layout
					// runs on the next update.
					_AnyLayoutInvalid = true;
					RaiseChanged("Layout", old, value);
					RequestUpdate();
				}
			}
		}

		/// <summary>
		/// Performs all invalid layouts of this diagram.
		/// </summary>
		/// <param name="invalidateAll">whether to invalidate all of the layouts first</param>
		public void LayoutDiagram(bool invalidateAll = false)
		{
			// make sure all parts have been created and added to the diagram before doing any layouts
			ValidateParts();
			// Unconditional invalidation clears IsValidLayout directly. The non-forced path lets
			// each Layout's InvalidateLayout decide.
			if (invalidateAll) InvalidateAllLayouts(true);
			// Outside an update, a full update runs, including non-realtime layouts. Inside an
			// update, layouts run right away without the realtime check.
			if (!_IsUpdating)
			{
				_DoNonRealtimeLayouts = true;
				Immediate();
			}
			else
			{
				UpdateAllLayouts(false);
			}
		}

		internal void InvalidateAllLayouts(bool unconditional)
		{
			foreach (var grp in _TopLevelGroups) InvalidateGroupLayouts(grp, unconditional);
			if (Layout != null) {
				if (unconditional) {
					Layout.IsValidLayout = false;
				}
				else {
					Layout.InvalidateLayout();
				}
			}
		}

		private void InvalidateGroupLayouts(Group grp, bool unconditional)
		{
			if (grp == null) return;
			// Nested groups are invalidated before their containing group.
			foreach (var grp2 in grp._NestedGroups) InvalidateGroupLayouts(grp2, unconditional);
			if (grp.Layout != null) {
				if (unconditional) {
					grp.Layout.IsValidLayout = false;
				}
				else {
					grp.Layout.InvalidateLayout();
				}
			}
		}

		private void UpdateAllLayouts(bool checkRealtime)
		{
			// Returns early when nothing is invalid or layouts are delayed. In that case the
			// invalid flag stays set for a later call.
			if (!_AnyLayoutInvalid) return;
			if (_DelaysLayout) return;
			var oldup = IsUpdatingModel;
			// IsUpdatingModel is held true during the layouts and restored to its prior value in
			// the finally block.
			IsUpdatingModel = true;
			const string name = "Layout";
			var tls = this.UndoManager.TransactionLevel;
			var lay = this.Layout;
			var animmgr = this.AnimationManager;
			try
			{
				// A "Layout" transaction is opened only when none is open, so layout moves form
				// one undoable step. Otherwise they join the caller's transaction.
				if (tls == 0) { UndoManager.IsInternalTransaction = true; StartTransaction(name); }
				// An automatic animation is prepared only at the outer levels, and only when no
				// animation is running or pending and this is not a realtime pass.
				if (tls <= 1 && !animmgr.DefaultAnimation.IsAnimating && !animmgr._PendingAnimation && !checkRealtime) animmgr.PrepareAutomaticAnimation(name);
				// The flag is cleared before the work, so layouts deferred below can set it again
				// and run on a later update.
				_AnyLayoutInvalid = false;
				// Group layouts, innermost first, run before the diagram layout, so it sees the
				// final group sizes.
				foreach (var grp in _TopLevelGroups) UpdateGroupLayouts(grp, checkRealtime, tls);
				if (!lay.IsValidLayout) {
					// In a realtime pass, the diagram layout runs unless IsRealtime is explicitly
					// false. Group layouts require it to be true. Outside any transaction, both
					// always run.
					if (!checkRealtime || lay.IsRealtime != false || tls == 0) {
						lay.DoLayout(null);
						ValidateParts();
						lay.IsValidLayout = true;
					} else {
						_AnyLayoutInvalid = true;
					}
				}
			}
			finally
			{
				// IsInternalTransaction is read before the commit resets it, because it decides
				// whether to start animation.
				var internTrans = UndoManager.IsInternalTransaction;
				if (tls == 0) { CommitTransaction(name); UndoManager.IsInternalTransaction = false; }
				if (internTrans && (tls == 0 || tls == 1)) animmgr.BeginAnimation();
				IsUpdatingModel = oldup;
			}
		}

		private void UpdateGroupLayouts(Group grp, bool checkRealtime, double tl)
		{
			if (grp == null) return;
			foreach (var grp2 in grp._NestedGroups)
				UpdateGroupLayouts(grp2, checkRealtime, tl);
			var lay = grp.Layout;
			if (lay != null && !lay.IsValidLayout) {
				if (!checkRealtime || lay.IsRealtime == true || tl == 0) {
					// A group without a real location is marked as needing one, so the layout
					// places it.
					grp.NeedsLocation = !grp.Location.IsReal();
					lay.DoLayout(null);
					// After the members move, the group is re-measured and re-arranged before the
					// layout is marked valid.
					grp.InvalidateLayout(LayoutConditions.GroupLayout);
					MeasureArrangeGroup(grp);
					lay.IsValidLayout = true;
				} else {
					_AnyLayoutInvalid = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets whether tree links go from the parent node to the child nodes.
		/// </summary>
		/// <remarks>
		/// Changing this value updates the tree leaf state of every node, unless undoing or redoing.
		/// </remarks>
		public bool IsTreePathToChildren
		{
			get { return _IsTreePathToChildren; }
			set
			{
				var old = _IsTreePathToChildren;
				if (old != value)
				{
					_IsTreePathToChildren = value;
					RaiseChanged("IsTreePathToChildren", old, value);
					if (!UndoManager.IsUndoingRedoing)
					{
						// Every node recomputes its tree-leaf state for the new direction, except
						// during undo/redo.
						foreach (var node in Nodes) node.UpdateTreeLeaf();
					}
				}
			}
		}

		/// <summary>
		/// Enumerate top-level tree-root nodes &mdash; the top-level <see cref="Node"/>s that have no tree parent link.
		/// </summary>
		/// <returns>An <see cref="IEnumerator{Node}"/>.</returns>
		/// <seealso cref="Node.FindTreeParentLink"/>
		public IEnumerator<Node> FindTreeRoots()
		{
			// A snapshot list is returned, so the enumeration doesn't depend on later changes to
			// Nodes.
			var list = new List<Node>();
			foreach (var n in Nodes)
			{
				if (n.IsTopLevel && n.FindTreeParentLink() == null)
				{
					list.Add(n);
				}
			}
			return list.GetEnumerator();
		}

		/// <summary>
		/// Gets or sets the policy for collapsing/expanding portions of the tree.
		/// </summary>
		/// <returns>One of the enumerated values: <c>CollapsePolicy.TreeParent</c>, <c>CollapsePolicy.AllParents</c> or <c>CollapsePolicy.AnyParents</c>.</returns>
		/// <seealso cref="Node.IsTreeExpanded"/>
		/// <seealso cref="Node.FindTreeParentLink"/>
		[Undocumented]
		public CollapsePolicy TreeCollapsePolicy
		{
			get { return _TreeCollapsePolicy; }
			set
			{
				var old = _TreeCollapsePolicy;
				if (old != value)
				{
					// Unknown values are reported but still stored.
					if (value != CollapsePolicy.TreeParent && value != CollapsePolicy.AllParents && value != CollapsePolicy.AnyParents) Trace.Error("Unknown Diagram.TreeCollapsePolicy: " + value);
					_TreeCollapsePolicy = value;
					RaiseChanged("TreeCollapsePolicy", old, value);
				}
			}
		}

		/// <summary>
		/// (undocumented) Gets or sets a flag used when collapsing/expanding.
		/// </summary>
		internal bool IsCollapsingExpanding
		{
			get { return _IsCollapsingExpanding; }
			set { _IsCollapsingExpanding = value; }
		}

		#endregion

		#region events

		/// <summary>
		/// Resets all event-related properties to null.
		/// </summary>
		private void _ResetEventHandlers()
		{
			_InitialAnimationStarting = null;
			_AnimationStarting = null;
			_AnimationFinished = null;
			_BackgroundSingleClicked = null;
			_BackgroundDoubleClicked = null;
			_BackgroundContextClicked = null;
			_ClipboardChanged = null;
			_ClipboardPasted = null;
			_DocumentBoundsChanged = null;
			_ExternalElementsDropped = null;
			_GainedFocus = null;
			_InitialLayoutCompleted = null;
			_LayoutCompleted = null;
			_LinkDrawn = null;
			_LinkRelinked = null;
			_LinkReshaped = null;
			_LostFocus = null;
			_Modified = null;
			_ElementSingleClicked = null;
			_ElementDoubleClicked = null;
			_ElementContextClicked = null;
			_PartCreated = null;
			_PartResized = null;
			_PartRotated = null;
			_SelectionMoved = null;
			_SelectionCopied = null;
			_SelectionDeleting = null;
			_SelectionDeleted = null;
			_SelectionGrouped = null;
			_SelectionUngrouped = null;
			_ChangingSelection = null;
			_ChangedSelection = null;
			_SubGraphCollapsed = null;
			_SubGraphExpanded = null;
			_TextEdited = null;
			_TreeCollapsed = null;
			_TreeExpanded = null;
			_ViewportBoundsChanged = null;
			_InvalidateDraw = null;
		}

		/// <summary>
		/// This event is raised when the initial animation of the diagram is about to start.
		/// </summary>
		/// <remarks>
		/// This provides a hook to define the animation used when a diagram is first shown,
		/// by using the diagram's <see cref="AnimationManager"/> in response to this event.
		/// </remarks>
		public event EventHandler<DiagramEvent> InitialAnimationStarting
		{
			add { _InitialAnimationStarting += value; }
			remove { _InitialAnimationStarting -= value; }
		}

		/// <summary>
		/// This event is raised whenever the <see cref="AnimationManager"/> is about to start animating one or more Parts.
		/// </summary>
		public event EventHandler<DiagramEvent> AnimationStarting
		{
			add { _AnimationStarting += value; }
			remove { _AnimationStarting -= value; }
		}

		/// <summary>
		/// This event is raised whenever the <see cref="AnimationManager"/> finishes animating a sequence of Parts.
		/// </summary>
		public event EventHandler<DiagramEvent> AnimationFinished
		{
			add { _AnimationFinished += value; }
			remove { _AnimationFinished -= value; }
		}

		/// <summary>
		/// This event is raised when the user single-clicks in the background of a Diagram.
		/// </summary>
		/// <seealso cref="ElementSingleClicked"/>
		/// <seealso cref="ElementDoubleClicked"/>
		/// <seealso cref="BackgroundDoubleClicked"/>
		public event EventHandler<DiagramEvent> BackgroundSingleClicked
		{
			add { _BackgroundSingleClicked += value; }
			remove { _BackgroundSingleClicked -= value; }
		}

		/// <summary>
		/// This event is raised when the user double-clicks in the background of a Diagram.
		/// </summary>
		/// <seealso cref="BackgroundSingleClicked"/>
		/// <seealso cref="ElementSingleClicked"/>
		/// <seealso cref="ElementDoubleClicked"/>
		public event EventHandler<DiagramEvent> BackgroundDoubleClicked
		{
			add { _BackgroundDoubleClicked += value; }
			remove { _BackgroundDoubleClicked -= value; }
		}

		/// <summary>
		/// This event is raised when the user context-clicks in the background of a Diagram.
		/// </summary>
		public event EventHandler<DiagramEvent> BackgroundContextClicked
		{
			add { _BackgroundContextClicked += value; }
			remove { _BackgroundContextClicked -= value; }
		}

		/// <summary>
		/// This event is raised when the currently selected collection of parts is about to change.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Usually you do not want to modify the selection during this event.
		/// </para>
		/// </remarks>
		public event EventHandler<DiagramEvent> ChangingSelection
		{
			add { _ChangingSelection += value; }
			remove { _ChangingSelection -= value; }
		}

		/// <summary>
		/// This event is raised when the currently selected collection of parts has changed.
		/// </summary>
		public event EventHandler<DiagramEvent> ChangedSelection
		{
			add { _ChangedSelection += value; }
			remove { _ChangedSelection -= value; }
		}

		/// <summary>
		/// This event is raised when the clipboard contents have changed.
		/// </summary>
		public event EventHandler<DiagramEvent> ClipboardChanged
		{
			add { _ClipboardChanged += value; }
			remove { _ClipboardChanged -= value; }
		}

		/// <summary>
		/// This event is raised when parts have been pasted from the clipboard.
		/// </summary>
		public event EventHandler<DiagramEvent> ClipboardPasted
		{
			add { _ClipboardPasted += value; }
			remove { _ClipboardPasted -= value; }
		}

		/// <summary>
		/// Event when the diagram's documentBounds are changed
		/// </summary>
		public event EventHandler<DiagramEvent> DocumentBoundsChanged
		{
			add { _DocumentBoundsChanged += value; }
			remove { _DocumentBoundsChanged -= value; }
		}

		/// <summary>
		/// Event when the diagram's elements are dropped from an external source to the diagram.
		/// </summary>
		public event EventHandler<DiagramEvent> ExternalElementsDropped
		{
			add { _ExternalElementsDropped += value; }
			remove { _ExternalElementsDropped -= value; }
		}

		/// <summary>
		/// This event is raised whenever the diagram gains focus.
		/// </summary>
		public event EventHandler<DiagramEvent> GainedFocus
		{
			add { _GainedFocus += value; }
			remove { _GainedFocus -= value; }
		}

		/// <summary>
		/// This event is raised when the first layout after the model is loaded has completed.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This event can be useful for delaying saving the initial state until the initial layout has completed.
		/// </para>
		/// </remarks>
		public event EventHandler<DiagramEvent> InitialLayoutCompleted
		{
			add { _InitialLayoutCompleted += value; }
			remove { _InitialLayoutCompleted -= value; }
		}

		/// <summary>
		/// (undocumented) Event raised when the drawing is invalidated.
		/// </summary>
		[Undocumented]
		public event EventHandler<DiagramEvent> DrawInvalidated
		{
			add { _InvalidateDraw += value; }
			remove { _InvalidateDraw -= value; }
		}

		/// <summary>
		/// This event is raised whenever a layout has completed.
		/// </summary>
		public event EventHandler<DiagramEvent> LayoutCompleted
		{
			add { _LayoutCompleted += value; }
			remove { _LayoutCompleted -= value; }
		}

		/// <summary>
		/// This event is raised when the user has drawn a new <see cref="Link"/>.
		/// </summary>
		public event EventHandler<DiagramEvent> LinkDrawn
		{
			add { _LinkDrawn += value; }
			remove { _LinkDrawn -= value; }
		}

		/// <summary>
		/// This event is raised when the user has reconnected an existing <see cref="Link"/>.
		/// </summary>
		public event EventHandler<DiagramEvent> LinkRelinked
		{
			add { _LinkRelinked += value; }
			remove { _LinkRelinked -= value; }
		}

		/// <summary>
		/// This event is raised when the user has reshaped the route of a <see cref="Link"/>.
		/// </summary>
		public event EventHandler<DiagramEvent> LinkReshaped
		{
			add { _LinkReshaped += value; }
			remove { _LinkReshaped -= value; }
		}

		/// <summary>
		/// This event is raised whenever the diagram loses focus.
		/// </summary>
		public event EventHandler<DiagramEvent> LostFocus
		{
			add { _LostFocus += value; }
			remove { _LostFocus -= value; }
		}

		/// <summary>
		/// This event occurs when the indicator of whether the diagram is modified changes.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Typical usage of this event might include enabling/disabling a Save button,
		/// or adding/removing a modified mark in a window/document title.
		/// </para>
		/// </remarks>
		public event EventHandler<DiagramEvent> Modified
		{
			add { _Modified += value; }
			remove { _Modified -= value; }
		}

		/// <summary>
		/// This event is raised whenever the user single-clicks on a Part.
		/// </summary>
		/// <seealso cref="Diagram.BackgroundSingleClicked"/>
		/// <seealso cref="Diagram.ElementDoubleClicked"/>
		public event EventHandler<DiagramEvent> ElementSingleClicked
		{
			add { _ElementSingleClicked += value; }
			remove { _ElementSingleClicked -= value; }
		}

		/// <summary>
		/// This event is raised whenever the user double-clicks on a Part.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This event occurs in addition to the two single-click events.
		/// Usually only one of these events is wanted.
		/// </para>
		/// </remarks>
		public event EventHandler<DiagramEvent> ElementDoubleClicked
		{
			add { _ElementDoubleClicked += value; }
			remove { _ElementDoubleClicked -= value; }
		}

		#endregion
	}

	#endregion
}
