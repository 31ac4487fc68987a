/*
 * Extends the document contract with read-only access to its underlying XML DOM.
 */
using System.Xml;

namespace Agilent.CommandExpert.Common.Interfaces
{
	public interface IXmlDocument : IDocument
	{
		XmlDocument Document
		{
			get;
		}

	}
}
