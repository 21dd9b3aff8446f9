using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
	/// <summary>
	/// This class holds extension methods, which serve no function for this library in .NET/JS, but which 
	/// we need at least temporarily when porting diagram.js to C#.
	/// </summary>
	[Undocumented]
	public static class ExtensionMethods
	{

		/// <summary>
		/// Whether the value equals the default value of its type.
		/// </summary>
		/// <typeparam name="T">The type of value.</typeparam>
		public static bool IsDefault<T>(this T value) =>
			EqualityComparer<T>.Default.Equals(value, default);

		// override List.RemoveRange for Ienumerable types
		public static void RemoveRange<T>(this IList<T> list, int index, int count)
		{
			// A real List removes the block in one shift; other lists fall back to repeated
			// RemoveAt.
			if (list is List<T> list2)
			{
				list2.RemoveRange(index, count);
				return;
			}
			// Each removal shifts later items down, so the same index is removed count times;
			// removing 2 at index 1 from [a,b,c,d] leaves [a,d].
			for (int i = 0; i < count; i++) list.RemoveAt(index);
		}
		/// <summary>
		/// A null source yields a null comparison, which compares as false rather than throwing.
		/// </summary>
		public static bool Contains(this string source, string value, StringComparison comparison) =>
			source?.IndexOf(value, comparison) >= 0;
	}
}
