using Northwoods.Go.Layouts;
using Northwoods.Go.Models;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Northwoods.Go {
  /// <summary>
  /// A PartManager is responsible for maintaining information about Parts in a Diagram,
  /// and a great deal of the behavior that responds to changes in the diagram's Model.
  /// Each PartManager is owned by a Diagram.
  /// It creates Parts from template data and the links that connect tree children to their parent.
  /// </summary>
  [Undocumented]
  public class PartManager {
    private HashSet<Node> _Nodes;
    private HashSet<Link> _Links;
    private HashSet<Part> _Parts;
    private Dictionary<Object, List<Panel>> _ItemListPanelsMap;

    // the owning Diagram
    private Diagram _Diagram;
    // model data object -> Part/Link
    private Dictionary<Object, Part> _DataPartMap;
    private Dictionary<Object, Link> _DataLinkMap;
    private Boolean _AddsToTemporaryLayer; // true when created parts should go into the "Tool" layer

    // persists through a DoModelChanged
    private Link _ReparentLink; // temporary link from Model to Diagram while reparenting a node in a tree

    /// <summary>
    /// Constructs a PartManager.  Called by the Diagram.
    /// </summary>
    public PartManager() {
      _Nodes = new HashSet<Node>();
      _Links = new HashSet<Link>();
      _Parts = new HashSet<Part>();
      _DataPartMap = new Dictionary<object, Part>();
      _DataLinkMap = new Dictionary<object, Link>();
      _ItemListPanelsMap = new Dictionary<object, List<Panel>>();
      _Diagram = null;
      _AddsToTemporaryLayer = false;
    }

    /// <summary>
    /// Clear all internal collections.
    /// </summary>
    public void Clear() {
      _Nodes.Clear();
      _Links.Clear();
      _Parts.Clear();
      _DataPartMap.Clear();
      _DataLinkMap.Clear();
      _ItemListPanelsMap.Clear();
    }

    /// <summary>
    /// Internal method to add the given Part.
    /// If the part is a Group, this will register it as a group.
    /// This will pass along the diagram to a Group's Layout.
    /// Only call this after making sure the part is not already in any of the collections of the diagram and not already a member of the group.
    /// </summary>
    /// <param name="part">Part to add</param>
    public void InternalAdd(Part part) {
      Node n = part as Node;
      if (n != null) {
        _Nodes.Add(n);
        Group g = part as Group;
        if (g != null) {
          Group cg = g.ContainingGroup;
          if (cg == null) {
            _Diagram._TopLevelGroups.Add(g);
          } else {
            cg._NestedGroups!.Add(g);
          }
          Layouts.Layout? gla = g.Layout;
          if (gla != null) gla.Diagram = _Diagram;
        }
      } else {
        Link link = part as Link;
        if (link != null) {
          _Links.Add(link);
        } else if (!(part is Adornment)) {
          _Parts.Add(part);
        }
      }
      object data = part.Data;
      if (data != null && !(part is Adornment)) {
        Link link = part as Link;
        if (link != null) {
          this.AddDataLink(data, link);
        } else {
          _DataPartMap[data] = part;
        }
      }
    }

    /// <summary>
    /// Internal method to remove the given Part.
    /// This first clears all Adornments of the part.
    /// This will take the diagram away from a Group's Layout.
    /// Only call this after making sure the part is in the collections of the diagram and a member of the group.
    /// </summary>
    /// <param name="part">Part to remove</param>
    public void InternalRemove(Part part) {
      part.ClearAdornments();  // first remove any Adornments owned by this part
      Node n = part as Node;
      if (n != null) {
        _Nodes.Remove(n);
        Group g = part as Group;
        if (g != null) {
          Group cg = g.ContainingGroup;
          if (cg == null) {
            _Diagram._TopLevelGroups.Remove(g);
          } else {
            cg._NestedGroups!.Remove(g);
          }
          Layouts.Layout? gla = g.Layout;
          if (gla != null) gla.Diagram = null;
        }
      } else {
        Link link = part as Link;
        if (link != null) {
          _Links.Remove(link);
        } else if (!(part is Adornment)) {
          _Parts.Remove(part);
        }
      }

      object data = part.Data;
      if (data != null && !(part is Adornment)) {
        Link link = part as Link;
        if (link != null) {
          this.RemoveDataLink(data, link);
        } else {
          _DataPartMap.Remove(data);
        }
      }
    }

    /// <summary>
    /// Internal method to map link data to its Link.
    /// </summary>
    /// <param name="data">Link data to add</param>
    private void AddDataLink(object? data, Link link) {
      _DataLinkMap[data!] = link;
    }

    /// <summary>
    /// Internal method to forget the mapping of link data to its Link.
    /// </summary>
    /// <param name="data">Link data to remove</param>
    private void RemoveDataLink(object? data, Link link) {
      _DataLinkMap.Remove(data!);
    }

    /// <summary>
    /// Rebuilds Diagram.Nodes, Diagram.Links, and Diagram.Groups
    /// from Parts.
    /// </summary>
    /// <remarks>
    /// Typically this does not need to be called, since mutations to Diagram.Nodes, Diagram.Links, or Diagram.Groups
    /// automatically adjust the corresponding Parts so that they are consistent.
    /// This method is safe to call, however, even if the collections of Parts have been modified independently.
    /// </remarks>
    public void RebuildParts() {
      // first, checks on template dictionaries
      foreach (var kvp in _Diagram.NodeTemplateMap) {
        Part t = kvp.Value;
        string key = kvp.Key;
        if (!t.IsNodeLike() || t is Group) Trace.Error($"Invalid node template in Diagram.NodeTemplateMap: template for \"{key}\" must be a Node or a simple Part, not a Group or Link: {t}");
      }
      foreach (var kvp in _Diagram.GroupTemplateMap) {
        Group t = kvp.Value;
        string key = kvp.Key;
        if (t == null) Trace.Error($"Invalid group template in Diagram.GroupTemplateMap: template for \"{key}\" must be a Group, not a normal Node or Link: {t}");
      }
      foreach (var kvp in _Diagram.LinkTemplateMap) {
        Link t = kvp.Value;
        string key = kvp.Key;
        if (t == null) Trace.Error($"Invalid link template in Diagram.LinkTemplateMap: template for \"{key}\" must be a Link, not a normal Node or simple Part: {t}");
      }

      // remember list of items that are currently selected, by their data
      List<object> sels = new List<object>();
      foreach (Part p in _Diagram.Selection) {
        object? itemdata = p.Data;
        if (itemdata != null) sels.Add(itemdata);
      }

      // remember list of items that are currently highlighted, by their data
      List<object> highs = new List<object>();
      foreach (Part p in _Diagram.Highlighteds) {
        object? itemdata = p.Data;
        if (itemdata != null) highs.Add(itemdata);
      }

      // remember locations of all parts, by their data
      List<object?> data_locs = new List<object?>();
      foreach (Node n in this.Nodes) {
        if (n.Data != null) {
          data_locs.Add(n.Data);
          data_locs.Add(n.Location);
        }
      }
      foreach (Link l in this.Links) {
        if (l.Data != null) {
          data_locs.Add(l.Data);
          data_locs.Add(l.Location);
        }
      }
      foreach (Part p in this.Parts) {
        if (p.Data != null) {
          data_locs.Add(p.Data);
          data_locs.Add(p.Location);
        }
      }

      // now recreate parts from model data
      IModel model = this.Diagram.Model;
      // Link parts are removed before node parts, and nodes are created before links, so that
      // every link can find both end nodes by key when it is built.
      if (model is ILinkDataModel) {
        RemoveModeledParts(((ILinkDataModel)model).LinkDataSource);
      }
      RemoveModeledParts(model.NodeDataSource);
      AddModeledParts(model.NodeDataSource);
      if (model is ILinkDataModel) {
        AddModeledLinks(((ILinkDataModel)model).LinkDataSource);
      }

      // and restore selection state
      for (int i = 0; i < sels.Count; i++) {
        Part? p = FindPartForData(sels[i]);
        if (p != null) p.IsSelected = true;
      }

      // and restore highlight state
      for (int i = 0; i < highs.Count; i++) {
        Part? p = FindPartForData(highs[i]);
        if (p != null) p.IsHighlighted = true;
      }

      // and restore node locations
      for (int i = 0; i < data_locs.Count; i += 2) {
        Part? p = FindPartForData(data_locs[i]);
        if (p != null) p.Location = (Point)data_locs[i + 1];
      }
    }

    /// <summary>
    /// Add Parts for the node data items that are already in the model.
    /// This method also resolves references of the new nodes to those already in the diagram.
    /// </summary>
    /// <seealso cref="AddModeledPart"/>
    /// <param name="dataarray">the IList of node model data items to bind to parts</param>
    public void AddModeledParts(IEnumerable? dataarray) {
      if (dataarray == null) return;
      IModel model = this.Diagram.Model;
      foreach (object data in dataarray) {
        // A collection can mix node and link data; anything the model does not hold as node data
        // is treated as link data when the model supports links.
        if (model.ContainsNodeData(data)) {
          AddModeledPart(data, false);
        } else if (model is ILinkDataModel) {
          AddModeledLink(data);
        }
      }
      // References are resolved in a second pass, after every node in the collection has a Part,
      // so a node may refer to a group or parent that appears later in the same collection.
      foreach (object data in dataarray) {
        if (model.ContainsNodeData(data)) {
          ResolveReferencesForData(data);
        }
      }

      // Links were created before their nodes' containing groups were resolved, so each link's
      // containing group is recomputed here.
      if (model is IGroupModel) {  // the ContainingGroup might not be up-to-date
        foreach (Link l in this.Links) {  // so update all of the Link routes
          l.UpdateContainingGroup();
        }
      }

      this.Diagram.InvalidateAllLayouts(false);
    }

    internal void AddModeledLinks(IEnumerable? dataarray) {
      if (dataarray == null) return;
      foreach (object data in dataarray) {
        AddModeledLink(data);
      }
      this.Diagram.InvalidateAllLayouts(false);
    }

    /// <summary>
    /// This is called when data is added to a GraphLinksModel.NodeDataSource (adding the node's data to the model also).
    /// </summary>
    /// <returns>
    /// null if data was not copied or an existing Part for the node data was found.
    /// </returns>
    /// <param name="data">Node data to add</param>
    /// <param name="resolve">if this node is member of a group or if this node has linked to it we need to resolve it </param>
    protected Part? AddModeledPart(object? data, bool resolve = true) {
      if (data == null) return null;
      // During undo or redo the part comes back from the recorded changes, so creating another
      // here would make a duplicate.
      if (this.Diagram.UndoManager.IsUndoingRedoing) return null;  // already did this before the transaction was undone
      // A data object maps to at most one Part; a repeat insert of the same data returns null
      // instead of a second copy.
      if (_DataPartMap.ContainsKey(data)) return null;  // don't add again if already there
      string cat = this.GetCategoryForNodeData(data);
      Part? template = this.FindTemplateForNodeData(data, cat);
      if (template != null) {
        template.FreezeBindings();
        var cup = template.Copy() as Part;  // this might be a Group
        if (cup != null) {
          Boolean skipsrc = this.Diagram.SkipsModelSourceBindings;
          // Source bindings are suppressed while the copy is wired up, so that binding targets to
          // the data cannot write back into the model; the prior value is restored below rather
          // than forced to false, so nested calls keep the outer setting.
          this.Diagram.SkipsModelSourceBindings = true;
          cup._Category = cat;
          // Data is set through the backing field before Diagram.Add so that InternalAdd can
          // register the part in the data-to-part map under this data.
          cup._Data = data;
          if (_AddsToTemporaryLayer) {
            cup._LayerName = "Tool";
          }
          this.Diagram.Add(cup);

          cup._Data = null;
          // Reset the backing field first so the Data setter sees a real change and pushes every
          // target binding; with the old value still in place it could treat the assignment as a
          // no-op.
          cup.Data = data;  // this updates all the target bindings

          if (resolve) ResolveReferencesForData(data);

          this.Diagram.SkipsModelSourceBindings = skipsrc;
          return cup;
        }
      }
      return null;
    }

    /// <summary>
    /// This is called when data is added to a GraphLinksModel.LinkDataSource (adding the link's data to the model also).
    /// </summary>
    /// <returns>
    /// null if data was not copied or an existing Link for the link data was found.
    /// </returns>
    /// <param name="data">link data to add</param>
    private Link? AddModeledLink(object? data) {
      if (data == null) return null;
      if (this.Diagram.UndoManager.IsUndoingRedoing) return null;  // already did this before the transaction was undone
      if (_DataLinkMap.ContainsKey(data)) return null;  // don't add again if already there
      string cat = this.GetLinkCategoryForData(data);
      Link? template = this.FindLinkTemplateForCategory(cat);
      if (template != null) {
        template.FreezeBindings();
        var cup = template.Copy() as Link;
        if (cup != null) {
          Boolean skipsrc = this.Diagram.SkipsModelSourceBindings;
          this.Diagram.SkipsModelSourceBindings = true;
          cup._Category = cat;
          cup._Data = data;

          ILinkDataModel lmodel = (ILinkDataModel)this.Diagram.Model;
          ILinkPortsModel? lpm = lmodel as ILinkPortsModel;
          if (lpm != null) {
            // An empty port id is not assigned, so the copied template keeps its own port id
            // default.
            string? fromport = (string?)lpm.GetPortIdForLinkData(data, true);
            if (fromport != "") cup.FromPortId = fromport;
          }
          object? fromkey = lmodel.GetNodeKeyForLinkData(data, true);
          if (fromkey != null) {
            Node? node = this.FindNodeForKey(fromkey);
            if (node != null) cup.FromNode = node;
          }
          if (lpm != null) {
            string? toport = (string?)lpm.GetPortIdForLinkData(data, false);
            if (toport != "") cup.ToPortId = toport;
          }
          object? tokey = lmodel.GetNodeKeyForLinkData(data, false);
          if (tokey != null) {
            Node? node = this.FindNodeForKey(tokey);
            if (node != null) cup.ToNode = node;
          }
          ILinkLabelsModel? llm = lmodel as ILinkLabelsModel;
          if (llm != null) {
            ICollection? nodekeys = llm.GetLabelKeysForLinkData(data);
            if (nodekeys != null) {
              foreach (object nodekey in nodekeys) {
                Node? labelnode = this.FindNodeForKey(nodekey);
                if (labelnode != null) labelnode.LabeledLink = cup;
              }
            }
          }

          if (_AddsToTemporaryLayer) {
            cup._LayerName = "Tool";
          }
          this.Diagram.Add(cup);

          cup._Data = null;
          cup.Data = data;  // this updates all the target bindings
          this.Diagram.SkipsModelSourceBindings = skipsrc;
          return cup;
        }
      }
      return null;
    }

    /// <summary>
    /// Add a tree link between two nodes.
    /// </summary>
    /// <remarks>
    /// This does not add a node link in a GraphLinksModel, nor does it change anything about a TreeModel.
    /// </remarks>
    /// <param name="parent"></param>
    /// <param name="child"></param>
    /// <returns>
    /// Returns a new link from <paramref name="parent"/> to
    /// <paramref name="child"/>.
    /// </returns>
    private Link? AddParentLink(Node? parent, Node? child) {
      if (parent == null || child == null) return null;
      // A child has at most one tree-parent link; if one already exists, nothing is added and null
      // is returned.
      if (child.FindTreeParentLink() != null) return null;
      Tools.LinkingTool? ltool = this.Diagram.ToolManager.FindTool("Linking") as Tools.LinkingTool;
      Node? from = parent;
      Node? to = child;
      // When tree paths point to children the link runs parent to child, otherwise child to
      // parent; the cycle check is made in the direction the link will really have.
      if (this.Diagram.IsTreePathToChildren) {
        if (ltool != null && ltool._MakesDirectedCycleFast(from, to, null, true)) {
          return null;  // can't make a chain that would have a directed cycle
        }
      } else {
        from = child;
        to = parent;
        if (ltool != null && ltool._MakesDirectedCycleFast(from, to, null, true)) {
          return null;  // can't make a chain that would have a directed cycle
        }
      }

      string cat = this.GetLinkCategoryForData(child.Data!);
      Link? template = this.FindLinkTemplateForCategory(cat);
      if (template != null) {
        template.FreezeBindings();
        var cup = template.Copy() as Link;
        if (cup != null) {
          Boolean skipsrc = this.Diagram.SkipsModelSourceBindings;
          this.Diagram.SkipsModelSourceBindings = true;
          cup._Category = cat;
          // A tree link has no link data of its own, so it is bound to the child's node data; that
          // is also why FindLinkForData on a child node's data returns its tree link.
          cup._Data = child.Data;  // a "fake" link data
          cup.FromNode = from;
          cup.ToNode = to;
          this.Diagram.Add(cup);

          cup._Data = null;
          cup.Data = child.Data;  // this updates all the target bindings
          this.Diagram.SkipsModelSourceBindings = skipsrc;
          return cup;
        }
      }
      return null;
    }

    /// <summary>
    /// Insert a modeled link or a modeled node as a link label, from one node to another.
    /// </summary>
    /// <param name="fromnode"></param>
    /// <param name="fromport"></param>
    /// <param name="tonode"></param>
    /// <param name="toport"></param>
    /// <returns>
    /// Returns either a Link, for a generally modeled link,
    /// or, for a tree, the Link that represents the "tree-link",
    /// or null if it could not be inserted.
    /// </returns>
    public Link? InsertLink(Node? fromnode, GraphObject? fromport, Node? tonode, GraphObject? toport) {
      if (this.Diagram == null) return null;
      IModel model = this.Diagram.Model;

      ITreeModel? tmodel = model as ITreeModel;
      // In a tree model, connecting two nodes means setting the child's parent key; the model
      // change event then creates the tree link, and that link is what is returned.
      if (tmodel != null) {
        Node? parent = fromnode;
        Node? child = tonode;
        if (!this.Diagram.IsTreePathToChildren) {
          parent = tonode;
          child = fromnode;
        }
        if (parent != null && child != null) {
          Object parentdata = parent.Data!;
          Object nodedata = child.Data!;
          tmodel.SetParentKeyForNodeData(nodedata, model.GetKeyForNodeData(parentdata));
          return child.FindTreeParentLink();
        }
        return null;
      }

      ILinkDataModel? lmodel = model as ILinkDataModel;
      if (lmodel != null) {
        Tools.LinkingTool? ltool = this.Diagram.ToolManager.FindTool("Linking") as Tools.LinkingTool;
        string fromportid = "";
        if (fromnode != null) {
          if (fromport == null) fromport = fromnode;
          fromportid = fromport.PortId;
          if (fromportid == null) fromportid = "";
        }
        string toportid = "";
        if (tonode != null) {
          if (toport == null) toport = tonode;
          toportid = toport.PortId;
          if (toportid == null) toportid = "";
        }

        Object? linkarchetype = ltool!.ArchetypeLinkData;
        Link? linkarchelink = linkarchetype as Link;
        // If the archetype is itself a Link, the copy is added straight to the diagram without any
        // model data, along with an optional label node copied from a Node archetype.
        if (linkarchelink != null) {  // it's a link used as a label
          linkarchelink.FreezeBindings();
          Link? linkcopy = linkarchelink.Copy() as Link;
          if (linkcopy != null) {
            linkcopy.FromNode = fromnode;
            linkcopy.FromPortId = fromportid;
            linkcopy.ToNode = tonode;
            linkcopy.ToPortId = toportid;
            this.Diagram.Add(linkcopy);
            Node? labelarchchelink = ltool.ArchetypeLabelNodeData as Node;
            if (labelarchchelink != null) {
              labelarchchelink.FreezeBindings();
              Node? labelcopy = labelarchchelink.Copy() as Node;
              if (labelcopy != null) {
                labelcopy.LabeledLink = linkcopy;
                this.Diagram.Add(labelcopy);
              }
            }
            return linkcopy;
          }

        } else {  // it's a modeled link with new modeled nodes
          // With no archetype, fresh link data is created; the data is always copied, so the
          // archetype is never added to the model itself.
          if (linkarchetype == null) linkarchetype = lmodel.CreateLinkData();
          Object? linkdata = lmodel.CopyLinkData(linkarchetype);
          if (linkdata != null) {
            if (fromnode != null) lmodel.SetNodeKeyForLinkData(linkdata, model.GetKeyForNodeData(fromnode.Data), true);
            if (tonode != null) lmodel.SetNodeKeyForLinkData(linkdata, model.GetKeyForNodeData(tonode.Data), false);
            ILinkPortsModel? plmodel = lmodel as ILinkPortsModel;
            if (plmodel != null) {
              plmodel.SetPortIdForLinkData(linkdata, fromportid, true);
              plmodel.SetPortIdForLinkData(linkdata, toportid, false);
            }
            // Ends and port ids are set before the data is added, so the Link created by
            // AddLinkData already has both nodes when it is built.
            lmodel.AddLinkData(linkdata);
            ILinkLabelsModel? llm = lmodel as ILinkLabelsModel;
            if (llm != null) {
              Object? labelarchetype = ltool.ArchetypeLabelNodeData;
              if (labelarchetype != null && !(labelarchetype is Node)) {
                Object? labelcopy = model.CopyNodeData(labelarchetype);
                if (labelcopy != null) {
                  model.AddNodeData(labelcopy);
                  Object? labelkey = model.GetKeyForNodeData(labelcopy);
                  if (labelkey != null) llm.AddLabelKeyForLinkData(linkdata, labelkey);
                }
              }
            }
            // Returns the Link created in response to AddLinkData, or null if no template could
            // produce one.
            return this.Diagram.FindLinkForData(linkdata);
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Used internally during AddModeledPart so that delayed references from multiple Parts can be resolved.
    /// This has no effect if there are no delayed references to this data key or if the model is neither a graph-links model nor a tree model.
    /// </summary>
    /// <param name="data"></param>
    protected void ResolveReferencesForData(object? data) {
      IModel model = this.Diagram.Model;
      // A delayed reference records data that named a key before any node with that key had a
      // Part; when such a node finally appears, those waiting members, links, labels or children
      // are attached to it.
      if (model is IGraphLinksModel || model is ITreeModel) {
        Object? key = model.GetKeyForNodeData(data);
        if (key != null) {
          HashSet<Object>? delays = (model as IInternalModel)?.FindDelayedReferences(key);
          Part? part = FindPartForData(data);
          if (delays != null && part != null) {
            foreach (Object delayeddata in delays) {
              var gmod = model as IGraphLinksModel;
              if (gmod != null) {
                if (gmod.ContainsNodeData(delayeddata)) {
                  Group? group = part as Group;  // resolve containing group
                  // A member is put into this group only when its group key equals this node's
                  // key; other delayed data under the same key is left alone.
                  if (group != null && gmod.GetGroupKeyForData(delayeddata)!.Equals(key)) {
                    Part? delayedpart = FindPartForData(delayeddata);
                    if (delayedpart != null) delayedpart.ContainingGroup = group;
                  }
                } else {
                  Link? link = FindLinkForData(delayeddata);
                  if (link != null) {
                    Node? node = part as Node;
                    if (node != null) {
                      if (gmod.GetNodeKeyForLinkData(delayeddata, true)!.Equals(key)) link.FromNode = node;
                      if (gmod.GetNodeKeyForLinkData(delayeddata, false)!.Equals(key)) link.ToNode = node;
                      foreach (Object? labelkey in gmod.GetLabelKeysForLinkData(delayeddata)) {
                        if (labelkey!.Equals(key)) {
                          node.LabeledLink = link;
                          break;
                        }
                      }
                    }
                  }
                }
              } else {
                var tmod = model as ITreeModel;
                if (tmod != null) {
                  if (tmod.ContainsNodeData(delayeddata)) {
                    Node? node = part as Node;
                    if (node != null && tmod.GetParentKeyForNodeData(delayeddata)!.Equals(key)) {
                      Node? child = FindNodeForData(delayeddata);
                      AddParentLink(node, child);
                    }
                  }
                }
              }
            }
            // finally, remove delayed references
            (model as IInternalModel)?.ForgetDelayedReference(key, null);

          }

          // Besides resolving references to this node, the node's own group or tree parent is also
          // looked up, in case that group or parent was already present.
          var gm = model as IGraphLinksModel;
          if (gm != null) {
            // find and hookup to our delayed group key
            Object? groupkey = gm.GetGroupKeyForData(data);
            if (groupkey != null) {
              Group? group = FindNodeForKey(groupkey) as Group;
              if (group != null) {
                part.ContainingGroup = group;
              }
            }
          } else {
            var tm = model as ITreeModel;
            if (tm != null) {
              Object? parentkey = tm.GetParentKeyForNodeData(data);
              if (parentkey != null) {
                Node? node = part as Node;
                if (node != null) {
                  Node? parent = FindNodeForKey(parentkey);
                  AddParentLink(parent, node);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Internal method to get the category for this node's data in the model.
    /// </summary>
    /// <param name="data">node data</param>
    private string GetCategoryForNodeData(object? data) {
      return _Diagram.Model.GetCategoryForNodeData(data);
    }

    /// <summary>
    /// Determine which node or group template to use when represting a NodeData
    /// </summary>
    /// <param name="data">node data object</param>
    /// <param name="cat">category for that node data</param>
    /// <returns></returns>
    public Part? FindTemplateForNodeData(object? data, string? cat) {
      Diagram d = _Diagram;

      var g = d.Model as IGroupModel;
      bool isgroup = g != null && g.IsGroupForData(data);

      Part? template = null;
      if (isgroup) {
        var coll = d.GroupTemplateMap;
        if (coll != null) {
          coll.TryGetValue(cat!, out Group? tmp);
          if (tmp == null) {
            // Lookup order is exact category, then the "" category, then the built-in default; the
            // debug warning is issued only once per process because the flag is static.
            coll.TryGetValue("", out tmp);
            if (tmp == null) {
              if (!_WarnedAboutNoGroupTemplate) {
                _WarnedAboutNoGroupTemplate = true;
                Trace.Debug("No Group template found for category \"" + cat + "\"");
                Trace.Debug("  Using default group template");
              }
              tmp = d._DefaultGroupTemplate;
            }
          }
          template = tmp;
        }
      } else {
        var coll = d.NodeTemplateMap;
        if (coll != null) {
          coll.TryGetValue(cat!, out template);
          if (template == null) {
            coll.TryGetValue("", out template);
            if (template == null) {
              if (!_WarnedAboutNoNodeTemplate) {
                _WarnedAboutNoNodeTemplate = true;
                Trace.Debug("No Node template found for category \"" + cat + "\"");
                Trace.Debug("  Using default node template");
              }
              template = d._DefaultNodeTemplate;
            }
          }
        }
      }
      return template;
    }

    /// <summary>
    /// Internal method to get the link category for this link's data in the diagram's link data model.
    /// </summary>
    /// <param name="data">link data</param>
    public string GetLinkCategoryForData(object? data) {
      ILinkModel? lmodel = this.Diagram.Model as ILinkModel;
      if (lmodel != null) return lmodel.GetLinkCategoryForData(data);
      return "";
    }

    /// <summary>
    /// Internal method to set the link category for this link's data in the diagram's link data model.
    /// </summary>
    /// <param name="data">link data</param>
    /// <param name="value">category to set</param>
    public void SetLinkCategoryForData(object? data, string value) {
      ILinkModel? lmodel = this.Diagram.Model as ILinkModel;
      if (lmodel != null) lmodel.SetLinkCategoryForData(data, value);
    }

    /// <summary>
    /// Internal method to change the From Node for a link, updating the model's data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This should only be called during a Diagram.Model.IsUpdatingModel.
    /// This in turn should only be called by UpdateModelData methods.
    /// </para>
    /// </remarks>
    /// <param name="link">link to have its From Node changed</param>
    /// <param name="value">new node to be the link's source</param>
    /// <param name="old">set only when Node to disconnect</param>
    public void SetFromNodeForLink(Link? link, Node? value, Node? old = null) {
      IModel model = this.Diagram.Model;
      var dval = value != null ? value.Data : null;
      if (model is ILinkDataModel) {
        var mgraph = model as ILinkDataModel;
        mgraph.SetNodeKeyForLinkData(link!.Data, mgraph.GetKeyForNodeData(dval), true);
      } else if (model is ITreeModel) {
        var mtree = model as ITreeModel;
        // IsTreePathToChildren
        // Link.FromNode=Parent Link.ToNode=Child
        if (this.Diagram.IsTreePathToChildren) {
          mtree.SetParentKeyForNodeData(link!.Data, mtree.GetKeyForNodeData(dval));
        } else {
          // The previous reparent link is saved and restored so that nested reparenting does not
          // lose the outer link.
          var oldreparent = this._ReparentLink;
          // While _ReparentLink is set, the NodeParentKey change handler moves this existing link
          // to the new data instead of creating or removing a tree link.
          this._ReparentLink = link;
          // With tree paths pointing to parents, changing the FromNode changes which node is the
          // child, so the old child first loses its parent key before the new child gets the
          // ToNode as its parent.
          if (old != null) mtree.SetParentKeyForNodeData(old.Data, null);
          var tonode = link!.ToNode;
          var toval = tonode != null ? tonode.Data : null;
          mtree.SetParentKeyForNodeData(dval, mtree.GetKeyForNodeData(toval));
          this._ReparentLink = oldreparent;
        }
      }
    }

    /// <summary>
    /// Internal method to change the To Node for a link, updating the model's data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This should only be called during a Diagram.Model.IsUpdatingModel.
    /// This in turn should only be called by UpdateModelData methods.
    /// </para>
    /// </remarks>
    /// <param name="link">link to have its To Node changed</param>
    /// <param name="value">new node to be the link's target</param>
    /// <param name="old">set only when Node to disconnect</param>
    public void SetToNodeForLink(Link? link, Node? value, Node? old = null) {
      IModel model = this.Diagram.Model;
      var dval = value != null ? value.Data : null;
      if (model is ILinkDataModel) {
        ILinkDataModel mgraph = (ILinkDataModel)model;
        mgraph.SetNodeKeyForLinkData(link!.Data, mgraph.GetKeyForNodeData(dval), false);
      } else if (model is ITreeModel) {
        ITreeModel mtree = (ITreeModel)model;
        // IsTreePathToChildren
        // Link.FromNode=Parent Link.ToNode=Child
        if (this.Diagram.IsTreePathToChildren) {
          var oldreparent = this._ReparentLink;
          this._ReparentLink = link;
          if (old != null) mtree.SetParentKeyForNodeData(old.Data, null);
          var fromnode = link!.FromNode;
          var fromval = fromnode != null ? fromnode.Data : null;
          mtree.SetParentKeyForNodeData(dval, mtree.GetKeyForNodeData(fromval));
          this._ReparentLink = oldreparent;
        } else {
          mtree.SetParentKeyForNodeData(link!.Data, mtree.GetKeyForNodeData(dval));
        }
      }
    }

    /// <summary>
    /// Find a link template to copy for creating Links for new Link data.
    /// </summary>
    /// <param name="cat">link category</param>
    /// <returns></returns>
    public Link? FindLinkTemplateForCategory(string cat) {
      _Diagram.LinkTemplateMap.TryGetValue(cat, out Link? template);
      if (template == null) {
        _Diagram.LinkTemplateMap.TryGetValue("", out template);
        if (template == null) {
          if (!_WarnedAboutNoLinkTemplate) {
            _WarnedAboutNoLinkTemplate = true;
            Trace.Debug("No Link template found for category \"" + cat + "\"");
            Trace.Debug("  Using default link template");
          }
          template = _Diagram._DefaultLinkTemplate;
        }
      }
      return template;
    }


    /// <summary>
    /// For a bound part, given the old and the new data values,
    /// change the mapping from data to Part and Link in the Diagram.
    /// </summary>
    /// <param name="part">a Part or Link bound to data; not in a Diagram or Layer</param>
    /// <param name="olddata">
    /// The previous source of data for the part.
    /// Unless the part was being copied, this is probably the same as <see cref="Part.Data"/>.
    /// </param>
    /// <param name="newdata">
    /// The new source for data for the part.
    /// This may be null, because it is about to be removed or replaced.
    /// </param>
    public void ReplaceBoundData(Panel part, object? olddata, object? newdata) {
      Link? link = part as Link;
      if (link != null) {
        if (olddata != null) {
          RemoveDataLink(olddata, link);
        }
        if (newdata != null) {
          AddDataLink(newdata, link);
        }
      } else {
        Part? p = part as Part;
        if (p != null) {
          if (olddata != null) {
            _DataPartMap.Remove(olddata);
          }
          if (newdata != null) {
            _DataPartMap[newdata] = p;
          }
        }
      }
    }

    /// <summary>
    /// Internal method to remove modeled data added by the diagram.
    /// </summary>
    /// <param name="dataarray">modeled item data array</param>
    protected void RemoveModeledParts(IEnumerable? dataarray) {
      if (dataarray == null) return;
      foreach (object data in dataarray) {
        RemoveModeledPart(data);
      }
    }

    /// <summary>
    /// This is called when node or link data is removed from the model.
    /// </summary>
    /// <param name="data">Node or link data to remove</param>
    protected void RemoveModeledPart(object? data) {
      if (data == null) return;
      Part? part = FindPartForData(data);
      if (part != null) {
        // The part is removed before its references are unresolved, and its data stays readable,
        // so its key can still be found afterwards.
        this.Diagram.DoRemove(part, false);
        UnresolveReferencesForPart(part);
      }
    }

    /// <summary>
    /// Used internally after a part has been removed.
    /// </summary>
    /// <param name="part"></param>
    protected void UnresolveReferencesForPart(Part part) {
      var model = this.Diagram.Model;
      var gmod = model as ILinkDataModel;
      if (gmod != null) {
        Node? node = part as Node;
        if (node != null) {
          Object? key = gmod.GetKeyForNodeData(node.Data);
          if (key != null) {
            // Remaining links, labels and group members are recorded as delayed references against
            // this key, so they reattach if a node with the same key is later added, for example
            // by undo.
            foreach (Link? link in node.LinksConnected) {
              // delay any references from links that still reference this node
              (model as IInternalModel)?.DelayReference(key, link!.Data);
            }
            if (node.IsLinkLabel) {
              Link? labeledlink = node.LabeledLink;
              if (labeledlink != null) {
                (model as IInternalModel)?.DelayReference(key, labeledlink.Data);
              }
            }
            var group = node as Group;
            if (group != null) {
              foreach (Part mem in group.MemberParts) {
                Object? memberdata = mem.Data;
                if (gmod.ContainsNodeData(memberdata)) {
                  (model as IInternalModel)?.DelayReference(key, memberdata);
                }
              }
            }
          }
          // A link-data model never takes the tree branch below.
          return;
        }
      }

      var tmod = model as ITreeModel;
      if (tmod != null) {
        Node? node = part as Node;
        if (node != null) {
          Object? key = tmod.GetKeyForNodeData(node.Data);
          // part must always have a Data object
          Link? tl = this.FindLinkForData(node.Data);
          // the part is removed before removing the tree-link
          if (tl != null) {
            tl.IsSelected = false;
            tl.IsHighlighted = false;
            Layer? lay = tl.Layer;
            if (lay != null) {
              // The child's tree link is removed from its layer directly, with a matching change
              // event, because it has no link data of its own for the model to remove.
              int idx = lay.InternalRemove(-1, tl, false);
              if (idx >= 0) {
                this.Diagram.RaiseChangedEvent(ChangeType.Remove, "Parts", lay, tl, null, idx, null);
              }
              tl.LayerChanged?.Invoke(tl, lay, null);
            }
          }
          var path2children = this.Diagram.IsTreePathToChildren;
          foreach (Link? link in node.LinksConnected) {
            // With tree paths pointing to children, the links left over from this node lead to its
            // children; each child still in the model is recorded as waiting for this key.
            Node otherNode = path2children ? link!.ToNode! : link!.FromNode!;
            Object? otherData = otherNode.Data;
            if (tmod.ContainsNodeData(otherData)) {
              // delay any references from links that still reference this node
              // since the tree-link has been removed directly
              (model as IInternalModel)?.DelayReference(key, otherData);
            }
          }
        }
      }
    }

    /// <summary>
    /// Internal method to remove data for a Link so the remaining items can be properly bound.
    /// </summary>
    /// <param name="link">link to have its data removed</param>
    public void RemoveDataForLink(Link link) {
      IModel model = this.Diagram.Model;
      ILinkDataModel? linkmodel = model as ILinkDataModel;
      if (linkmodel != null) {
        linkmodel.RemoveLinkData(link.Data);
      } else {
        ITreeModel? treemodel = model as ITreeModel;
        if (treemodel != null) {
          // IsTreePathToChildren
          // Link.FromNode=Parent Link.ToNode=Child
          // ITreeModel.SetParent... does nothing for a Root node
          treemodel.SetParentKeyForNodeData(link.Data, null);
        }
      }
    }

    /// <summary>
    /// Internal method to get View Part for this key in the model.
    /// </summary>
    /// <param name="key">key identifying Part</param>
    /// <returns>Part in view or null</returns>
    public Part? FindPartForKey(Object? key) {
      if (key == null) return null;
      var model = this.Diagram.Model;
      Object? nodedata = model.FindNodeDataForKey(key);
      if (nodedata != null) {
        _DataPartMap.TryGetValue(nodedata, out Part? p);
        return p;
      }
      var lm = model as ILinkDataModel;
      if (lm != null) {
        nodedata = lm.FindLinkDataForKey(key);
        if (nodedata != null) {
          _DataLinkMap.TryGetValue(nodedata, out Link? p);
          return p;
        }
      }
      return null;
    }

    /// <summary>
    /// Internal method to get View Part for this key in the model.
    /// </summary>
    /// <param name="key">key identifying Part</param>
    /// <returns>Part in view or null</returns>
    public Node? FindNodeForKey(Object? key) {
      if (key == null) return null;
      Object? nodedata = _Diagram.Model.FindNodeDataForKey(key);
      if (nodedata == null) return null;
      _DataPartMap.TryGetValue(nodedata, out Part? p);
      var node = p as Node;
      if (node != null) return node;
      return null;
    }

    /// <summary>
    /// Internal method to get View Link for this key in the model.
    /// </summary>
    /// <param name="key">key identifying Part</param>
    /// <returns>Link in view or null</returns>
    public Link? FindLinkForKey(Object? key) {
      if (key == null) return null;
      IModel model = this.Diagram.Model;
      ILinkDataModel? lm = model as ILinkDataModel;
      if (lm != null) {
        Object? linkdata = lm.FindLinkDataForKey(key);
        if (linkdata != null) {
          _DataLinkMap.TryGetValue(linkdata, out Link? p);
          return p;
        }
      } else {
        ITreeModel? tm = model as ITreeModel;
        if (tm != null) {
          // Objects identified by a key are treated as a Node
          Object? childdata = tm.FindNodeDataForKey(key);
          if (childdata != null) {
            _DataLinkMap.TryGetValue(childdata, out Link? p);
            return p;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Internal method to get View Part for this data.
    /// If <paramref name="data"/> is not bound to a part, it will return null.
    /// </summary>
    /// <param name="data">data to locate model</param>
    /// <returns>Part in the view or null</returns>
    public Part? FindPartForData(object? data) {
      if (data == null) return null;
      _DataPartMap.TryGetValue(data, out Part? p); // perhaps this data is bound to a Part in this Diagram
      if (p != null) return p;  // it's a Node data
      _DataLinkMap.TryGetValue(data, out Link? l);
      return l;
    }

    /// <summary>
    /// Internal method to get View Part for this node data.
    /// If <paramref name="nodedata"/> is not bound to a Node, it will return null.
    /// </summary>
    /// <param name="nodedata">node data to locate part</param>
    /// <returns>Node in the view or null</returns>
    public Node? FindNodeForData(object? nodedata) {
      if (nodedata == null) return null;
      _DataPartMap.TryGetValue(nodedata, out Part? p); // perhaps this data is bound to a Part in this Diagram
      var n = p as Node;
      if (n != null) return n;
      return null;
    }

    /// <summary>
    /// Internal method to get View Link for this link data.
    /// </summary>
    /// <param name="linkdata">link data to locate view</param>
    /// <param name="key">(Internal argument) key of link data in model</param>
    /// <returns>Link in view or null</returns>
    public Link? FindLinkForData(object? linkdata, object? key = null) {
      if (linkdata == null) return null;
      _DataLinkMap.TryGetValue(linkdata, out Link? l);
      return l;
    }



    internal void DoModelDataChanged(ChangedEvent e) {
      if (e.Model != this.Diagram.Model) return;
      if (!this.Diagram.IsUpdatingModel) return;
      // IsUpdatingModel is cleared during handling so that binding updates made here do not feed
      // back into this handler; the finally block restores it even if a binding throws.
      this.Diagram.IsUpdatingModel = false;
      try {
        ChangeType change = e.Change;
        if (e.ModelChange == ModelChangeType.None && change == ChangeType.Property) {
          this.UpdateDataBindings(e.Object, e.PropertyName);
        }
      } finally {
        this.Diagram.IsUpdatingModel = true;
      }
    }

    /// <summary>
    /// Handle diagram updates from model changes.
    /// It is conventional to call <see cref="Model.SetDataProperty"/> to modify node and link data.
    /// This method handles those events and events related to initializing data and locations.
    /// It handles them by passing the events along to the Diagram to DoModelChanged and updating connections and data bindings.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method is mostly internal, but you may want to call this method when handling several ChangedEvents as a batch.
    /// It is careful to not call this method recursively.
    /// </para>
    /// </remarks>
    /// <seealso cref="Model.SetDataProperty"/>
    /// <seealso cref="Model.AddNodeData"/>
    /// <param name="e">information about this change to the <see cref="Diagram"/>'s <see cref="Diagram.Model"/></param>
    public void DoModelChanged(ChangedEvent e) {
      if (_Diagram == null) return;
      Diagram dia = _Diagram;
      if (e.Model != dia.Model) return;
      ChangeType change = e.Change;
      dia.DoModelChanged(e);
      // This also serves as a recursion guard: a model change raised while this handler runs is
      // passed to the diagram but not handled again here.
      if (!dia.IsUpdatingModel) return;
      dia.IsUpdatingModel = false;
      try {
        ModelChangeType modelchange = e.ModelChange;
        if (modelchange != ModelChangeType.None) {
          // now handle model-specific changes
          if (change == ChangeType.Property) {
            if (modelchange == ModelChangeType.LinkFromKey) {
              var link = e.Object;
              var l = FindLinkForData(link);  // use FindLinkForData to link directly to a Link
              if (l != null) {
                //link is bound to the correct link data - fetch the associated from node data
                Node? fromnode = FindNodeForKey(e.NewValue);
                l.FromNode = fromnode;
              }
            } else if (modelchange == ModelChangeType.LinkToKey) {
              var link = e.Object;
              var l = FindLinkForData(link);
              if (l != null) {
                //link is bound to the correct link data - fetch the associated to node data
                Node? tonode = FindNodeForKey(e.NewValue);
                l.ToNode = tonode;
              }
            } else if (modelchange == ModelChangeType.LinkFromPortId) {
              var link = e.Object;
              var l = FindLinkForData(link);
              if (l != null) {
                string? newportid = e.NewValue as string;
                if (newportid != null) l.FromPortId = newportid;
              }

            } else if (modelchange == ModelChangeType.LinkToPortId) {
              var link = e.Object;
              var l = FindLinkForData(link);
              if (l != null) {
                string? newportid = e.NewValue as string;
                if (newportid != null) l.ToPortId = newportid;
              }

            } else if (modelchange == ModelChangeType.NodeGroupKey) {
              var data = e.Object;
              var part = FindPartForData(data);
              if (part != null) {
                var newgroupkey = e.NewValue;
                if (newgroupkey != null) {
                  var group = FindNodeForKey(newgroupkey) as Group;
                  if (group != null) {
                    part.ContainingGroup = group;
                  } else {
                    part.ContainingGroup = null;
                  }
                } else {
                  part.ContainingGroup = null;
                }
              }
            } else if (modelchange == ModelChangeType.LinkLabelKeys) {
              var linkdata = e.Object;
              var l = FindLinkForData(linkdata);
              if (l != null) {
                var oldvalue = e.OldValue;
                var newvalue = e.NewValue;
                // Only label keys absent from the new list are detached, so a label node kept in
                // both lists is not detached and then reattached.
                if (oldvalue is List<Object?> list) {
                  foreach (var k in list) {
                    if (newvalue is List<Object?> newlist && newlist.Contains(k)) continue;
                    Node? oldlabelnode = FindNodeForKey(k);
                    if (oldlabelnode != null) oldlabelnode.LabeledLink = null;
                  }
                }
                if (newvalue is List<Object?> newlist2) {
                  foreach (var k in newlist2) {
                    Node? newlabelnode = FindNodeForKey(k);
                    if (newlabelnode != null) newlabelnode.LabeledLink = l;
                  }
                }
              }
            } else if (modelchange == ModelChangeType.NodeParentKey) {
              var data = e.Object;
              Object? pkey = e.NewValue;
              Node? parent = FindNodeForKey(pkey);
              Node? child = FindNodeForData(data);

              if (this._ReparentLink != null) {
                // just update the data property, do not create a new link
                if (parent != null) {  // do not create cycles
                  this._ReparentLink.Data = data;
                  this._ReparentLink.Category = this.GetLinkCategoryForData(data);
                }
              } else {  // create or delete the tree-link
                if (child != null) {
                  Link? oldtreelink = child.FindTreeParentLink();
                  if (oldtreelink != null) {
                    if (parent == null) {
                      dia.Remove(oldtreelink);
                    } else if (dia.IsTreePathToChildren) {
                      oldtreelink.FromNode = parent;
                    } else {
                      oldtreelink.ToNode = parent;
                    }
                  } else {
                    AddParentLink(parent, child);
                  }
                }
              }

            } else if (modelchange == ModelChangeType.ParentLinkCategory) {
              var data = e.Object;
              var part = FindNodeForData(data);
              var newvalue = e.NewValue;
              if (part != null) {
                string? cat = newvalue as string;
                if (cat != null) {
                  var link = part.FindTreeParentLink();
                  if (link != null) {
                    link.Category = cat;
                  }
                }
              }
            } else if (modelchange == ModelChangeType.NodeCategory) {
              var data = e.Object;
              var part = FindPartForData(data);
              var newvalue = e.NewValue;
              if (part != null) {
                string? cat = newvalue as string;
                if (cat != null) {
                  part.Category = cat;  // this will replace the node with a copy of the new node template
                }
              }
            } else if (modelchange == ModelChangeType.LinkCategory) {
              var link = e.Object;
              var l = FindLinkForData(link);
              var newvalue = e.NewValue;
              if (l != null) {
                string? cat = newvalue as string;
                if (cat != null) {
                  l.Category = cat;
                }
              }

            } else if (modelchange == ModelChangeType.NodeDataSource) {
              // When the whole collection is replaced, parts for the old collection are removed
              // before parts for the new one are added, so data present in both gets a fresh Part
              // instead of being skipped as already mapped.
              var oldcoll = (IList?)e.OldValue;
              RemoveModeledParts(oldcoll);
              var newcoll = (IList?)e.NewValue;
              AddModeledParts(newcoll);
            } else if (modelchange == ModelChangeType.LinkDataSource) {
              var oldcoll = (IList?)e.OldValue;
              RemoveModeledParts(oldcoll);
              var newcoll = (IList?)e.NewValue;
              AddModeledLinks(newcoll);
            }
            dia.IsModified = true;

          } else if (change == ChangeType.Insert) {
            Object? newvalue = e.NewValue;
            if (modelchange == ModelChangeType.NodeDataSource) {
              AddModeledPart(newvalue);

            } else if (modelchange == ModelChangeType.LinkDataSource) {
              AddModeledLink(newvalue);
            } else if (modelchange == ModelChangeType.LinkLabelKeys) {
              var linkdata = e.Object;
              var link = this.FindLinkForData(linkdata);
              var node = this.FindNodeForKey(newvalue);
              if (link != null && node != null) {  // make label node behave the same
                node.LabeledLink = link;
              }
            }
            dia.IsModified = true;

          } else if (change == ChangeType.Remove) {
            Object? oldvalue = e.OldValue;
            if (modelchange == ModelChangeType.NodeDataSource) {
              RemoveModeledPart(oldvalue);
            } else if (modelchange == ModelChangeType.LinkDataSource) {
              RemoveModeledPart(oldvalue);
            } else if (modelchange == ModelChangeType.LinkLabelKeys) {
              var node = this.FindNodeForKey(oldvalue);
              if (node != null) {  // make label node behave the same
                node.LabeledLink = null;
              }
            }
            dia.IsModified = true;

          } else if (change == ChangeType.Transaction) {
            if (modelchange == ModelChangeType.SourceChanged) {
              if (e.Object != null) {
                this.UpdateDataBindings(e.Object, e.PropertyName);
              } else {
                UpdateAllRelationshipsFromData();
                UpdateAllTargetBindings();
              }
            } else if (modelchange == ModelChangeType.ModelDisplaced) {
              this.RebuildParts();
            }
          }

        } else {  // not "has model change", handle change types in the model data

          if (change == ChangeType.Property) {
            string? name = e.PropertyName;
            Object? m = e.Object;
            IModel model = dia.Model;

            if (m == model) {  // handle Model property changes
              if (name == "NodeKeyProperty" || name == "NodeCategoryProperty" ||
                  name == "LinkFromKeyProperty" || name == "LinkToKeyProperty" ||
                  name == "LinkFromPortIdProperty" || name == "LinkToPortIdProperty" ||
                  name == "LinkLabelKeysProperty" ||
                  name == "NodeIsGroupProperty" || name == "NodeGroupKeyProperty" ||
                  name == "LinkCategoryProperty" || name == "NodeParentKeyProperty") {
                // whole node/link data can be replaced from model
                if (!dia.UndoManager.IsUndoingRedoing) {
                  this.RebuildParts();
                }
              }

            } else {  // handle Part and Link changes
              this.UpdateDataBindings(m, name);
            }
            dia.IsModified = true;

          } else if (change == ChangeType.Insert || change == ChangeType.Remove) {
            // more fine-grained item list updating
            this.ModifyItemList(e);
            dia.IsModified = true;
          }
        }
      } finally {
        dia.IsUpdatingModel = true;
      }
    }

    /// <summary>
    /// Update all parts' and links' target bindings.
    /// </summary>
    /// <param name="srcprop"></param>
    public void UpdateAllTargetBindings(string srcprop = "") {
      foreach (Part p in this.Parts) {
        p.UpdateTargetBindings(srcprop);
      }
      foreach (Node n in this.Nodes) {
        n.UpdateTargetBindings(srcprop);
      }
      foreach (Link l in this.Links) {
        l.UpdateTargetBindings(srcprop);
      }
    }

    /// <summary>
    /// Update all of the parts' links and containing group relationships to match the model data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// You should call this method if you have internally modified the model, such as inserting or deleting many objects.
    /// Otherwise this method should not have any effect if the modifications have
    /// been done using the methods provided by the Model class.
    /// </para>
    /// </remarks>
    /// <seealso cref="RebuildParts"/>
    public void UpdateAllRelationshipsFromData() {
      IModel model = _Diagram.Model;

      // A hash set turns each membership test into a constant-time lookup; with n nodes that is
      // about n lookups, not n by n comparisons.
      HashSet<Object> hash = new HashSet<object>();
      IEnumerable<Object?> coll = model.NodeDataSource;
      foreach (object data in coll) {
        hash.Add(data);
      }
      // remove parts whose data are no longer in the model data source
      List<object?> todel = new List<object?>();
      foreach (Node p in this.Nodes) {
        if (p.Data != null && !hash.Contains(p.Data)) todel.Add(p.Data);
      }
      foreach (Part p in this.Parts) {
        if (p.Data != null && !hash.Contains(p.Data)) todel.Add(p.Data);
      }
      // Stale data is collected first and removed afterwards, because removing while walking Nodes
      // or Parts would change the collection being iterated.
      foreach (object data in todel) {
        (model as IInternalModel)?.DoRemoveNodeData(data, false);
      }
      // make sure all data in model have a part
      foreach (object data in coll) {
        if (FindPartForData(data) == null) {
          (model as IInternalModel)?.DoAddNodeData(data, false);
        }
      }

      if (model is ILinkDataModel) {
        HashSet<Object> hash2 = new HashSet<object>();
        IEnumerable<Object?> coll2 = ((ILinkDataModel)model).LinkDataSource;
        foreach (object data in coll2) {
          hash2.Add(data);
        }
        // remove links whose data are no longer in the model data source
        List<object?> todel2 = new List<object?>();
        foreach (Link l in this.Links) {
          if (l.Data != null && !hash2.Contains(l.Data)) todel2.Add(l.Data);
        }
        foreach (object data in todel2) {
          (model as IInternalLinkDataModel)?.DoRemoveLinkData(data, false);
        }
        // make sure all data in model have a link
        foreach (object data in coll2) {
          if (FindLinkForData(data) == null) {
            (model as IInternalLinkDataModel)?.DoAddLinkData(data, false);
          }
        }
      }

      foreach (Part p in this.Parts) {
        p.UpdateRelationshipsFromData();
      }
      foreach (Node n in this.Nodes) {
        n.UpdateRelationshipsFromData();
      }
      foreach (Link l in this.Links) {
        l.UpdateRelationshipsFromData();
      }
    }

    /// <summary>
    /// Internal method to update all relevant links (including connected and the labels links) and the containing group.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This should only be called by UpdateModelData methods while Diagram.Model.IsUpdatingModel.
    /// </para>
    /// </remarks>
    public void UpdateRelationshipsFromData(Part part) {
      Object? data = part.Data;
      if (data == null) return;
      Diagram? diagram = part.Diagram;
      if (diagram == null) return;

      IModel model = this.Diagram.Model;

      var mgraph = model as ILinkLabelsModel;
      if (mgraph != null) {
        Link? link = part as Link;
        if (link != null) {
          Object? fromkey = mgraph.GetNodeKeyForLinkData(data, true);
          Node? fn = diagram.FindNodeForKey(fromkey);
          link.FromNode = fn;
          Object? tokey = mgraph.GetNodeKeyForLinkData(data, false);
          Node? tn = diagram.FindNodeForKey(tokey);
          link.ToNode = tn;
          ICollection? labkeys = mgraph.GetLabelKeysForLinkData(data);
          if (labkeys.Count > 0 || link.LabelNodes.Count > 0) {
            // if there is a single label and it is already the right node, nothing to do
            if (labkeys.Count == 1 && link.LabelNodes.Count == 1) {
              var iterator = labkeys.GetEnumerator();
              iterator.MoveNext();
              Object? labelkey = iterator.Current;
              Node n = link.LabelNodes.ElementAt(0);
              if (mgraph.GetKeyForNodeData(n.Data)!.Equals(labelkey)) {
                return;
              }
            }
            // otherwise calculate the keys to remove and to add
            HashSet<Object> newLabKeys = new HashSet<Object>();
            foreach (Object? k in labkeys) {
              newLabKeys.Add(k!);
            }
            HashSet<Object> oldLabKeys = new HashSet<Object>();
            foreach (Node labelnode in link.LabelNodes) {
              if (labelnode.Data != null) {
                Object? labelkey = mgraph.GetKeyForNodeData(labelnode.Data);
                if (labelkey != null) {
                  oldLabKeys.Add(labelkey);
                }
              }
            }
            // For example, an old set {a,b} and a new set {b,c} give a to delete and c to add,
            // while b is left untouched.
            HashSet<Object> keysToDelete = new HashSet<Object>(oldLabKeys);
            keysToDelete.ExceptWith(newLabKeys);
            HashSet<Object> keysToAdd = new HashSet<Object>(newLabKeys);
            keysToAdd.ExceptWith(oldLabKeys);
            if (!(keysToDelete.Count <= 0 && keysToAdd.Count <= 0)) {
              foreach (Object key in keysToDelete) {
                Node? labelnode = diagram.FindNodeForKey(key);
                if (labelnode != null && labelnode.LabeledLink == link) {
                  labelnode.LabeledLink = null;
                }
              }
              foreach (Object labelkey in keysToAdd) {
                Node? labelnode = diagram.FindNodeForKey(labelkey);
                if (labelnode != null && labelnode.LabeledLink != link) {
                  labelnode.LabeledLink = link;
                }
              }
            }
          }
          return;
        }
      }

      if (model is IGroupModel && !(part is Adornment)) {
        var mgroup = (IGroupModel)model;
        // since groups are created after their members, need to retry hooking up groups to members
        Object? groupkey = mgroup.GetGroupKeyForData(data);
        Part? p = diagram.FindPartForKey(groupkey);
        // A group key that names a non-group part leaves ContainingGroup unchanged; a missing key
        // or part clears it.
        if (p == null || p is Group) {
          part.ContainingGroup = p as Group;
        }
      } else {
        var mtree = model as ITreeModel;
        if (mtree != null) {
          var node = part as Node;
          if (node != null) {
            Object? parentkey = mtree.GetParentKeyForNodeData(data);
            Node? parent = diagram.FindNodeForKey(parentkey);
            Node? oldparent = node.FindTreeParentNode();
            if (parent != oldparent) {  // any change in parent?
              var tl = node.FindTreeParentLink();
              if (parent != null) {  // new parent
                if (tl != null) {
                  if (diagram.IsTreePathToChildren) {
                    tl.FromNode = parent;
                  } else {
                    tl.ToNode = parent;
                  }
                } else {  // add new link, as well
                  AddParentLink(parent, node);
                }
              } else {  // remove any link
                if (tl != null) diagram.DoRemove(tl, false);
              }
            }
          }
        }
      }
    }

    protected void UpdateDataBindings(Object? data, string? pname) {
      Part? part = this.FindPartForData(data);
      if (part != null) {
        part.UpdateTargetBindings(pname);
        // In a tree model the child's data also binds its tree link, so that link's bindings are
        // refreshed too.
        if (this.Diagram.Model is ITreeModel) {
          Link? l = this.Diagram.FindLinkForData(data);
          if (l != null) l.UpdateTargetBindings(pname);
        }
      } else {
        List<Panel>? list = this.FindPanelsForItem(data);
        if (list != null) {
          for (int i = 0; i < list.Count; i++) {
            list[i].UpdateTargetBindings(pname);
          }
        }
      }
      // A change to the model's SharedData may affect any binding, so all Parts are refreshed.
      if (data!.Equals(this.Diagram.Model.SharedData)) {
        this.UpdateAllTargetBindings(pname);
      }
    }

    private List<Panel>? FindPanelsForItem(Object? data) {
      List<Panel>? res = null;
      foreach (List<Panel> list in _ItemListPanelsMap.Values) {
        for (int i = 0; i < list.Count; i++) {
          Panel? p = list[i].FindItemPanelForData(data);
          if (p != null) {
            if (res == null) res = new List<Panel>();
            res.Add(p);
          }
        }
        // The search stops after the first item list that yields a match.
        if (res != null) break;
      }
      return res;
    }

    private void ModifyItemList(ChangedEvent e) {
      // handle "items" data list changes
      var data = e.Object;
      var ins = e.Change == ChangeType.Insert;
      // An event with no index is ignored, because the item elements cannot be positioned without
      // one.
      int? idx = (int?)(ins ? e.NewParam : e.OldParam);
      if (!idx.HasValue) return;
      Object val = ins ? e.NewValue! : e.OldValue!;
      // A list that no item panel shows has nothing to update.
      if (!_ItemListPanelsMap.TryGetValue(data!, out var list)) return;
      for (int i = 0; i < list.Count; i++) {
        Panel pan = list[i];
        if (ins) {
          pan.AddItemElement(val, idx.Value, true);
        } else {
          pan.RemoveItemElement(idx.Value);
        }
      }
    }

    internal void RememberItemListPanel(Panel pan) {
      var list = pan._ItemList;
      if (list != null) {
        _ItemListPanelsMap.TryGetValue(list, out var l);
        if (l == null) {
          List<Panel> m = new List<Panel>();
          m.Add(pan);
          _ItemListPanelsMap[list] = m;
        } else {
          for (int i = 0; i < l.Count; i++) {
            // A panel is registered at most once per item list.
            if (l[i] == pan) return;
          }
          l.Add(pan);
        }
      }
    }

    internal void ForgetItemListPanel(Panel pan, Diagram diagram) {
      pan.WalkPanels(p => { diagram.ForgetPictures(p); });
      var list = pan._ItemList;
      if (list != null) {
        _ItemListPanelsMap.TryGetValue(list, out var val);
        if (val != null) {
          for (int i = 0; i < val.Count; i++) {
            if (val[i] == pan) {
              val.RemoveAt(i);
              // An empty entry is removed so that FindPanelsForItem does not keep walking dead
              // lists.
              if (val.Count == 0) {
                _ItemListPanelsMap.Remove(list);
              }
              return;
            }
          }
        }
      }
    }

    /// <summary>
    /// Copy an IEnumerable of Parts into a Dictionary from old Part to copy.
    /// </summary>
    /// <param name="coll">collection of Parts</param>
    /// <param name="destdiagram">destination Diagram</param>
    /// <param name="check"></param>
    /// <returns>returns a Dictionary mapping from old Part to new Part</returns>
    public IDictionary<Part, Part> CopyParts(IEnumerable<Part> coll, Diagram? destdiagram, bool check = false) {
      Dictionary<Part, Part> dict = new();

      // create Copies of Parts
      foreach (Part p in coll) {
        CopyPart(p, destdiagram, dict, check);
      }

      if (destdiagram != null) {

        IModel model = destdiagram.Model;

        // unless links may be dragged alone, drop copied links that are not connected at both ends
        var ltool = destdiagram.ToolManager.FindTool("Dragging") as Tools.DraggingTool;
        // Dragging options decide whether copied links may stay with an end missing; without a
        // DraggingTool, the diagram's default drag options apply.
        var dragslink = ltool != null ? ltool.DragOptions.DragsLink : destdiagram._DefaultDragOptions.DragsLink;
        HashSet<Link> todelete = new();

        // fix parents of any newly copied tree nodes, remembering the copies of their tree links
        var newDictForRemoval = new Dictionary<Link, Link>();
        foreach (KeyValuePair<Part, Part> kvp in dict) {
          Part val = kvp.Value;
          Link? link = val as Link;
          if (link != null) {
            if (!dragslink && (link.FromNode == null || link.ToNode == null)) {
              todelete.Add(link);
            }
          } else if (val is Node && val.Data != null) {
            var tmodel = model as ITreeModel;
            if (tmodel != null) {
              Part newchild = val;
              // what was the parent of the old child?
              var oldchild = kvp.Key as Node;
              var oldparent = oldchild!.FindTreeParentNode();
              if (oldparent != null) {  // oldchild is a tree child
                // setting the parent key also creates a tree-link
                Part? parentval;
                // A tree child keeps its tree parent only when that parent was copied too;
                // otherwise the copy becomes a root.
                if (dict.TryGetValue(oldparent, out parentval) && parentval is Node) {
                  tmodel.SetParentKeyForNodeData(newchild.Data, model.GetKeyForNodeData(parentval.Data));
                  Link? l = destdiagram.FindLinkForData(newchild.Data);
                  // remember to maintain the old link too
                  Link? oldlink = oldchild.FindTreeParentLink();
                  // The old tree link is mapped to the new one, so callers see it in the returned
                  // dictionary even though the link itself was not copied.
                  if (oldlink != null && l != null) newDictForRemoval[oldlink] = l;
                } else {
                  tmodel.SetParentKeyForNodeData(newchild.Data, null);
                }
              }
            }
          }
        }

        // Half-connected links are removed only after the whole loop, so the dictionary is not
        // modified while being enumerated; they still appear in the returned dictionary.
        if (todelete.Count > 0) destdiagram.RemoveParts(todelete, false);

        if (newDictForRemoval.Count > 0) {
          foreach (var kvp in newDictForRemoval) {
            var oldlink = kvp.Key;
            var newlink = kvp.Value;
            dict[oldlink] = newlink;
          }
        }
      }

      // call copy function with destination information
      if (destdiagram != null && _Diagram != null) {
        IModel destmodel = destdiagram.Model;
        var copyfunc = destmodel.AfterCopyFunction;
        if (copyfunc != null) {
          // The after-copy callback receives old data mapped to new data, with entries skipped
          // where the source part had no data.
          Dictionary<object, object?> tempDict = new();
          foreach (KeyValuePair<Part, Part> item in dict) {
            var data = item.Key.Data;
            if (data != null) tempDict[data] = item.Value.Data;
          }
          IModel srcmodel = _Diagram.Model;
          copyfunc(tempDict, destmodel, srcmodel);
        }
      }

      // refresh all bindings of the copies
      foreach (KeyValuePair<Part, Part> item in dict) {
        item.Value.UpdateTargetBindings("");
      }
      return dict;
    }

    /// <summary>
    /// Called internally by <see cref="CopyParts"/>.
    /// </summary>
    /// <param name="part">given part</param>
    /// <param name="destdiagram">destination Diagram</param>
    /// <param name="dict">dictionary mapping from old Part to new Part</param>
    /// <param name="check">whether to check if part cannot Copy</param>
    /// <returns>returns the new Part created via Copy</returns>
    protected Part? CopyPart(Part? part, Diagram? destdiagram, Dictionary<Part, Part> dict, bool check) {
      if (part == null) return null;
      if (check && !part.CanCopy()) return null;
      // The dictionary stops repeated copying, for example a member reached through both a group
      // and a selection, and ends recursion through label nodes.
      if (dict.ContainsKey(part)) return dict[part];
      Part? copy = CopyPartData(part, destdiagram);
      if (copy == null) return null;
      copy.IsSelected = false;
      copy.IsHighlighted = false;
      dict[part] = copy;

      if (part is Node node) {
        var fromNode = node as Node;
        // Links copied earlier than this node are now pointed at the copy; links copied later
        // connect themselves in the Link branch below.
        foreach (Link? link in fromNode.LinksConnected) {
          if (link!.FromNode == fromNode && dict.TryGetValue(link, out Part? val)) {
            var newLink = val as Link;
            if (newLink != null) {
              newLink.FromNode = copy as Node;
            }
          }
          if (link.ToNode == fromNode && dict.TryGetValue(link, out Part? val1)) {
            Link? newLink = val1 as Link;
            if (newLink != null) {
              newLink.ToNode = copy as Node;
            }
          }
        }

        // for group, copy all its members
        Group? p2 = part as Group;
        if (p2 != null) {
          Group? p2Copy = copy as Group;
          if (p2Copy != null) {
            foreach (Part mem in p2.MemberParts) {
              Part? m = this.CopyPart(mem, destdiagram, dict, check);
              if (m is not Link && m != null) {
                m.ContainingGroup = p2Copy;
              }
            }
          }
        }
      } else {
        Link? link = part as Link;
        if (link != null) {
          Link? copyLink = copy as Link;
          if (copyLink != null) {
            Node? node1 = link.FromNode;
            if (node1 != null) {
              Part? copyNode;
              if (dict.TryGetValue(node1, out copyNode)) {
                copyLink.FromNode = copyNode as Node;
              }
            }
            Node? node2 = link.ToNode;
            if (node2 != null) {
              Part? copyNode;
              if (dict.TryGetValue(node2, out copyNode)) {
                copyLink.ToNode = copyNode as Node;
              }
            }
            foreach (Node labelnode in link.LabelNodes) {
              var labelCopy = CopyPart(labelnode, destdiagram, dict, check);
              if (labelCopy != null) {
                Node? n = labelCopy as Node;
                if (n != null) {
                  n.LabeledLink = copyLink;
                }
              }
            }
          }
        }
      }
      return copy;
    }


    /// <summary>
    /// Called internally by <see cref="CopyPart"/> after checking that this Part can be copied.
    /// </summary>
    /// <param name="part">given part</param>
    /// <param name="destdiagram">destination Diagram</param>
    /// <returns>returns the new Part created via Copy</returns>
    protected Part? CopyPartData(Part part, Diagram? destdiagram) {
      Part? copy = null;
      var data = part.Data;
      // With a destination diagram, bound parts are copied by copying their data into that model,
      // which then creates the new Part through the usual model change path.
      if (data != null && destdiagram != null) {  // need to copy associated data
        IModel model = destdiagram.Model;
        if (part is Link) {  // copy link data
          ILinkDataModel? linkmodel = model as ILinkDataModel;
          if (linkmodel != null) {
            Object? linkdata = linkmodel.CopyLinkData(data);
            if (linkdata != null) {
              linkmodel.AddLinkData(linkdata);
              copy = destdiagram.FindLinkForData(linkdata);
            }
          }
        } else {  // copy node data
          Object? nodedata = model.CopyNodeData(data);
          if (nodedata != null) {
            model.AddNodeData(nodedata);
            copy = destdiagram.FindPartForData(nodedata);
          }
        }
      } else {
        part.FreezeBindings();
        copy = part.Copy() as Part;
        if (copy != null) {
          Diagram? diagram = _Diagram;
          if (destdiagram != null) {
            destdiagram.Add(copy);
          } else if (data != null && diagram != null &&
                     diagram.CommandHandler != null && diagram.CommandHandler.CopiesClipboardData) {
            var model = diagram.Model;
            object? newdata = null;
            var linkmodel = model as ILinkDataModel;
            if (copy is Link && linkmodel != null) {
              newdata = linkmodel.CopyLinkData(data);
            } else {
              newdata = model.CopyNodeData(data);
            }
            if (newdata != null) {
              copy.Data = newdata;
            }
          }
        }
      }
      return copy;
    }

    /// <summary>Gets the collection of Nodes in this Diagram.</summary>
    public HashSet<Node> Nodes {
      get { return _Nodes; }
    }

    /// <summary>Gets the collection of Links in this Diagram.</summary>
    public HashSet<Link> Links {
      get { return _Links; }
    }

    /// <summary>
    /// Gets the collection of Parts that are neither Nodes nor Links.
    /// </summary>
    public HashSet<Part> Parts {
      get { return _Parts; }
    }

    /// <summary>Gets or sets the Diagram that owns the PartManager.</summary>
    /// <value>Diagram or null</value>
    public Diagram Diagram {
      get { return _Diagram; }
      internal set { _Diagram = value; }
    }

    /// <summary>
    /// Gets or sets whether created Parts should add themselves to the "Tool"
    /// <see cref="Layer"/>, which is not normally visible or interactive.
    /// The default value is false.
    /// </summary>
    /// <remarks>
    /// Normally you will not need to set this property.
    /// </remarks>
    /// <value>true if parts are to be in the "Tool" layer.</value>
    public bool AddsToTemporaryLayer {
      get { return _AddsToTemporaryLayer; }
      set { _AddsToTemporaryLayer = value; }
    }

    /// <summary>
    /// These flags are static, so each missing-template warning is printed once per process, not
    /// once per diagram.
    /// </summary>
    internal static Boolean _WarnedAboutNoNodeTemplate = false;
    internal static Boolean _WarnedAboutNoGroupTemplate = false;
    internal static Boolean _WarnedAboutNoLinkTemplate = false;
  } // end PartManager

} // end Northwoods.Go
