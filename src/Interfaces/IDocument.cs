/*
 * Describes a file-backed document with a dirty flag and read-only converted state that raises
 * close, change and pre-save events and can save, revert or close.
 */
using System;

namespace Agilent.CommandExpert.Common.Interfaces
{
	public interface IDocument
	{
		event EventHandler Closing;

		event EventHandler DataChanged;

		/// <summary>
		/// Occurs before data are saved.
		/// </summary>
		event EventHandler PreSave;

		string Filepath
		{
			get; set;
		}

		bool IsDirty
		{
			get; set;
		}

		bool IsConverted
		{
			get;
		}

		void Close();

		void Revert();

		void Save();
	}
}
