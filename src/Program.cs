/*
 * Runs one disaster-recovery job operation as a console process, chosen by command-line arguments,
 * while a local REST endpoint stays up for the whole run. Main parses the job id and operation,
 * opens a per-run log, starts the self-hosted Web API on a port derived from the job id, and
 * dispatches to Test, Failover, DiscardFailover or CommitFailover. Each dispatcher loads and
 * validates the job through GetJob, which initialises the SessionManager singleton, and then
 * builds an ordered StepsManager plan for the job type. The static Status, _flagPause and
 * CancellationTokenSource are shared between the running plan and the SetJob* methods, and
 * CheckPause blocks while a pause is set. After the operation the session summary is sent through
 * elkcollect, and unhandled exceptions are sent the same way.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using rdrjob.Management;
using rdrjob.Rdrd;
using rdrjob.Resources;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.ueb;
using zenmerio.rdr.ueb.dtos;

namespace rdrjob
{
    internal class Program
    {
        internal enum ExitCodes
        {
            Ok = 0,
            /// <summary>
            /// Passed to Environment.Exit by SetJobCancel, so the process exit code is 98 when the
            /// user cancels the job.
            /// </summary>
            UserCancelled = 98
        }

        /// <summary>
        /// Status of the job as reported by this process; Main sets RUNNING and after that only the
        /// SetJob* methods change it.
        /// </summary>
        internal enum StatusTypes
        {
            RUNNING,
            PAUSED,
            CANCELLED,
            END
        }

        #region Variables

        internal static StatusTypes Status { get; private set; }

        /// <summary>
        /// Created in Main before the operation starts; SetJobCancel calls Cancel on it, so it
        /// relies on Main having reached that point first.
        /// </summary>
        internal static CancellationTokenSource CancellationTokenSource;

        internal static DateTime StartTime;

        /// <summary>
        /// Set by SetJobPause and cleared by SetJobContinue; CheckPause polls it and keeps the job
        /// blocked while it is true.
        /// </summary>
        static bool _flagPause;

        /// <summary>
        /// Parsed from args[0] and stays 0 when parsing fails, which then also gives port 2000 and
        /// a log name with id 0. Invoke_ElkCollect_Exception also reads it for its file name.
        /// </summary>
        internal static int jobId;

        #endregion

        #region Main

        private static void Main(string[] args)
        {
            // Registered before any argument checks, so even the usage exception below reaches
            // CurrentDomain_UnhandledException.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Thread.CurrentThread.Name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);

            // Zero args, or a single arg other than "version", is rejected with the usage.
            if (args.Length == 0 || (args.Length == 1 && !args[0].Equals("version")))
            {
                throw new Exception("Invalid number of parameters, usage is: rdrjob <job_id> <operation>");
            }

            // A single "version" argument prints the version and returns before any log, session
            // or web host is created.
            if (args.Length == 1 && args[0].Equals("version"))
            {
                Console.WriteLine(Helper.GetVersion().ToString());
                return;
            }

            CancellationTokenSource = new CancellationTokenSource();
            StartTime = DateTime.Now;
            Status = StatusTypes.RUNNING;

            bool useTestNetwork = false;
            // With two or more arguments, args[0] is the job id, args[1] the operation and the
            // optional args[2] a boolean; if that boolean fails to parse, useTestNetwork stays
            // false.
            string operation = args[1];
            Int32.TryParse(args[0], out jobId);
            if (args.Length > 2)
            {
                Boolean.TryParse(args[2], out useTestNetwork);
            }

            // Logs go to a fixed directory on Unix and to a logs folder under the current
            // directory on any other platform.
            string path = "/usr/bp/logs.dir/rdr/";
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                path = Path.Combine(Directory.GetCurrentDirectory(), "logs");
            }

            // The operation is kept as typed in the file name, e.g. job 15 with "Test" gives
            // rdrjob_15_Test_<yyyy.MM.dd_HH.mm>.log, while the switch below matches it
            // case-insensitively.
            string date = DateTime.Now.ToString("yyyy.MM.dd_HH.mm");
            string fileName = "rdrjob_" + jobId + "_" + operation + "_" + date + ".log";
            Logger.Init(Path.Combine(path, fileName), false);

            Logger.Information("Starting rdr-job: " + String.Join(" ", args));

            int port = 2000 + jobId;
            string url = "http://localhost:" + port;

            // The Web API host stays open through the operation, the elkcollect upload and the
            // 5-second wait, and is disposed when the using block ends.
            using (WebApp.Start<Startup>(url))
            {
                Logger.Information("REST API Listening on " + url);

                // "instantlab" reuses Failover with the test-network flag set; an unknown
                // operation throws here, so the elkcollect session upload is skipped.
                switch (operation.ToLower())
                {
                    case "test":
                        Test(jobId);
                        break;
                    case "failover":
                        Failover(jobId, false);
                        break;
                    case "instantlab":
                        Failover(jobId, true);
                        break;
                    case "discard":
                        DiscardFailover(jobId);
                        break;
                    case "commit":
                        CommitFailover(jobId);
                        break;
                    default:
                        throw new Exception("Invalid Action");
                }

                // Invoke elkcollect on finish job
                Logger.Information("Invoking elkcollect session...");
                // Reached only when the operation returns normally; it reads the session's debug
                // trace, and that session was set up by GetJob in every dispatcher.
                Invoke_ElkCollect_Session();

                Logger.Information("Wait 5 seconds");
                Thread.Sleep(5000);
                Logger.Information("Ending rdr-job: " + String.Join(" ", args));
            }
        }
        #endregion

        #region Jobs

        private static void Test(int jobId)
        {
            job job = GetJob(jobId, JobOperationType.test);
            // GetJob returns null when loading or validation failed, after ending the session as
            // unsuccessful, so no steps run.
            if (job != null)
            {
                // Test handles UEB and SAN jobs; any other job type does nothing.
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_Test(job);
                        break;
                    case JobType.SAN:
                        San_Test(job);
                        break;
                }
            }
        }

        private static void DiscardFailover(int jobId)
        {
            job job = GetJob(jobId, JobOperationType.discard);
            if (job != null)
            {
                // Only UEB jobs support discard; any other type falls through with no steps.
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_DiscardFailover(job);
                        break;
                }
            }
        }

        private static void CommitFailover(int jobId)
        {
            job job = GetJob(jobId, JobOperationType.commit);
            if (job != null)
            {
                // Only UEB jobs support commit; any other type falls through with no steps.
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_CommitFailover(job);
                        break;
                }
            }
        }

        private static void Failover(int jobId, bool useTestNetwork)
        {
            // The flag maps "instantlab" to the instant_lab operation type and plain failover to
            // failover; the same flag later picks the network setup and the final job status.
            job job = GetJob(jobId, useTestNetwork ? JobOperationType.instant_lab : JobOperationType.failover);
            if (job != null)
            {
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_Failover(job, useTestNetwork);
                        break;
                }
            }
        }
        #endregion

        #region Common Operations

        /// <summary>
        /// Only sets state; the job actually waits the next time it calls CheckPause.
        /// </summary>
        public static void SetJobPause()
        {
            Status = StatusTypes.PAUSED;
            _flagPause = true;
        }

        public static void SetJobContinue()
        {
            Status = StatusTypes.RUNNING;
            _flagPause = false;
        }

        /// <summary>
        /// Cancels the token, closes every open session with the user-kill message and logs it,
        /// then exits with 98. Environment.Exit ends the process here, so Main's elkcollect upload
        /// and 5-second wait do not run.
        /// </summary>
        public static void SetJobCancel()
        {
            Status = StatusTypes.CANCELLED;
            CancellationTokenSource.Cancel();

            string message = Messages.messageJobKilledUser;
            SessionManager.GetInstance().FinishAllOnCancel(message);
            Logger.Error(new Exception(message), "");

            //job was cancelled by user !
            Environment.Exit((int)ExitCodes.UserCancelled);
        }

        public static void SetJobEnd()
        {
            // Only the Status value changes; nothing here stops the job or touches the session.
            Status = StatusTypes.END;
        }

        public static void CheckPause()
        {
            Thread.Sleep(100); // If rdrD call "pause by user" exactly before "Wait rdrD" command, the next line does not catch the pause.
            // The root result is captured before pausing so it can be written back once the job
            // continues, replacing the pause state set by UpdatePauseSession.
            JobResult sessionResult = SessionManager.GetInstance().RootResult;
            if (_flagPause)
            {
                Logger.Information(Messages.warningPauseByUser);
                SessionManager.GetInstance().UpdatePauseSession(Messages.warningPauseByUser);
                // Polls every 500 ms with no timeout, so the call blocks until SetJobContinue
                // clears the flag; SetJobCancel ends the process instead.
                while (_flagPause)
                {
                    Thread.Sleep(500);
                }
                Logger.Information(Messages.infoContinueJob);
                SessionManager.GetInstance().UpdateRootNode(sessionResult, string.Empty);
            }
        }

        #endregion

        #region Logging

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the exception, then sends it to elkcollect under the rdr_exception key.
            Logger.Error("CurrentDomain_UnhandledException()");
            Logger.Error((Exception)e.ExceptionObject, "");
            Invoke_ElkCollect_Exception((Exception)e.ExceptionObject);
        }

        #endregion

        #region Private methods

        private static job GetJob(int jobId, JobOperationType operationType)
        {
            // Init runs before GetJobData because that method adds its step on the session root.
            // If loading fails, the session is ended as unsuccessful and null is returned, so
            // callers skip the operation.
            SessionManager.GetInstance().Init(jobId, operationType);

            job result;
            if (!GetJobData(jobId, operationType, out result))
            {
                SessionManager.GetInstance().EndSession(false);
                result = null;
            }

            return result;
        }

        private static bool GetJobData(int jobId, JobOperationType operationType, out job result)
        {
            using (new BoxLogger("Getting job data"))
            {
                JobStep stepProfile = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.get_profile, "");
                job localJob = null;
                // Success is judged afterwards by stepProfile.Result, not by localJob, which may
                // already be set when a later check inside throws.
                Common.ControlExecution(stepProfile, () =>
                {
                    RdrWrapper rdrwrapper = new RdrWrapper();
                    localJob = rdrwrapper.GetJob(jobId);
                    if (localJob == null)
                    {
                        throw new Exception(Messages.exceptionJobNoExists);
                    }

                    if (localJob.vms == null)
                    {
                        throw new Exception(Messages.exceptionJobNoVms);
                    }

                    Logger.Information("  Job Name: " + localJob.name);
                    SessionManager.GetInstance().ChangeRootName(localJob.name);

                    //Don't call rdrd.GetClient because an UEB/RS only has 1 test job configured at any time and there is no client/server info for it in rdrd.db
                    foreach (vm vm in localJob.vms)
                    {
                        // Every VM starts as Inactive and without a last recovery point before the
                        // operation sets its own state.
                        vm.vm_state = VirtualMachineState.Inactive;
                        vm.last_rp = null; //forces rdrjob.Ueb_Test() to attempt to find LastRecoveryPoint when job has a previous failover.
                    }

                    //Get the UEB/RS system's client that has the same ServerId of the job
                    UEBClient client = GetUEB.GetClient(localJob.profile.server_id);
                    if (client == null)
                    {
                        throw new Exception(string.Format("GetUEB.GetClient(serverid={0}): ServerId is not a client (protected asset) on this UEB/RS.", localJob.profile.server_id));
                    }
                    if (client.ServerType == ServerType.None)
                    {
                        throw new Exception(string.Format("GetUEB.GetClient(serverid={0}): ServerId on this UEB/RS is not VMware or Hyperv.", localJob.profile.server_id));
                    }
                    SessionManager.GetInstance().UpdateServerType(client.ServerType);

                    // For VMware, the client's Ip, Username and Password are replaced by the
                    // separately fetched credential, with the stored password passed through
                    // FromBase64. Other server types keep the client values.
                    if (client.ServerType == ServerType.VMware)
                    {
                        //Thanks to the above if we know the ServerType as VMware, then do another UEB/RS query to get VMware Credentials
                        UEBVmwareCredential credential = GetUEB.GetVMwareCredentials(localJob.profile.server_id);
                        if (string.IsNullOrEmpty(credential.username) || string.IsNullOrEmpty(credential.password))
                        {
                            throw new Exception(string.Format("GetUEB.GetVMwareCredentials(serverid={0}): ServerId username or password are null or empty.", localJob.profile.server_id));
                        }

                        client.Ip = credential.address;
                        client.Username = credential.username;
                        client.Password = credential.password.FromBase64();
                    }
                    //populate the job with the server information
                    localJob.profile.server = new ServerDto
                    {
                        Name = client.Name,
                        Ip = client.Ip,
                        Username = client.Username,
                        Password = client.Password,
                        ServerType = client.ServerType
                    };

                    Logger.Information(string.Format("  Server type: {0} Ip: {1} User: {2}", localJob.profile.server.ServerType,  localJob.profile.server.Ip, localJob.profile.server.Username));

                    switch (operationType)
                    {
                        case JobOperationType.test:
                        case JobOperationType.failover:
                        case JobOperationType.instant_lab:
                            // Example: with VMs A (failover_id "x"), B (empty) and C (null), only
                            // A is kept; if no VM has a failover_id, all VMs stay. The filter runs
                            // before "TRUE" ids are cleared, so a VM marked "TRUE" is kept but
                            // goes on with a null failover_id.
                            if (localJob.vms.Any(a => !string.IsNullOrEmpty(a.failover_id)))
                            {
                                localJob.vms = localJob.vms.Where(a => !string.IsNullOrEmpty(a.failover_id)).ToList();
                            }

                            localJob.vms.ToList().ForEach(f =>
                            {
                                if (f.failover_id != null && f.failover_id.ToUpper() == "TRUE")
                                {
                                    f.failover_id = null;
                                }
                            });

                            // Test, failover and instant lab require the job status to be Empty;
                            // commit and discard below require that it is not.
                            if (localJob.status != JobStatus.Empty)
                                throw new Exception(Messages.exceptionInvalidOperation);
                            break;
                        case JobOperationType.commit:
                        case JobOperationType.discard:
                            // Only VMs flagged is_failover take part in commit or discard.
                            localJob.vms = localJob.vms.Where(a => a.is_failover).ToList();
                            localJob.vms.ToList().ForEach(f =>
                            {
                                if (f.failover_id != null && f.failover_id.ToUpper() == "TRUE")
                                {
                                    f.failover_id = null;
                                }
                            });

                            if (localJob.status == JobStatus.Empty)
                                throw new Exception(Messages.exceptionInvalidOperation);
                            break;
                        default:
                            throw new Exception("Invalid Operation");
                    }

                    return JobResult.OK;
                });

                // Assigned even when the step failed; GetJob then replaces it with null.
                result = localJob;
                return (stepProfile.Result == JobResult.OK);
            }
        }

        private static void Invoke_ElkCollect_Exception(Exception ex)
        {
            string key = "rdr_exception";
            dynamic exceptionObject = new ExpandoObject();
            exceptionObject.exception = ex;
            exceptionObject.module = "rdrjob";
            var json = (string)JsonConvert.SerializeObject(exceptionObject);
            // The JSON holds the serialized exception and the module name. The file name uses the
            // static jobId, which is still 0 if the exception came before the arguments were
            // parsed.
            string value_file = "rdrjob_exception_ " + jobId + ".elkcollect";
            Helper.Run_Elkcollect(value_file, json, key);
        }

        private static void Invoke_ElkCollect_Session()
        {
            string key = "rdr_session";
            dynamic dynamicObject = new ExpandoObject();
            job_session js = SessionManager.GetInstance()._jobSession;
            string debug;
            // FileShare.ReadWrite lets the trace be read while another handle still has the file
            // open for writing.
            using (Stream stream = new FileStream(js.debug_trace, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                debug = new StreamReader(stream).ReadToEnd();
            }

            // The session record combines SessionManager fields, the root node tree as detail and
            // the full debug trace text, and is sent under the rdr_session key.
            dynamicObject.id = SessionManager.GetInstance().session_id;
            dynamicObject.job_name = SessionManager.GetInstance()._rootNode.Name;
            dynamicObject.job_id = js.job_id;
            dynamicObject.start_time = js.start_time;
            dynamicObject.end_time = js.end_time;
            dynamicObject.result = js.result.ToString();
            dynamicObject.detail = SessionManager.GetInstance()._rootNode;
            dynamicObject.debug_trace = debug;
            dynamicObject.operation = js.operation.ToString();
            var json = (string)JsonConvert.SerializeObject(dynamicObject);
            string fileName = "rdrjob_sesion_" + dynamicObject.job_id + ".elkcollect";
            Helper.Run_Elkcollect(fileName, json, key);
        }

        #endregion

        #region UEB/RS Operations

        #region GetUEB Winger/UEB wrapper

        private static UebWrapper GetUEB
        {
            get
            {
                // A new wrapper is created on every access, so GetClient and GetVMwareCredentials
                // in GetJobData each get their own. Off Unix it targets a local endpoint on port
                // 80 with explicit credentials; on Unix the parameterless constructor is used.
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    return new UebWrapper("localhost", 80, "root", "YOUR_PASSWORD");
                }
                return new UebWrapper();
            }
        }

        #endregion

        private static void Ueb_Test(job job)
        {
            StepsManager<Ueb_Operations> sm = new StepsManager<Ueb_Operations>(job.id, JobOperationType.test, new Ueb_Operations(job));

            // Steps are added in this order. StartIR's id is passed as the third argument to every
            // later step except UpdateBackupCertified, which is added without it and with true as
            // the second argument.
            Guid stepIR = sm.AddStep(op => op.StartIR(true));
            sm.AddStep(op => op.ReconfigureResources(true), false, stepIR);
            sm.AddStep(op => op.PowerOn(), false, stepIR);
            sm.AddStep(op => op.PowerOff(), false, stepIR);
            sm.AddStep(op => op.WIR_CreateVMSnapshot(), false, stepIR);
            sm.AddStep(op => op.RemoveVM(), false, stepIR);
            sm.AddStep(op => op.StopIR(false, true, true), false, stepIR);

            sm.AddStep(op => op.CheckCompliance(), false, stepIR);
            sm.AddStep(op => op.UpdateJobCompliance(), false, stepIR);
            sm.AddStep(op => op.UpdateBackupCertified(), true);

            sm.AddStep(op => op.PostScript(JobOperationType.test), false, stepIR);

            sm.Execute();
        }

        private static void Ueb_Failover(job job, bool isUseTestNetwork)
        {
            // The flag picks both the operation type recorded for the plan and the status set near
            // the end: ActivelyTesting for instant lab, ActivelyRecovering for failover.
            JobOperationType operation = isUseTestNetwork ? JobOperationType.instant_lab : JobOperationType.failover;
            JobStatus status = isUseTestNetwork ? JobStatus.ActivelyTesting : JobStatus.ActivelyRecovering;
            StepsManager<Ueb_Operations> sm = new StepsManager<Ueb_Operations>(job.id, operation, new Ueb_Operations(job));

            Guid stepIR = sm.AddStep(op => op.StartIR(false));
            sm.AddStep(op => op.WIR_RevertToSnapshot(), false, stepIR);
            // The test plan always passes true here, but in this plan network reconfiguration
            // follows the instant-lab flag.
            sm.AddStep(op => op.ReconfigureResources(isUseTestNetwork), false, stepIR);
            sm.AddStep(op => op.PowerOn(), false, stepIR);
            sm.AddStep(op => op.ChangeStatus(status), false, stepIR);

            sm.AddStep(op => op.PostScript(operation), false, stepIR);

            sm.Execute();
        }

        private static void Ueb_CommitFailover(job job)
        {
            StepsManager<Ueb_Operations> sm = new StepsManager<Ueb_Operations>(job.id, JobOperationType.commit, new Ueb_Operations(job));

            // Every commit step is added without a parent id or second argument. The plan sets the
            // job status back to Empty, which GetJobData requires before test or failover can run
            // again.
            sm.AddStep(op => op.StorageMove());
            sm.AddStep(op => op.CommitVMs());
            sm.AddStep(op => op.StopIR(true, false, false));
            sm.AddStep(op => op.ChangeStatus(JobStatus.Empty));

            sm.AddStep(op => op.PostScript(JobOperationType.commit));

            sm.Execute();
        }

        private static void Ueb_DiscardFailover(job job)
        {
            StepsManager<Ueb_Operations> sm = new StepsManager<Ueb_Operations>(job.id, JobOperationType.discard, new Ueb_Operations(job));

            // Every step after PowerOff is added with true as the second argument, and the status
            // is reset to Empty before the post-script step.
            sm.AddStep(op => op.PowerOff());
            sm.AddStep(op => op.WIR_BackToWinPE(), true);
            sm.AddStep(op => op.StopIR(false, true, false), true);
            sm.AddStep(op => op.ChangeStatus(JobStatus.Empty), true);

            sm.AddStep(op => op.PostScript(JobOperationType.discard), true);

            sm.Execute();
        }
        #endregion

        #region SAN Operations
        private static void San_Test(job job)
        {
            StepsManager<San_Operations> sm = new StepsManager<San_Operations>(job.id, JobOperationType.test, new San_Operations(job));

            // SAN jobs support only test, and that plan has a single RegisterStorages step.
            sm.AddStep(op => op.RegisterStorages());

            sm.Execute();
        }
        #endregion

    }
}
