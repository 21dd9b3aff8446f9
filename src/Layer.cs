using System;
using System.Collections.Generic;
using System.Text;
using Northwoods.Go.Models;

namespace Northwoods.Go
{
	/// <summary>
	/// A Layer is an ordered collection of <see cref="Part"/>s within a <see cref="Diagram"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Every Part in a Diagram belongs to exactly one Layer, chosen by <see cref="Part.LayerName"/>.
	/// The Diagram draws its layers in order, so Parts in later layers appear in front of Parts
	/// in earlier layers. Within a layer, Parts are kept in z-order: by <see cref="Part.ZOrder"/>
	/// (NaN counts as 0), then by the order in which they were added, except that a
	/// <see cref="Group"/> always stays behind its member Parts that have the same z-order.
	/// </para>
	/// <para>
	/// A Diagram starts with these layers, from back to front:
	/// "Grid", "ViewportBackground", "Background", "" (the default layer), "Foreground",
	/// "ViewportForeground", "Adornment" and "Tool".
	/// </para>
	/// <para>
	/// A layer may disable user actions on all of its Parts through its Allow... properties,
	/// may be hidden (<see cref="Visible"/>) or made not hit-testable (<see cref="Pickable"/>).
	/// Parts in a temporary layer (<see cref="IsTemporary"/>) are not recorded by the UndoManager,
	/// are not laid out, and are not found by the Diagram's FindPart... methods.
	/// </para>
	/// </remarks>
	public class Layer
	{
		#region Fields

		private string _Name = "";
		private Diagram _Diagram;
		private bool _Visible = true;
		private bool _Pickable = true;
		private bool _IsTemporary = false;
		private bool _IsInDocumentBounds = true;
		private bool _IsViewportAligned = false;
		private bool _AllowCopy = true;
		private bool _AllowDelete = true;
		private bool _AllowGroup = true;
		private bool _AllowLink = true;
		private bool _AllowMove = true;
		private bool _AllowRelink = true;
		private bool _AllowReshape = true;
		private bool _AllowResize = true;
		private bool _AllowRotate = true;
		private bool _AllowSelect = true;
		private bool _AllowTextEdit = true;
		private bool _AllowUngroup = true;

		/// <summary>
		/// The Parts of this layer, in z-order: the first is drawn first, behind all the others.
		/// </summary>
		internal List<Part> _Parts = new List<Part>();

		/// <summary>
		/// The Links of this layer in z-order, built on demand by <see cref="GetOrthoLinksArray"/>;
		/// null when the membership or order of the Parts has changed since.
		/// </summary>
		private List<Part> _LinksCache;

		#endregion

		/// <summary>
		/// Constructs an empty Layer that is not yet in any <see cref="Diagram"/>.
		/// </summary>
		/// <remarks>
		/// Give it a unique <see cref="Name"/> and add it with <see cref="Diagram.AddLayer"/>,
		/// <see cref="Diagram.AddLayerBefore"/> or <see cref="Diagram.AddLayerAfter"/>.
		/// </remarks>
		public Layer()
		{
		}

		#region Properties

		/// <summary>
		/// Gets or sets the name of this layer, which must be unique within its <see cref="Diagram"/>.
		/// </summary>
		/// <remarks>
		/// The default value is the empty string, the name of a Diagram's default layer.
		/// Renaming a layer in a Diagram also renames the <see cref="Part.LayerName"/>
		/// of those of its Parts that named it.
		/// </remarks>
		public string Name
		{
			get { return _Name; }
			set
			{
				if (value == null) value = "";
				var old = _Name;
				if (old == value) return;
				var diagram = _Diagram;
				if (diagram != null)
				{
					foreach (var layer in diagram.Layers)
					{
						if (layer != this && layer.Name == value)
						{
							Trace.Error("Layer.Name \"" + value + "\" is already present in this Diagram");
							return;
						}
					}
				}
				_Name = value;
				// Parts that asked for this layer by its old name keep asking for it by the new one.
				if (diagram != null)
				{
					foreach (var part in _Parts)
					{
						if (part._LayerName == old) part._LayerName = value;
					}
				}
				RaiseChanged("Name", old, value);
			}
		}

		/// <summary>
		/// Gets the <see cref="Diagram"/> that this layer is in, or null if it has not been added to one.
		/// </summary>
		public Diagram Diagram
		{
			get { return _Diagram; }
			internal set { _Diagram = value; }
		}

		/// <summary>
		/// Gets or sets whether the Parts of this layer are drawn and can be found by hit-testing.
		/// </summary>
		/// <remarks>
		/// The default value is true.
		/// A hidden layer's Parts are not visible (<see cref="Part.IsVisible"/>), so they are not
		/// laid out and do not count toward the <see cref="Diagram.DocumentBounds"/>.
		/// </remarks>
		public bool Visible
		{
			get { return _Visible; }
			set
			{
				var old = _Visible;
				if (old == value) return;
				_Visible = value;
				var diagram = _Diagram;
				if (diagram != null)
				{
					// Each part that is visible by itself changes visibility with the layer, so
					// layouts, adornments and containing groups are told as for Part.Visible.
					// A snapshot is used because hiding parts removes their adornments, which may
					// be Parts of this very layer.
					foreach (var part in _Parts.ToArray())
					{
						if (part.Layer == this && part.Visible) part.MadeVisible(value);
					}
					diagram.InvalidateDocumentBounds();
					diagram.InvalidateDraw();
				}
				RaiseChanged("Visible", old, value);
			}
		}

		/// <summary>
		/// Gets or sets whether the Parts of this layer can be found by the Diagram's
		/// FindElementAt... and FindPart... methods, and thus by mouse and touch input.
		/// </summary>
		/// <remarks>
		/// The default value is true. The standard "Grid" layer is not pickable.
		/// </remarks>
		public bool Pickable
		{
			get { return _Pickable; }
			set
			{
				var old = _Pickable;
				if (old == value) return;
				_Pickable = value;
				RaiseChanged("Pickable", old, value);
			}
		}

		/// <summary>
		/// Gets or sets whether this layer holds temporary Parts, such as Adornments and the
		/// Parts that tools show while they run.
		/// </summary>
		/// <remarks>
		/// The default value is false.
		/// Changes to Parts in temporary layers are not recorded by the UndoManager;
		/// such Parts are not laid out, do not count toward the document bounds, and are
		/// skipped by the Diagram's FindPart... methods and, unless asked for, by image export.
		/// </remarks>
		public bool IsTemporary
		{
			get { return _IsTemporary; }
			set
			{
				var old = _IsTemporary;
				if (old == value) return;
				_IsTemporary = value;
				_Diagram?.InvalidateDocumentBounds();
				RaiseChanged("IsTemporary", old, value);
			}
		}

		/// <summary>
		/// Gets or sets whether the Parts of this layer count toward the Diagram's
		/// <see cref="Diagram.DocumentBounds"/>.
		/// </summary>
		/// <remarks>
		/// The default value is true.
		/// </remarks>
		public bool IsInDocumentBounds
		{
			get { return _IsInDocumentBounds; }
			set
			{
				var old = _IsInDocumentBounds;
				if (old == value) return;
				_IsInDocumentBounds = value;
				_Diagram?.InvalidateDocumentBounds();
				RaiseChanged("IsInDocumentBounds", old, value);
			}
		}

		/// <summary>
		/// Gets or sets whether the Parts of this layer stay fixed in the viewport
		/// instead of scrolling and zooming with the document.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The default value is false. The standard "ViewportBackground" and "ViewportForeground"
		/// layers are viewport aligned.
		/// </para>
		/// <para>
		/// Each Part of such a layer whose <see cref="GraphObject.Alignment"/> is a real Spot is
		/// kept at that spot of the viewport: the Part's <see cref="GraphObject.AlignmentFocus"/>
		/// spot (or, if that is not a real Spot, the same spot as the Alignment) is placed there,
		/// with any spot offsets in view units, and the Part's <see cref="GraphObject.Scale"/>
		/// is kept at the inverse of the Diagram's scale, so that the Part keeps its size on the
		/// screen. Parts with the default Alignment are left where they are.
		/// </para>
		/// </remarks>
		public bool IsViewportAligned
		{
			get { return _IsViewportAligned; }
			set
			{
				var old = _IsViewportAligned;
				if (old == value) return;
				_IsViewportAligned = value;
				if (value) NotifyParts();
				_Diagram?.InvalidateDraw();
				RaiseChanged("IsViewportAligned", old, value);
			}
		}

		/// <summary>
		/// Gets or sets whether the user may copy the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowCopy
		{
			get { return _AllowCopy; }
			set { var old = _AllowCopy; if (old != value) { _AllowCopy = value; RaiseChanged("AllowCopy", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may delete the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowDelete
		{
			get { return _AllowDelete; }
			set { var old = _AllowDelete; if (old != value) { _AllowDelete = value; RaiseChanged("AllowDelete", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may group the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowGroup
		{
			get { return _AllowGroup; }
			set { var old = _AllowGroup; if (old != value) { _AllowGroup = value; RaiseChanged("AllowGroup", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may draw new Links from or to the Nodes of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowLink
		{
			get { return _AllowLink; }
			set { var old = _AllowLink; if (old != value) { _AllowLink = value; RaiseChanged("AllowLink", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may move the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowMove
		{
			get { return _AllowMove; }
			set { var old = _AllowMove; if (old != value) { _AllowMove = value; RaiseChanged("AllowMove", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may reconnect the Links of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowRelink
		{
			get { return _AllowRelink; }
			set { var old = _AllowRelink; if (old != value) { _AllowRelink = value; RaiseChanged("AllowRelink", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may reshape the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowReshape
		{
			get { return _AllowReshape; }
			set { var old = _AllowReshape; if (old != value) { _AllowReshape = value; RaiseChanged("AllowReshape", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may resize the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowResize
		{
			get { return _AllowResize; }
			set { var old = _AllowResize; if (old != value) { _AllowResize = value; RaiseChanged("AllowResize", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may rotate the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowRotate
		{
			get { return _AllowRotate; }
			set { var old = _AllowRotate; if (old != value) { _AllowRotate = value; RaiseChanged("AllowRotate", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may select the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true. The standard "Grid" layer does not allow selection.</remarks>
		public bool AllowSelect
		{
			get { return _AllowSelect; }
			set { var old = _AllowSelect; if (old != value) { _AllowSelect = value; RaiseChanged("AllowSelect", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may edit the text of the Parts of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowTextEdit
		{
			get { return _AllowTextEdit; }
			set { var old = _AllowTextEdit; if (old != value) { _AllowTextEdit = value; RaiseChanged("AllowTextEdit", old, value); } }
		}

		/// <summary>
		/// Gets or sets whether the user may ungroup the Groups of this layer.
		/// </summary>
		/// <remarks>The default value is true.</remarks>
		public bool AllowUngroup
		{
			get { return _AllowUngroup; }
			set { var old = _AllowUngroup; if (old != value) { _AllowUngroup = value; RaiseChanged("AllowUngroup", old, value); } }
		}

		/// <summary>
		/// Gets the Parts of this layer, in z-order, back to front.
		/// </summary>
		/// <remarks>
		/// Do not modify the layer while enumerating this collection:
		/// to move a Part to another layer set its <see cref="Part.LayerName"/>,
		/// and use <see cref="Diagram.Add"/> and <see cref="Diagram.Remove"/> to add or remove Parts.
		/// </remarks>
		public IEnumerable<Part> Parts
		{
			get { return _Parts; }
		}

		/// <summary>
		/// Records a property change with the Diagram, so that it can be undone, if this layer
		/// is in a Diagram that has a model.
		/// </summary>
		private void RaiseChanged(string propertyname, object oldval, object newval)
		{
			var diagram = _Diagram;
			if (diagram == null || diagram.Model == null) return;
			diagram.RaiseChangedEvent(Models.ChangeType.Property, propertyname, this, oldval, newval);
		}

		#endregion

		#region Membership and z-order

		/// <summary>
		/// Adds a Part to this layer, at the given index if the z-order allows, else at the
		/// nearest index that keeps the z-order.
		/// </summary>
		/// <param name="index">the desired index; a negative or too large index means the end, in front of all the others</param>
		/// <param name="part">the Part, which must not be in this layer already</param>
		/// <param name="samediagram">
		/// true when the Part stays in the same Diagram, only moving between its layers,
		/// so that it need not be registered again with the Diagram
		/// </param>
		/// <returns>the index at which the Part was inserted, or -1 if it was not added</returns>
		internal int InternalAdd(int index, Part part, bool samediagram)
		{
			if (part == null) return -1;
			var oldlayer = part.Layer;
			if (oldlayer == this) return -1;
			var diagram = _Diagram;
			if (oldlayer != null)
			{
				// A Part is in only one layer at a time. If its old layer is in the same Diagram,
				// it stays registered with that Diagram.
				var keep = oldlayer.Diagram == diagram;
				oldlayer.InternalRemove(-1, part, keep);
				if (keep) samediagram = true;
			}
			var parts = _Parts;
			var count = parts.Count;
			if (index < 0 || index > count) index = count;
			index = FindZOrderIndex(index, part, -1, out var conflict);
			parts.Insert(index, part);
			part.SetLayer(this);
			part.InternalAddProtected(samediagram);
			if (conflict)
			{
				SortAll();
				index = parts.IndexOf(part);
			}
			else
			{
				Renumber(index);
			}
			_LinksCache = null;
			if (diagram != null)
			{
				if (!samediagram)
				{
					diagram.InternalAdd(part);
				}
				else
				{
					// Moved from another layer of the same Diagram: only what the layer itself
					// affects changes, which is the drawing order and the document bounds.
					diagram.InvalidateDocumentBounds();
					diagram.InvalidateDraw();
				}
				if (_IsViewportAligned) AlignPart(part, diagram);
			}
			return index;
		}

		/// <summary>
		/// Removes a Part from this layer.
		/// </summary>
		/// <param name="index">the index of the Part if known, else -1</param>
		/// <param name="part">the Part</param>
		/// <param name="samediagram">
		/// true when the Part stays in the same Diagram, only moving to another of its layers,
		/// so that it should not be unregistered from the Diagram
		/// </param>
		/// <returns>the index at which the Part was, or -1 if it was not in this layer</returns>
		internal int InternalRemove(int index, Part part, bool samediagram)
		{
			if (part == null) return -1;
			var parts = _Parts;
			if (index < 0 || index >= parts.Count || parts[index] != part) index = parts.IndexOf(part);
			if (index < 0) return -1;
			var diagram = _Diagram;
			// The Diagram is told first, while the Part still knows its layer and Diagram,
			// so that it can invalidate the area the Part covered and drop its adornments.
			if (diagram != null && !samediagram) diagram.InternalRemove(part);
			// The Diagram's removal may have changed this layer (adornments live in a layer too),
			// so the index is checked again.
			if (index >= parts.Count || parts[index] != part) index = parts.IndexOf(part);
			if (index < 0) return -1;
			parts.RemoveAt(index);
			part.InternalRemoveProtected(samediagram);
			if (part.Layer == this) part.SetLayer(null);
			part._LayerIndex = -1;
			Renumber(index);
			_LinksCache = null;
			if (diagram != null && samediagram)
			{
				diagram.InvalidateDocumentBounds();
				diagram.InvalidateDraw();
			}
			return index;
		}

		/// <summary>
		/// Moves a Part within this layer to where its z-order puts it, for instance after its
		/// <see cref="Part.ZOrder"/> changed, or, for a Group, after it got a new member.
		/// </summary>
		/// <param name="index">the current index of the Part if known, else -1</param>
		/// <param name="part">a Part of this layer</param>
		internal void SortZOrderIndividual(int index, Part part)
		{
			if (part == null || part.Layer != this) return;
			var parts = _Parts;
			if (index < 0 || index >= parts.Count || parts[index] != part) index = parts.IndexOf(part);
			if (index < 0) return;
			// The Part keeps its place among the Parts it may be drawn before or after,
			// and only moves as far as needed.
			var newindex = FindZOrderIndex(index, part, index, out var conflict);
			if (conflict || newindex != index) Move(index, newindex, part, conflict);
			// A Group sorted here usually has a new member. Then its containing Groups, up the
			// chain, got new members too, which they must stay behind if of the same key.
			if (part is Group grp)
			{
				var visited = new HashSet<Group>();
				var g = part.ContainingGroup;
				for (var depth = 0; g != null && depth < 1000; depth++)
				{
					if (g.Layer == this)
					{
						var gi = IndexWithout(g, -1);
						var zg = ZKey(g);
						var min = ZKey(part) == zg ? IndexWithout(part, -1) : int.MaxValue;
						visited.Clear();
						min = MinMemberIndex(grp, null, zg, -1, min, visited);
						if (gi >= 0 && min < gi)
						{
							var gnew = FindZOrderIndex(gi, g, gi, out var gconflict);
							if (gconflict || gnew != gi) Move(gi, gnew, g, gconflict);
						}
					}
					g = g.ContainingGroup;
				}
			}
		}

		/// <summary>
		/// Moves a Part from one index to another, as found by <see cref="FindZOrderIndex"/>,
		/// sorting the whole layer if that found no index satisfying all constraints.
		/// </summary>
		private void Move(int index, int newindex, Part part, bool conflict)
		{
			var parts = _Parts;
			parts.RemoveAt(index);
			parts.Insert(newindex, part);
			if (conflict)
			{
				SortAll();
				newindex = parts.IndexOf(part);
			}
			else
			{
				Renumber(Math.Min(index, newindex));
			}
			if (conflict || newindex != index)
			{
				_LinksCache = null;
				_Diagram?.InvalidateDraw();
			}
		}

		/// <summary>
		/// Removes all Parts from this layer without telling the Diagram:
		/// the Diagram calls this while it clears all of its Parts itself.
		/// </summary>
		internal void Clear()
		{
			var parts = _Parts;
			for (var i = 0; i < parts.Count; i++)
			{
				var part = parts[i];
				if (part.Layer == this) part.SetLayer(null);
				part._LayerIndex = -1;
			}
			parts.Clear();
			_LinksCache = null;
		}

		/// <summary>
		/// Gets the Links of this layer, in z-order, for computing where orthogonal Links
		/// jump over each other.
		/// </summary>
		/// <remarks>
		/// The result includes every Link of the layer: callers check each Link's routing and
		/// curve themselves, and rely on finding a given Link of this layer in the list.
		/// The list is shared and must not be modified.
		/// </remarks>
		internal List<Part> GetOrthoLinksArray()
		{
			var cache = _LinksCache;
			if (cache == null)
			{
				cache = new List<Part>();
				foreach (var part in _Parts)
				{
					if (part is Link) cache.Add(part);
				}
				_LinksCache = cache;
			}
			return cache;
		}

		/// <summary>
		/// The primary z-order key of a Part: its ZOrder, with NaN counting as 0.
		/// </summary>
		private static double ZKey(Part part)
		{
			var z = part.ZOrder;
			return double.IsNaN(z) ? 0 : z;
		}

		/// <summary>
		/// Finds the index, as close as possible to <paramref name="desired"/>, at which the given
		/// Part may be in the list: after every Part with a lower z-order key and after its
		/// containing Groups of the same key, and before every Part with a higher key and before
		/// its members of the same key.
		/// </summary>
		/// <remarks>
		/// The Parts are kept sorted by key and their <see cref="Part._LayerIndex"/> up to date,
		/// so this takes a binary search and a look at the Part's containing Groups and members,
		/// not a scan of the whole layer.
		/// </remarks>
		/// <param name="desired">the wanted index, in the list without the Part</param>
		/// <param name="part">the Part</param>
		/// <param name="self">the index of the Part if it is in the list, else -1; indexes are given and returned as if it were not</param>
		/// <param name="conflict">set to true if no index satisfies all of these, in which case the whole layer needs sorting</param>
		private int FindZOrderIndex(int desired, Part part, int self, out bool conflict)
		{
			conflict = false;
			var parts = _Parts;
			var n = parts.Count - (self >= 0 ? 1 : 0);
			if (desired < 0 || desired > n) desired = n;
			var z = ZKey(part);
			// Common fast case: appending a non-Group whose key is not below the last Part's key:
			// no Part needs to be in front of it, and its containing Groups are all behind it.
			if (self < 0 && desired == n && !(part is Group) && (n == 0 || ZKey(parts[n - 1]) <= z)) return n;
			// the Parts with a lower key come first, those with a higher key last
			var lo = SearchKey(z, self, n, false);  // the Part must be at this index or later
			var hi = SearchKey(z, self, n, true);  // the Part must be at this index or earlier
			// containing Groups of the same key are behind the Part
			var g = part.ContainingGroup;
			for (var depth = 0; g != null && depth < 1000; depth++)
			{
				if (g != part && g.Layer == this && ZKey(g) == z)
				{
					var gi = IndexWithout(g, self);
					if (gi >= 0 && gi + 1 > lo) lo = gi + 1;
				}
				g = g.ContainingGroup;
			}
			// members of the same key, also of nested Groups, are in front of a Group
			if (part is Group grp)
			{
				var visited = new HashSet<Group>();
				hi = MinMemberIndex(grp, part, z, self, hi, visited);
			}
			if (lo > hi)
			{
				conflict = true;
				return hi;
			}
			if (desired < lo) return lo;
			if (desired > hi) return hi;
			return desired;
		}

		/// <summary>
		/// Binary search in the key-sorted list, not counting the Part at index
		/// <paramref name="self"/>: the first index whose key is at least (or, with
		/// <paramref name="after"/>, greater than) the given key.
		/// </summary>
		private int SearchKey(double z, int self, int n, bool after)
		{
			var parts = _Parts;
			var a = 0;
			var b = n;
			while (a < b)
			{
				var m = (a + b) >> 1;
				var qz = ZKey(parts[self >= 0 && m >= self ? m + 1 : m]);
				if (after ? qz <= z : qz < z) a = m + 1;
				else b = m;
			}
			return a;
		}

		/// <summary>
		/// The index of a Part of this layer in the list without the Part at index
		/// <paramref name="self"/>, or -1 if it is that Part or not in the list.
		/// </summary>
		private int IndexWithout(Part q, int self)
		{
			var parts = _Parts;
			var li = (int)q._LayerIndex;
			// _LayerIndex is kept up to date; the check guards against any stale value
			if (li < 0 || li >= parts.Count || parts[li] != q) li = parts.IndexOf(q);
			if (li < 0 || li == self) return -1;
			return self >= 0 && li > self ? li - 1 : li;
		}

		/// <summary>
		/// Lowers <paramref name="hi"/> to the index of the first member of the Group (or of its
		/// nested Groups) in this layer that has the given key.
		/// </summary>
		private int MinMemberIndex(Group grp, Part part, double z, int self, int hi, HashSet<Group> visited)
		{
			if (!visited.Add(grp)) return hi;
			foreach (var m in grp.MemberParts)
			{
				if (m == part) continue;
				if (m.Layer == this && ZKey(m) == z)
				{
					var mi = IndexWithout(m, self);
					if (mi >= 0 && mi < hi) hi = mi;
				}
				if (m is Group mg) hi = MinMemberIndex(mg, part, z, self, hi, visited);
			}
			return hi;
		}

		/// <summary>
		/// Sorts the whole layer: stably by z-order key, and within each run of equal keys
		/// moving each Group just in front of (behind, in drawing) its first member.
		/// </summary>
		private void SortAll()
		{
			var parts = _Parts;
			var count = parts.Count;
			var order = new List<(Part part, int idx)>(count);
			for (var i = 0; i < count; i++) order.Add((parts[i], i));
			order.Sort((a, b) =>
			{
				var c = ZKey(a.part).CompareTo(ZKey(b.part));
				return c != 0 ? c : a.idx.CompareTo(b.idx);
			});
			var result = new List<Part>(count);
			var emitted = new HashSet<Part>();
			var start = 0;
			while (start < count)
			{
				var key = ZKey(order[start].part);
				var end = start;
				while (end < count && ZKey(order[end].part) == key) end++;
				var run = new HashSet<Part>();
				for (var i = start; i < end; i++) run.Add(order[i].part);
				for (var i = start; i < end; i++) Emit(order[i].part, run, emitted, result);
				start = end;
			}
			parts.Clear();
			parts.AddRange(result);
			Renumber(0);
			_LinksCache = null;
		}

		/// <summary>
		/// Adds a Part to the sorted result, after first adding its containing Groups of the same
		/// run that are not yet added, outermost first.
		/// </summary>
		private static void Emit(Part part, HashSet<Part> run, HashSet<Part> emitted, List<Part> result)
		{
			if (emitted.Contains(part)) return;
			var containers = new List<Part>();
			var g = part.ContainingGroup;
			for (var depth = 0; g != null && depth < 1000; depth++)
			{
				if (run.Contains(g) && !emitted.Contains(g)) containers.Add(g);
				g = g.ContainingGroup;
			}
			for (var i = containers.Count - 1; i >= 0; i--)
			{
				var c = containers[i];
				if (emitted.Add(c)) result.Add(c);
			}
			if (emitted.Add(part)) result.Add(part);
		}

		/// <summary>
		/// Updates <see cref="Part._LayerIndex"/> of the Parts from the given index on.
		/// </summary>
		private void Renumber(int from)
		{
			var parts = _Parts;
			for (var i = Math.Max(from, 0); i < parts.Count; i++)
			{
				parts[i]._LayerIndex = i;
			}
		}

		#endregion

		#region Viewport

		/// <summary>
		/// Updates whether each Part is in the given viewport, or near it.
		/// </summary>
		/// <remarks>
		/// A Part coming into view gets its adornments updated, and one staying in view gets any
		/// invalidated ones validated; one going out of view only gets them marked invalid, so they
		/// are not rebuilt off screen.
		/// Viewport-aligned layers also align their Parts again, now that they are measured.
		/// </remarks>
		/// <param name="diagram">the Diagram being drawn</param>
		/// <param name="viewport">the area that will be drawn, in document coordinates</param>
		internal void SetInView(Diagram diagram, Rect viewport)
		{
			var parts = _Parts.ToArray();
			if (_IsViewportAligned && diagram == _Diagram)
			{
				foreach (var part in parts) AlignPart(part, diagram);
			}
			var real = viewport.IsReal();
			foreach (var part in parts)
			{
				if (part.Layer != this) continue;
				var b = part.ActualBounds;
				bool inview;
				if (!real || !b.IsReal())
				{
					inview = false;
				}
				else
				{
					var drawn = part.GetDrawnSize(b);
					// Like Part.NotifyDiagram, a part already in view stays so until it is
					// clearly outside, so it does not flip while it moves along the edge.
					inview = part.InView ? drawn.IntersectsRectPlus(viewport, 10) : drawn.Intersects(viewport);
				}
				if (inview == part.InView)
				{
					// adornments invalidated while in view, e.g. by a change of selection, are rebuilt here
					if (inview) part.ValidateAdornments();
					continue;
				}
				part.InView = inview;
				if (inview) part.UpdateAdornments();
				else part.InvalidateAdornments();
			}
		}

		/// <summary>
		/// Called by the Diagram after its viewport changed.
		/// A viewport-aligned layer moves and scales its aligned Parts to keep them in place
		/// on the screen; other layers need not do anything.
		/// </summary>
		internal void NotifyParts()
		{
			if (!_IsViewportAligned) return;
			var diagram = _Diagram;
			if (diagram == null) return;
			foreach (var part in _Parts.ToArray())
			{
				AlignPart(part, diagram);
			}
		}

		/// <summary>
		/// Places a Part of a viewport-aligned layer at the viewport spot given by its
		/// <see cref="GraphObject.Alignment"/>, at a scale that cancels the Diagram's scale.
		/// </summary>
		private void AlignPart(Part part, Diagram diagram)
		{
			if (part.Layer != this) return;
			var align = part.Alignment;
			if (align.IsNoSpot()) return;  // Default alignment: the Part stays where it is
			var vb = diagram.ViewportBounds;
			var scale = diagram.Scale;
			if (!vb.IsReal() || !(scale > 0) || double.IsInfinity(scale)) return;
			var focus = part.AlignmentFocus;
			if (focus.IsNoSpot()) focus = align;
			var inv = 1 / scale;
			// Positioning a Part in a temporary layer is not recorded anyway; for other layers
			// it is not a user change either, so it is kept out of the undo history.
			var skip = !_IsTemporary && diagram.Model != null;
			var oldskips = skip && diagram.SkipsUndoManager;
			if (skip) diagram.SkipsUndoManager = true;
			try
			{
				if (part.Scale != inv) part.Scale = inv;
				var nb = part.NaturalBounds;
				var w = nb.IsReal() ? nb.Width : 0;
				var h = nb.IsReal() ? nb.Height : 0;
				// Spot offsets are in view units, which are local units of the Part at this scale.
				var x = vb.X + (align.X * vb.Width) + (align.OffsetX * inv) - ((focus.X * w) + focus.OffsetX) * inv;
				var y = vb.Y + (align.Y * vb.Height) + (align.OffsetY * inv) - ((focus.Y * h) + focus.OffsetY) * inv;
				var pos = part.Position;
				if (!IsClose(pos.X, x) || !IsClose(pos.Y, y)) part.Position = new Point(x, y);
			}
			finally
			{
				if (skip) diagram.SkipsUndoManager = oldskips;
			}
		}

		private static bool IsClose(double a, double b)
		{
			if (double.IsNaN(a) || double.IsNaN(b)) return false;
			return Math.Abs(a - b) < 1e-6;
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Draws the Parts of this layer in z-order.
		/// </summary>
		/// <remarks>
		/// The drawing context must already be set up to draw in document coordinates.
		/// Nothing is drawn if the layer is not <see cref="Visible"/>, or if it is temporary and
		/// <paramref name="showTemporary"/> is false.
		/// </remarks>
		/// <param name="ctx">the drawing context</param>
		/// <param name="diagram">the Diagram being drawn, which may be an Overview drawing its own layers</param>
		/// <param name="showTemporary">whether to draw a temporary layer</param>
		internal void Draw(IDrawingContext ctx, Diagram diagram, bool showTemporary)
		{
			if (!_Visible) return;
			if (_IsTemporary && !showTemporary) return;
			var parts = _Parts;
			// Drawing may lead to changes of the list (e.g. a Picture finishing loading), so the
			// count is checked on every step instead of enumerating.
			for (var i = 0; i < parts.Count; i++)
			{
				var part = parts[i];
				// When drawing into another context (image export) the Parts do not cull themselves
				// against the screen viewport; the in-view flags computed for the exported area are
				// used instead.
				if (diagram._IsDrawingForeign && !part.InView) continue;
				part.Draw(ctx, diagram);
			}
		}

		/// <summary>
		/// Draws only those Parts of this layer that are in the given collection, in z-order.
		/// </summary>
		/// <remarks>
		/// Used when exporting an image of some Parts. The Diagram's background grid Part is
		/// drawn when it is in the collection even if its layer is temporary, since the caller
		/// only includes it when the grid was asked for.
		/// </remarks>
		/// <param name="ctx">the drawing context</param>
		/// <param name="diagram">the Diagram being drawn</param>
		/// <param name="parts">the Parts to draw; Parts of other layers are ignored</param>
		/// <param name="showTemporary">whether to draw Parts of a temporary layer</param>
		internal void DrawOnly(IDrawingContext ctx, Diagram diagram, HashSet<Part> parts, bool showTemporary)
		{
			if (!_Visible) return;
			if (parts == null || parts.Count == 0) return;
			Part gridpart = null;
			if (_IsTemporary && !showTemporary)
			{
				gridpart = diagram._Grid?.Part;
				if (gridpart == null || gridpart.Layer != this || !parts.Contains(gridpart)) return;
			}
			var list = _Parts;
			for (var i = 0; i < list.Count; i++)
			{
				var part = list[i];
				if (!parts.Contains(part)) continue;
				if (gridpart != null && part != gridpart) continue;
				part.Draw(ctx, diagram);
			}
		}

		/// <summary>
		/// Draws the Parts of this layer of an observed Diagram into an <see cref="Overview"/>.
		/// </summary>
		/// <remarks>
		/// Viewport-aligned layers are not drawn, as they belong to the observed Diagram's screen
		/// rather than to its document.
		/// </remarks>
		/// <param name="ctx">the Overview's drawing context, set up for document coordinates</param>
		/// <param name="viewport">the Overview's viewport, in document coordinates</param>
		/// <param name="overview">the Overview</param>
		/// <param name="drawTemporary">whether to draw temporary layers</param>
		/// <param name="drawGrid">whether to draw the observed Diagram's background grid</param>
		internal void DrawForOverview(IDrawingContext ctx, Rect viewport, Overview overview, bool drawTemporary, bool drawGrid)
		{
			if (!_Visible) return;
			if (_IsTemporary && !drawTemporary) return;
			if (_IsViewportAligned) return;
			var observed = _Diagram;
			var gridpart = observed?._Grid?.Part;
			var real = viewport.IsReal();
			var parts = _Parts;
			for (var i = 0; i < parts.Count; i++)
			{
				var part = parts[i];
				if (part == gridpart && !drawGrid) continue;
				if (real)
				{
					var b = part.ActualBounds;
					if (!b.IsReal() || !part.GetDrawnSize(b).Intersects(viewport)) continue;
				}
				part.Draw(ctx, overview);
			}
		}

		#endregion

		#region Hit testing

		/// <summary>
		/// Finds the front-most object of this layer at the given point that meets the
		/// navigator and predicate criteria.
		/// </summary>
		/// <remarks>
		/// Parts are searched from front to back. See <see cref="Diagram.FindElementAt{T}"/>.
		/// </remarks>
		/// <param name="p">a point in document coordinates</param>
		/// <param name="navig">an optional function mapping a found object to the object to return (or null)</param>
		/// <param name="pred">an optional predicate the returned object must satisfy</param>
		/// <returns>the found object, or null</returns>
		internal T FindElementAt<T>(Point p, Func<GraphObject, T> navig = null, Predicate<T> pred = null) where T : GraphObject
		{
			if (!_Pickable) return null;
			var parts = _Parts;
			for (var i = parts.Count - 1; i >= 0; i--)
			{
				if (i >= parts.Count) continue;
				var part = parts[i];
				if (!part.IsVisible()) continue;
				if (!part.ActualBounds.IsReal()) continue;
				// Panels search in their own coordinates.
				var ip = p.TransformInverted(part.Transform);
				var found = part.FindElementAt<T>(ip, navig, pred);
				if (found == null) continue;
				if (found == part)
				{
					// A hit on the Part's own background is returned by the Part without the
					// navigator and predicate, which are applied here, as a Panel does for the
					// panels it contains.
					var t = navig != null ? navig(part) : part as T;
					if (t != null && (pred == null || pred(t))) return t;
					continue;
				}
				return found;
			}
			return null;
		}

		/// <summary>
		/// Adds to a collection all objects of this layer at the given point that meet the
		/// navigator and predicate criteria.
		/// </summary>
		/// <remarks>
		/// Parts are searched from front to back. See <see cref="Diagram.FindElementsAt{T, S}"/>.
		/// </remarks>
		/// <param name="p">a point in document coordinates</param>
		/// <param name="navig">an optional function mapping each found object to the object to add (or null)</param>
		/// <param name="pred">an optional predicate the added objects must satisfy</param>
		/// <param name="coll">the collection to add to</param>
		/// <returns>the collection</returns>
		internal S FindElementsAt<T, S>(Point p, Func<GraphObject, T> navig, Predicate<T> pred, S coll)
			where T : GraphObject where S : class, ICollection<T>
		{
			if (coll == null) coll = new HashSet<T>() as S;
			if (!_Pickable || coll == null) return coll;
			var parts = _Parts;
			for (var i = parts.Count - 1; i >= 0; i--)
			{
				if (i >= parts.Count) continue;
				var part = parts[i];
				if (!part.IsVisible()) continue;
				if (!part.ActualBounds.IsReal()) continue;
				var ip = p.TransformInverted(part.Transform);
				// true means the point is on the Part's own background
				if (part.FindElementsAt<T>(ip, navig, pred, coll))
				{
					AddPart(part, navig, pred, coll);
				}
			}
			return coll;
		}

		/// <summary>
		/// Adds to a collection all objects of this layer within (or, with partial inclusion,
		/// intersecting) the given rectangle that meet the navigator and predicate criteria.
		/// </summary>
		/// <remarks>See <see cref="Diagram.FindElementsIn{T, S}"/>.</remarks>
		/// <param name="r">a rectangle in document coordinates</param>
		/// <param name="navig">an optional function mapping each found object to the object to add (or null)</param>
		/// <param name="pred">an optional predicate the added objects must satisfy</param>
		/// <param name="partialInclusion">true if an object only has to intersect the rectangle</param>
		/// <param name="coll">the collection to add to</param>
		/// <returns>the collection</returns>
		internal S FindElementsIn<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll)
			where T : GraphObject where S : class, ICollection<T>
		{
			return FindElementsIn2<T, S>(r, navig, pred, partialInclusion, coll, null, false);
		}

		/// <summary>
		/// Like <see cref="FindElementsIn{T, S}"/>, but only searching the Parts that satisfy
		/// <paramref name="extraPred"/>, and, if <paramref name="inView"/> is true, only the
		/// Parts that are in view: the caller knows the rectangle to be within the viewport.
		/// </summary>
		internal S FindElementsIn2<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll, Predicate<T> extraPred, bool inView)
			where T : GraphObject where S : class, ICollection<T>
		{
			if (coll == null) coll = new HashSet<T>() as S;
			if (!_Pickable || coll == null) return coll;
			if (!r.IsReal()) return coll;
			var parts = _Parts;
			for (var i = parts.Count - 1; i >= 0; i--)
			{
				if (i >= parts.Count) continue;
				var part = parts[i];
				if (inView && !part.InView) continue;
				if (extraPred != null)
				{
					var pt = part as T;
					if (pt == null || !extraPred(pt)) continue;
				}
				if (!part.IsVisible()) continue;
				var b = part.ActualBounds;
				if (!b.IsReal()) continue;
				// nothing of a Part can be in the rectangle if its bounds do not even meet it
				if (!part.GetDrawnSize(b).Intersects(r)) continue;
				// true means the Part itself is within the rectangle (or meets it, if partial)
				if (part.FindElementsIn<T>(r, navig, pred, partialInclusion, coll))
				{
					AddPart(part, navig, pred, coll);
				}
			}
			return coll;
		}

		/// <summary>
		/// Adds to a collection all objects of this layer near the given point that meet the
		/// navigator and predicate criteria.
		/// </summary>
		/// <remarks>See <see cref="Diagram.FindElementsNear{T, S}"/>.</remarks>
		/// <param name="p">a point in document coordinates</param>
		/// <param name="dist">the distance, in document units</param>
		/// <param name="navig">an optional function mapping each found object to the object to add (or null)</param>
		/// <param name="pred">an optional predicate the added objects must satisfy</param>
		/// <param name="partialInclusion">true if an object only has to be partly within the distance, false if it must be wholly within it</param>
		/// <param name="coll">the collection to add to</param>
		/// <returns>the collection</returns>
		internal S FindElementsNear<T, S>(Point p, double dist, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll)
			where T : GraphObject where S : class, ICollection<T>
		{
			if (coll == null) coll = new HashSet<T>() as S;
			if (!_Pickable || coll == null) return coll;
			if (!p.IsReal() || double.IsNaN(dist)) return coll;
			var parts = _Parts;
			for (var i = parts.Count - 1; i >= 0; i--)
			{
				if (i >= parts.Count) continue;
				var part = parts[i];
				if (!part.IsVisible()) continue;
				var b = part.ActualBounds;
				if (!b.IsReal()) continue;
				if (!part.GetDrawnSize(b).Inflate(dist, dist).Contains(p)) continue;
				// The distance goes down into the Panels as a second point at that distance,
				// so that it gets scaled and rotated along with the point.
				var t = part.Transform;
				var ip = p.TransformInverted(t);
				var id = new Point(p.X + dist, p.Y).TransformInverted(t);
				if (part.FindElementsNear<T>(ip, id, navig, pred, partialInclusion, coll))
				{
					AddPart(part, navig, pred, coll);
				}
			}
			return coll;
		}

		/// <summary>
		/// Adds a Part that was itself found, after applying the navigator and predicate.
		/// </summary>
		private static void AddPart<T>(Part part, Func<GraphObject, T> navig, Predicate<T> pred, ICollection<T> coll) where T : GraphObject
		{
			var t = navig != null ? navig(part) : part as T;
			if (t == null) return;
			if (pred != null && !pred(t)) return;
			if (!coll.Contains(t)) coll.Add(t);
		}

		#endregion

		/// <summary>
		/// Returns the name of this layer.
		/// </summary>
		public override string ToString()
		{
			return ToString(0);
		}

		/// <summary>
		/// Returns a description of this layer; with <paramref name="details"/> above 0,
		/// also of its Parts, one per line.
		/// </summary>
		[Undocumented]
		public string ToString(int details)
		{
			var s = "Layer \"" + _Name + "\"";
			if (details <= 0) return s;
			var sb = new StringBuilder(s);
			sb.Append(" " + _Parts.Count + " parts");
			foreach (var part in _Parts)
			{
				sb.Append("\n    ");
				sb.Append(part.ToString());
			}
			return sb.ToString();
		}
	}
}
