namespace Agilent.CommandExpert.Common.Services
{
	/// <summary>
	/// The user's answer, returned by AskQuestionDelegate.
	/// </summary>
	public enum QuestionResult
	{
		Yes,
		No,
		Cancel
	}
}
