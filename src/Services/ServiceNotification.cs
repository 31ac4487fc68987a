namespace Agilent.CommandExpert.Common.Services
{
	/// <summary>
	/// Passes errors that the library catches on to the host, which shows them to the user.
	/// </summary>
	public static class ServiceNotification
	{
		/// <summary>
		/// The host's handler for errors; with none set, errors are dropped.
		/// </summary>
		public static NotifyMessageDelegate NotifyErrorHandler { get; set; }

		public static void NotifyError(object sender, string message)
		{
			if (NotifyErrorHandler != null) NotifyErrorHandler(sender, message, null);
		}
	}
}
