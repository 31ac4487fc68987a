/*
 * Callbacks for parallel-operation events; the progress variant adds an integer progress value and
 * a message.
 */
namespace Agilent.CommandExpert.Common.ParallelOperations
{
	public delegate void ParallelOperationEventHandler(ISupportParallelOperations context);
	public delegate void ParallelOperationProgressEventHandler(ISupportParallelOperations context, int progress, string message);
}
