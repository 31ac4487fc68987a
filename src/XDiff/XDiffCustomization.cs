using System.Collections.Generic;

namespace Agilent.CommandExpert.Common.XDiff
{
	/// <summary>
	/// Tells XDiff how the elements of a customized document are identified.
	/// </summary>
	public class XDiffCustomization
	{
		public XDiffCustomization()
		{
			KeyAttributes = new List<string>();
		}

		/// <summary>
		/// The names of the attributes that identify an element among its siblings, such as
		/// "name". An element that carries one of them, with a value that no sibling of the same
		/// name shares, is addressed by that value; any other node by its position.
		/// </summary>
		public List<string> KeyAttributes { get; private set; }
	}
}
