using System;

namespace Northwoods.Go.PanelLayouts
{
	/// <summary>
	/// An element of a graduated panel that is drawn repeatedly along the main element, as tick marks or labels.
	/// </summary>
	/// <remarks>
	/// <see cref="Shape"/> and <see cref="TextBlock"/> implement this interface.
	/// </remarks>
	public interface IGraduatedObject
	{
		/// <summary>Gets whether the element is drawn at all.</summary>
		bool Visible { get; }
		/// <summary>Gets how many tick units lie between two drawings of the element.</summary>
		int Interval { get; }
		/// <summary>Gets a predicate telling, for a value along the scale and the element, whether to skip drawing it there.</summary>
		Func<double, GraphObject, bool> GraduatedSkip { get; }
	}
}
