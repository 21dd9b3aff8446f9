/*
 * Holds an immutable set of scroll sizes, client sizes and offsets for the diagram, fixed once its
 * object initializer runs.
 */
namespace Northwoods.Go
{
	/// <summary>
	/// Scrolling information for the diagram.
	/// </summary>
	internal readonly struct ScrollInfo
	{
		public double Width { get; init; }
		public double Height { get; init; }
		public double ClientWidth { get; init; }
		public double ClientHeight { get; init; }
		public double Left { get; init; }
		public double Top { get; init; }
		public double CanvasLeft { get; init; }
	}
}
