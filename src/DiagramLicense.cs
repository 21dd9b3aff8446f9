// This class is a stand-in. It holds no key and checks none: it only records that no valid
// licence was found, and it always records that, whatever key has been set.

namespace Northwoods.Go
{
	/// <summary>
	/// The result of looking for a licence, kept in the static <c>Diagram._CurrentResult</c>.
	/// </summary>
	/// <remarks>
	/// This is a stand-in: it never finds a valid licence, so <see cref="IsValid"/> is always false.
	/// </remarks>
	internal class DiagramLicense
	{
		/// <summary>
		/// Records the result for the diagram whose construction asked for it.
		/// </summary>
		/// <param name="diagram">the diagram being constructed</param>
		internal DiagramLicense(Diagram diagram)
		{
			Diagram = diagram;
			IsValid = false;
		}

		/// <summary>
		/// Gets the diagram whose construction asked for this result.
		/// </summary>
		internal Diagram Diagram { get; }

		/// <summary>
		/// Gets whether a valid licence was found; always false.
		/// </summary>
		internal bool IsValid { get; }
	}
}
