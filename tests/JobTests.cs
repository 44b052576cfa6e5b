/*
 * End-to-end tests that run rdrjob.exe against the shared rdrd, one TestData job per scenario, and
 * check three things: the result word rdrd prints for the session, the step tree the run recorded,
 * and the job's status and VM fields read back over rdrd's HTTP API. Failover and instant lab are
 * followed by commit or discard on the same job, so the second run depends on the state the first
 * left in rdrd. ControlApi starts rdrjob without waiting and drives the job's own HTTP control
 * endpoint while a VM delay holds it at power-on. CheckedMistakes covers jobs and arguments that
 * must be refused.
 */
using System.Linq;
using System.Net.Http;
using Xunit;
using zenmerio.rdr.domain.models;
using rdrjob.Management;

namespace rdrjob.Tests
{
    public class VersionAndSanJobs
    {
        [Fact]
        public void Version_prints_the_assembly_version()
        {
            // The args-only overload passes no job id; the trimmed output must equal the version
            // of the assembly that defines JobStep.
            var run = Rdrjob.Run("version");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(typeof(JobStep).Assembly.GetName().Version.ToString(), run.Output.Trim());
        }

        [Fact]
        public void San_test_posts_its_session()
        {
            var run = Rdrjob.Run(103, "test");

            Assert.Equal("pass", Rdrd.Session(103, "test"));
            // A SAN job records only get_profile at top level.
            Assert.Equal(new[] { JobStepAction.get_profile }, run.Steps().SubSteps.Select(s => s.StepAction).ToArray());
        }
    }

    public class UebTestJobs
    {
        /// <summary>
        /// Jobs 101 and 102 differ only in server id, 10 or 20, which the inventory maps to the two
        /// hypervisor client types; both carry all five VM kinds.
        /// </summary>
        [Theory]
        [InlineData(101)] // VMware
        [InlineData(102)] // Hyper-V
        public void Test_runs_every_step_for_every_kind_of_vm_and_reports_compliance(int jobId)
        {
            var run = Rdrjob.Run(jobId, "test");

            Assert.Equal("pass", Rdrd.Session(jobId, "test"));
            var steps = run.Steps();
            // Arrays are compared element by element, so a reordered, missing or extra top-level
            // step fails.
            Assert.Equal(new[]
            {
                JobStepAction.get_profile, JobStepAction.StartIr, JobStepAction.ReconfigureResources, JobStepAction.PowerOnVM,
                JobStepAction.PowerOffVM, JobStepAction.WindowRp, JobStepAction.PowerDownVM, JobStepAction.StopIr,
                JobStepAction.ComplianceClvl, JobStepAction.Other, JobStepAction.PostScript
            }, steps.SubSteps.Select(s => s.StepAction).ToArray());
            // Expects one passed StartIr sub-step for each of the five VMs these jobs have.
            Assert.Equal(5, steps.Step(JobStepAction.StartIr).SubSteps.Count(s => s.Result == JobResult.Passed));
            // Only the first VM, named vm{jobId}1 (vm1011 for job 101), gets the eth0 NIC and boot
            // order 1, so its re-IP step sits under boot order group 1.
            var reip = steps.Step(JobStepAction.PowerOnVM).Step("- Boot Order Group 1").Step($"vm{jobId}1").Step("eth0");
            Assert.Equal(JobResult.Complete, reip.Result);

            var job = Rdrd.Job(jobId);
            // The cast to int requires rdrd to serve status as a number; a test run must leave the
            // job Empty.
            Assert.Equal((int)JobStatus.Empty, (int)job["status"]);
            // Every VM must come back with last_rt and last_rp set by the run.
            Assert.All(job["vms"], vm => Assert.NotNull((long?)vm["last_rt"]));
            Assert.All(job["vms"], vm => Assert.NotNull((string)vm["last_rp"]));
        }
    }

    public class FailoverJobs
    {
        [Theory]
        [InlineData(104)] // VMware
        [InlineData(105)] // Hyper-V
        public void Failover_then_commit_recovers_the_vms_and_empties_the_job(int jobId)
        {
            // Failover's own step tree is not checked, only its session result and the recovering
            // state commit needs next.
            Rdrjob.Run(jobId, "failover");

            Assert.Equal("pass", Rdrd.Session(jobId, "failover"));
            var job = Rdrd.Job(jobId);
            // While failed over the job is ActivelyRecovering and each VM has is_failover set and
            // a non-empty vm_ref.
            Assert.Equal((int)JobStatus.ActivelyRecovering, (int)job["status"]);
            Assert.All(job["vms"], vm => Assert.True((bool)vm["is_failover"]));
            Assert.All(job["vms"], vm => Assert.False(string.IsNullOrEmpty((string)vm["vm_ref"])));

            // Commit acts on the state failover left; CheckedMistakes shows commit refused for job
            // 113, which is Empty.
            var commit = Rdrjob.Run(jobId, "commit");

            Assert.Equal("pass", Rdrd.Session(jobId, "commit"));
            Assert.Equal(new[]
            {
                JobStepAction.get_profile, JobStepAction.StoragePathLocate, JobStepAction.ReconfigureResources,
                JobStepAction.StopIr, JobStepAction.Other, JobStepAction.PostScript
            }, commit.Steps().SubSteps.Select(s => s.StepAction).ToArray());
            job = Rdrd.Job(jobId);
            Assert.Equal((int)JobStatus.Empty, (int)job["status"]);
            // Commit must clear is_failover on every VM as well as emptying the job.
            Assert.All(job["vms"], vm => Assert.False((bool)vm["is_failover"]));
        }

        [Fact]
        public void Instantlab_then_discard_tests_in_the_lab_and_empties_the_job()
        {
            // The command-line word is instantlab, but the session is looked up under instant_lab.
            Rdrjob.Run(106, "instantlab");

            // Both sides carry the same prefix, so this holds exactly when the session result is
            // "pass".
            Assert.Equal("instant_lab pass", Rdrd.Session(106, "instant_lab").Insert(0, "instant_lab "));
            var job = Rdrd.Job(106);
            // An instant lab leaves the job ActivelyTesting rather than ActivelyRecovering, while
            // its VMs are still flagged is_failover.
            Assert.Equal((int)JobStatus.ActivelyTesting, (int)job["status"]);
            Assert.All(job["vms"], vm => Assert.True((bool)vm["is_failover"]));

            var discard = Rdrjob.Run(106, "discard");

            Assert.Equal("pass", Rdrd.Session(106, "discard"));
            // Discard's PowerOffVM step must pass before the job is checked as emptied.
            Assert.Equal(JobResult.Passed, discard.Steps().Step(JobStepAction.PowerOffVM).Result);
            job = Rdrd.Job(106);
            Assert.Equal((int)JobStatus.Empty, (int)job["status"]);
            Assert.All(job["vms"], vm => Assert.False((bool)vm["is_failover"]));
        }

        [Fact]
        public void A_production_rerun_audits_a_replica_from_the_point_of_its_stored_backup()
        {
            // Job 114 holds one REPLICA VM whose failover_id 401 matches backup_id 401 of the
            // replica's recovery point in the inventory.
            var run = Rdrjob.Run(114, "failover");

            Assert.Equal("pass", Rdrd.Session(114, "failover"));
            // The VM name replica1144 comes from type REPLICA and id 1144.
            Assert.Equal(JobResult.Passed, run.Steps().Step(JobStepAction.StartIr).Step("replica1144").Result);
        }
    }

    public class ControlApi
    {
        /// <summary>
        /// Trims double quotes from both ends, so a body of "RUNNING" compares as RUNNING.
        /// </summary>
        static string Get(HttpClient client, string path) => client.GetStringAsync(path).Result.Trim('"');

        static string Delete(HttpClient client, string path) => client.DeleteAsync(path).Result.Content.ReadAsStringAsync().Result.Trim('"');

        /// <summary>A client of the job's control API, once the job is powering on its VM (a one-minute delay).</summary>
        static HttpClient AtPowerOn(int jobId)
        {
            // Each job's control API listens on port 2000 plus its id, e.g. 2107 for job 107.
            var client = new HttpClient { BaseAddress = new System.Uri($"http://localhost:{2000 + jobId}/") };
            // Connection errors before the listener is up count as not ready; polls until the
            // monitor names PowerOnVM, within the default 30 seconds.
            Rdrd.WaitFor(() => { try { return Get(client, "api/jobs/monitor").Contains("PowerOnVM"); } catch { return false; } }, "job did not reach PowerOn");
            return client;
        }

        [Fact]
        public void Pause_holds_the_job_at_its_next_step_until_resume()
        {
            // Start does not wait, so the test can talk to the job while it runs; VM 1071 has
            // delay 1 and holds the job at power-on.
            var process = Rdrjob.Start("107 test");
            using (var client = AtPowerOn(107))
            {
                Assert.Equal("RUNNING", Get(client, "api/jobs/status"));

                Get(client, "api/jobs/pause");
                Assert.Equal("PAUSED", Get(client, "api/jobs/status"));
                // The VM's one-minute delay ends; the job then waits before PowerOff.
                Rdrd.WaitFor(() => Get(client, "api/jobs/monitor").Contains("\"Result\":\"paused\""), "job did not pause", 120);
                // Once paused, the monitor must show the server type and no PowerOffVM step yet.
                var monitor = Get(client, "api/jobs/monitor");
                Assert.Contains("\"server_type\":\"vmware\"", monitor.ToLower());
                Assert.DoesNotContain("PowerOffVM", monitor);

                Get(client, "api/jobs/resume");
                Assert.Equal("RUNNING", Get(client, "api/jobs/status"));
            }
            // Waits for the resumed job to end before its session result is checked.
            Rdrjob.Wait(process, 107);
            Assert.Equal("pass", Rdrd.Session(107, "test"));
        }

        [Fact]
        public void Cancel_posts_a_cancelled_session_and_exits_with_98()
        {
            var process = Rdrjob.Start("108 test");
            using (var client = AtPowerOn(108))
            {
                // Cancel is an HTTP DELETE whose body must read Job Cancelled.
                Assert.Equal("Job Cancelled", Delete(client, "api/jobs/cancel"));
            }

            // A cancelled run must exit with 98 and its session must be recorded as cancelled.
            Assert.Equal(98, Rdrjob.Wait(process, 108).ExitCode);
            Assert.Equal("cancelled", Rdrd.Session(108, "test"));
        }
    }

    public class CheckedMistakes
    {
        /// <summary>
        /// 99 is not in TestData, 109 has null VMs, 110 is already ActivelyRecovering and 113 is
        /// Empty yet asked to commit; each reason must appear in the get_profile step's
        /// description.
        /// </summary>
        [Theory]
        [InlineData(99, "test", "Job no exists")]
        [InlineData(109, "test", "does not have any VMs")]
        [InlineData(110, "test", "Invalid Operation")]
        [InlineData(113, "commit", "Invalid Operation")]
        public void A_job_that_cannot_run_posts_a_failed_session_with_the_reason(int jobId, string operation, string reason)
        {
            var run = Rdrjob.Run(jobId, operation);

            Assert.Equal("failed", Rdrd.Session(jobId, operation));
            Assert.Contains(reason, run.Steps().Step(JobStepAction.get_profile).Description);
        }

        [Fact]
        public void A_vm_without_backups_or_guest_credentials_fails_its_own_step()
        {
            // VM 1111 points at instance 6, which has no backups in the inventory, and VM 1112 has
            // guest credential 0, which has no entry; each failure must land on that VM's own
            // step.
            var run = Rdrjob.Run(111, "test");

            Assert.Equal("failed", Rdrd.Session(111, "test"));
            var steps = run.Steps();
            Assert.Contains("have no backups", steps.Step(JobStepAction.StartIr).Step("vm1111").Description);
            var vm = steps.Step(JobStepAction.PowerOnVM).Step("- Boot Order Group 1").Step("vm1112");
            Assert.Equal(JobResult.failed, vm.Result);
            Assert.Contains("credentials are not configured", vm.Description);
        }

        [Fact]
        public void An_unknown_operation_is_refused()
        {
            // restore is not an accepted operation; only the exit code and output are checked, no
            // session.
            var run = Rdrjob.Run(112, "restore");

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Invalid Action", run.Output);
        }

        [Fact]
        public void No_arguments_is_refused_with_the_usage()
        {
            // An empty string starts rdrjob with no arguments; the output must show the usage and
            // no sign that the unhandled-exception handler itself failed.
            var run = Rdrjob.Run("");

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("usage is: rdrjob <job_id> <operation>", run.Output);
            Assert.DoesNotContain("exception inside UnhandledException handler", run.Output);
        }
    }
}
