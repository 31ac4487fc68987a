/*
 * Tests the static XmlHelper helpers on in-memory documents and temporary files: ordered child
 * insertion, direct-child lookup, typed attribute reads and writes with defaults, encoding,
 * parsing and classification of design and runtime comments, and saving and opening files with
 * their error cases.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Xunit;

namespace Agilent.CommandExpert.Common.Tests
{
	public class XmlHelperTests
	{
		private static XmlDocument Parse(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}

		[Fact]
		public void AppendElementKeepsTheNameOrder()
		{
			// With order A, B, C: B lands before the existing C, A before B, X (not in the order)
			// at the end, and a null order just appends.
			XmlDocument document = Parse("<R><!--c--><C/></R>");
			string[] order = { "A", "B", "C" };
			XmlHelper.AppendElement(document.DocumentElement, document.CreateElement("B"), order);
			XmlHelper.AppendElement(document.DocumentElement, document.CreateElement("A"), order);
			XmlHelper.AppendElement(document.DocumentElement, document.CreateElement("X"), order);
			XmlHelper.AppendElement(document.DocumentElement, document.CreateElement("A"), null);
			Assert.Equal("<R><!--c--><A /><B /><C /><X /><A /></R>", document.DocumentElement.OuterXml);
		}

		[Fact]
		public void FindElementFindsDirectChildrenOrFails()
		{
			XmlDocument document = Parse("<R><!--B--><A><B/></A><B n='1'/></R>");
			// Only direct element children count, so the nested B inside A and the comment reading
			// B are skipped, and the match is the B whose n is 1.
			Assert.Equal("1", XmlHelper.GetAttributeValue(XmlHelper.FindElement(document.DocumentElement, "B"), "n"));
			Assert.Null(XmlHelper.FindElement(document.DocumentElement, "C"));
			// Passing true turns a miss into an ApplicationException instead of null.
			Assert.Throws<ApplicationException>(() => XmlHelper.FindElement(document.DocumentElement, "C", true));
		}

		[Fact]
		public void TypedAttributesHaveDefaultsAndRoundTripInvariantly()
		{
			XmlNode node = Parse("<R bad='x' b='TRUE'/>").DocumentElement;
			Assert.Null(XmlHelper.GetAttributeValue(node, "none"));
			// An unparseable value reads as false or 0, while "TRUE" reads as true despite its
			// case.
			Assert.False(XmlHelper.GetAttributeValueBool(node, "bad"));
			Assert.True(XmlHelper.GetAttributeValueBool(node, "b"));
			Assert.Equal(0, XmlHelper.GetAttributeValueInt(node, "bad"));
			Assert.False(XmlHelper.HasAttribute(node, "none"));
			// R has no children, so FirstChild is null and HasAttribute returns false for it.
			Assert.False(XmlHelper.HasAttribute(node.FirstChild, "b"));

			CultureInfo culture = CultureInfo.CurrentCulture;
			// A different current culture shows that the integer is stored in invariant form,
			// since "-12" is expected back.
			CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
			try
			{
				XmlHelper.SetAttributeValue(node, "i", -12);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
			XmlHelper.SetAttributeValue(node, "b", false);
			// Setting a null string removes the attribute, as the HasAttribute check below
			// confirms.
			XmlHelper.SetAttributeValue(node, "bad", (string)null);
			Assert.Equal("-12", XmlHelper.GetAttributeValue(node, "i"));
			Assert.Equal(-12, XmlHelper.GetAttributeValueInt(node, "i"));
			Assert.False(XmlHelper.GetAttributeValueBool(node, "b"));
			Assert.True(XmlHelper.HasAttribute(node, "b"));
			Assert.False(XmlHelper.HasAttribute(node, "bad"));
		}

		[Fact]
		public void SpecialCommentsRoundTrip()
		{
			string key, value;
			// The quote in the key is doubled, while the quote, # and control character in the
			// value become #-escapes; the newline passes through unchanged.
			string design = XmlHelper.WriteDesignComment("a\"=b", "v\"#\u001b\n");
			Assert.Equal("#\"a\"\"=b\"=\"v#cc#cd#bl\n\"", design);
			Assert.True(XmlHelper.ParseDesignComment(design, out key, out value));
			Assert.Equal("a\"=b", key);
			Assert.Equal("v\"#\u001b\n", value);
			// A #-marked design comment is not accepted as a runtime comment.
			Assert.False(XmlHelper.ParseRuntimeComment(design, out key, out value));

			// Passing false skips the #-escaping, and parsing with false returns the raw quote.
			string plain = XmlHelper.WriteDesignComment("k", "v\"q", false);
			Assert.True(XmlHelper.ParseDesignComment(plain, out key, out value, false));
			Assert.Equal("v\"q", value);

			// Whitespace around the marker and the = is tolerated, and an unquoted key keeps its
			// trailing space.
			Assert.True(XmlHelper.ParseRuntimeComment(" @ k = \"v\" ", out key, out value));
			Assert.Equal("k ", key);
			// Trailing text, text between the key and =, an unquoted value and a missing value are
			// each rejected.
			Assert.False(XmlHelper.ParseRuntimeComment("@\"k\"=\"v\" x", out key, out value));
			Assert.False(XmlHelper.ParseRuntimeComment("@\"k\" x=\"v\"", out key, out value));
			Assert.False(XmlHelper.ParseRuntimeComment("@k=v", out key, out value));
			Assert.False(XmlHelper.ParseRuntimeComment("@\"k\"", out key, out value));
		}

		[Fact]
		public void CommentTypeIsTheLeadingMarker()
		{
			XmlDocument document = new XmlDocument();
			// Only a leading # or @, allowing whitespace before it, sets the type; the same
			// characters later in the text leave the comment Normal.
			Assert.Equal(XmlHelper.CommentType.Design, XmlHelper.GetCommentType(document.CreateComment(" #\"k\"=\"v\"")));
			Assert.Equal(XmlHelper.CommentType.Runtime, XmlHelper.GetCommentType(document.CreateComment("@\"k\"=\"v\"")));
			Assert.Equal(XmlHelper.CommentType.Normal, XmlHelper.GetCommentType(document.CreateComment(" see item #3 ")));
			Assert.Equal(XmlHelper.CommentType.Normal, XmlHelper.GetCommentType(document.CreateComment(" mail a@b ")));
		}

		[Fact]
		public void SaveCreatesFoldersCutsOlderFilesAndOpenReportsFailures()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string file = Path.Combine(folder, "new", "a.xml");
			string current = Directory.GetCurrentDirectory();
			try
			{
				// The first save creates the missing "new" folder; the shorter second save must
				// fully replace the longer earlier content.
				XmlHelper.SaveXmlDocument(file, Parse("<R><Long text='0123456789'/></R>"));
				XmlHelper.SaveXmlDocument(file, Parse("<R/>"));
				Assert.Equal("<R />", XmlHelper.OpenXmlDocument(file).DocumentElement.OuterXml);

				// A relative path resolves against the current directory.
				Directory.SetCurrentDirectory(folder);
				XmlHelper.SaveXmlDocument("settings.xml", Parse("<S/>"));
				Assert.Equal("S", XmlHelper.OpenXmlDocument(Path.Combine(folder, "settings.xml")).DocumentElement.Name);

				// A missing file and a directory used as a save target both raise
				// ApplicationException.
				Assert.Throws<ApplicationException>(() => XmlHelper.OpenXmlDocument(Path.Combine(folder, "missing.xml")));
				Assert.Throws<ApplicationException>(() => XmlHelper.SaveXmlDocument(folder, Parse("<R/>")));
			}
			finally
			{
				// The working directory is restored first so that the folder being deleted is no
				// longer the current directory.
				Directory.SetCurrentDirectory(current);
				Directory.Delete(folder, true);
			}
		}
	}
}
