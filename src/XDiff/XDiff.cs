using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Agilent.CommandExpert.Common.XDiff
{
	/// <summary>
	/// Finds, stores and replays the differences between two XML documents as XDiffActions. A
	/// path is a list of steps from the document, joined by '/': an element with a key attribute
	/// of the customization is named by its value, as in Item[@name='a'] (a quote in the value is
	/// doubled), and any other node by its position among the siblings of its kind, as in R[1] or
	/// #comment[2]. Declarations and document types are left to the base file.
	/// </summary>
	public static class XDiff
	{
		/// <summary>
		/// Returns the actions that turn before into after; before itself is left alone. Each
		/// action is applied to a copy of before as it is found, so its paths are the ones that
		/// Apply meets at that point.
		/// </summary>
		public static List<XDiffAction> Diff(XmlDocument before, XmlDocument after, XDiffCustomization customization)
		{
			List<XDiffAction> actions = new List<XDiffAction>();
			XmlDocument work = (XmlDocument)before.CloneNode(true);
			DiffNode(work, work, after, customization, actions);
			return actions;
		}

		/// <summary>
		/// Applies the actions in order. An action whose node is gone is skipped with a warning;
		/// the others are still applied.
		/// </summary>
		public static List<XDiffWarning> Apply(XmlDocument document, List<XDiffAction> actions, XDiffCustomization customization)
		{
			List<XDiffWarning> warnings = new List<XDiffWarning>();
			foreach (XDiffAction action in actions)
			{
				string reason = ApplyAction(document, action);
				if (reason != null)
				{
					warnings.Add(new XDiffWarning(action, reason));
				}
			}
			return warnings;
		}

		/// <summary>
		/// Writes the actions as XML, one element for each, named by its operation. The stream is
		/// left open.
		/// </summary>
		public static void WriteActions(Stream stream, List<XDiffAction> actions)
		{
			using (XmlWriter writer = XmlWriter.Create(stream, XmlHelper.DefaultWriterSettings))
			{
				writer.WriteStartElement("XDiff");
				foreach (XDiffAction action in actions)
				{
					writer.WriteStartElement(action.Operation.ToString());
					writer.WriteAttributeString("path", action.Path);
					if (action.Name != null) writer.WriteAttributeString("name", action.Name);
					if (action.Value != null) writer.WriteAttributeString("value", action.Value);
					if (action.After != null) writer.WriteAttributeString("after", action.After);
					if (action.Node != null) action.Node.WriteTo(writer);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		public static List<XDiffAction> ReadActions(Stream stream)
		{
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.Load(stream);
			List<XDiffAction> actions = new List<XDiffAction>();
			foreach (XmlNode node in document.DocumentElement.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					actions.Add(new XDiffAction((XDiffOperation)Enum.Parse(typeof(XDiffOperation), node.Name),
						XmlHelper.GetAttributeValue(node, "path"), XmlHelper.GetAttributeValue(node, "name"),
						XmlHelper.GetAttributeValue(node, "value"), XmlHelper.GetAttributeValue(node, "after"), node.FirstChild));
				}
			}
			return actions;
		}

		/// <summary>
		/// Makes work, a node of the copy, like after: its attributes, then its children, matched
		/// by their steps; unmatched ones are removed or inserted, matched ones moved into place
		/// and compared in turn.
		/// </summary>
		private static void DiffNode(XmlDocument document, XmlNode work, XmlNode after, XDiffCustomization customization, List<XDiffAction> actions)
		{
			if (after.Attributes != null)
			{
				List<string> removed = new List<string>();
				foreach (XmlAttribute attribute in work.Attributes)
				{
					if (after.Attributes[attribute.Name] == null)
					{
						removed.Add(attribute.Name);
					}
				}
				foreach (string name in removed)
				{
					Record(document, new XDiffAction(XDiffOperation.RemoveAttribute, GetPath(work, customization), name, null, null, null), actions);
				}
				foreach (XmlAttribute attribute in after.Attributes)
				{
					if (XmlHelper.GetAttributeValue(work, attribute.Name) != attribute.Value)
					{
						Record(document, new XDiffAction(XDiffOperation.SetAttribute, GetPath(work, customization), attribute.Name, attribute.Value, null, null), actions);
					}
				}
			}

			List<XmlNode> workChildren = GetChildren(work);
			List<XmlNode> afterChildren = GetChildren(after);
			Dictionary<string, XmlNode> byStep = new Dictionary<string, XmlNode>();
			foreach (XmlNode child in workChildren)
			{
				byStep[GetStep(child, customization)] = child;
			}
			// matches[i] is the node of work that becomes afterChildren[i], or null for a new one.
			List<XmlNode> matches = new List<XmlNode>();
			foreach (XmlNode child in afterChildren)
			{
				XmlNode match;
				byStep.TryGetValue(GetStep(child, customization), out match);
				matches.Add(match);
			}
			foreach (XmlNode child in workChildren)
			{
				if (!matches.Contains(child))
				{
					Record(document, new XDiffAction(XDiffOperation.Remove, GetPath(child, customization), null, null, null, null), actions);
				}
			}

			XmlNode previous = null;
			for (int i = 0; i < afterChildren.Count; ++i)
			{
				string afterStep = previous != null ? GetStep(previous, customization) : null;
				XmlNode node = matches[i];
				if (node == null)
				{
					Record(document, new XDiffAction(XDiffOperation.Insert, GetPath(work, customization), null, null, afterStep, afterChildren[i]), actions);
					node = previous != null ? previous.NextSibling : GetChildren(work)[0];
				}
				else
				{
					List<XmlNode> current = GetChildren(work);
					int index = current.IndexOf(node);
					if ((index > 0 ? current[index - 1] : null) != previous)
					{
						Record(document, new XDiffAction(XDiffOperation.Move, GetPath(node, customization), null, null, afterStep, null), actions);
					}
				}
				previous = node;
			}

			for (int i = 0; i < afterChildren.Count; ++i)
			{
				if (matches[i] == null)
				{
					continue;
				}
				if (matches[i].NodeType == XmlNodeType.Element)
				{
					DiffNode(document, matches[i], afterChildren[i], customization, actions);
				}
				else if (matches[i].Value != afterChildren[i].Value)
				{
					Record(document, new XDiffAction(XDiffOperation.SetValue, GetPath(matches[i], customization), null, afterChildren[i].Value, null, null), actions);
				}
			}
		}

		private static void Record(XmlDocument document, XDiffAction action, List<XDiffAction> actions)
		{
			actions.Add(action);
			ApplyAction(document, action);
		}

		/// <summary>
		/// Applies one action; returns why it could not be, or null once it is.
		/// </summary>
		private static string ApplyAction(XmlDocument document, XDiffAction action)
		{
			XmlNode node = FindPath(document, action.Path);
			if (node == null)
			{
				return "no node at that path";
			}
			XmlNode parent = action.Operation == XDiffOperation.Insert ? node : node.ParentNode;
			XmlNode after = null;
			if (action.After != null)
			{
				after = FindStep(parent, action.After);
				if (after == null)
				{
					return String.Format("no node '{0}' to follow", action.After);
				}
			}
			switch (action.Operation)
			{
				case XDiffOperation.SetAttribute:
					XmlHelper.SetAttributeValue(node, action.Name, action.Value);
					break;
				case XDiffOperation.RemoveAttribute:
					XmlHelper.SetAttributeValue(node, action.Name, (string)null);
					break;
				case XDiffOperation.SetValue:
					node.Value = action.Value;
					break;
				case XDiffOperation.Remove:
					parent.RemoveChild(node);
					break;
				case XDiffOperation.Move:
					parent.RemoveChild(node);
					Place(parent, node, after);
					break;
				case XDiffOperation.Insert:
					Place(parent, document.ImportNode(action.Node, true), after);
					break;
			}
			return null;
		}

		/// <summary>
		/// Puts node after the given child of parent, or first when after is null.
		/// </summary>
		private static void Place(XmlNode parent, XmlNode node, XmlNode after)
		{
			if (after != null)
			{
				parent.InsertAfter(node, after);
				return;
			}
			List<XmlNode> children = GetChildren(parent);
			parent.InsertBefore(node, children.Count > 0 ? children[0] : null);
		}

		/// <summary>
		/// The children that a diff compares: all but declarations and document types.
		/// </summary>
		private static List<XmlNode> GetChildren(XmlNode parent)
		{
			List<XmlNode> children = new List<XmlNode>();
			foreach (XmlNode child in parent.ChildNodes)
			{
				if ((child.NodeType != XmlNodeType.XmlDeclaration) && (child.NodeType != XmlNodeType.DocumentType))
				{
					children.Add(child);
				}
			}
			return children;
		}

		/// <summary>
		/// An element's name, a name such as #comment or #text, or '?' and the name of any other
		/// node, such as a processing instruction.
		/// </summary>
		private static string GetKind(XmlNode node)
		{
			return (node.NodeType == XmlNodeType.Element) || (node.Name[0] == '#') ? node.Name : "?" + node.Name;
		}

		private static string GetPath(XmlNode node, XDiffCustomization customization)
		{
			string path = "";
			for (; node.ParentNode != null; node = node.ParentNode)
			{
				path = GetStep(node, customization) + (path.Length > 0 ? "/" + path : "");
			}
			return path;
		}

		private static string GetStep(XmlNode node, XDiffCustomization customization)
		{
			string kind = GetKind(node);
			if (node.NodeType == XmlNodeType.Element)
			{
				foreach (string key in customization.KeyAttributes)
				{
					string value = XmlHelper.GetAttributeValue(node, key);
					if (value == null)
					{
						continue;
					}
					int count = 0;
					foreach (XmlNode sibling in node.ParentNode.ChildNodes)
					{
						if ((GetKind(sibling) == kind) && (XmlHelper.GetAttributeValue(sibling, key) == value))
						{
							++count;
						}
					}
					if (count == 1)
					{
						return String.Format("{0}[@{1}='{2}']", kind, key, value.Replace("'", "''"));
					}
				}
			}
			int index = 0;
			for (XmlNode sibling = node; sibling != null; sibling = sibling.PreviousSibling)
			{
				if (GetKind(sibling) == kind)
				{
					++index;
				}
			}
			return String.Format("{0}[{1}]", kind, index);
		}

		/// <summary>
		/// Follows a path from the document; null when a step finds no node.
		/// </summary>
		private static XmlNode FindPath(XmlDocument document, string path)
		{
			XmlNode node = document;
			bool quoted = false;
			int start = 0;
			for (int i = 0; (i <= path.Length) && (node != null); ++i)
			{
				if ((i == path.Length) || ((path[i] == '/') && !quoted))
				{
					if (i > start)
					{
						node = FindStep(node, path.Substring(start, i - start));
					}
					start = i + 1;
				}
				else if (path[i] == '\'')
				{
					// A doubled quote turns this off and on again.
					quoted = !quoted;
				}
			}
			return node;
		}

		private static XmlNode FindStep(XmlNode parent, string step)
		{
			int open = step.IndexOf('[');
			string kind = step.Substring(0, open);
			string inner = step.Substring(open + 1, step.Length - open - 2);
			string key = null;
			string value = null;
			int index = 0;
			if (inner[0] == '@')
			{
				int equal = inner.IndexOf('=');
				key = inner.Substring(1, equal - 1);
				value = inner.Substring(equal + 2, inner.Length - equal - 3).Replace("''", "'");
			}
			else
			{
				index = Int32.Parse(inner);
			}
			foreach (XmlNode child in parent.ChildNodes)
			{
				if ((GetKind(child) == kind) && (key != null ? XmlHelper.GetAttributeValue(child, key) == value : --index == 0))
				{
					return child;
				}
			}
			return null;
		}
	}
}
