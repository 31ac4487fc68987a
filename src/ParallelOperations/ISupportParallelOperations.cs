namespace Agilent.CommandExpert.Common.ParallelOperations
{
	/// <summary>
	/// An operation that runs beside others; the host implements it and hands it to the
	/// ParallelOperations delegates and PopupProgressDelegate.
	/// </summary>
	public interface ISupportParallelOperations
	{
	}
}
