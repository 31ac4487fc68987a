using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Agilent.CommandExpert.Common.Interfaces;
using Agilent.CommandExpert.Common.Services;

namespace Agilent.CommandExpert.Common.Models
{
	/// <summary>
	/// A tree item model that has an XmlNode as its data behind
	/// the scenes.
	/// </summary>
	public class XmlItemModel : TreeItemModel, ICloneable
	{
		/// <summary>
		/// The node that is the data node for this model.
		/// Parsed and turned into children contained within this model.
		/// </summary>
		public XmlNode DataNode { get; protected set; }

		/// <summary>
		/// The xml document that is at the top of the tree model
		/// of which this is a part.
		/// </summary>
		public IXmlDocument RootDocument { get; protected set; }

		/// <summary>
		/// The order in which child nodes should start appearing in
		/// the Xml document, as defined in the XSD document for
		/// the device.
		/// </summary>
		protected virtual string[] ElementNameOrder { get { return null; } }

		/// <summary>
		/// True if the xml has been fully parsed.
		/// </summary>
		protected bool DoneParsing { get { return EventsEnabled; } }

		// An enumeration for the parsing state
		private enum ParseMode { None, Parsing, Parsed }

		/// <summary>
		/// The initial parse occurs when the data is accessed as a child of 
		/// another item model.
		/// </summary>
		private ParseMode _mode;

		/// <summary>
		/// The name of the design comments property.
		/// </summary>
		public const string DesignCommentsPropertyName = "DesignComments";

		/// <summary>
		/// The name of the runtime comments property.
		/// </summary>
		public const string RuntimeCommentsPropertyName = "RuntimeComments";

		/// <summary>
		/// The comments that are valid during design/programming.
		/// Contains a list of all design comments found in DataNode.
		/// </summary>
		private Dictionary<string, string> _designComments;

		/// <summary>
		/// A collection of just xml objects in DesignComments.
		/// </summary>
		private Dictionary<string, XmlComment> _xmlDesignComments;

		/// <summary>
		/// The comments that are valid/result during runtime.
		/// Contains a list of all runtime comments found in DataNode.
		/// </summary>
		private Dictionary<string, string> _runtimeComments;

		/// <summary>
		/// A collection of just xml objects in RuntimeComments.
		/// </summary>
		private Dictionary<string, XmlComment> _xmlRuntimeComments;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="node">Xml element for command</param>
		/// <param name="parent">The model that is the parent of this model.</param>
		public XmlItemModel(XmlNode node, XmlItemModel parent) : base(parent)
		{
			DataNode = node;
			// A root item has no parent, so RootDocument stays null until a subclass sets it.
			if (parent != null) RootDocument = parent.RootDocument;
		}

		/// <summary>
		/// Override to cause a lazy parse the first time the children
		/// are accessed.
		/// </summary>
		[Browsable(false)]
		public override List<TreeItemModel> ChildItems
		{
			get
			{
				// Reading the children runs the one-time parse first, which also turns events on
				// for this item.
				ParseData();
				return base.ChildItems;
			}
		}

		/// <summary>
		/// The design comments stored in the data node of this item.
		/// </summary>
		[AttributeUndoable(false)]
		public Dictionary<string, string> DesignComments
		{
			get
			{
				ParseComments();
				// A copy is returned so callers cannot change the cached comments without going
				// through the setter.
				return new Dictionary<string, string>(_designComments);
			}
			set
			{
				ParseComments();
				bool changed = false;
				var newXmlDesignComments = new Dictionary<string, XmlComment>();
				if (value != null)
				{
					// Start by adding/updating all that are in the new dictionary
					string newXml;
					XmlComment oldXml;
					foreach (KeyValuePair<string, string> kvp in value)
					{
						newXml = XmlHelper.WriteDesignComment(kvp.Key, kvp.Value);
						// A key not yet in the XML gets a new comment node appended at the end of
						// the data node.
						if (!_xmlDesignComments.TryGetValue(kvp.Key, out oldXml))
						{
							changed = true;
							oldXml = DataNode.OwnerDocument.CreateComment(newXml);
							DataNode.AppendChild(oldXml);
						}
						else
						{
							if (oldXml.Data != newXml)
								changed = true;
							// Matched keys are taken out of the old map, so whatever remains after
							// the loop belongs to keys that are gone.
							_xmlDesignComments.Remove(kvp.Key);
							oldXml.Data = newXml;
						}
						newXmlDesignComments.Add(kvp.Key, oldXml);
					}
					// Next remove whatever wasn't added
					foreach (XmlComment oldComment in _xmlDesignComments.Values)
					{
						changed = true;
						// Comments whose keys are missing from the new dictionary are removed from
						// the XML.
						DataNode.RemoveChild(oldComment);
					}
				}
				var oldComments = _designComments;
				// The caller's dictionary is kept as it is, so later changes the caller makes to
				// it bypass the XML.
				_designComments = value;
				_xmlDesignComments = newXmlDesignComments;
				// Setting the same keys and text again raises no event and leaves the dirty flag
				// alone.
				if (changed)
					NotifyPropertyChangedDirty(DesignCommentsPropertyName, oldComments, value);
			}
		}

		/// <summary>
		/// The runtime comments stored in the data node of this item.
		/// </summary>
		[AttributeUndoable(false)]
		public Dictionary<string, string> RuntimeComments
		{
			get
			{
				ParseComments();
				return new Dictionary<string, string>(_runtimeComments);
			}
			set
			{
				ParseComments();
				bool changed = false;
				var newXmlRuntimeComments = new Dictionary<string, XmlComment>();
				if (value != null)
				{
					// Start by adding/updating all that are in the new dictionary
					string newRuntimeComment;
					XmlComment oldXml;
					foreach (KeyValuePair<string, string> kvp in value)
					{
						newRuntimeComment = XmlHelper.WriteRuntimeComment(kvp.Key, kvp.Value);
						// Existing comment nodes are updated in place, which keeps their position
						// among the other children.
						if (!_xmlRuntimeComments.TryGetValue(kvp.Key, out oldXml))
						{
							changed = true;
							oldXml = DataNode.OwnerDocument.CreateComment(newRuntimeComment);
							DataNode.AppendChild(oldXml);
						}
						else
						{
							if (oldXml.Data != newRuntimeComment)
								changed = true;
							_xmlRuntimeComments.Remove(kvp.Key);
							oldXml.Data = newRuntimeComment;
						}
						newXmlRuntimeComments.Add(kvp.Key, oldXml);
					}
					// Next remove whatever wasn't added
					foreach (XmlComment oldComment in _xmlRuntimeComments.Values)
					{
						changed = true;
						DataNode.RemoveChild(oldComment);
					}
				}
				var oldComments = _runtimeComments;
				// Setting null leaves the cache null, so the next ParseComments call reads the
				// comments again from the XML.
				_runtimeComments = value;
				_xmlRuntimeComments = newXmlRuntimeComments;
				if (changed)
					NotifyPropertyChangedDirty(RuntimeCommentsPropertyName, oldComments, value);
			}
		}

		/// <summary>
		/// Clear out and disconnect any comments connected to this object
		/// in the XML.
		/// </summary>
		/// <param name="clearDesign">True to clear the design comments.</param>
		/// <param name="clearRuntime">True to clear the runtime comments.</param>
		public void ClearComments(bool clearDesign, bool clearRuntime)
		{
			var commentsToClear = new List<XmlNode>();
			// Comments of the Normal type are removed whatever the flags say.
			foreach (XmlNode node in DataNode)
			{
				if (node.NodeType == XmlNodeType.Comment)
				{
					switch (XmlHelper.GetCommentType((XmlComment)node))
					{
						case XmlHelper.CommentType.Normal:
							commentsToClear.Add(node);
							break;
						case XmlHelper.CommentType.Design:
							if (clearDesign)
								commentsToClear.Add(node);
							break;
						case XmlHelper.CommentType.Runtime:
							if (clearRuntime)
								commentsToClear.Add(node);
							break;
					}
				}
			}
			// Through a collection of the nodes so as not to clear nodes
			// while enumerating
			foreach (XmlNode node in commentsToClear)
			{
				DataNode.RemoveChild(node);
			}
			// The caches are cleared only if they were already parsed; otherwise the next read
			// parses the XML, which no longer has those comments.
			if (clearDesign && _designComments != null)
			{
				_designComments.Clear();
				_xmlDesignComments.Clear();
			}
			if (clearRuntime && _runtimeComments != null)
			{
				_runtimeComments.Clear();
				_xmlRuntimeComments.Clear();
			}
		}

		#region ICloneable Members

		/// <summary>
		/// Creates a copy of this tree model, with its copy of the underlying data node
		/// cloned. The returned model will already have its ParseData method executed.
		/// </summary>
		/// <returns>A clone of this item and all of its children.</returns>
		public object Clone()
		{
			XmlNode clonedNode = DataNode.Clone();
			// The subclass must have a public constructor taking a node and a parent. The clone
			// shares the parent but is not added to its children.
			XmlItemModel newModel = (XmlItemModel)Activator.CreateInstance(GetType(), new object[2]{clonedNode,this.Parent});
			// Parsing at once gives the clone a child tree built from the copied node and turns
			// its events on.
			newModel.ParseData();
			return newModel;
		}

		#endregion

		/// <summary>
		/// Notifies that a property has changed and that this causes
		/// a change in the saved data. Dirty flag is set.
		/// </summary>
		/// <param name="propertyName">The name of the property changed</param>
		/// <param name="oldValue">The old value of the property</param>
		/// <param name="newValue">The new value of the property</param>
		public void NotifyPropertyChangedDirty(string propertyName, object oldValue, object newValue)
		{
			// The dirty flag is set even when events are off, so changes during loading still mark
			// the document.
			SetDirtyFlag();
			base.NotifyPropertyChanged(propertyName, oldValue, newValue);
		}

		/// <summary>
		/// This function is automatically called during a push
		/// to the device. Override to trim away any unecessary
		/// properties or objects that are not being used.
		/// </summary>
		public virtual void Optimize()
		{
			foreach (TreeItemModel item in ChildItems)
			{
				XmlItemModel xmlItem = item as XmlItemModel;
				if (xmlItem != null)
				{
					xmlItem.Optimize();
				}
			}
		}

		/// <summary>
		/// Create a new XML node representation.
		/// Use this function if you wish to create a new child model that does
		/// not exist in the xml yet (like when an array grows). 
		/// </summary>
		/// <typeparam name="T">The type of child to create.</typeparam>
		/// <param name="node">The xml node for the new child.</param>
		/// <returns>The model made for the node provided. This model
		/// will have already had its ParseData method executed.</returns>
		protected T CreateDynamicChild<T>(XmlNode node) where T : XmlItemModel
		{
			// Make sure the parent is parsed
			ParseData();
			// T must have a public constructor taking a node and a parent.
			T newChild = (T)Activator.CreateInstance(typeof(T), new object[2] { node, this });
			// The child is parsed before it is added, so its own events are on and its XML is
			// ready when it joins the tree.
			newChild.ParseData();
			AddChild(newChild);
			return newChild;
		}

		/// <summary>
		/// Release a dynamically created child.
		/// Sets the member to null and records the property as changed.
		/// </summary>
		/// <typeparam name="T">The type of model to delete.</typeparam>
		/// <param name="member">The variable that points to the model.</param>
		/// <param name="propertyName">The name of the property that will
		/// notify of the delete.</param>
		/// <param name="newValues">The collection of changed property values.</param>
		protected void DeleteDynamicChild<T>(ref T member, string propertyName, Dictionary<string, object> newValues) where T : XmlItemModel
		{
			member = null;
			if (newValues != null)
				newValues[propertyName] = null;
		}

		protected override Dictionary<string, object> OnAddChild(TreeItemModel child)
		{
			Dictionary<string, object> newValues = base.OnAddChild(child);
			// While parsing, the child's node is already in the XML, so it is attached only after
			// parsing is done.
			if (this.DoneParsing)
			{
				XmlItemModel c = child as XmlItemModel;
				// The node is placed according to ElementNameOrder rather than simply appended.
				XmlHelper.AppendElement(DataNode, c.DataNode, ElementNameOrder);
				SetDirtyFlag();
			}
			return newValues;
		}

		protected override Dictionary<string, object> OnClearChildItems(List<TreeItemModel> oldChildren)
		{
			Dictionary<string, object> newValues = base.OnClearChildItems(oldChildren);
			// Every child must be an XmlItemModel whose node sits directly under DataNode, or this
			// cast or the removal throws.
			foreach (XmlItemModel child in oldChildren)
			{
				DataNode.RemoveChild(child.DataNode);
			}
			SetDirtyFlag();
			return newValues;
		}

		protected override Dictionary<string, object> OnDeleteChild(TreeItemModel child)
		{
			Dictionary<string, object> newValues = base.OnDeleteChild(child);
			XmlItemModel c = child as XmlItemModel;
			DataNode.RemoveChild(c.DataNode);
			SetDirtyFlag();
			return newValues;
		}

		protected override Dictionary<string, object> OnInsertChildAfter(TreeItemModel child, TreeItemModel after)
		{
			Dictionary<string, object> newValues = base.OnInsertChildAfter(child, after);
			XmlItemModel c = child as XmlItemModel;
			XmlItemModel a = after as XmlItemModel;
			// With no previous item, InsertAfter with a null reference puts the node first in the
			// data node.
			DataNode.InsertAfter(c.DataNode, a != null ? a.DataNode : null);
			SetDirtyFlag();
			return newValues;
		}

		protected override Dictionary<string, object> OnMoveChildAfter(TreeItemModel child, TreeItemModel after)
		{
			Dictionary<string, object> newValues = base.OnMoveChildAfter(child, after);
			XmlItemModel c = child as XmlItemModel;
			XmlItemModel a = after as XmlItemModel;
			// The node is detached first and then put back after the node of after.
			DataNode.RemoveChild(c.DataNode);
			DataNode.InsertAfter(c.DataNode, a != null ? a.DataNode : null);
			SetDirtyFlag();
			return newValues;
		}

		/// <summary>
		/// Override to parse this models children in the XML tree. This
		/// function will be executed when the children of this item have
		/// been asked for, but only once.
		/// </summary>
		protected virtual void OnParseData()
		{
		}

		/// <summary>
		/// Will cause OnParseData to be executed once for this model.
		/// </summary>
		public void ParseData()
		{
			// If the node has not been set, don't attempt a parse
			if (this.DataNode == null)
				return;
			// Only parse if needed
			if (_mode != ParseMode.None)
				return;
			// The Parsing state stops a nested ParseData call during OnParseData from parsing
			// again.
			_mode = ParseMode.Parsing;
			OnParseData();
			_mode = ParseMode.Parsed;
			// Events come on only after parsing, so building the children raises no events and
			// does not mark the document modified.
			EventsEnabled = true;
		}

		/// <summary>
		/// Mark the document as modified.
		/// </summary>
		protected virtual void SetDirtyFlag()
		{
			if (RootDocument != null) RootDocument.IsDirty = true;
		}

		/// <summary>
		/// Read in the design and runtime comments found in this object's child list.
		/// </summary>
		private void ParseComments()
		{
			// Either map set to null makes the next read parse the XML again.
			if (_designComments != null && _runtimeComments != null)
				return;
			_designComments = new Dictionary<string, string>();
			_xmlDesignComments = new Dictionary<string, XmlComment>();
			_runtimeComments = new Dictionary<string, string>();
			_xmlRuntimeComments = new Dictionary<string, XmlComment>();
			string key;
			string value;
			foreach (XmlNode node in DataNode)
			{
				if (node.NodeType == XmlNodeType.Comment)
				{
					// A comment is read as design first; only if that fails is it tried as
					// runtime.
					if (XmlHelper.ParseDesignComment(node.Value, out key, out value))
					{
						// If a key occurs twice, the later comment wins and the earlier node stays
						// in the XML without being tracked.
						_designComments[key] = value;
						_xmlDesignComments[key] = (XmlComment)node;
					}
					else if (XmlHelper.ParseRuntimeComment(node.Value, out key, out value))
					{
						_runtimeComments[key] = value;
						_xmlRuntimeComments[key] = (XmlComment)node;
					}
				}
			}
		}

		protected void FireEventsDirty(Dictionary<string, object> oldValues, Dictionary<string, object> newValues)
		{
			if (!EventsEnabled) return;
			foreach (KeyValuePair<string, object> kvp in newValues)
			{
				// Like FireEvents, but each change also marks the document modified.
				NotifyPropertyChangedDirty(kvp.Key, oldValues[kvp.Key], kvp.Value);
			}
		}
	}
}
