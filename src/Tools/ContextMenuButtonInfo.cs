namespace Northwoods.Go.Tools
{
	/// <summary>
	/// This internal class describes one of the default commands offered by the <see cref="ContextMenuTool"/>.
	/// </summary>
	internal class ContextMenuButtonInfo
	{
		/// <summary>
		/// The label shown for the command.
		/// </summary>
		public System.String Text;
		public System.Action<Diagram> Command;
		/// <summary>
		/// Null means no visibility test was given.
		/// </summary>
		public System.Predicate<Diagram> Visible;

		public ContextMenuButtonInfo(System.String text, System.Action<Diagram> command, System.Predicate<Diagram> visible = null)
		{
			this.Text = text;
			this.Command = command;
			this.Visible = visible;
		}
	}
}
