using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace Northwoods.Go.Tools
{
	#region ToolsContextMenuTool

	/// <summary>
	/// This tool sets up the display of a context menu when the user right clicks on an <see cref="GraphObject"/>
	/// (typically a <see cref="Node"/>) that has <b>contextMenu</b> property set to an <see cref="Adornment"/>,
	/// typically a "ContextMenu" <see cref="Panel.Type"/>.
	/// </summary>
	/// <remarks>
	/// The context menu is shown at the location of the mouse click.
	/// If there is no object at the mouse point, this tool makes the context menu of the <see cref="Diagram"/> (if non-null)
	/// appear at the click point. The diagram's context menu can be a "ContextMenu" <see cref="Panel.Type"/>
	/// <see cref="Adornment"/>, but it does not need to be.
	/// </remarks>
	public class ContextMenuTool : Tool
	{
		#region Fields

		/// <summary>
		/// Whatever menu is shown now, Adornment or otherwise; null when none is shown.
		/// </summary>
		private IShowHidable _CurrentContextMenu;
		private Part? _CurrentContextMenuPart;
		private GraphObject? _CurrentElement;
		private Point _MouseDownPoint;

		// For default context menu button list closures:
		private List<ContextMenuButtonInfo> _DefaultButtons;

		/// <summary>
		/// Callback that ends this tool, reset to StopTool on construction and by
		/// CreateDefaultContextMenu.
		/// </summary>
		private Action _ToolStopper;
		/// <summary>
		/// Guards OpenMenu against re-entry while the standard select and click handlers run.
		/// </summary>
		private bool _IsOpening;

		/// <summary>
		/// Shared across all tools and diagrams since it is static.
		/// </summary>
		private static IShowHidable _DefaultTouchContextMenu;
		/// <summary>
		/// Once true, the getter stops trying to create a default touch menu; setting the property
		/// to null also sets it.
		/// </summary>
		private static bool _DefaultContextMenuSetup;
		#endregion

		#region Constructor

		/// <summary>
		/// Constructs a <see cref="ContextMenuTool"/> for a <see cref="Diagram"/>.
		/// </summary>
		public ContextMenuTool()
		{
			Name = "ContextMenu";
			_CurrentContextMenu = null;
			_CurrentContextMenuPart = null;
			_CurrentElement = null;
			_MouseDownPoint = default;
			_DefaultButtons = null;
			_IsOpening = false;
			_ToolStopper = StopTool;
		}

		private void CreateDefaultContextMenu()
		{
			var contextmenu = new Adornment();
			_ToolStopper = StopTool;
			// Only the first call flips the shared flag; later calls return early.
			if (_DefaultContextMenuSetup)
			{
				return;
			}
			_DefaultContextMenuSetup = true;
		}
		#endregion

		#region Methods

		internal static bool PreventDefault(object e)
		{
			return false;
		}


		/// <summary>
		/// This predicate is true when the right mouse button is clicked once without moving,
		/// and there is an element with a context menu or a default touch context menu.
		/// </summary>
		public override bool CanStart()
		{
			if (!IsEnabled) return false;
			// Dragging past the drag size cancels a context click.
			if (IsBeyondDragSize()) return false;
			if (!Diagram.LastInput.Right) return false;
			// Double right-clicks do not open a menu.
			if (Diagram.LastInput.ClickCount > 1) return false;
			// A touch with a default touch menu can start even when nothing under the point has
			// its own menu.
			if (Diagram.LastInput.IsTouchEvent && _DefaultTouchContextMenu != null)
			{
				return true;
			}
			if (FindElementWithContextMenu() != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// This implements the custom behavior of starting this tool.
		/// </summary>
		[Undocumented]
		public override void DoStart()
		{
			// Saved so the default Paste command pastes where the menu was opened.
			_MouseDownPoint = Diagram.FirstInput.DocumentPoint;
		}

		/// <summary>
		/// This implements the custom behavior of stopping this tool.
		/// </summary>
		[Undocumented]
		public override void DoStop()
		{
			// Don't reset selection, which may be needed for the operation
			HideContextMenu();
			// Cleared after hiding, since HideContextMenu itself does not touch CurrentElement.
			CurrentElement = null;
		}

		/// <summary>
		/// Return the element at the mouse down point for which a context menu is to appear.
		/// </summary>
		/// <param name="obj">A <see cref="GraphObject"/> that has a <b>contextMenu</b> property value.</param>
		/// <returns>A <see cref="IHasContextMenu"/> that should respond to the user right-clicking.</returns>
		/// <remarks>
		/// If no such object can be found, return the <see cref="Diagram"/> if it has a context menu, or return null.
		/// When the optional <paramref name="obj"/> is supplied, this answers the object that has a
		/// context menu to apply to that object.
		/// The returned object is probably passed to <seealso cref="ShowContextMenu"/>.
		/// </remarks>
		public virtual IHasContextMenu? FindElementWithContextMenu(IHasContextMenu? obj = null)
		{
			var diagram = Diagram;
			var input = diagram.LastInput;
			GraphObject? go = null;
			// A passed Diagram skips the element search and falls through to the diagram's own
			// menu.
			if (obj is not Northwoods.Go.Diagram)
			{
				if (obj is GraphObject gr)
				{
					go = gr;
				}
				else
				{
					// Parts in temporary layers, such as an open menu, are skipped so a click on a
					// menu does not find the menu itself.
					go = diagram.FindElementAt<GraphObject>(input.DocumentPoint, pred: x => { return !x.Layer.IsTemporary; });
				}
			}

			if (go != null)
			{
				// Walks up the containing panels so a click on an inner element uses the nearest
				// ancestor's menu.
				for (var e = go; e != null; e = e.Panel)
				{
					if (e.ContextMenu != null) return e;
				}

				// With touch and a default touch menu, the part is returned even though nothing
				// has a menu.
				if (diagram.LastInput.IsTouchEvent && _DefaultTouchContextMenu != null)
				{
					return go.Part;
				}
			}
			else if (diagram.ContextMenu != null)
			{
				return diagram;
			}
			return null;
		}

		/// <summary>
		/// This implements the custom behavior of activating the tool.
		/// </summary>
		[Undocumented]
		public override void DoActivate()
		{
		}

		/// <summary>
		/// Handle a mouse-down event, which either starts the tool or stops the tool.
		/// </summary>
		[Undocumented]
		public override void DoMouseDown()
		{
			base.DoMouseDown();
			// cancel any current command in progress, e.g. drag in ActionTool
			if (IsActive && (object)CurrentContextMenu is Adornment)
			{
				var tool = Diagram.ToolManager.FindTool("Action") as ActionTool;
				if (tool != null && tool.CanStart())
				{
					tool.DoActivate();
					tool.DoMouseDown();
					tool.DoDeactivate();
				}
			}
			// When this tool is a mouse-down tool, the menu opens on press rather than only on
			// release.
			if (Diagram.ToolManager.MouseDownTools.Contains(this))
			{
				DoContextClick();
			}
		}

		/// <summary>
		/// Handle a mouse-up event, which either starts the tool or stops the tool.
		/// </summary>
		[Undocumented]
		public override void DoMouseUp()
		{
			// cancel any current command in progress, e.g. drag in ActionTool
			if (IsActive && (object)CurrentContextMenu is Adornment)
			{
				var tool = Diagram.ToolManager.FindTool("Action") as ActionTool;
				if (tool != null && tool.CanStart())
				{
					tool.DoActivate();
					// Cancels rather than completes any ActionTool gesture in progress in the
					// menu.
					tool.DoCancel();
					tool.DoDeactivate();
				}
			}
			// otherwise, let CanStart decide if we should show a context menu
			DoContextClick();
		}

		// Handle a mouse-up or mouse-down event, which either starts the tool or stops the tool.
		private void DoContextClick()
		{
			var diagram = Diagram;
			if (!IsActive)
			{
				// this tool isn't active, maybe start it now
				if (CanStart())
				{
					OpenMenu(true);
					// if the context menu didn't show, stop this ContextMenuTool
					if (!IsActive)
						StopTool();
				}
			}
			else
			{
				// this tool is active, maybe stop it now
				var cm = CurrentContextMenu;
				// Active without a menu: nothing to stop here.
				if (cm == null)
				{
					return;
				}
				if (cm is Adornment ad)
				{
					// was the mouse-up on an adornment in the context menu?
					var elt = diagram.FindElementAt<GraphObject>(diagram.LastInput.DocumentPoint);
					// A release on one of the menu's own buttons is treated as a click before the
					// tool stops; the menu is in a temporary layer, so the click must not skip those.
					if (elt != null && elt.IsContainedBy(ad))
					{
						StandardMouseClick(null, null);
					}
				}
				// always stop the tool
				this.StopTool();
				// however, reset currentTool to this ContextMenuTool and activate it
				if (CanStart())
				{
					diagram.CurrentTool = this;
					// Recurses once; the tool is inactive here so this call takes the start path.
					DoMouseUp();
				}
			}
		}

		internal void OpenMenu(bool mouseUp, IHasContextMenu? cmo = null)
		{
			if (_IsOpening)
			{
				return;
			}
			// Cleared before checking the result, so a second OpenMenu after this one can proceed.
			_IsOpening = true;
			if (mouseUp)
			{
				StandardMouseSelect();
			}
			// don't end any tools in progress
			var stopper = StandardMouseClick();
			_IsOpening = false;
			if (!stopper)
			{
				IsActive = true;
				var tcm = _DefaultTouchContextMenu;
				// An explicit object wins; otherwise the element under the last input is searched.
				cmo ??= FindElementWithContextMenu();
				if (cmo != null)
				{
					// found an object with a context menu
					var cm = cmo.ContextMenu;
					if (cm != null)
					{
						CurrentElement = cmo as GraphObject;
						ShowContextMenu(cm, CurrentElement);
					}
					else if (tcm != null)
					{
						// CurrentElement is not updated on this branch and keeps its previous
						// value.
						ShowContextMenu(tcm, CurrentElement);
					}
				}
				else if (tcm != null)
				{
					ShowContextMenu(tcm, null);
				}
				// stop if the context menu is not visible
				if (CurrentContextMenu is Adornment ad && !ad.Visible)
				{
					StopTool();
				}
			}
		}

		/// <summary>
		/// Take care of rendering ContextMenus when appropriate
		/// </summary>
		[Undocumented]
		public override void DoMouseMove()
		{
			// help deselect any button
			var tool = Diagram.ToolManager.FindTool("Action") as ActionTool;
			tool?.DoMouseMove();
			if (IsActive)
			{
				// let the tool manager handle the mouse move
				Diagram.ToolManager.DoMouseMove();
			}
		}

		/// <summary>
		/// Show a context menu by determining its location, which may depend on the parameter <paramref name="obj"/>.
		/// </summary>
		/// <param name="contextmenu">The context menu to show.</param>
		/// <param name="obj">The element for which the context menu is shown, or null.</param>
		public virtual void ShowContextMenu(IShowHidable contextmenu, GraphObject? obj)
		{
			var diagram = Diagram;
			// Showing the same menu again does not hide it first.
			if (contextmenu != CurrentContextMenu)
			{
				// try to stop other popups first
				HideContextMenu();
			}
			if (contextmenu != null)
			{
				// Must run before positioning, since measured bounds are only valid once shown.
				contextmenu.Show(obj, Diagram, this);
				// now we can measure and position it
				if (contextmenu is Adornment ad)
				{
					PositionContextMenu(ad, obj);
				}
			}
			// Set even when the argument is null, which clears the current menu.
			CurrentContextMenu = contextmenu;
		}

		/// <summary>
		/// (Re-)position a visible Adornment to be visible, near the mouse down point,
		/// so that the user can see all of the adornment.
		/// </summary>
		/// <param name="contextmenu">An <see cref="Adornment"/>.</param>
		/// <param name="obj">The element for which the context menu is shown, or null.</param>
		/// <remarks>
		/// The default position is near the mouse down point.  But when using a touch-sensitive screen,
		/// this method shifts the position to the left so that the finger doesn't obscure the popup.
		/// </remarks>
		public virtual void PositionContextMenu(Adornment contextmenu, GraphObject? obj)
		{
			// A menu with a placeholder is positioned relative to its adorned element, not the
			// mouse.
			if (contextmenu.Placeholder != null)
				return;
			var pt = this.Diagram.LastInput.DocumentPoint;
			var size = contextmenu.MeasuredBounds;
			var vpb = this.Diagram.ViewportBounds;
			// When using touch-input the finger will block part of the context menu, so shift the position to the left
			if (Diagram.LastInput.IsTouchEvent)
			{
				pt.X -= size.Width;
			}
			// Overflow on the right flips the menu to the left of the point, with a 5-pixel gap at
			// any scale; at scale 2 the gap is 2.5 document units.
			if (pt.X + size.Width > vpb.Right)
			{
				pt.X -= (size.Width + 5 / Diagram.Scale);
			}
			// Clamping after flipping keeps the left and top edges inside the viewport even if the
			// menu is larger than it.
			if (pt.X < vpb.X) pt.X = vpb.X;
			if (pt.Y + size.Height > vpb.Bottom)
			{
				pt.Y -= (size.Height + 5 / Diagram.Scale);
			}
			if (pt.Y < vpb.Y) pt.Y = vpb.Y;
			contextmenu.Position = pt;
		}

		/// <summary>
		/// Prepares for an existing context menu to be hidden by resetting <see cref="CurrentContextMenu"/>
		/// to null and calling the <see cref="StandardMouseOver"/> method.
		/// </summary>
		public virtual void HideContextMenu()
		{
			var cm = CurrentContextMenu;
			if (cm == null) return;
			cm.Hide(Diagram, this);
			// Cleared after hiding so Hide still sees this tool's state.
			CurrentContextMenu = null;
			StandardMouseOver();
		}

		/// <summary>
		/// Each entry pairs a command with its enablement test on the diagram's CommandHandler.
		/// </summary>
		private List<ContextMenuButtonInfo> InitializeDefaultButtons()
		{
			var returnValue = new List<ContextMenuButtonInfo>{
			new ContextMenuButtonInfo("Copy", diagram => {
			  diagram.CommandHandler.CopySelection();
			}, diagram => {
			  return diagram.CommandHandler.CanCopySelection();
			}),
			new ContextMenuButtonInfo("Cut", diagram => {
			  diagram.CommandHandler.CutSelection();
			}, diagram => {
			  return diagram.CommandHandler.CanCutSelection();
			}),
			new ContextMenuButtonInfo("Delete", diagram => {
			  diagram.CommandHandler.DeleteSelection();
			}, diagram => {
			  return diagram.CommandHandler.CanDeleteSelection();
			}),
			new ContextMenuButtonInfo("Paste", diagram => {
			  // Pastes at the saved mouse-down point rather than the current pointer.
			  diagram.CommandHandler.PasteSelection(MouseDownPoint);
			}, diagram => {
			  return diagram.CommandHandler.CanPasteSelection(MouseDownPoint);
			}),
			new ContextMenuButtonInfo("Select All", diagram => {
			  diagram.CommandHandler.SelectAll();
			}, diagram => {
			  return diagram.CommandHandler.CanSelectAll();
			}),
			new ContextMenuButtonInfo("Undo", diagram => {
			  diagram.CommandHandler.Undo();
			}, diagram => {
			  return diagram.CommandHandler.CanUndo();
			}),
			new ContextMenuButtonInfo("Redo", diagram => {
			  diagram.CommandHandler.Redo();
			}, diagram => {
			  return diagram.CommandHandler.CanRedo();
			}),
			new ContextMenuButtonInfo("Scroll To Part", diagram => {
			  diagram.CommandHandler.ScrollToPart();
			}, diagram => {
			  return diagram.CommandHandler.CanScrollToPart();
			}),
			new ContextMenuButtonInfo("Zoom To Fit", diagram => {
			  diagram.CommandHandler.ZoomToFit();
			}, diagram => {
			  return diagram.CommandHandler.CanZoomToFit();
			}),
			new ContextMenuButtonInfo("Reset Zoom", diagram => {
			  diagram.CommandHandler.ResetZoom();
			}, diagram => {
			  return diagram.CommandHandler.CanResetZoom();
			}),
			new ContextMenuButtonInfo("Group Selection", diagram => {
			  diagram.CommandHandler.GroupSelection();
			}, diagram => {
			  return diagram.CommandHandler.CanGroupSelection();
			}),
			new ContextMenuButtonInfo("Ungroup Selection", diagram => {
			  diagram.CommandHandler.UngroupSelection();
			}, diagram => {
			  return diagram.CommandHandler.CanUngroupSelection();
			}),
			new ContextMenuButtonInfo("Edit Text", diagram => {
			  diagram.CommandHandler.EditTextBlock();
			}, diagram => {
			  return diagram.CommandHandler.CanEditTextBlock();
			}),
		  };
			return returnValue;
		}

		/// <summary>
		/// Initializes the list of default context menu commands if necessary.
		/// </summary>
		public virtual void ShowDefaultContextMenu()
		{
			_ = Diagram;
			// Built lazily once per tool and reused on later calls.
			_DefaultButtons ??= InitializeDefaultButtons();
		}

		public virtual void HideDefaultContextMenu()
		{
			if (CurrentContextMenu == null) return;
			// Only the shared default touch menu is cleared here; other menus are left alone.
			if (CurrentContextMenu != _DefaultTouchContextMenu) return;
			CurrentContextMenu = null;
		}
		#endregion

		/// <summary>
		/// Gets or sets whatever context menu is currently being shown.
		/// </summary>
		/// <remarks>
		/// When setting, this assigns a value to the internal _CurrentContextMenuPart field
		/// that is that value's <c>AdornedPart</c> property, if the value is an <see cref="Adornment"/>,
		/// or null if there is no AdornedPart.
		/// </remarks>
		public IShowHidable? CurrentContextMenu
		{
			get { return _CurrentContextMenu; }
			set
			{
				_CurrentContextMenu = value;
				// Non-Adornment menus always leave the part null.
				_CurrentContextMenuPart = (value as Adornment)?.AdornedPart;
			}
		}

		/// <summary>
		/// For touch-screens a contextmenu is shown near the potentially-large cursor.
		/// This is how the context menu is shown if no AdornedElement has a context menu specified for it.
		/// </summary>
		public IShowHidable? DefaultTouchContextMenu
		{
			get
			{
				// something to show when you right-click or long-press
				if (!_DefaultContextMenuSetup)
				{
					// Creation runs at most once overall, since the setup flag is static.
					if (_DefaultTouchContextMenu == null) CreateDefaultContextMenu();
				}
				return _DefaultTouchContextMenu;
			}
			set
			{
				// Assigning null also marks setup done, so the getter will not recreate a default
				// later.
				if (value == null)
				{
					_DefaultContextMenuSetup = true;
				}
				_DefaultTouchContextMenu = value;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="GraphObject"/> whose context menu is currently being shown.
		/// </summary>
		public GraphObject? CurrentElement { get => _CurrentElement; set => _CurrentElement = value; }

		/// <summary>
		/// Gets the mouse-down point.
		/// </summary>
		public Point MouseDownPoint { get => _MouseDownPoint; }
	} // end of ContextMenuTool class
	#endregion
}
