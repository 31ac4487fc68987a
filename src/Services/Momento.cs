namespace Agilent.CommandExpert.Common.Services
{
	/// <summary>
	/// One undo record, handed to UndoHandler.
	/// </summary>
	public class Momento
	{
	}
}
