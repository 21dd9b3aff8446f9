using System;

namespace Northwoods.Go
{
	/// <summary>
	/// The bits of <see cref="GraphObject._Flags"/> that only <see cref="Panel"/>s use.
	/// </summary>
	/// <remarks>
	/// Bits 0 to 14 are the <see cref="Flags"/> of every GraphObject, and bits 20 to 23 are taken by
	/// <see cref="TextBlock"/> and <see cref="Shape"/>, so the panel bits start at bit 24.
	/// </remarks>
	[Flags]
	internal enum PanelFlags
	{
		None = 0,
		EnabledElement = 1 << 24,
		Atomic = 1 << 25,
		Clipping = 1 << 26,
		NamedPorts = 1 << 27,
		Opposite = 1 << 28,
		UplevelBindings = 1 << 29
	}

	/// <summary>
	/// The bit set held in <see cref="GraphObject._Flags"/>.
	/// </summary>
	/// <remarks>
	/// It converts implicitly from <see cref="Flags"/>, <see cref="PanelFlags"/> and plain int bits
	/// (the ones <see cref="TextBlock"/> and <see cref="Shape"/> use), and to int, so that each
	/// class can combine and test its own bits with the usual operators.
	/// </remarks>
	internal readonly struct GraphObjectFlags : IEquatable<GraphObjectFlags>
	{
		private readonly int _Bits;

		private GraphObjectFlags(int bits)
		{
			_Bits = bits;
		}

		public static implicit operator GraphObjectFlags(int bits) => new GraphObjectFlags(bits);
		public static implicit operator GraphObjectFlags(Flags bits) => new GraphObjectFlags((int)bits);
		public static implicit operator GraphObjectFlags(PanelFlags bits) => new GraphObjectFlags((int)bits);
		public static implicit operator int(GraphObjectFlags f) => f._Bits;

		public static GraphObjectFlags operator |(GraphObjectFlags a, GraphObjectFlags b) => new GraphObjectFlags(a._Bits | b._Bits);
		public static GraphObjectFlags operator &(GraphObjectFlags a, GraphObjectFlags b) => new GraphObjectFlags(a._Bits & b._Bits);
		public static GraphObjectFlags operator ^(GraphObjectFlags a, GraphObjectFlags b) => new GraphObjectFlags(a._Bits ^ b._Bits);
		public static GraphObjectFlags operator ~(GraphObjectFlags a) => new GraphObjectFlags(~a._Bits);
		public static bool operator ==(GraphObjectFlags a, GraphObjectFlags b) => a._Bits == b._Bits;
		public static bool operator !=(GraphObjectFlags a, GraphObjectFlags b) => a._Bits != b._Bits;

		public bool Equals(GraphObjectFlags other) => _Bits == other._Bits;
		public override bool Equals(object? obj) => obj is GraphObjectFlags f && f._Bits == _Bits;
		public override int GetHashCode() => _Bits;
		public override string ToString() => "0x" + _Bits.ToString("X");
	}

	/// <summary>
	/// The bits of <see cref="Part._PartFlags"/>, the same as the constants that <see cref="Part"/> declares.
	/// </summary>
	internal static class PartFlags
	{
		internal const int Copyable = Part._CopyableFlag;
		internal const int Deletable = Part._DeletableFlag;
		internal const int TextEditable = Part._TextEditableFlag;
		internal const int Groupable = Part._GroupableFlag;
		internal const int Movable = Part._MovableFlag;
		internal const int SelectionAdorned = Part._SelectionAdornedFlag;
		internal const int IsInDocumentBounds = Part._IsInDocumentBoundsFlag;
		internal const int IsLayoutPositioned = Part._IsLayoutPositionedFlag;
		internal const int Selectable = Part._SelectableFlag;
		internal const int Reshapable = Part._ReshapableFlag;
		internal const int Resizable = Part._ResizableFlag;
		internal const int Rotatable = Part._RotatableFlag;
		internal const int Selected = Part._SelectedFlag;
		internal const int Shadowed = Part._ShadowedFlag;
		internal const int InvalidAdornments = Part._InvalidAdornmentsFlag;
		internal const int InvalidPosition = Part._InvalidPositionFlag;
		internal const int NotifyLater = Part._NotifyLaterFlag;
		internal const int InView = Part._InViewFlag;
		internal const int IsAnimated = Part._IsAnimatedFlag;
		internal const int Highlighted = Part._HighlightedFlag;
		internal const int CommonParent = Part._CommonParentFlag;
		internal const int PartRaisesChanged = Part._PartRaisesChangedFlag;
	}

	/// <summary>
	/// The bits of <see cref="Node._NodeFlags"/>.
	/// </summary>
	/// <remarks>
	/// The first five agree with the private constants of <see cref="Node"/>;
	/// the others are used by <see cref="Group"/> and take the bits above them.
	/// </remarks>
	internal static class NodeFlags
	{
		internal const int IsTreeExpanded = 1;
		internal const int WasTreeExpanded = 2;
		internal const int IsTreeLeaf = 4;
		internal const int Avoidable = 8;
		internal const int HasNamedPorts = 16;
		internal const int IsSubGraphExpanded = 1 << 5;
		internal const int WasSubGraphExpanded = 1 << 6;
		internal const int ComputesBoundsAfterDrag = 1 << 7;
		internal const int ComputesBoundsIncludingLinks = 1 << 8;
		internal const int ComputesBoundsIncludingLocation = 1 << 9;
		internal const int HandlesDragDropForMembers = 1 << 10;
		internal const int Ungroupable = 1 << 11;
		internal const int HasInvalidatedConnectedRoutes = 1 << 12;
		internal const int NeedsLocation = 1 << 13;
	}
}
