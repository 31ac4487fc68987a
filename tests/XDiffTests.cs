/*
 * Tests that an XDiffCustomization-driven open and save keep the base XML file unchanged while
 * edits go to a device.delta file beside it, and that reopening reapplies those edits. Each test
 * gets its own temporary folder, because xUnit constructs the class per test, and Dispose deletes
 * the folder. The helpers share _file and _customization, so a test can save and then call
 * Open(null) to read the same file back with its delta applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Agilent.CommandExpert.Common.XDiff;
using Xunit;

namespace Agilent.CommandExpert.Common.Tests
{
	public class XDiffTests : IDisposable
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly string _file;
		private readonly XDiffCustomization _customization = new XDiffCustomization();

		public XDiffTests()
		{
			Directory.CreateDirectory(_folder);
			_file = Path.Combine(_folder, "device.xml");
			// Keying on "name" makes recorded paths such as R[1]/Item[@name='b'], so an edit
			// follows its element by name rather than by position.
			_customization.KeyAttributes.Add("name");
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private XmlDocument Open(string baseXml)
		{
			// A null argument leaves the file as it is, so the open reapplies whatever delta the
			// previous save wrote.
			if (baseXml != null) File.WriteAllText(_file, baseXml);
			List<XDiffWarning> warnings;
			XmlDocument document = XmlHelper.OpenXmlDocument(_file, _customization, out warnings);
			// These helpers expect a clean open; the test that checks warnings calls
			// OpenXmlDocument directly instead.
			Assert.Empty(warnings);
			return document;
		}

		private List<XDiffAction> Delta()
		{
			using (FileStream stream = File.OpenRead(Path.Combine(_folder, "device.delta")))
			{
				return XDiff.XDiff.ReadActions(stream);
			}
		}

		private static XmlElement Item(XmlDocument document, string name)
		{
			return (XmlElement)document.SelectSingleNode("//Item[@name='" + name + "']");
		}

		[Fact]
		public void ReopeningGivesBackEveryEdit()
		{
			// The base mixes keyed and unkeyed elements, comments, text and repeated siblings, so
			// every kind of edit below has a target.
			string baseXml = "<R><Item name='a' v='1'><!--c1--><Sub/></Item><Item name='b' v='2'>text</Item>"
				+ "<Item name='c'/><Plain><!--gone--><X/><X n='2'/></Plain></R>";
			XmlDocument document = Open(baseXml);
			XmlElement a = Item(document, "a");
			a.SetAttribute("added", "x");
			a.RemoveAttribute("v");
			a.FirstChild.Value = "c1 changed";
			XmlElement b = Item(document, "b");
			// An apostrophe and quotes in the value, and a comment shaped like a design comment,
			// check that escaping survives the round trip.
			b.SetAttribute("v", "it's \"3\"");
			b.FirstChild.Value = "new text";
			b.AppendChild(document.CreateComment("#\"k\"=\"v\""));
			XmlNode root = document.DocumentElement;
			root.RemoveChild(Item(document, "c"));
			XmlElement plain = (XmlElement)root.LastChild;
			plain.RemoveChild(plain.FirstChild);
			((XmlElement)plain.LastChild).SetAttribute("n", "3");
			// Plain is already in the tree, so InsertBefore moves it ahead of b rather than
			// copying it.
			root.InsertBefore(plain, b);
			// Inserting a fragment moves its children out and leaves it empty, so one fragment is
			// refilled through InnerXml for each insert.
			XmlDocumentFragment added = document.CreateDocumentFragment();
			added.InnerXml = "<Item name='first'><Sub x='1'><!--in--></Sub></Item>";
			root.PrependChild(added);
			added.InnerXml = "<Item name='ab'/>";
			root.InsertAfter(added, a);
			added.InnerXml = "<Item name='z'>last</Item>";
			root.AppendChild(added);
			XmlHelper.SaveXmlDocument(_file, document, _customization);

			// The base text must be unchanged, and the reopened document must equal the edited one
			// exactly.
			Assert.Equal(baseXml, File.ReadAllText(_file));
			Assert.Equal(document.OuterXml, Open(null).OuterXml);
		}

		[Fact]
		public void OnlyTheDifferencesAreWritten()
		{
			// The raw bytes are kept so that the last assertion can prove the base file was never
			// rewritten.
			byte[] baseBytes = System.Text.Encoding.UTF8.GetBytes("<R><Item name='a' v='1'/><Item name='b'/></R>");
			File.WriteAllBytes(_file, baseBytes);
			XmlDocument document = Open(null);
			XmlHelper.SaveXmlDocument(_file, document, _customization);
			// Saving an unchanged document produces an empty delta.
			Assert.Empty(Delta());

			Item(document, "b").SetAttribute("v", "2");
			XmlHelper.SaveXmlDocument(_file, document, _customization);
			XDiffAction action = Assert.Single(Delta());
			Assert.Equal(XDiffOperation.SetAttribute, action.Operation);
			Assert.Equal("R[1]/Item[@name='b']", action.Path);
			Assert.Equal("v", action.Name);

			document = Open(null);
			Item(document, "a").AppendChild(document.CreateComment("note"));
			XmlHelper.SaveXmlDocument(_file, document, _customization);
			// The reopen reapplied the earlier attribute edit, so the new delta holds that
			// SetAttribute plus this Insert, for two actions.
			action = Assert.Single(Delta(), d => d.Operation == XDiffOperation.Insert);
			Assert.Equal("<!--note-->", action.Node.OuterXml);
			Assert.Equal(2, Delta().Count);
			Assert.Equal(baseBytes, File.ReadAllBytes(_file));
		}

		[Fact]
		public void KeyedEditsFollowTheirElementThroughABaseUpdate()
		{
			XmlDocument document = Open("<R><Item name='a'/><Item name='b' v='1'/></R>");
			Item(document, "b").SetAttribute("v", "2");
			XmlHelper.SaveXmlDocument(_file, document, _customization);

			// The new base drops a and adds New and z before b, yet b still receives v="2" through
			// its key.
			document = Open("<R><New/><Item name='z'/><Item name='b' v='1'/></R>");
			Assert.Equal("<R><New /><Item name=\"z\" /><Item name=\"b\" v=\"2\" /></R>", document.OuterXml);
		}

		[Fact]
		public void ExampleRunsKeepEachCommentInTheDeltaOnly()
		{
			string baseXml = "<Device name='scope'><Command name='id'/></Device>";
			File.WriteAllText(_file, baseXml);
			// Each run returns 0 and adds one design comment; both must appear on the root while
			// the base text stays the same.
			Assert.Equal(0, Example.Program.Main(new[] { _file, "owner", "alice" }));
			Assert.Equal(0, Example.Program.Main(new[] { _file, "bench", "3" }));
			Example.Item root = new Example.Item(new Example.CustomizedDocument(_file));
			Assert.Equal(new Dictionary<string, string> { { "owner", "alice" }, { "bench", "3" } }, root.DesignComments);
			Assert.Equal(baseXml, File.ReadAllText(_file));
		}

		[Fact]
		public void ActionsWhoseTargetIsGoneAreSkippedWithAWarning()
		{
			XmlDocument document = Open("<R><Item name='a' v='1'/><Item name='b' v='1'/></R>");
			Item(document, "a").SetAttribute("v", "2");
			Item(document, "b").SetAttribute("v", "2");
			XmlHelper.SaveXmlDocument(_file, document, _customization);

			// Rewriting the base without a leaves a's action without a target: it produces one
			// warning naming its path, while b's edit is still applied.
			File.WriteAllText(_file, "<R><Item name='b' v='1'/></R>");
			List<XDiffWarning> warnings;
			document = XmlHelper.OpenXmlDocument(_file, _customization, out warnings);
			XDiffWarning warning = Assert.Single(warnings);
			Assert.Contains("Item[@name='a']", warning.ToString());
			Assert.Equal("2", Item(document, "b").GetAttribute("v"));
		}
	}
}
