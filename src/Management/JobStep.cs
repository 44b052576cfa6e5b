/*
 * Records one step of a job: its action, name, result, progress, timing, description and nested
 * sub-steps. Both constructors stamp the start time and begin with empty text and an empty
 * sub-step list; EndTask closes the step.
 */
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using System;
using System.Collections.Generic;

namespace rdrjob.Management
{
    [Serializable]
    public class JobStep
    {
        public JobStep()
        {
            StepAction = JobStepAction.notSet;
            // Takes the zero value of the JobResult enum.
            Result = default(JobResult);
            StartTime = DateTime.Now;
            Name = string.Empty;
            Description = string.Empty;
            SubSteps = new List<JobStep>();
        }

        public JobStep(string name, JobStepAction stepAction, JobResult taskResult)
        {
            StepAction = stepAction;
            Result = taskResult;
            StartTime = DateTime.Now;
            Name = name;
            Description = string.Empty;
            SubSteps = new List<JobStep>();
        }

        public JobStepAction StepAction { get; set; }
        public string Name { get; set; }
        public JobResult Result { get; set; }
        public int Progress { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Stays null until EndTask runs.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public string Description { get; set; }
        public List<JobStep> SubSteps { get; set; }

        public void EndTask()
        {
            EndTime = DateTime.Now;
            // Progress is set to 100 whatever the outcome, since Common ends steps this way on
            // failure too.
            Progress = 100;
        }
    }
}
