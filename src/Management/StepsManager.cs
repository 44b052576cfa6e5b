using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using zenmerio.rdr.domain.models;

namespace rdrjob.Management
{
    /// <summary>
    /// Step wraps an expression that is compiled when it runs. Result stays null until then, so a
    /// dependency that never ran does not count as succeeded.
    /// </summary>
    internal class Step<T> where T : BaseOperations
    {
        public Guid Id { get; private set; }
        public Expression<Func<T, bool>> Command { get; private set; }
        public bool ExecuteAlways { get; private set; }
        public Guid? Dependency { get; private set; }
        public bool? Result { get; set; }

        public Step(Expression<Func<T, bool>> command, bool executeAlways = false, Guid? dependency = null)
        {
            Result = null;
            Id = Guid.NewGuid();
            ExecuteAlways = executeAlways;
            Command = command;
            Dependency = dependency;
        }
    }
    internal class StepsManager<T> where T : BaseOperations
    {
        /// <summary>
        /// Set on the first false result and never cleared, so it stays true for the rest of this
        /// run and for any later Execute call on this instance.
        /// </summary>
        private bool error;
        private readonly Queue<Step<T>> steps;
        private readonly T _operations;

        public StepsManager(int jobId, JobOperationType operationType, T operations)
        {
            steps = new Queue<Step<T>>();
            _operations = operations;
        }

        public Guid AddStep(Expression<Func<T, bool>> command, bool executeAlways = false, Guid? dependency = null)
        {
            var step = new Step<T>(command, executeAlways, dependency);
            steps.Enqueue(step);
            return step.Id;
        }

        public void Execute()
        {
            var total = steps.Count;
            var i = 0;
            // TakeWhile checks for cancellation before each step. The queue is enumerated rather
            // than dequeued, so every step stays available for dependency lookups.
            foreach (var step in steps.TakeWhile(step => !Program.CancellationTokenSource.IsCancellationRequested))
            {
                i++;
                // For example, with four steps the progress goes 25, 50, 75, 100. An empty queue
                // never enters the loop, so there is no division by zero.
                SessionManager.GetInstance().ChangeRootProgress(i * 100 / total);

                Program.CheckPause();

                if (error)
                {
                    if (step.Dependency != null)
                    {
                        // Once an error has occurred, a step whose dependency id is not found in
                        // the queue is skipped, even if it is marked ExecuteAlways.
                        var dependency = steps.FirstOrDefault(f => f.Id.Equals(step.Dependency));
                        if (dependency == null)
                        {
                            continue;
                        }
                        if (dependency.Result != null)
                        {
                            if ((bool)dependency.Result)
                            {
                                // A step whose dependency succeeded still runs after an error; its
                                // own result is recorded, and error, already true, is left
                                // unchanged.
                                step.Result = step.Command.Compile()(_operations);
                                continue;
                            }
                        }
                    }

                    if (!step.ExecuteAlways)
                    {
                        continue;
                    }
                }
                // The expression is compiled again on every run of a step.
                step.Result = step.Command.Compile()(_operations);

                if (!(bool)step.Result)
                {
                    error = true;
                }
            }

            // When cancellation was requested, the session is not ended here.
            if (!Program.CancellationTokenSource.IsCancellationRequested)
            {
                SessionManager.GetInstance().EndSession();
            }
            // Clearing the queue lets the same manager be given a fresh set of steps.
            steps.Clear();
        }
    }
}
