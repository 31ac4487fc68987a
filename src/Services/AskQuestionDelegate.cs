/*
 * Callback that poses a message with details and returns a QuestionResult.
 */
namespace Agilent.CommandExpert.Common.Services
{
	public delegate QuestionResult AskQuestionDelegate(object sender, string message, string details);
}
