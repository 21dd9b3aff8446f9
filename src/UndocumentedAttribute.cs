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
}
