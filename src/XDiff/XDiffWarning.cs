using System;

namespace Agilent.CommandExpert.Common.XDiff
{
	/// <summary>
	/// An action that could not be applied, and why.
	/// </summary>
	public class XDiffWarning
	{
		public XDiffWarning(XDiffAction action, string reason)
		{
			Action = action;
			Reason = reason;
		}

		public XDiffAction Action { get; private set; }

		public string Reason { get; private set; }

		public override string ToString()
		{
			return String.Format("{0} at '{1}' skipped: {2}", Action.Operation, Action.Path, Reason);
		}
	}
}
