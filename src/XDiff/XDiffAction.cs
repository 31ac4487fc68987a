using System.Xml;

namespace Agilent.CommandExpert.Common.XDiff
{
	/// <summary>
	/// The kinds of change that an XDiffAction makes.
	/// </summary>
	public enum XDiffOperation
	{
		SetAttribute,
		RemoveAttribute,
		SetValue,
		Insert,
		Remove,
		Move
	}

	/// <summary>
	/// One change to an XML document. Path addresses the node that is changed, or for Insert the
	/// parent that receives Node. After names the sibling that an inserted or moved node follows;
	/// null puts it first.
	/// </summary>
	public class XDiffAction
	{
		public XDiffAction(XDiffOperation operation, string path, string name, string value, string after, XmlNode node)
		{
			Operation = operation;
			Path = path;
			Name = name;
			Value = value;
			After = after;
			Node = node;
		}

		public XDiffOperation Operation { get; private set; }

		public string Path { get; private set; }

		/// <summary>
		/// The attribute's name, for SetAttribute and RemoveAttribute.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// The new value, for SetAttribute and SetValue.
		/// </summary>
		public string Value { get; private set; }

		public string After { get; private set; }

		/// <summary>
		/// The node to insert, with its whole subtree.
		/// </summary>
		public XmlNode Node { get; private set; }
	}
}
