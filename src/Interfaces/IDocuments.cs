/*
 * Manages a list of documents, opening and closing them by file path, with events for documents
 * opened and closed.
 */
using System;
using System.Collections.Generic;

namespace Agilent.CommandExpert.Common.Interfaces
{
	/// <summary>
	/// Uses to manage documents.
	/// </summary>
	public interface IDocuments
	{
		event EventHandler DocumentClosed;

		event EventHandler DocumentOpened;

		IList<IDocument> Documents
		{
			get;
		}

		void CloseDocument(string filepath);

		IDocument OpenDocument(string filepath);
	}
}
