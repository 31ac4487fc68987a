using System;
using System.IO;

namespace Agilent.CommandExpert.Common
{
	public class Helper
	{
		/// <summary>
		/// Splits a file path into its directory and its file name. A bare file name lies in the
		/// current directory.
		/// </summary>
		public static void SplitFilepath(string filepath, out string directory, out string file)
		{
			directory = Path.GetDirectoryName(filepath);
			file = Path.GetFileName(filepath);
			if (String.IsNullOrEmpty(directory))
			{
				directory = Directory.GetCurrentDirectory();
			}
		}
	}
}
