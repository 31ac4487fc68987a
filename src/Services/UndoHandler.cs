/*
 * Callback receiving an array of Momento objects and returning nothing.
 */
namespace Agilent.CommandExpert.Common.Services
{
	public delegate void UndoHandler(Momento[] data);
}
