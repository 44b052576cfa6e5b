/*
 * Unit tests that call the program's classes in the test process instead of through rdrjob.exe.
 * The constructor resets the static cancellation source, start time and SessionManager singleton;
 * xunit builds a new instance per test and runs one class's tests one at a time, so each test
 * starts from a fresh session. They cover which StepsManager steps run after a failure, how
 * results roll up to the session's final result, how Common.ControlExecution and
 * ParallelExecutions map outcomes onto a step, and how Ueb_Operations checks compliance and runs
 * the post script. Tests whose calls post a session start rdrd first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using rdrjob.Management;
using Xunit;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;

namespace rdrjob.Tests
{
    /// <summary>The rules the jobs rest on, run in this process on the program's shared state.</summary>
    public class RuleTests
    {
        public RuleTests()
        {
            Program.CancellationTokenSource = new CancellationTokenSource();
            Program.StartTime = DateTime.Now;
            // Test 398 shows that after this Init the session's final result is pass.
            SessionManager.GetInstance().Init(0, JobOperationType.test);
        }

        /// <summary>
        /// Wraps an empty job; Run records each step's name as it executes and returns the given
        /// result, so the test sees which steps ran and in what order.
        /// </summary>
        private class Operations : BaseOperations
        {
            public readonly List<string> Ran = new List<string>();

            public Operations() : base(new job()) { }

            public bool Run(string name, bool result)
            {
                Ran.Add(name);
                return result;
            }
        }

        [Fact]
        public void After_a_failed_step_only_ExecuteAlways_steps_and_those_whose_dependency_passed_run()
        {
            Rdrd.EnsureStarted(); // Execute posts the session
            var operations = new Operations();
            var steps = new StepsManager<Operations>(0, JobOperationType.test, operations);
            // AddStep returns a handle that later steps name as their dependency; the boolean
            // argument marks a step ExecuteAlways.
            var passed = steps.AddStep(o => o.Run("passes", true));
            var failed = steps.AddStep(o => o.Run("fails", false));
            steps.AddStep(o => o.Run("skipped", true));
            steps.AddStep(o => o.Run("always", true), true);
            steps.AddStep(o => o.Run("after passed dependency", true), false, passed);
            steps.AddStep(o => o.Run("after failed dependency", true), false, failed);

            steps.Execute();

            // After "fails" the plain step is skipped, the ExecuteAlways step runs, and only the
            // step depending on a passed step runs; the list also shows steps running in the order
            // added.
            Assert.Equal(new[] { "passes", "fails", "always", "after passed dependency" }, operations.Ran);
        }

        [Fact]
        public void The_final_result_is_cancelled_over_failed_over_warning_over_pass_at_any_depth()
        {
            var session = SessionManager.GetInstance();
            Assert.Equal(JobResult.pass, session.GetFinalResult);

            var parent = session.CreateNodeOnRoot(JobStepAction.StartIr);
            // The parent's own Success does not hide a child's Warning, so the roll-up looks below
            // the root level.
            parent.Result = JobResult.Success;
            session.CreateNode(parent, JobStepAction.Step, "vm", JobResult.Warning);
            Assert.Equal(JobResult.warning, session.GetFinalResult);

            // A second child with Error outranks the Warning.
            session.CreateNode(parent, JobStepAction.Step, "vm", JobResult.Error);
            Assert.Equal(JobResult.failed, session.GetFinalResult);

            // A Canceled root-level node outranks the failed child; step results Warning, Error
            // and Canceled surface as warning, failed and cancelled.
            session.CreateNodeOnRoot(JobStepAction.StopIr).Result = JobResult.Canceled;
            Assert.Equal(JobResult.cancelled, session.GetFinalResult);
        }

        [Fact]
        public void A_failure_or_warning_set_on_the_root_outlasts_passed_sub_steps()
        {
            Rdrd.EnsureStarted(); // EndSession posts the session
            var session = SessionManager.GetInstance();
            session.CreateNodeOnRoot(JobStepAction.StartIr).Result = JobResult.Passed;

            // SetToWarning keeps the root at warning even though its only sub-step passed;
            // OnExitError later raises it to failed.
            session.SetToWarning();
            session.EndRootNode();
            Assert.Equal(JobResult.warning, session.RootResult);

            session.OnExitError(1, "stopped");
            Assert.Equal(JobResult.failed, session.RootResult);
        }

        [Fact]
        public void ControlExecution_maps_results_and_exceptions_onto_the_step()
        {
            var step = new JobStep();
            Common.ControlExecution(step, () => JobResult.Error);
            Assert.Equal(JobResult.Error, step.Result);

            // With critical false, a Canceled outcome is downgraded to Warning.
            Common.ControlExecution(step, () => JobResult.Canceled, critical: false);
            Assert.Equal(JobResult.Warning, step.Result);

            var vm = new vm();
            // The 0 is the retry count, as the next test shows; useSkipOnError turns an exception
            // into Skipped with an empty description and marks the VM Unsuccessfull_Backup.
            Common.ControlExecution(step, () => { throw new Exception("lost"); }, 0, useSkipOnError: true, vm: vm);
            Assert.Equal(JobResult.Skipped, step.Result);
            Assert.Equal(VirtualMachineState.Unsuccessfull_Backup, vm.vm_state);
            Assert.Equal("", step.Description);

            // Without that flag the exception message becomes the description, the step Error and
            // its progress 100.
            Common.ControlExecution(step, () => { throw new Exception("broken"); }, 0);
            Assert.Equal(JobResult.Error, step.Result);
            Assert.Equal("broken", step.Description);
            Assert.Equal(100, step.Progress);
        }

        [Fact]
        public void ControlExecution_retries_a_failure_but_not_an_RDRException()
        {
            var attempts = 0;
            // With one retry, the first attempt's exception is retried and the second attempt's
            // Passed returned, two attempts in all.
            var result = Common.ControlExecution(new JobStep(), () => { if (++attempts == 1) throw new Exception("once"); return JobResult.Passed; }, 1);
            Assert.Equal(JobResult.Passed, result);
            Assert.Equal(2, attempts);

            attempts = 0;
            // An RDRException is not retried despite the retry count of 1.
            Common.ControlExecution(new JobStep(), () => { attempts++; throw new RDRException("final"); }, 1);
            Assert.Equal(1, attempts);
        }

        [Fact]
        public void ParallelExecutions_reports_error_over_warning_over_success()
        {
            Func<JobResult[], JobResult> run = results =>
            {
                var step = new JobStep();
                // The tasks are created but not started before they are handed over.
                Common.ParallelExecutions(step, results.Select(r => new Task<JobResult>(() => r)).ToList());
                return step.Result;
            };

            // Skipped with Passed counts as Success, any Warning gives Warning, and any Error
            // gives Error regardless of warnings.
            Assert.Equal(JobResult.Success, run(new[] { JobResult.Passed, JobResult.Skipped }));
            Assert.Equal(JobResult.Warning, run(new[] { JobResult.Passed, JobResult.Warning }));
            Assert.Equal(JobResult.Error, run(new[] { JobResult.Warning, JobResult.Error }));
        }

        /// <summary>
        /// A null last_rt stands for a VM never started and a null last_rp for one never backed up.
        /// </summary>
        private static vm Vm(string name, long? last_rt, DateTime? last_rp) => new vm { name = name, last_rt = last_rt, last_rp = last_rp };

        private static job ComplianceJob(int rto, Frequency rtoFrequency, int rpo, Frequency rpoFrequency, params vm[] vms) => new job
        {
            profile = new job_profile { is_compliance_enabled = true, rto = rto, rto_frequency = rtoFrequency, rpo = rpo, rpo_frequency = rpoFrequency },
            vms = vms.ToList()
        };

        /// <summary>
        /// CheckCompliance must return true even when VMs miss objectives; per-VM results sit under
        /// the last root step and are read as name to result, so duplicate VM names would make
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<string, JobResult> CheckCompliance(job job)
        {
            Assert.True(new Ueb_Operations(job).CheckCompliance());
            return SessionManager.GetInstance()._rootNode.SubSteps.Last().SubSteps.ToDictionary(s => s.Name, s => s.Result);
        }

        [Fact]
        public void Compliance_warns_when_the_recovery_time_or_point_is_missed_or_unknown()
        {
            var now = DateTime.Now;
            // RTO 30 minutes, RPO 1 day: last_rt 29 is within and 31 over, a point 23 hours old is
            // within and 25 hours old is over, and a missing value counts as missed.
            var results = CheckCompliance(ComplianceJob(30, Frequency.Minutes, 1, Frequency.Days,
                Vm("met", 29, now.AddHours(-23)), Vm("slow", 31, now.AddHours(-1)), Vm("old", 5, now.AddHours(-25)),
                Vm("never started", null, now), Vm("never backed up", 5, null)));

            Assert.Equal(JobResult.Complete, results["met"]);
            Assert.Equal(JobResult.Warning, results["slow"]);
            Assert.Equal(JobResult.Warning, results["old"]);
            Assert.Equal(JobResult.Warning, results["never started"]);
            Assert.Equal(JobResult.Warning, results["never backed up"]);
        }

        [Fact]
        public void Compliance_measures_each_frequency_unit_and_skips_an_unset_objective()
        {
            var now = DateTime.Now;
            // An RTO of 2 hours is 120 minutes, so last_rt 119 passes and 121 warns; a 1-month RPO
            // takes a point 27 days old and rejects one 32 days old.
            var results = CheckCompliance(ComplianceJob(2, Frequency.Hours, 1, Frequency.Months,
                Vm("in time", 119, now.AddDays(-27)), Vm("late", 121, now.AddDays(-32))));
            Assert.Equal(JobResult.Complete, results["in time"]);
            Assert.Equal(JobResult.Warning, results["late"]);

            // An RTO of 0 counts as unset, so a null last_rt still passes when its 6-day-old point
            // is inside the 1-week RPO.
            results = CheckCompliance(ComplianceJob(0, Frequency.Hours, 1, Frequency.Weeks, Vm("no rto", null, now.AddDays(-6))));
            Assert.Equal(JobResult.Complete, results["no rto"]);
        }

        [Fact]
        public void The_post_script_gets_the_operation_hypervisor_and_quoted_vm_names_and_only_warns_on_failure()
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestData.Folder, "postscript")).FullName;
            var script = Path.Combine(folder, "post.sh");
            // printf '%s\n' "$@" writes each argument on its own line, keeping spaces inside an
            // argument.
            File.WriteAllText(script, $"printf '%s\\n' \"$@\" > {folder}/args\n");
            var job = new job
            {
                post_script_cmd = "/bin/sh",
                post_script_args = script + " -site 'dr 1'",
                profile = new job_profile { server = new ServerDto { Name = "hv1" } },
                vms = new List<vm> { new vm { name = "web" }, new vm { name = "O'Neil" } }
            };

            Assert.True(new Ueb_Operations(job).PostScript(JobOperationType.instant_lab));
            Assert.Equal(JobResult.Complete, SessionManager.GetInstance()._rootNode.SubSteps.Last().Result);
            // The job's own arguments are split shell-style with 'dr 1' kept whole, then
            // operation, server name and a comma-joined VM list in which the quote in O'Neil
            // survives.
            Assert.Equal(new[] { "-site", "dr 1", "-operation", "instant_lab", "-hypervisor", "hv1", "-vms", "web,O'Neil" },
                File.ReadAllLines(Path.Combine(folder, "args")));

            // A missing command still returns true; its step must end as Warning rather than a
            // failure.
            job.post_script_cmd = Path.Combine(folder, "missing");
            Assert.True(new Ueb_Operations(job).PostScript(JobOperationType.test));
            Assert.Equal(JobResult.Warning, SessionManager.GetInstance()._rootNode.SubSteps.Last().Result);
        }
    }
}
