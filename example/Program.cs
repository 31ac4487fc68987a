using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Agilent.CommandExpert.Common;
using Agilent.CommandExpert.Common.Interfaces;
using Agilent.CommandExpert.Common.Models;
using Agilent.CommandExpert.Common.XDiff;

namespace Example
{
	/// <summary>
	/// A caller's document: an XML file whose user edits are kept in its ".delta" file, with
	/// elements identified by their name attribute.
	/// </summary>
	public class CustomizedDocument : IXmlDocument
	{
		private XDiffCustomization _customization = new XDiffCustomization();

		public CustomizedDocument(string filepath)
		{
			_customization.KeyAttributes.Add("name");
			Filepath = filepath;
			Revert();
		}

		public event EventHandler Closing;

		public event EventHandler DataChanged;

		public event EventHandler PreSave;

		public string Filepath { get; set; }

		/// <summary>
		/// Set by the models when they change the document.
		/// </summary>
		public bool IsDirty { get; set; }

		public bool IsConverted { get { return false; } }

		public XmlDocument Document { get; private set; }

		/// <summary>
		/// The delta's actions that could not be applied when the file was opened.
		/// </summary>
		public List<XDiffWarning> Warnings { get; private set; }

		public void Close()
		{
			if (Closing != null) Closing(this, EventArgs.Empty);
		}

		public void Revert()
		{
			List<XDiffWarning> warnings;
			Document = XmlHelper.OpenXmlDocument(Filepath, _customization, out warnings);
			Warnings = warnings;
			IsDirty = false;
			if (DataChanged != null) DataChanged(this, EventArgs.Empty);
		}

		public void Save()
		{
			if (PreSave != null) PreSave(this, EventArgs.Empty);
			TreeItemModel.FirePreSaveGlobal(this, EventArgs.Empty);
			XmlHelper.SaveXmlDocument(Filepath, Document, _customization);
			IsDirty = false;
		}
	}

	/// <summary>
	/// An item with one child item for each child element.
	/// </summary>
	public class Item : XmlItemModel
	{
		public Item(XmlNode node, XmlItemModel parent) : base(node, parent)
		{
		}

		public Item(IXmlDocument document) : base(document.Document.DocumentElement, null)
		{
			RootDocument = document;
		}

		protected override void OnParseData()
		{
			foreach (XmlNode node in DataNode.ChildNodes)
			{
				if (node is XmlElement)
					AddChild(new Item(node, this));
			}
		}
	}

	public static class Program
	{
		/// <summary>
		/// Prints FILE's tree; given KEY VALUE, sets that design comment on the root item and
		/// saves it into FILE's ".delta".
		/// </summary>
		public static int Main(string[] args)
		{
			if ((args.Length != 1) && (args.Length != 3))
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- FILE [KEY VALUE]");
				return 2;
			}
			try
			{
				CustomizedDocument document = new CustomizedDocument(args[0]);
				foreach (XDiffWarning warning in document.Warnings)
				{
					Console.WriteLine("warning: " + warning);
				}
				Item root = new Item(document);
				Print(root, 0);
				if (args.Length == 3)
				{
					Dictionary<string, string> comments = root.DesignComments;
					comments[args[1]] = args[2];
					root.DesignComments = comments;
					Console.WriteLine("IsDirty: " + document.IsDirty);
					document.Save();
					Print(root, 0);
				}
			}
			catch (ApplicationException ex)
			{
				Console.Error.WriteLine(ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""));
				return 1;
			}
			return 0;
		}

		private static void Print(Item item, int depth)
		{
			StringBuilder line = new StringBuilder(new string(' ', 2 * depth) + item.DataNode.Name);
			foreach (XmlAttribute attribute in item.DataNode.Attributes)
			{
				line.AppendFormat(" {0}=\"{1}\"", attribute.Name, attribute.Value);
			}
			foreach (KeyValuePair<string, string> comment in item.DesignComments)
			{
				line.AppendFormat(" #{0}=\"{1}\"", comment.Key, comment.Value);
			}
			Console.WriteLine(line);
			foreach (TreeItemModel child in item.ChildItems)
			{
				Print((Item)child, depth + 1);
			}
		}
	}
}
