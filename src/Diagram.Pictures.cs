using System.Collections.Generic;

namespace Northwoods.Go
{
	/// <summary>
	/// The registry of the <see cref="Picture"/>s shown in this diagram, used to redraw and
	/// remeasure them once their shared images have loaded.
	/// </summary>
	public partial class Diagram
	{
		#region Pictures

		/// <summary>
		/// Registers a Picture of this diagram under the source of its image, so that the
		/// picture is remeasured and its diagram redrawn when the image finishes loading.
		/// </summary>
		/// <remarks>
		/// Other kinds of GraphObject are ignored; panels are walked by the callers.
		/// </remarks>
		internal void RememberPicture(GraphObject obj)
		{
			if (obj is not Picture pic) return;
			var img = pic.Element;
			// A picture without an image has nothing to wait for; it is registered when its
			// Element is set.
			if (img == null) return;
			var src = img.Src;
			if (!_PicturesMap.TryGetValue(src, out var list))
			{
				list = new List<Picture>();
				_PicturesMap[src] = list;
			}
			if (!list.Contains(pic)) list.Add(pic);
			// Picture.ImageLoaded and ImageError notify the diagrams of an image still loading,
			// once, and then clear the set.
			if (!img.IsComplete)
			{
				img._Diagrams ??= new HashSet<Diagram>();
				img._Diagrams.Add(this);
			}
		}

		/// <summary>
		/// Removes a Picture from this diagram's registry; other kinds of GraphObject are ignored.
		/// </summary>
		internal void ForgetPicture(GraphObject obj)
		{
			if (obj is not Picture pic) return;
			var img = pic.Element;
			if (img == null) return;
			var src = img.Src;
			if (!_PicturesMap.TryGetValue(src, out var list)) return;
			list.Remove(pic);
			if (list.Count == 0)
			{
				// No picture of this diagram shows the image any more, so its load need not
				// notify this diagram.
				_PicturesMap.Remove(src);
				img._Diagrams?.Remove(this);
			}
		}

		#endregion
	}
}
