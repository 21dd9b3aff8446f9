using System;
using System.Collections;
using System.Collections.Generic;

namespace Northwoods.Go.Models
{
	#region Enums

	/// <summary>
	/// Whether a <see cref="Binding"/> only goes from the source data to the target property,
	/// or also back from the target to the source.
	/// </summary>
	public enum BindingMode
	{
		/// <summary>Values only go from the source to the target; this is the default.</summary>
		OneTime = 0,
		/// <summary>Values also go back from the target to the source.</summary>
		TwoWay
	}

	/// <summary>
	/// The kind of change that a <see cref="ChangedEvent"/> describes.
	/// </summary>
	public enum ChangeType
	{
		/// <summary>No change.</summary>
		None = 0,
		/// <summary>A property value changed.</summary>
		Property,
		/// <summary>An item was inserted into a collection.</summary>
		Insert,
		/// <summary>An item was removed from a collection.</summary>
		Remove,
		/// <summary>A transaction started, was committed, was rolled back, or was undone or redone.</summary>
		Transaction
	}

	/// <summary>
	/// How the model reports problems with property values on data.
	/// </summary>
	public enum ErrorMode
	{
		/// <summary>Problems are ignored.</summary>
		Off = 0,
		/// <summary>Problems are reported when debugging is on.</summary>
		Debug,
		/// <summary>Problems throw an exception.</summary>
		Throw
	}

	/// <summary>
	/// Which model-specific property a <see cref="ChangedEvent"/> is about.
	/// </summary>
	public enum ModelChangeType
	{
		/// <summary>Not a model-specific change; this is the default.</summary>
		None = 0,
		/// <summary>The key of a node data changed.</summary>
		NodeKey,
		/// <summary>The category of a node data changed.</summary>
		NodeCategory,
		/// <summary>Node data was added to or removed from the model, or the collection was replaced.</summary>
		NodeDataSource,
		/// <summary>The containing group key of a node data changed.</summary>
		NodeGroupKey,
		/// <summary>The tree parent key of a node data changed.</summary>
		NodeParentKey,
		/// <summary>The category of the link to a node data's tree parent changed.</summary>
		ParentLinkCategory,
		/// <summary>The key of a link data changed.</summary>
		LinkKey,
		/// <summary>The category of a link data changed.</summary>
		LinkCategory,
		/// <summary>Link data was added to or removed from the model, or the collection was replaced.</summary>
		LinkDataSource,
		/// <summary>The from-node key of a link data changed.</summary>
		LinkFromKey,
		/// <summary>The to-node key of a link data changed.</summary>
		LinkToKey,
		/// <summary>The from-port id of a link data changed.</summary>
		LinkFromPortId,
		/// <summary>The to-port id of a link data changed.</summary>
		LinkToPortId,
		/// <summary>The label node keys of a link data changed.</summary>
		LinkLabelKeys,
		/// <summary>The model was replaced in the diagram.</summary>
		ModelDisplaced,
		/// <summary>A data property changed without a property-specific event.</summary>
		SourceChanged
	}

	#endregion Enums

	#region Delegates

	/// <summary>
	/// Converts a source data value into a value for a target property.
	/// </summary>
	/// <param name="srcValue">the value of the source property</param>
	/// <param name="targetObj">the target object whose property is set</param>
	/// <returns>the value for the target property</returns>
	public delegate object? TargetConversion(object? srcValue, object targetObj);

	/// <summary>
	/// Converts a target property value back into a value for the source data property.
	/// </summary>
	/// <param name="targetValue">the value of the target property</param>
	/// <param name="srcData">the source data object</param>
	/// <param name="model">the model holding the data, if any</param>
	/// <returns>the value for the source property</returns>
	public delegate object? BackConversion(object? targetValue, object? srcData, IModel? model);

	/// <summary>
	/// Converts a value in either direction, needing only the value itself.
	/// </summary>
	/// <param name="v">the value to convert</param>
	/// <returns>the converted value</returns>
	public delegate object? SimpleConversion(object? v);

	#endregion Delegates

	#region Interfaces

	/// <summary>
	/// The untyped public surface of a model, as used by a <see cref="Diagram"/>.
	/// </summary>
	public interface IModel
	{
		/// <summary>Gets or sets a name for the model.</summary>
		string Name { get; set; }
		/// <summary>Gets or sets whether the model may be changed.</summary>
		bool IsReadOnly { get; set; }
		/// <summary>Gets or sets the data shared by the whole model.</summary>
		object SharedData { get; set; }
		/// <summary>Gets or sets the undo manager recording the model's changes.</summary>
		UndoManager UndoManager { get; set; }
		/// <summary>Gets or sets whether changes are not recorded by the undo manager.</summary>
		bool SkipsUndoManager { get; set; }
		/// <summary>Gets or sets the collection of node data.</summary>
		IEnumerable<object> NodeDataSource { get; set; }
		/// <summary>Gets or sets the name of the node data property holding the key.</summary>
		string NodeKeyProperty { get; set; }
		/// <summary>Gets or sets the name of the data format, used for clipboard compatibility.</summary>
		string DataFormat { get; set; }
		/// <summary>Gets or sets a function called after node data are copied.</summary>
		Action<IDictionary<object, object>, IModel, IModel>? AfterCopyFunction { get; set; }
		/// <summary>Raised for every change to the model or its data.</summary>
		event EventHandler<ChangedEvent> Changed;

		/// <summary>Adds a node data to the model.</summary>
		void AddNodeData(object nodedata);
		/// <summary>Applies the changes of an incremental JSON string.</summary>
		void ApplyIncrementalJson(string s);
		/// <summary>Removes all data and clears the undo history.</summary>
		void Clear();
		/// <summary>Calls the function within a transaction.</summary>
		void Commit(Action<IModel> func, string tname = "");
		/// <summary>Commits the current transaction.</summary>
		bool CommitTransaction(string tname);
		/// <summary>Whether the node data is in the model.</summary>
		bool ContainsNodeData(object nodedata);
		/// <summary>Makes a copy of a node data.</summary>
		object CopyNodeData(object nodedata);
		/// <summary>Finds the node data with the given key, or null.</summary>
		object? FindNodeDataForKey(object key);
		/// <summary>Gets the category of a node data.</summary>
		string GetCategoryForNodeData(object nodedata);
		/// <summary>Gets the key of a node data.</summary>
		object? GetKeyForNodeData(object nodedata);
		/// <summary>Sets the key of a node data.</summary>
		void SetKeyForNodeData(object nodedata, object key);
		/// <summary>Inserts an item into a list held by data, recording the change.</summary>
		void InsertListItem(IList list, int idx, object val);
		/// <summary>Removes an item from a list held by data, recording the change.</summary>
		void RemoveListItem(IList list, int idx = -1);
		/// <summary>Removes a node data from the model.</summary>
		void RemoveNodeData(object nodedata);
		/// <summary>Rolls back the current transaction.</summary>
		bool RollbackTransaction();
		/// <summary>Sets the category of a node data.</summary>
		void SetCategoryForNodeData(object nodedata, string cat);
		/// <summary>Sets a data property, recording the change.</summary>
		void Set(object data, string propname, object val);
		/// <summary>Starts a transaction.</summary>
		bool StartTransaction(string tname);
		/// <summary>Writes the model as JSON.</summary>
		string ToJson();
		/// <summary>Writes the changes of a transaction as incremental JSON.</summary>
		string ToIncrementalJson(ChangedEvent e);
	}

	/// <summary>
	/// The members a model needs internally, beyond its public surface.
	/// </summary>
	internal interface IInternalModel : IModel
	{
		void DoAddNodeData(object nodedata, bool addtoarray);
		void DoRemoveNodeData(object nodedata, bool removefromarray);
		void ChangeState(ChangedEvent e, bool undo);
		void DelayReference(object key, object data);
		void ForgetDelayedReference(object key, object? data = null);
		HashSet<object> FindDelayedReferences(object key);
		void CallChangedListeners(ChangedEvent e);
	}

	/// <summary>
	/// A model that knows about links and their categories.
	/// </summary>
	public interface ILinkModel : IModel
	{
		/// <summary>Gets or sets the name of the data property holding a link's category.</summary>
		string LinkCategoryProperty { get; set; }
		/// <summary>Gets the category of the link for the data.</summary>
		string? GetLinkCategoryForData(object? data);
		/// <summary>Sets the category of the link for the data.</summary>
		void SetLinkCategoryForData(object? data, string cat);
	}

	/// <summary>
	/// A model whose links are the node data's references to their tree parents.
	/// </summary>
	public interface ITreeModel : ILinkModel
	{
		/// <summary>Gets or sets whether copied node data keep their parent key.</summary>
		bool CopiesParentKeyOfNodeData { get; set; }
		/// <summary>Gets the key of the parent of a node data.</summary>
		object? GetParentKeyForNodeData(object? nodedata);
		/// <summary>Sets the key of the parent of a node data.</summary>
		void SetParentKeyForNodeData(object? nodedata, object? key);
		/// <summary>Gets the category of the link to the parent of a node data.</summary>
		string? GetParentLinkCategoryForNodeData(object? childdata);
		/// <summary>Sets the category of the link to the parent of a node data.</summary>
		void SetParentLinkCategoryForNodeData(object? childdata, string? cat);
	}

	/// <summary>
	/// A model whose node data may be groups and members of groups.
	/// </summary>
	public interface IGroupModel : IModel
	{
		/// <summary>Gets or sets the name of the node data property telling whether it is a group.</summary>
		string NodeIsGroupProperty { get; set; }
		/// <summary>Gets or sets whether copied node data keep their group key.</summary>
		bool CopiesGroupKeyOfNodeData { get; set; }
		/// <summary>Whether the node data is a group.</summary>
		bool IsGroupForData(object data);
		/// <summary>Gets the key of the containing group of a node data.</summary>
		object GetGroupKeyForData(object data);
		/// <summary>Sets the key of the containing group of a node data.</summary>
		void SetGroupKeyForData(object data, object pkey);
	}

	/// <summary>
	/// A model whose links are separate link data.
	/// </summary>
	public interface ILinkDataModel : ILinkModel
	{
		/// <summary>Gets or sets the name of the link data property holding the key.</summary>
		string LinkKeyProperty { get; set; }
		/// <summary>Gets or sets the node data copied for node keys that links refer to but are not in the model.</summary>
		object ArchetypeNodeData { get; set; }
		/// <summary>Gets or sets the collection of link data.</summary>
		IEnumerable<object> LinkDataSource { get; set; }
		/// <summary>Gets the key of the from node or to node of a link data.</summary>
		object GetNodeKeyForLinkData(object linkdata, bool isfrom);
		/// <summary>Sets the key of the from node or to node of a link data.</summary>
		void SetNodeKeyForLinkData(object linkdata, object key, bool isfrom);
		/// <summary>Gets the key of a link data.</summary>
		object GetKeyForLinkData(object linkdata);
		/// <summary>Finds the link data with the given key, or null.</summary>
		object FindLinkDataForKey(object key);
		/// <summary>Whether the link data is in the model.</summary>
		bool ContainsLinkData(object linkdata);
		/// <summary>Adds a link data to the model.</summary>
		void AddLinkData(object linkdata);
		/// <summary>Removes a link data from the model.</summary>
		void RemoveLinkData(object linkdata);
		/// <summary>Creates a new link data.</summary>
		object CreateLinkData();
		/// <summary>Makes a copy of a link data.</summary>
		object CopyLinkData(object linkdata);
	}

	/// <summary>
	/// The members a link data model needs internally.
	/// </summary>
	internal interface IInternalLinkDataModel : ILinkDataModel
	{
		void DoAddLinkData(object linkdata, bool addtoarray);
		void DoRemoveLinkData(object linkdata, bool removefromarray);
	}

	/// <summary>
	/// A link data model whose links may have label nodes.
	/// </summary>
	public interface ILinkLabelsModel : ILinkDataModel
	{
		/// <summary>Gets the keys of the label nodes of a link data.</summary>
		ICollection GetLabelKeysForLinkData(object linkdata);
		/// <summary>Adds the key of a label node to a link data.</summary>
		void AddLabelKeyForLinkData(object linkdata, object key);
		/// <summary>Removes the key of a label node from a link data.</summary>
		void RemoveLabelKeyForLinkData(object linkdata, object key);
	}

	/// <summary>
	/// A link data model whose links may connect to particular ports of nodes.
	/// </summary>
	public interface ILinkPortsModel : ILinkDataModel
	{
		/// <summary>Gets the id of the from port or to port of a link data.</summary>
		object GetPortIdForLinkData(object linkdata, bool isfrom);
		/// <summary>Sets the id of the from port or to port of a link data.</summary>
		void SetPortIdForLinkData(object linkdata, object portid, bool isfrom);
	}

	/// <summary>
	/// A model with link data, label nodes, ports and groups.
	/// </summary>
	public interface IGraphLinksModel : ILinkLabelsModel, ILinkPortsModel, IGroupModel
	{
	}

	#endregion Interfaces
}
