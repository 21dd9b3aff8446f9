using System;

namespace Northwoods.Go
{
	/// <summary>
	/// This attribute is used to indicate public members that should not appear in the documentation.
	/// </summary>
	[Undocumented]
	[AttributeUsage(AttributeTargets.All)]
	public class UndocumentedAttribute : Attribute
	{
		/// <summary>
		/// Constructs an UndocumentedAttribute
		/// </summary>
		[Undocumented]
		public UndocumentedAttribute() : base() { }
	}

	/// <summary>
	/// This attribute marks public members that are undocumented while under review; the argument names the review status.
	/// </summary>
	[Undocumented]
	[AttributeUsage(AttributeTargets.All)]
	public class Undocumented1Attribute : Attribute
	{
		/// <summary>
		/// Constructs an Undocumented1Attribute with the review status
		/// </summary>
		[Undocumented]
		public Undocumented1Attribute(string status) : base() { }
	}
}
