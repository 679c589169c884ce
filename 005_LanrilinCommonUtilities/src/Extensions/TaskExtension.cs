/*
 * Reports whether a finished task ended without a fault: true for success and also for
 * cancellation, false when faulted. It throws if the task is null or still running.
 */
using System;
using System.Threading.Tasks;

namespace Lanrilin.Common.Utilities.Extensions
{
    public static class TaskExtension
    {
        public static bool PropagateExceptions(this Task task)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            if (!task.IsCompleted)
                throw new InvalidOperationException("The task has not completed yet.");

            return !task.IsFaulted;
        }
    }
}
