/*
 * Runs job work under shared control rules and records the outcome on JobStep objects.
 * ParallelExecutions runs a batch of tasks with bounded parallelism, updates the step's progress
 * and folds all task results into one step result. ControlExecution runs a single action through
 * RetryExecution, maps failures to Error, Warning or Skipped depending on its flags, and always
 * ends the step. RetryExecution repeats a failing call after a fixed pause, except for
 * RDRException, which stops retries at once.
 */
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.ueb.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace rdrjob.Management
{
    internal static class Common
    {
        /// <summary>
        /// Pause between attempts, in milliseconds as passed to Thread.Sleep, so ten seconds.
        /// </summary>
        private const int TIME_AMONG_RETRIES = 10000;
        /// <summary>
        /// Retry count used when a caller passes none; with 1, a call gets up to two attempts.
        /// </summary>
        public static Int16 NumRetries = 1;

        public static void ParallelExecutions(JobStep currentStep, IEnumerable<Task<JobResult>> tasks, int? forceNumber = null)
        {
            try
            {
                // Without forceNumber, at most four tasks are waited on at the same time.
                var maxThreads = forceNumber == null ? 4 : (int)forceNumber;

                // Materializes the sequence once so the loop, the result checks and the disposal
                // below all see the same task objects instead of re-running a lazy query that
                // could create new ones.
                tasks = tasks.ToList();
                var total = tasks.Count();
                int current = 0;

                Parallel.ForEach(tasks, new ParallelOptions { MaxDegreeOfParallelism = maxThreads, CancellationToken = Program.CancellationTokenSource.Token }, task =>
                    {
                        // Only tasks not yet scheduled are started; tasks already running are just
                        // waited on.
                        if (task.Status == TaskStatus.Created)
                        {
                            task.Start();
                        }

                        // A faulted task throws here, and Parallel.ForEach gathers such exceptions
                        // into the AggregateException handled below.
                        task.Wait();

                        Interlocked.Increment(ref current);
                        // Interlocked keeps the count exact across threads, and integer division
                        // rounds down, e.g. 3 of 8 done gives 37. With no tasks the body never
                        // runs, so a total of zero is never divided by.
                        currentStep.Progress = (current * 100) / total;
                    });

                // Order of checks: any cancelled or unfinished task, then any task with an Error
                // result or an exception, makes the step Error; only after both pass can a Warning
                // result turn Success into Warning.
                if (tasks.Any(a => a.IsCanceled || !a.IsCompleted))
                {
                    currentStep.Result = JobResult.Error;
                }
                else if (tasks.Any(w => w.Result == JobResult.Error || w.Exception != null))
                {
                    currentStep.Result = JobResult.Error;
                }
                else
                {
                    currentStep.Result = tasks.Any(w => w.Result == JobResult.Warning) ? JobResult.Warning : JobResult.Success;
                }
            }
            catch (AggregateException ae)
            {
                // Logs the first inner exception of the flattened tree and fails the whole step.
                Logger.Error(ae.Flatten().InnerException);
                currentStep.Result = JobResult.Error;
            }
            finally
            {
                //end the step
                currentStep.EndTask();

                //clear the completed tasks and memory.
                tasks.Where(w=> w.IsCompleted).ToList().ForEach(f => f.Dispose());
            }
        }

        public static JobResult ControlExecution(JobStep step, Func<JobResult> action, Int16? retries = null, bool critical = true, bool useSkipOnError = false, vm vm = null, [CallerFilePath]string sourceFile = null, [CallerMemberName]string sourceMember = null, [CallerLineNumber]int sourceLine = 0)
        {
            try
            {
                // rethrow is true, so once attempts run out the exception reaches the catch below
                // instead of a default result coming back.
                var result = RetryExecution(action, retries, true, sourceFile, sourceMember, sourceLine);
                // Error or Canceled becomes Error for critical steps and Warning otherwise, but
                // the caller still receives the unmapped result.
                step.Result = result == JobResult.Error || result == JobResult.Canceled
                    ? critical
                        ? JobResult.Error
                        : JobResult.Warning
                    : result;

                return result;
            }
            catch (Exception e)
            {
                //set the vm to an Unsuccessful Backup State
                if (vm != null)
                {
                    vm.vm_state = VirtualMachineState.Unsuccessfull_Backup;
                }

                //set the step description to the exception message, if we aren't use a message for the skipOnError
                if (!useSkipOnError)
                {
                    step.Description = e.GetFullMessage();
                }

                //set the step result appropriately
                step.Result = useSkipOnError ? JobResult.Skipped : critical ? JobResult.Error : JobResult.Warning;
                // Here the mapped step result is returned, unlike the success path, which returns
                // the raw one.
                return step.Result;
            }
            finally
            {
                //end the step
                step.EndTask();
            }
        }

        public static T RetryExecution<T>(Func<T> command, Int16? retries = null, bool rethrow = true, [CallerFilePath]string sourceFile = null, [CallerMemberName]string sourceMember = null, [CallerLineNumber]int sourceLine = 0)
        {
            // A negative count is clamped to zero, so every call makes at least one attempt;
            // attempts equal retries plus one.
            if (retries == null) retries = NumRetries;
            if (retries < 0) retries = 0;

            while (retries >= 0)
            {
                try
                {
                    // Decrementing before the call makes the counter reach -1 on the last attempt:
                    // with retries 1, the first failure leaves 0 and sleeps, the second leaves -1
                    // and rethrows.
                    retries--;
                    return command();
                }
                catch (RDRException rdrException)
                {
                    Logger.Error(rdrException, sourceFile, sourceMember, sourceLine);
                    // RDRException is logged and rethrown at once, with no retry whatever rethrow
                    // is set to.
                    throw;
                }
                catch (Exception e)
                {
                    Logger.Error(e, sourceFile, sourceMember, sourceLine);
                    if (retries < 0)
                    {
                        if (rethrow)
                            throw;
                        else
                            break;
                    }

                    Thread.Sleep(TIME_AMONG_RETRIES);
                }
            }

            // Reached only when rethrow is false and every attempt failed.
            return default(T);
        }
    }
}
