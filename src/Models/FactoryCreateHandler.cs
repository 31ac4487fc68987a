/*
 * Callback signature for a parameterless factory that returns an untyped object.
 */
namespace Agilent.CommandExpert.Common.Models
{
	public delegate object FactoryCreateHandler();
}
