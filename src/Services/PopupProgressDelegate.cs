/*
 * Callback showing progress for a parallel operation, with an auto-close flag.
 */
using Agilent.CommandExpert.Common.ParallelOperations;

namespace Agilent.CommandExpert.Common.Services
{
	public delegate void PopupProgressDelegate(object sender, ISupportParallelOperations operation, bool autoClose);
}
