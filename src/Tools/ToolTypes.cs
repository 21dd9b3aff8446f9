namespace Northwoods.Go.Tools
{
	#region Enums

	/// <summary>
	/// In which direction the <see cref="LinkingTool"/> may draw a new link from the port where it starts.
	/// </summary>
	public enum LinkingDirection
	{
		/// <summary>The new link may go out of or into the starting port; this is the default.</summary>
		Either = 0,
		/// <summary>The new link only goes out of the starting port.</summary>
		ForwardsOnly,
		/// <summary>The new link only goes into the starting port.</summary>
		BackwardsOnly
	}

	/// <summary>
	/// Why the <see cref="TextEditingTool"/> is asked to accept the edited text.
	/// </summary>
	public enum TextEditingAccept
	{
		/// <summary>The text editor lost the focus.</summary>
		LostFocus = 0,
		/// <summary>The mouse went down outside of the text editor.</summary>
		MouseDown,
		/// <summary>The Tab key was pressed.</summary>
		Tab,
		/// <summary>The Enter key was pressed.</summary>
		Enter
	}

	/// <summary>
	/// Which click starts the <see cref="TextEditingTool"/>.
	/// </summary>
	public enum TextEditingStarting
	{
		/// <summary>A single click on a text block of a part that is already selected; this is the default.</summary>
		SingleClickSelected = 0,
		/// <summary>A double click on a text block.</summary>
		DoubleClick
	}

	/// <summary>
	/// The state of the <see cref="TextEditingTool"/>.
	/// </summary>
	public enum TextEditingState
	{
		/// <summary>Not editing.</summary>
		None = 0,
		/// <summary>The tool is active and the editor is being shown.</summary>
		Active,
		/// <summary>The user is editing the text.</summary>
		Editing,
		/// <summary>The edited text is being validated.</summary>
		Validating,
		/// <summary>The edited text failed validation.</summary>
		Invalid,
		/// <summary>The edited text passed validation.</summary>
		Validated
	}

	/// <summary>
	/// What the <see cref="ToolManager"/> does with multi-touch gestures.
	/// </summary>
	public enum GestureMode
	{
		/// <summary>Pinching zooms the diagram; this is the default.</summary>
		Zoom = 0,
		/// <summary>Multi-touch gestures are stopped and do nothing.</summary>
		Cancel,
		/// <summary>Multi-touch gestures are left to the surrounding page or control.</summary>
		None
	}

	/// <summary>
	/// What the mouse wheel does in a diagram.
	/// </summary>
	/// <remarks>
	/// <see cref="Tool.StandardMouseWheel"/> only tests for <see cref="Default"/> and <see cref="Zoom"/>:
	/// <see cref="Scroll"/> is the same value as <see cref="Default"/>, so the wheel scrolls and
	/// the wheel with the Control key zooms.
	/// </remarks>
	public enum WheelMode
	{
		/// <summary>The wheel scrolls; with the Control key it zooms. This is the default of the <see cref="ToolManager"/>.</summary>
		Scroll = 0,
		/// <summary>The same as <see cref="Scroll"/>.</summary>
		Default = Scroll,
		/// <summary>The wheel zooms; with the Shift key it scrolls.</summary>
		Zoom,
		/// <summary>The wheel does nothing in the diagram.</summary>
		None
	}

	#endregion Enums

	#region Interfaces

	/// <summary>
	/// Something that can be shown for a <see cref="GraphObject"/> by a tool and hidden again,
	/// such as a tooltip or a context menu.
	/// </summary>
	public interface IShowHidable
	{
		/// <summary>Shows this for the given object in the diagram, on behalf of the tool.</summary>
		void Show(GraphObject obj, Diagram diagram, Tool tool);
		/// <summary>Hides this in the diagram, on behalf of the tool.</summary>
		void Hide(Diagram diagram, Tool tool);
	}

	/// <summary>
	/// An object that may have a context menu.
	/// </summary>
	public interface IHasContextMenu
	{
		/// <summary>Gets the context menu.</summary>
		IShowHidable ContextMenu { get; }
	}

	/// <summary>
	/// An object that may have a tooltip.
	/// </summary>
	public interface IHasToolTip
	{
		/// <summary>Gets the tooltip.</summary>
		IShowHidable ToolTip { get; }
	}

	/// <summary>
	/// A text editor that the <see cref="TextEditingTool"/> shows over the edited <see cref="TextBlock"/>.
	/// </summary>
	public interface IHostInfo : IShowHidable
	{
		/// <summary>Gets the current value of the editor, normally the edited string.</summary>
		object Value();
	}

	/// <summary>
	/// Sets up the default text editor of a <see cref="TextEditingTool"/>.
	/// </summary>
	public interface ITextEditingToolHelper
	{
		/// <summary>Sets up the default text editor.</summary>
		void SetupDefaultEditor();
	}

	#endregion Interfaces
}
