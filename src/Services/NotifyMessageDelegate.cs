/*
 * Callback passing a message with details from a sender, returning nothing.
 */
namespace Agilent.CommandExpert.Common.Services
{
	public delegate void NotifyMessageDelegate(object sender, string message, string details);
}
