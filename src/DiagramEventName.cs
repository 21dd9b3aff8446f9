namespace Northwoods.Go
{
	/// <summary>
	/// The name of a <see cref="DiagramEvent"/>: which event of the <see cref="Diagram"/> raised it.
	/// </summary>
	/// <remarks>
	/// Each name but <see cref="None"/> matches one of the diagram's events, whose handlers receive the
	/// <see cref="DiagramEvent"/>; <see cref="InvalidateDraw"/> is the name of the <see cref="Diagram.DrawInvalidated"/> event.
	/// </remarks>
	public enum DiagramEventName
	{
		/// <summary>No event; the name of a newly constructed <see cref="DiagramEvent"/>.</summary>
		None = 0,
		/// <summary><see cref="Diagram.InitialAnimationStarting"/>.</summary>
		InitialAnimationStarting,
		/// <summary><see cref="Diagram.AnimationStarting"/>.</summary>
		AnimationStarting,
		/// <summary><see cref="Diagram.AnimationFinished"/>.</summary>
		AnimationFinished,
		/// <summary><see cref="Diagram.BackgroundSingleClicked"/>.</summary>
		BackgroundSingleClicked,
		/// <summary><see cref="Diagram.BackgroundDoubleClicked"/>.</summary>
		BackgroundDoubleClicked,
		/// <summary><see cref="Diagram.BackgroundContextClicked"/>.</summary>
		BackgroundContextClicked,
		/// <summary><see cref="Diagram.ChangingSelection"/>.</summary>
		ChangingSelection,
		/// <summary><see cref="Diagram.ChangedSelection"/>.</summary>
		ChangedSelection,
		/// <summary><see cref="Diagram.ClipboardChanged"/>.</summary>
		ClipboardChanged,
		/// <summary><see cref="Diagram.ClipboardPasted"/>.</summary>
		ClipboardPasted,
		/// <summary><see cref="Diagram.DocumentBoundsChanged"/>.</summary>
		DocumentBoundsChanged,
		/// <summary><see cref="Diagram.ExternalElementsDropped"/>.</summary>
		ExternalElementsDropped,
		/// <summary><see cref="Diagram.GainedFocus"/>.</summary>
		GainedFocus,
		/// <summary><see cref="Diagram.InitialLayoutCompleted"/>.</summary>
		InitialLayoutCompleted,
		/// <summary><see cref="Diagram.DrawInvalidated"/>.</summary>
		InvalidateDraw,
		/// <summary><see cref="Diagram.LayoutCompleted"/>.</summary>
		LayoutCompleted,
		/// <summary><see cref="Diagram.LinkDrawn"/>.</summary>
		LinkDrawn,
		/// <summary><see cref="Diagram.LinkRelinked"/>.</summary>
		LinkRelinked,
		/// <summary><see cref="Diagram.LinkReshaped"/>.</summary>
		LinkReshaped,
		/// <summary><see cref="Diagram.LostFocus"/>.</summary>
		LostFocus,
		/// <summary><see cref="Diagram.Modified"/>.</summary>
		Modified,
		/// <summary><see cref="Diagram.ElementSingleClicked"/>.</summary>
		ElementSingleClicked,
		/// <summary><see cref="Diagram.ElementDoubleClicked"/>.</summary>
		ElementDoubleClicked,
		/// <summary><see cref="Diagram.ElementContextClicked"/>.</summary>
		ElementContextClicked,
		/// <summary><see cref="Diagram.PartCreated"/>.</summary>
		PartCreated,
		/// <summary><see cref="Diagram.PartResized"/>.</summary>
		PartResized,
		/// <summary><see cref="Diagram.PartRotated"/>.</summary>
		PartRotated,
		/// <summary><see cref="Diagram.SelectionMoved"/>.</summary>
		SelectionMoved,
		/// <summary><see cref="Diagram.SelectionCopied"/>.</summary>
		SelectionCopied,
		/// <summary><see cref="Diagram.SelectionDeleting"/>.</summary>
		SelectionDeleting,
		/// <summary><see cref="Diagram.SelectionDeleted"/>.</summary>
		SelectionDeleted,
		/// <summary><see cref="Diagram.SelectionGrouped"/>.</summary>
		SelectionGrouped,
		/// <summary><see cref="Diagram.SelectionUngrouped"/>.</summary>
		SelectionUngrouped,
		/// <summary><see cref="Diagram.SubGraphCollapsed"/>.</summary>
		SubGraphCollapsed,
		/// <summary><see cref="Diagram.SubGraphExpanded"/>.</summary>
		SubGraphExpanded,
		/// <summary><see cref="Diagram.TextEdited"/>.</summary>
		TextEdited,
		/// <summary><see cref="Diagram.TreeCollapsed"/>.</summary>
		TreeCollapsed,
		/// <summary><see cref="Diagram.TreeExpanded"/>.</summary>
		TreeExpanded,
		/// <summary><see cref="Diagram.ViewportBoundsChanged"/>.</summary>
		ViewportBoundsChanged
	}
}
