/*
 * Keeps XML elements in a program-defined order, reads and writes attributes with typed defaults,
 * and loads and saves documents whose user edits are stored separately as a delta of XDiff
 * actions. Loading reads the base file and then replays the sibling ".delta" file on top of it.
 * Saving with a customization compares the current document against the unchanged base file on
 * disk and writes only that delta. Special comments hold one key/value pair as #"key"="value" for
 * design time or @"key"="value" for run time. WriteSpecialComment and ParseSpecialComment share
 * the quote-doubling and '#' escape rules and must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Agilent.CommandExpert.Common.XDiff;

namespace Agilent.CommandExpert.Common
{
	public class XmlHelper
	{
		/// <summary>
		/// Writer settings shared by every save: tab indentation and CRLF line endings, so saved
		/// files stay consistent.
		/// </summary>
		public static readonly XmlWriterSettings DefaultWriterSettings = new XmlWriterSettings
		{
			Indent = true,
			IndentChars = "\t",
			NewLineChars = "\r\n"
		};

		/// <summary>
		/// Lookup indexed by character code, used only when WriteSpecialComment escapes values. A
		/// false entry means the character is written as an escape sequence. Characters whose code
		/// is at or beyond the array length are always copied unchanged.
		/// </summary>
		private static bool[] _validXmlChars = new bool[]
		{
			false, false, false, false, false, false, false, false, false, true, true, false, false, true, false, false, false,
			false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, true,
			false, false, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true,
			true
		};

		/// <summary>
		/// Kind of comment reported by GetCommentType: Design and Runtime comments carry key/value
		/// data in the special format, and Normal ones don't.
		/// </summary>
		public enum CommentType
		{
			Normal,
			Design,
			Runtime
		}

		/// <summary>
		/// Leading marker of design-time special comments. EscapeChar has the same value.
		/// </summary>
		private const char DesignHeader = '#';
		private const char RuntimeHeader = '@';
		private const char SpecialCommentQuote = '"';
		private const char SpecialCommentSeparator = '=';
		private const char EscapeChar = '#';

		/// <summary>
		/// States of the single-pass parser in ParseSpecialComment: Done stops the scan, and Error
		/// makes the parse return false immediately.
		/// </summary>
		private enum ParseSpecialCommentState
		{
			FindHeader,
			FindKeyStart,
			FindKeyEnd,
			FindEqual,
			FindValueStart,
			FindValueEnd,
			FindSeparator,
			Done,
			Error
		}

		/// <summary>
		/// Walks the parent's children while their names come no later than child's name in
		/// elementNameOrder, then inserts child after the last node of that run. Example with order
		/// {"A","B","C"}, child "B" and children A, A, C: both A's match index 0, and C isn't found
		/// between the current index and B's. The walk stops there and B goes after the second A.
		/// </summary>
		public static void AppendElement(XmlNode parent, XmlNode child, string[] elementNameOrder)
		{
			// No name order so just append at end
			if (elementNameOrder == null)
			{
				parent.AppendChild(child);
				return;
			}

			// Child element name doesn't matter so just append at end
			int childNameOrderIndex = 0;
			for (; childNameOrderIndex < elementNameOrder.Length; ++childNameOrderIndex)
			{
				if (elementNameOrder[childNameOrderIndex] == child.Name)
				{
					break;
				}
			}
			if (childNameOrderIndex == elementNameOrder.Length)
			{
				parent.AppendChild(child);
				return;
			}

			// Find insertion point
			int nameOrderIndex = 0;
			XmlNode lastChildElement = null;
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node is XmlElement) // ignoring other node types
				{
					// Consecutive elements with the same name are passed without a new search, so
					// a run of repeated elements is skipped in one go.
					if ((lastChildElement == null) || (lastChildElement.Name != node.Name))
					{
						int tempIndex = nameOrderIndex;
						// The search covers names from the current index up to child's own name,
						// so a new child lands after its existing namesakes.
						for (; tempIndex <= childNameOrderIndex; ++tempIndex)
						{
							if (node.Name == elementNameOrder[tempIndex])
							{
								break;
							}
						}

						// This element needs to come after child
						if (tempIndex > childNameOrderIndex)
						{
							break;
						}

						nameOrderIndex = tempIndex;
					}
				}
				// Non-element nodes such as comments or whitespace are recorded here too, so child
				// can land after a comment that directly precedes the stopping element.
				lastChildElement = node;
			}

			// When the parent is empty or its first child already stops the walk, lastChildElement
			// is null and InsertAfter places child at the start of the parent.
			parent.InsertAfter(child, lastChildElement);
		}

		public static XmlNode FindElement(XmlNode parent, string name)
		{
			return FindElement(parent, name, false);
		}

		/// <summary>
		/// Returns the first direct child element whose Name, the qualified name with any prefix,
		/// equals name; deeper descendants aren't searched. With throwException false a missing
		/// element gives null; otherwise it raises ApplicationException.
		/// </summary>
		public static XmlNode FindElement(XmlNode parent, string name, bool throwException)
		{
			XmlNode result = null;
			foreach (XmlNode child in parent)
			{
				if ((child.NodeType == XmlNodeType.Element) && (child.Name == name))
				{
					result = child;
					break;
				}
			}
			if (throwException && (result == null))
			{
				throw new ApplicationException(String.Format("Unable to find XML node named '{0}'", name));
			}
			return result;
		}

		/// <summary>
		/// Each guard returns null, so the caller sees the same result for a null node, a node type
		/// without attributes, an empty name and a missing attribute.
		/// </summary>
		public static string GetAttributeValue(XmlNode node, string name)
		{
			if (node == null)
			{
				return null;
			}
			if (node.Attributes == null)
			{
				return null;
			}
			if (name == null)
			{
				return null;
			}
			if (name.Length == 0)
			{
				return null;
			}
			XmlAttribute a = node.Attributes[name];
			if (a == null)
			{
				return null;
			}
			return a.Value;
		}

		/// <summary>
		/// Reads with Boolean.TryParse, which accepts "true" or "false" in any letter case. Missing
		/// or unparseable values give false, so false can't be told apart from absence;
		/// HasAttribute makes that distinction.
		/// </summary>
		public static bool GetAttributeValueBool(XmlNode node, string name)
		{
			if (node == null)
			{
				return false;
			}
			if (node.Attributes == null)
			{
				return false;
			}
			if (name == null)
			{
				return false;
			}
			if (name.Length == 0)
			{
				return false;
			}
			XmlAttribute a = node.Attributes[name];
			if (a == null)
			{
				return false;
			}
			bool ret;
			if (!Boolean.TryParse(a.Value, out ret))
			{
				return false;
			}
			return ret;
		}

		/// <summary>
		/// Parses with the invariant culture so files read the same on any locale. Missing or
		/// malformed values, including numbers outside the Int32 range, give 0.
		/// </summary>
		public static int GetAttributeValueInt(XmlNode node, string name)
		{
			if (node == null)
			{
				return 0;
			}
			if (node.Attributes == null)
			{
				return 0;
			}
			if (name == null)
			{
				return 0;
			}
			if (name.Length == 0)
			{
				return 0;
			}
			XmlAttribute a = node.Attributes[name];
			if (a == null)
			{
				return 0;
			}
			int result;
			if (!Int32.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			{
				return 0;
			}
			return result;
		}

		public static bool HasAttribute(XmlNode node, string name)
		{
			if (node == null)
			{
				return false;
			}
			if (node.Attributes == null)
			{
				return false;
			}
			if (name == null)
			{
				return false;
			}
			if (name.Length == 0)
			{
				return false;
			}
			if (node.Attributes[name] == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The first character that is not white space decides, as in ParseSpecialComment: '#'
		/// is Design, '@' Runtime and anything else Normal.
		/// </summary>
		public static XmlHelper.CommentType GetCommentType(XmlComment comment)
		{
			String value = comment.Value;
			for (int iValue = 0; iValue < value.Length; ++iValue)
			{
				if (!Char.IsWhiteSpace(value[iValue]))
				{
					if (value[iValue] == DesignHeader)
					{
						return XmlHelper.CommentType.Design;
					}
					else
					{
						if (value[iValue] == RuntimeHeader)
						{
							return XmlHelper.CommentType.Runtime;
						}
					}
					return XmlHelper.CommentType.Normal;
				}
			}
			return XmlHelper.CommentType.Normal;
		}

		/// <summary>
		/// Loads the file without applying any delta and discards the warnings.
		/// </summary>
		public static XmlDocument OpenXmlDocument(string filepath)
		{
			List<XDiffWarning> warnings;
			return OpenXmlDocument(filepath, null, out warnings);
		}

		/// <summary>
		/// Loads the base file. If a customization is given and a matching ".delta" file exists, it
		/// replays that file's XDiff actions on the loaded document and returns the warnings from
		/// that step; otherwise the warnings list stays empty.
		/// </summary>
		public static XmlDocument OpenXmlDocument(String filepath, XDiffCustomization customization, out List<XDiffWarning> warnings)
		{
			warnings = new List<XDiffWarning>();
			// Open file
			XmlDocument document = new XmlDocument();
			// Clearing the resolver keeps Load from fetching external DTDs or entities referenced
			// by the file.
			document.XmlResolver = null;
			try
			{
				using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
				{
					document.Load(fs);
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Unable to open XML file '{0}'", filepath), ex);
			}

			// Apply delta file
			if (customization != null)
			{
				String deltaPath;
				// The delta path replaces everything from the last '.' in the file name onward:
				// "settings.xml" becomes "settings.delta", and "settings" with no dot in its name
				// becomes "settings.delta".
				int pos = filepath.LastIndexOf('.');
				if (pos <= filepath.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }))
				{
					deltaPath = filepath + ".delta";
				}
				else
				{
					deltaPath = filepath.Substring(0, pos) + ".delta";
				}

				try
				{
					if (File.Exists(deltaPath))
					{
						List<XDiffAction> actions;
						using (FileStream fs = new FileStream(deltaPath, FileMode.Open, FileAccess.Read))
						{
							actions = XDiff.XDiff.ReadActions(fs);
						}

						// Apply's result replaces the empty list created at the start.
						warnings = XDiff.XDiff.Apply(document, actions, customization);
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException(String.Format("Unable to open delta file '{0}'", deltaPath), ex);
				}
			}

			return document;
		}

		/// <summary>
		/// Writes the whole document to filepath, first creating the directory returned by
		/// Helper.SplitFilepath if it doesn't exist.
		/// </summary>
		public static void SaveXmlDocument(string filepath, XmlDocument document)
		{
			try
			{
				// Create directory if necessary
				String directory, file;
				Helper.SplitFilepath(filepath, out directory, out file);
				if (!Directory.Exists(directory))
				{
                    Directory.CreateDirectory(directory);
				}

				// OpenOrCreate doesn't truncate, so after writing, the stream is cut at its
				// current position to drop leftover bytes from a longer older file.
				using (FileStream fs = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.Write))
				{
					// The writer is disposed before SetLength so its buffered output is flushed into
					// the stream first. XmlWriter.Create leaves the stream open by default, so it can
					// still be truncated afterwards.
					using (XmlWriter writer = XmlWriter.Create(fs, DefaultWriterSettings))
					{
						document.WriteTo(writer);
					}
					fs.SetLength(fs.Position);
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Unable to save XML file '{0}'", filepath), ex);
			}
		}

		/// <summary>
		/// With a customization the XML file itself is never written. The base file on disk, or an
		/// empty document if there is none, is compared with document, and only the differences are
		/// saved to the ".delta" file that OpenXmlDocument replays. Because each save diffs against
		/// the unchanged base, the delta holds every user change rather than only the latest ones.
		/// </summary>
		public static void SaveXmlDocument(String filepath, XmlDocument document, XDiffCustomization customization)
		{
			if (customization == null)
			{
				SaveXmlDocument(filepath, document);
				return;
			}

			// Calculate delta file content
			XmlDocument baseDocument = new XmlDocument();
			baseDocument.XmlResolver = null;

			// The base file's content is the "before" side of the diff.
			if (File.Exists(filepath))
			{
				using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
				{
					baseDocument.Load(fs);
				}
			}

			String deltaPath;
			// Uses the same ".delta" naming as OpenXmlDocument; both must match, or saved changes
			// won't be found on load.
			int pos = filepath.LastIndexOf('.');
			if (pos <= filepath.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }))
			{
				deltaPath = filepath + ".delta";
			}
			else
			{
				deltaPath = filepath.Substring(0, pos) + ".delta";
			}

			List<XDiffAction> actions = XDiff.XDiff.Diff(baseDocument, document, customization);

			try
			{
				// Create directory if necessary
				String directory, file;
				Helper.SplitFilepath(deltaPath, out directory, out file);
				if (!Directory.Exists(directory))
				{
                    Directory.CreateDirectory(directory);
				}

				// As with the main file, the stream is truncated after writing because
				// OpenOrCreate keeps old content.
				using (FileStream fs = new FileStream(deltaPath, FileMode.OpenOrCreate, FileAccess.Write))
				{
					XDiff.XDiff.WriteActions(fs, actions);
					fs.SetLength(fs.Position);
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("Unable to save delta file '{0}'", deltaPath), ex);
			}
		}

		/// <summary>
		/// A null value removes the attribute instead of writing an empty one. A missing attribute
		/// is created through the node's OwnerDocument and appended last.
		/// </summary>
		public static void SetAttributeValue(XmlNode node, string name, string value)
		{
			if (node == null)
			{
				return;
			}

			if (node.Attributes == null)
			{
				return;
			}

			if (name == null)
			{
				return;
			}

			if (name.Length == 0)
			{
				return;
			}

			XmlAttribute attribute = node.Attributes[name];

			if (value == null)
			{
				if (attribute != null)
				{
					node.Attributes.Remove(attribute);
				}
				return;
			}

			if (attribute == null)
			{
				attribute = node.OwnerDocument.CreateAttribute(name);
				node.Attributes.Append(attribute);
			}
			attribute.Value = value;
		}

		public static void SetAttributeValue(XmlNode node, string name, int value)
		{
			if (node == null)
			{
				return;
			}

			if (node.Attributes == null)
			{
				return;
			}

			if (name == null)
			{
				return;
			}

			if (name.Length == 0)
			{
				return;
			}

			XmlAttribute attribute = node.Attributes[name];

			if (attribute == null)
			{
				attribute = node.OwnerDocument.CreateAttribute(name);
				node.Attributes.Append(attribute);
			}
			// Invariant formatting matches GetAttributeValueInt, so a value such as -12
			// round-trips on any locale.
			attribute.Value = value.ToString(CultureInfo.InvariantCulture);
		}

		public static void SetAttributeValue(XmlNode node, string name, bool value)
		{
			if (node == null)
			{
				return;
			}

			if (node.Attributes == null)
			{
				return;
			}

			if (name == null)
			{
				return;
			}

			if (name.Length == 0)
			{
				return;
			}

			XmlAttribute attribute = node.Attributes[name];

			if (attribute == null)
			{
				attribute = node.OwnerDocument.CreateAttribute(name);
				node.Attributes.Append(attribute);
			}
			// Lower-case literals, which GetAttributeValueBool reads back.
			if (value)
			{
				attribute.Value = "true";
			}
			else
			{
				attribute.Value = "false";
			}
		}

		public static bool ParseDesignComment(string text, out string key, out string value)
		{
			return ParseSpecialComment(DesignHeader, text, out key, out value, true);
		}

		public static bool ParseDesignComment(string text, out string key, out string value, bool escape)
		{
			return ParseSpecialComment(DesignHeader, text, out key, out value, escape);
		}
        
		public static bool ParseRuntimeComment(string text, out string key, out string value)
		{
			return ParseSpecialComment(RuntimeHeader, text, out key, out value, true);
		}

		/// <summary>
		/// Makes a single pass over text: skip whitespace to the header, then read a key that is
		/// either bare (ending at '=') or quoted, then require '=' and a quoted value. Inside
		/// quotes, a doubled quote stands for one quote. Anything other than whitespace after the
		/// closing value quote makes the result false. Example: #"a""b" = "x" yields the key a"b
		/// and the value x.
		/// </summary>
		private static bool ParseSpecialComment(char header, string text, out string key, out string value, bool escape)
		{
			StringBuilder keyBuilder = new StringBuilder();
			StringBuilder valueBuilder = new StringBuilder();
			bool inQuote = false;
			key = null;
			value = null;
			int i;
			ParseSpecialCommentState state = ParseSpecialCommentState.FindHeader;

			for (i = 0; (i < text.Length) && (state != ParseSpecialCommentState.Done); ++i)
			{
				char c = text[i];
				switch (state)
				{
					case ParseSpecialCommentState.FindHeader:
						if (!Char.IsWhiteSpace(c))
						{
							if (c == header)
							{
								state = ParseSpecialCommentState.FindKeyStart;
							}
							else
							{
								state = ParseSpecialCommentState.Error;
							}
						}
						break;

					case ParseSpecialCommentState.FindKeyStart:
						if (!Char.IsWhiteSpace(c))
						{
							keyBuilder.Length = 0;
							// A key that starts with a quote must end with one. A bare key runs up
							// to the first '=', keeps any whitespace before it and takes quotes
							// literally, so #a ="x" gives a key of a followed by a space.
							inQuote = (c == SpecialCommentQuote);
							if (!inQuote)
							{
								keyBuilder.Append(c);
							}
							state = ParseSpecialCommentState.FindKeyEnd;
						}
						break;

					case ParseSpecialCommentState.FindKeyEnd:
						if (c == SpecialCommentQuote)
						{
							if (inQuote)
							{
								if (((i + 1) < text.Length) && (text[i + 1] == SpecialCommentQuote))
								{
									keyBuilder.Append(c);
									++i;
								}
								else
								{
									state = ParseSpecialCommentState.FindEqual;
								}
							}
							else
							{
								keyBuilder.Append(c);
							}
						}
						else if (c == SpecialCommentSeparator)
						{
							if (!inQuote)
							{
								state = ParseSpecialCommentState.FindValueStart;
							}
							else
							{
								// An '=' inside a quoted key is part of the key.
								keyBuilder.Append(c);
							}
						}
						else
						{
							keyBuilder.Append(c);
						}
						break;

					case ParseSpecialCommentState.FindEqual:
						if (!Char.IsWhiteSpace(c))
						{
							if (c == SpecialCommentSeparator)
							{
								state = ParseSpecialCommentState.FindValueStart;
							}
							else
							{
								state = ParseSpecialCommentState.Error;
							}
						}
						break;

					case ParseSpecialCommentState.FindValueStart:
						if (!Char.IsWhiteSpace(c))
						{
							if (c == SpecialCommentQuote)
							{
								valueBuilder.Length = 0;
								state = ParseSpecialCommentState.FindValueEnd;
							}
							else
							{
								state = ParseSpecialCommentState.Error;
							}
						}
						break;

					case ParseSpecialCommentState.FindValueEnd:
						if (c == SpecialCommentQuote)
						{
							if (((i + 1) < text.Length) && (text[i + 1] == SpecialCommentQuote))
							{
								valueBuilder.Append(c);
								++i;
							}
							else
							{
								// The key is taken here because keyBuilder is reused below as
								// scratch space for the unescaped value.
								key = keyBuilder.ToString();
								if (escape)
								{
									keyBuilder.Length = 0;
									for (int iValue = 0; iValue < valueBuilder.Length; ++iValue)
									{
										// Each '#' is read together with the next two characters
										// as a letter pair, reversing WriteSpecialComment's
										// escaping: "#bl" gives ('b'-'a')*16 + ('l'-'a') = 27.
										// With escape false, the value is returned as written.
										if (valueBuilder[iValue] == EscapeChar)
										{
											// A '#' without its two letters is no escape.
											if ((iValue + 2) >= valueBuilder.Length)
											{
												return false;
											}
											keyBuilder.Append((char)((valueBuilder[iValue + 1] - 'a') * 16 + (valueBuilder[iValue + 2] - 'a')));
											iValue += 2;
										}
										else
										{
											keyBuilder.Append(valueBuilder[iValue]);
										}
									}
									value = keyBuilder.ToString();
								}
								else
								{
									value = valueBuilder.ToString();
								}
								state = ParseSpecialCommentState.Done;
							}
						}
						else
						{
							valueBuilder.Append(c);
						}
						break;
				}

				// Checked after every character, so an error stops the scan at once.
				if (state == ParseSpecialCommentState.Error)
				{
					return false;
				}
			}

			// Text that ends before the closing value quote is no special comment.
			if (state != ParseSpecialCommentState.Done)
			{
				return false;
			}

			// When Done is set, the loop's increment has already moved i past the closing quote,
			// so only the remaining tail is checked here.
			while (i < text.Length)
			{
				char c = text[i];
				if (!Char.IsWhiteSpace(c))
				{
					return false;
				}
				++i;
			}
			return true;
		}

		public static string WriteDesignComment(string key, string value)
		{
			return WriteSpecialComment(DesignHeader, key, value, true);
		}

		public static string WriteDesignComment(string key, string value, bool escape)
		{
			return WriteSpecialComment(DesignHeader, key, value, escape);
		}

		public static string WriteRuntimeComment(string key, string value)
		{
			return WriteSpecialComment(RuntimeHeader, key, value, true);
		}

		/// <summary>
		/// Always quotes both key and value and doubles embedded quotes, giving
		/// header"key"="value": key a"b with value v gives #"a""b"="v". With escape on, value
		/// characters that the table marks false become '#' plus two letters counted from 'a', one
		/// for the high four bits of the code and one for the low four. A code of 27 becomes #bl.
		/// Keys are never escaped.
		/// </summary>
		private static string WriteSpecialComment(char header, string key, string value, bool escape)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(header);
			builder.Append(SpecialCommentQuote);
			for (int i = 0; i < key.Length; ++i)
			{
				builder.Append(key[i]);
				if (key[i] == SpecialCommentQuote)
				{
					builder.Append(SpecialCommentQuote);
				}
			}
			// Closes the key and opens the value with the separator between two quotes.
			builder.Append(String.Format("{0}{1}{0}", SpecialCommentQuote, SpecialCommentSeparator));
			for (int i = 0; i < value.Length; ++i)
			{
				char c = value[i];
				if (escape && (c < _validXmlChars.Length) && !_validXmlChars[c])
				{
					builder.Append(EscapeChar);
					builder.Append((char)('a' + c / 16));
					builder.Append((char)('a' + c % 16));
				}
				else
				{
					builder.Append(c);
					if (c == SpecialCommentQuote)
					{
						builder.Append(SpecialCommentQuote);
					}
				}
			}
			builder.Append(SpecialCommentQuote);
			return builder.ToString();
		}
	}
}
