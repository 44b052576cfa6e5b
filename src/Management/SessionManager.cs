/*
 * Keeps one process-wide record of the running job: a tree of JobStep nodes under _rootNode and a
 * job_session record that is posted through RdrWrapper when the job ends. Init must run first to
 * create both. Steps are then added under the root, and their results are collected recursively to
 * derive a final result. EndSession settles the root's result, serializes the tree into the
 * session's detail, posts it and stores the returned id in session_id. Pause and cancel paths
 * bring the root and session into line with those states.
 */
using rdrjob.Rdrd;
using System;
using System.Collections.Generic;
using System.Linq;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using rdrjob.Resources;
using System.Dynamic;

namespace rdrjob.Management
{
    internal sealed class SessionManager
    {
        /// <summary>
        /// The same lock guards singleton creation and every addition to a SubSteps list in
        /// CreateNodeOnRoot and CreateNode.
        /// </summary>
        private static readonly object _lock = new object();
        public job_session _jobSession;
        private readonly RdrWrapper RdrClient;

        /// <summary>
        /// Volatile, so the unlocked read in GetInstance sees a fully constructed instance.
        /// </summary>
        private static volatile SessionManager _instance;

        // Points to the first Node
        public JobStep _rootNode;

        //save result of query
        public int session_id;

        private SessionManager()
        {
            _rootNode = new JobStep();
            RdrClient = new RdrWrapper();
        }

        // Gets the single instance of the SessionManager class. This method is also thread-safe
        public static SessionManager GetInstance()
        {
            if (_instance != null)
            {
                return _instance;
            }

            // Double-checked locking: the null test is repeated inside the lock, so two threads
            // that both passed the first check still create only one instance.
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new SessionManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// With no root, this yields default(JobResult), the enum's zero value.
        /// </summary>
        public JobResult RootResult => _rootNode == null ? default(JobResult) : _rootNode.Result;

        public bool AnyFailed => GetListResults.Any(a => a == JobResult.failed);

        public void Init(int jobId, JobOperationType operationType)
        {
            // Init replaces any earlier tree and session. Both start from Program.StartTime, and
            // the session records the current log file name as its debug trace.
            _rootNode = new JobStep
            {
                Name = string.Empty,
                StepAction = JobStepAction.None,
                Result = JobResult.running,
                StartTime = Program.StartTime
            };

            _jobSession = new job_session
            {
                job_id = jobId,
                start_time = Program.StartTime,
                result = JobResult.running,
                debug_trace = Logger.FileName,
                end_time = null,
                detail = null,
                operation = operationType
            };
        }

        public void OnExitError(int exitCode, string message)
        {
            _rootNode.Result = JobResult.failed;
            _rootNode.Description = message;
            // EndSession(false) also calls Program.SetJobEnd. UpdateStatusRootNode then keeps the
            // failed result and this message.
            EndSession(false);
        }

        public void UpdateServerType(ServerType server_type)
        {
            _jobSession.server_type = server_type;
        }

        public void FinishAllOnCancel(string description)
        {
            _rootNode.Result = JobResult.cancelled;
            _rootNode.Description = description;
            CancelSubSteps(ref _rootNode);                                      // Also set all descendants to JobResult.cancel if result still running.
            EndSession(true);
        }
        public void CancelSubSteps(ref JobStep node)
        {
            // Only nodes still running become cancelled; nodes that already passed or failed keep
            // their result while the walk continues into all their sub-steps.
            if (node.Result == JobResult.running)
            {
                node.Result = JobResult.cancelled;
            }

            node.SubSteps.ForEach(x =>
            {
                CancelSubSteps(ref x);
            });
        }

        public void EndRootNode()
        {
            try
            {
                UpdateStatusRootNode();

                _jobSession.result = _rootNode.Result;
                _jobSession.end_time = DateTime.Now;
                _jobSession.detail = _rootNode.ToJsonSerialized();
            }
            catch (Exception ex)
            {
                _jobSession.result = JobResult.warning;
                _jobSession.end_time = DateTime.Now;
                _jobSession.detail = _rootNode.ToJsonSerialized();

                Logger.Information($"EndRootNode() exception: _jobSession.result={_jobSession.result} {Environment.NewLine} {JsonConvert.SerializeObject(_jobSession)}");
                Logger.Error(ex);
            }
        }

        public void EndSession(bool wasCancelled = false)
        {
            if (!wasCancelled)
            {
                Program.SetJobEnd();
            }

            // Order matters: SetJobEnd runs first (skipped on the cancel path), then EndRootNode
            // fills result, end_time and detail, and only then is the session posted.
            EndRootNode();

            job_session rdrSession = RdrClient.PostJobSession(_jobSession);
            session_id = rdrSession.id;
        }

        public void UpdateRootNode(JobResult result, string description)
        {
            _rootNode.Result = result;
            _rootNode.Description = description;
        }

        public JobStep CreateNodeOnRoot(JobStepAction stepAction, string customName = "")
        {
            // When customName is null or empty, the step takes the enum's string value as its
            // name; the new node starts as running.
            string stepName = string.IsNullOrEmpty(customName) ? stepAction.GetStringValue() : customName;

            var child = new JobStep(stepName, stepAction, JobResult.running);
            lock (_lock)
            {
                _rootNode.SubSteps.Add(child);
            }
            return child;
        }

        public JobStep CreateNode(JobStep step, JobStepAction stepAction,
            string customName = "", JobResult startResult = JobResult.running)
        {
            string stepName = string.IsNullOrEmpty(customName) ? stepAction.GetStringValue() : customName;

            var child = new JobStep(stepName, stepAction, startResult);

            if (child == null)
            {
                Logger.Error("CreateNode(): node = null");
            }

            lock (_lock)
            {
                step.SubSteps.Add(child);
            }

            return child;
        }

        /// <summary>
        /// Pausing marks both the session and the root as paused and snapshots the tree into
        /// detail, but posts nothing.
        /// </summary>
        public void UpdatePauseSession(string description)
        {
            _jobSession.result = JobResult.paused;
            _rootNode.Description = description;
            _rootNode.Result = JobResult.paused;
            _jobSession.detail = _rootNode.ToJsonSerialized();
        }

        public void SetToWarning()
        {
            _rootNode.Result = JobResult.warning;
        }

        public JobResult GetFinalResult
        {
            get
            {
                List<JobResult> results = GetListResults;

                // Precedence is cancelled, then failed, then warning, then pass. For example,
                // sub-step results [pass, warning, failed] give failed, [failed, cancelled] give
                // cancelled, and no sub-steps at all give pass.
                if (results.Any(a => a == JobResult.cancelled))
                {
                    return JobResult.cancelled;
                }

                if (results.Any(a => a == JobResult.failed))
                {
                    return JobResult.failed;
                }

                if (results.Any(a => a == JobResult.warning))
                {
                    return JobResult.warning;
                }

                return JobResult.pass;
            }
        }

        public void ChangeRootName(string name)
        {
            _rootNode.Name = name;
        }

        public void ChangeRootProgress(int progress)
        {
            _rootNode.Progress = progress;
        }

        private List<JobResult> GetListResults
        {
            get
            {
                // The list is a depth-first, pre-order flattening of every descendant's result;
                // the root's own result is not included.
                var result = new List<JobResult>();
                RecursiveResults(_rootNode.SubSteps, ref result);
                return result;
            }
        }

        private static void RecursiveResults(IEnumerable<JobStep> subSteps, ref List<JobResult> result)
        {
            foreach (var child in subSteps)
            {
                if (child != null)
                {
                    result.Add(child.Result);
                    RecursiveResults(child.SubSteps, ref result);
                }
                else
                {
                    // A null child is logged and skipped, so nothing beneath it is visited.
                    Logger.Error("RecursiveResults(): null children found, skipping it.");
                }
            }
        }

        private void UpdateStatusRootNode()
        {
            // A cancelled or failed root (OnExitError) keeps its result, and a warning root
            // (SetToWarning) is only raised by a failed or cancelled sub-step; any other root
            // result is overwritten by the result derived from the sub-steps.
            var subStepsResult = GetFinalResult;
            // For example, a warning root with sub-steps all passing stays warning; a warning root
            // with a failed sub-step becomes failed; a running root with sub-steps [pass, pass]
            // becomes pass.
            _rootNode.Result = _rootNode.Result == JobResult.cancelled || _rootNode.Result == JobResult.failed || (_rootNode.Result == JobResult.warning && subStepsResult == JobResult.pass) ? _rootNode.Result : subStepsResult;
            _rootNode.EndTask();
            // An empty description is replaced with the standard finish message.
            _rootNode.Description = string.IsNullOrEmpty(_rootNode.Description) ? Messages.infoJobFinish : _rootNode.Description;
        }
        public string GetJsonTaskStep()
        {
            return _rootNode.ToJsonSerialized();
        }

        public dynamic GetTaskStep()
        {
            // The ExpandoObject bundles the session's server type with the root node for the
            // monitor endpoint.
            dynamic result = new ExpandoObject();
            result.server_type = _jobSession.server_type;
            result.data = _rootNode;

            return result;
        }
    }
}
