using System;

namespace Northwoods.Go
{
	/// <summary>
	/// The predefined arrowheads, which <see cref="Shape.ToArrow"/> and <see cref="Shape.FromArrow"/> name.
	/// </summary>
	/// <remarks>
	/// Each arrowhead is a path string in <see cref="Geo.ArrowheadGeometryStrings"/>, parsed by <see cref="Geometry.Parse"/>
	/// when a shape first uses it.
	/// An arrowhead points toward increasing X, with its tip at the middle of its right side,
	/// because a "to" arrowhead is aligned by its right side with the end of the link and turned along the last segment.
	/// </remarks>
	internal static class Arrowheads
	{
		/// <summary>
		/// Define the predefined arrowheads; called once, from Shape's constructor.
		/// </summary>
		public static void Init()
		{
			// a filled triangle with a notch at its back
			Geo.DefineArrowheadSimple("Standard", "F M0 0 L8 4 L0 8 L2 4 Z");
			// the outline of a triangle, open at its back
			Geo.DefineArrowheadSimple("OpenTriangle", "M0 0 L8 4 L0 8");
		}
	}
}
