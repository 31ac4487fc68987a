/*
 * Tests the tree item models over a small XML document: a TestDocument stands in for the host's
 * document, and the test Item counts its parses and optimizations and shows its children as model
 * names and as XML names. The tests edit children, comments and dynamic children, then check that
 * model and XML agree, which events fire and whether the document became dirty. Global events,
 * EventsEnabledGlobal and ServiceNotification.NotifyErrorHandler are static state shared by all
 * tests, so the assembly turns off parallel runs and each test that touches them undoes its
 * changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Agilent.CommandExpert.Common.Interfaces;
using Agilent.CommandExpert.Common.Models;
using Agilent.CommandExpert.Common.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.CommandExpert.Common.Tests
{
	/// <summary>
	/// The caller's document, as a host implements it.
	/// </summary>
	public class TestDocument : IXmlDocument
	{
		/// <summary>
		/// Subscribing to these events does nothing, so the document never raises them; the tests
		/// read only Document and IsDirty.
		/// </summary>
		public event EventHandler Closing { add { } remove { } }
		public event EventHandler DataChanged { add { } remove { } }
		public event EventHandler PreSave { add { } remove { } }
		public string Filepath { get; set; }
		public bool IsDirty { get; set; }
		public bool IsConverted { get { return false; } }
		public XmlDocument Document { get; set; }
		public void Close() { }
		public void Revert() { }
		public void Save() { }
	}

	/// <summary>
	/// An item with one child item for each child element.
	/// </summary>
	public class Item : XmlItemModel
	{
		/// <summary>
		/// Order is what ElementNameOrder returns, and the tests set it to choose where added
		/// elements land among their siblings. Parses counts OnParseData calls, Optimized counts
		/// Optimize calls, and Dynamic holds the child that AddDynamic creates.
		/// </summary>
		public string[] Order;
		public int Parses;
		public int Optimized;
		public Item Dynamic;

		public Item(XmlNode node, XmlItemModel parent) : base(node, parent) { }

		/// <summary>
		/// Setting RootDocument on the root is what lets later edits mark the TestDocument dirty.
		/// </summary>
		public Item(IXmlDocument document, XmlNode node) : base(node, null)
		{
			RootDocument = document;
		}

		protected override string[] ElementNameOrder { get { return Order; } }

		protected override void OnParseData()
		{
			++Parses;
			foreach (XmlNode node in DataNode.ChildNodes)
				if (node is XmlElement) AddChild(new Item(node, this));
		}

		public override void Optimize()
		{
			++Optimized;
			base.Optimize();
		}

		public void AddDynamic(XmlNode node) { Dynamic = CreateDynamicChild<Item>(node); }

		/// <summary>
		/// DeleteDynamicChild gets the field by ref; the test expects it set to null and an entry
		/// under "Dynamic" in values.
		/// </summary>
		public void DeleteDynamic(Dictionary<string, object> values) { DeleteDynamicChild(ref Dynamic, "Dynamic", values); }

		/// <summary>
		/// Skips non-elements such as comments and text, and adds each element's n attribute to its
		/// name: &lt;A n='1'/&gt;&lt;C/&gt; gives "A1,C".
		/// </summary>
		public static string Names(IEnumerable<XmlNode> nodes)
		{
			return string.Join(",", nodes.Where(n => n is XmlElement).Select(n => n.Name + XmlHelper.GetAttributeValue(n, "n")));
		}

		/// <summary>
		/// ModelNames lists the child items and XmlNames the XML children, so comparing them checks
		/// that model and XML stay in step.
		/// </summary>
		public string ModelNames() { return Names(ChildItems.Select(c => ((Item)c).DataNode)); }

		public string XmlNames() { return Names(DataNode.ChildNodes.Cast<XmlNode>()); }
	}

	public class ModelTests
	{
		/// <summary>
		/// Builds only the root item; its children are parsed later, on first use.
		/// </summary>
		private static Item Load(string xml, TestDocument document)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);
			document.Document = xmlDocument;
			return new Item(document, xmlDocument.DocumentElement);
		}

		/// <summary>
		/// The new element belongs to the same document but is not yet in the tree; AddChild or
		/// InsertChildAfter places it.
		/// </summary>
		private static Item New(Item parent, string n)
		{
			XmlElement element = parent.DataNode.OwnerDocument.CreateElement("A");
			element.SetAttribute("n", n);
			return new Item(element, parent);
		}

		[Fact]
		public void ChildEditsChangeModelAndXmlAlikeAndRaiseTheirAction()
		{
			TestDocument document = new TestDocument();
			Item root = Load("<R><A n='1'/><A n='2'/></R>", document);
			List<CollectionChangeAction> local = new List<CollectionChangeAction>();
			List<CollectionChangeAction> global = new List<CollectionChangeAction>();
			CollectionChangeEventHandler onGlobal = (s, e) => global.Add(e.Action);
			root.ChildItemsChanged += (s, e) => local.Add(e.Action);
			TreeItemModel.ChildItemsChangedGlobal += onGlobal;
			try
			{
				Assert.Equal("A1,A2", root.ModelNames());
				Assert.Empty(global);
				Assert.False(document.IsDirty);
				// Taken before the inserts, so first stays the item for A1.
				Item first = (Item)root.ChildItems[0];
				root.AddChild(New(root, "3"));
				Assert.Equal("A1,A2,A3", root.XmlNames());
				Assert.True(document.IsDirty);
				// A null anchor puts A0 first, and A5 goes right after A1, giving A0,A1,A5,A2,A3.
				root.InsertChildAfter(New(root, "0"), null);
				root.InsertChildAfter(New(root, "5"), first);
				Assert.Equal("A0,A1,A5,A2,A3", root.XmlNames());
				// At this point ChildItems[4] is A3, so A1 moves to the end.
				root.MoveChildAfter(first, root.ChildItems[4]);
				Assert.Equal("A0,A5,A2,A3,A1", root.XmlNames());
				root.DeleteChild(first);
				Assert.Equal("A0,A5,A2,A3", root.ModelNames());
				Assert.Equal(root.ModelNames(), root.XmlNames());
				root.ClearChildItems();
				Assert.Equal("", root.ModelNames() + root.XmlNames());
				// Each add and insert raises Add, the move and the clear raise Refresh, and the
				// delete raises Remove; the first parse raised nothing.
				CollectionChangeAction[] expected = { CollectionChangeAction.Add, CollectionChangeAction.Add, CollectionChangeAction.Add,
					CollectionChangeAction.Refresh, CollectionChangeAction.Remove, CollectionChangeAction.Refresh };
				Assert.Equal(expected, local);
				Assert.Equal(expected, global);
			}
			finally
			{
				TreeItemModel.ChildItemsChangedGlobal -= onGlobal;
			}
		}

		/// <summary>
		/// Nothing is notified before the item is parsed. After that, the throwing handler's
		/// message goes to NotifyErrorHandler and the later handler still runs, followed by
		/// PropertyChangedEx with its old and new values and then the global event. Turning
		/// EventsEnabledGlobal off silences every one of them.
		/// </summary>
		[Fact]
		public void NotificationsCarryOldAndNewValuesAndSurviveAThrowingHandler()
		{
			Item item = Load("<R/>", new TestDocument());
			List<string> seen = new List<string>();
			item.PropertyChangedEx += (s, e) => seen.Add(e.PropertyName + e.OldValue + e.NewValue);
			item.PropertyChanged += (s, e) => { throw new InvalidOperationException("bad handler"); };
			item.PropertyChanged += (s, e) => seen.Add("later");
			PropertyChangedExEventHandler onGlobal = (s, e) => seen.Add("global");
			TreeItemModel.PropertyChangedExGlobal += onGlobal;
			ServiceNotification.NotifyErrorHandler = (s, message, details) => seen.Add(message);
			try
			{
				item.NotifyPropertyChanged("P", 1, 2);
				Assert.Empty(seen);
				item.ParseData();
				item.NotifyPropertyChanged("P", 1, 2);
				Assert.Equal(new[] { "bad handler", "later", "P12", "global" }, seen);
				seen.Clear();
				TreeItemModel.EventsEnabledGlobal = false;
				item.NotifyPropertyChanged("P", 1, 2);
				Assert.Empty(seen);
			}
			finally
			{
				TreeItemModel.EventsEnabledGlobal = true;
				TreeItemModel.PropertyChangedExGlobal -= onGlobal;
				ServiceNotification.NotifyErrorHandler = null;
			}
		}

		[Fact]
		public void FirePreSaveGlobalRaisesPreSaveGlobal()
		{
			object sender = null;
			EventHandler handler = (s, e) => sender = s;
			TreeItemModel.PreSaveGlobal += handler;
			TreeItemModel.FirePreSaveGlobal(this, EventArgs.Empty);
			TreeItemModel.PreSaveGlobal -= handler;
			Assert.Same(this, sender);
		}

		[Fact]
		public void FactoryCreatesThroughItsCallbackAndGivesNullWithoutOne()
		{
			Factory factory = new Factory("item", () => "made");
			Assert.Equal("made", factory.Create());
			Assert.Null(new Factory("none", null).Create());
		}

		/// <summary>
		/// Reading ChildItems twice parses only once. Clone deep-copies DataNode and builds the
		/// clone's children over the copied nodes, and Optimize on the clone reaches the grandchild
		/// once.
		/// </summary>
		[Fact]
		public void ChildrenAreParsedOnceAndCloneCopiesTheTree()
		{
			Item root = Load("<R><A n='1'><A n='2'/></A></R>", new TestDocument());
			Assert.Equal(0, root.Parses);
			Assert.Single(root.ChildItems);
			Assert.Single(root.ChildItems);
			Assert.Equal(1, root.Parses);
			Item clone = (Item)root.Clone();
			Assert.NotSame(root.DataNode, clone.DataNode);
			Assert.Equal(root.DataNode.OuterXml, clone.DataNode.OuterXml);
			Item child = (Item)clone.ChildItems[0];
			Assert.Same(clone.DataNode.FirstChild, child.DataNode);
			Assert.Equal("A2", child.ModelNames());
			clone.Optimize();
			Assert.Equal(1, ((Item)child.ChildItems[0]).Optimized);
		}

		/// <summary>
		/// With Order A,B,C, the dynamic B goes between A1 and C; it is parsed once and marks the
		/// document dirty.
		/// </summary>
		[Fact]
		public void DynamicChildIsParsedPlacedByOrderAndReleased()
		{
			TestDocument document = new TestDocument();
			Item root = Load("<R><A n='1'/><C/></R>", document);
			root.Order = new[] { "A", "B", "C" };
			root.AddDynamic(root.DataNode.OwnerDocument.CreateElement("B"));
			Assert.Equal("A1,B,C", root.XmlNames());
			Assert.Equal(1, root.Dynamic.Parses);
			Assert.True(document.IsDirty);
			Dictionary<string, object> values = new Dictionary<string, object>();
			root.DeleteDynamic(values);
			Assert.Null(root.Dynamic);
			Assert.True(values.ContainsKey("Dynamic"));
		}

		/// <summary>
		/// Each added B follows the B elements already present, so the result is A,B1,B,B,C.
		/// </summary>
		[Fact]
		public void AddedChildGoesAfterItsNamesakes()
		{
			Item root = Load("<R><A/><B n='1'/><C/></R>", new TestDocument());
			root.Order = new[] { "A", "B", "C" };
			root.ParseData();
			root.AddChild(new Item(root.DataNode.OwnerDocument.CreateElement("B"), root));
			root.AddChild(new Item(root.DataNode.OwnerDocument.CreateElement("B"), root));
			Assert.Equal("A,B1,B,B,C", root.XmlNames());
		}

		/// <summary>
		/// Every comment set that changes something raises one PropertyChanged, so setting the same
		/// design comments twice counts once and the total is 3. The XML keeps the plain comment it
		/// started with alongside the stored ones, and a new Item over the same node reads the
		/// values back, with "a=b" kept as a key. By the counts, the call with both flags false
		/// drops one node, the first flag clears the design comments, the second clears the runtime
		/// ones, and then R has no child nodes left.
		/// </summary>
		[Fact]
		public void CommentsLandInTheXmlAndReadBack()
		{
			TestDocument document = new TestDocument();
			Item item = Load("<R><!-- see item #3 --></R>", document);
			int changes = 0;
			item.ParseData();
			item.PropertyChanged += (s, e) => ++changes;
			item.DesignComments = new Dictionary<string, string> { { "a=b", "1" }, { "x", "2" } };
			item.RuntimeComments = new Dictionary<string, string> { { "r", "3" } };
			Assert.Equal(2, changes);
			Assert.True(document.IsDirty);
			item.DesignComments = new Dictionary<string, string> { { "a=b", "4" } };
			item.DesignComments = new Dictionary<string, string> { { "a=b", "4" } };
			Assert.Equal(3, changes);
			Item again = new Item(document, item.DataNode);
			Assert.Equal(new Dictionary<string, string> { { "a=b", "4" } }, again.DesignComments);
			Assert.Equal("3", again.RuntimeComments["r"]);
			Assert.Equal(3, item.DataNode.ChildNodes.Count);

			// Setting null leaves the stored runtime comments in place.
			again.RuntimeComments = null;
			Assert.Equal("3", again.RuntimeComments["r"]);
			again.ClearComments(false, false);
			Assert.Equal(2, again.DataNode.ChildNodes.Count);
			again.ClearComments(true, false);
			Assert.Empty(again.DesignComments);
			Assert.Equal("3", again.RuntimeComments["r"]);
			again.ClearComments(false, true);
			Assert.Equal(0, again.DataNode.ChildNodes.Count);
		}
	}
}
