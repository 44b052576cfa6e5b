/*
 * Runs the recovery-job steps shared by VMware and Hyper-V: status and compliance updates, storage
 * move and rename, resource and network reconfiguration, power on with in-guest scripts, commit,
 * post script, removal and power off. Each public step opens a BoxLogger scope, creates a JobStep
 * node under the session root and runs per-VM work through Common.ControlExecution, usually as
 * parallel tasks through Common.ParallelExecutions. Then it reports success from the node's
 * Result. The VMs in _job are shared state that the steps mutate. PowerOn sets vm_state, and later
 * steps skip VMs marked Failed. GetVmRef resolves vm_ref and stores it on the VM. Hypervisor calls
 * go through the GetVMware or GetHyperV wrappers, chosen per call by the profile's ServerType.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.vmware;
using System.Collections.Generic;
using zenmerio.rdr.domain.dtos;
using rdrjob.Resources;
using System.Collections.Concurrent;
using System.Diagnostics;
using zenmerio.rdr.hyperv;
using System.Text;
using System.IO;
using rdrjob.Rdrd;
using zenmerio.rdr.ueb;
using System.Threading.Tasks;

namespace rdrjob.Management
{
    /// <summary>
    /// Provides control for basic operations that are common for hyperv and vmware.
    /// </summary>
    abstract class BaseOperations
    {
        /// <summary>
        /// Job being processed; its vms list is read and mutated by every step, including from
        /// concurrently running tasks.
        /// </summary>
        protected job _job { get; private set; }
        /// <summary>
        /// Static lock guarding the lazy creation of _vimWrapper in GetVMware; being static, it is
        /// shared by all instances of every subclass.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Run common operation for all hypervisors. Sets all node tracing and controlled results.
        /// </summary>
        /// <param name="job"></param>
        public BaseOperations(job job)
        {
            // The job is only stored here; no wrapper or node is created until a step runs.
            _job = job;
        }

        /// <summary>
        /// Change job status on local or remote rdrd.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool ChangeStatus(JobStatus status)
        {
            // The same text is used as the BoxLogger title and as the node description.
            var m = $"Update job status to {status}";
            using (new BoxLogger(m))
            {
                // The node is created before the work runs, so ControlExecution can record the
                // outcome on it.
                var node = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Other, m);
                Common.ControlExecution(node, () =>
                {
                    // Clean vm status before set complete job.
                    if (status == JobStatus.Complete)
                    {
                        // Flags are cleared before the DTO list below is built, so on Complete
                        // every VMDto carries is_failover false. ToList lets ForEach run over a
                        // copy of the sequence.
                        _job.vms.ToList().ForEach((f) => { f.is_failover = false; });
                        // Clearing failover_id is local only; VMDto below is built from id, vm_ref
                        // and is_failover and does not include it.
                        _job.vms.ToList().ForEach((f) => { f.failover_id = null; });
                    }

                    // if status changed to complete, vms failover status need to be updated.
                    var vms = _job.vms.Select(s => new VMDto(s.id, s.vm_ref, s.is_failover)).ToList();
                    // Sends the new status together with each VM's current id, vm_ref and failover
                    // flag in one call.
                    GetRdr.UpdateJobStatus(_job.id, status, vms);
                    // Complete is returned only when the remote update did not throw; a failure is
                    // recorded on the node by ControlExecution, so the method then returns false.
                    return JobResult.Complete;
                });

                // The success check is done after ControlExecution, so it reflects whatever result
                // ControlExecution stored on the node.
                return (node.Result == JobResult.Complete);
            }
        }

        /// <summary>
        /// Send last restored vm (RPO and RTO) to rdrd
        /// </summary>
        /// <returns></returns>
        public bool UpdateJobCompliance()
        {
            // Wraps the compliance upload in its own logged scope and root node, like
            // ChangeStatus.
            using (new BoxLogger("Update Job Compliance (RPO/RTO)"))
            {
                Logger.Information($"  Starting Job update request....");
                // The node description repeats the scope title so the step is named in the job
                // tree.
                var node = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Other, "Update Job Compliance (RPO/RTO)");
                Common.ControlExecution(node, () =>
                {
                    // Sends the whole job object; the RPO/RTO values it carries are those set by
                    // earlier steps, such as last_rt written in PowerOn.
                    GetRdr.UpdateJobRxo(_job);

                    return JobResult.Complete;
                });
                // This log line is written regardless of the node result; the return value is what
                // callers should rely on.
                Logger.Information($"  Job updated successfully.");
                // True only when the upload completed without error.
                return (node.Result == JobResult.Complete);
            }
        }

        /// <summary>
        /// Power on machines.
        /// </summary>
        /// <returns></returns>
        public bool PowerOn()
        {
            // Create boot order groups and power on it.
            using (new BoxLogger("PowerOnVM"))
            {
                // Root node for the whole power-on step; per-group and per-VM nodes are attached
                // below it.
                var node = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.PowerOnVM, "");

                // Groups VMs by boot_order and sorts ascending, so for orders 2, 1, 2 group 1 is
                // handed over before group 2 with its two VMs.
                var bootOrder = _job.vms.GroupBy(d => d.boot_order).OrderBy(o => o.Key).ToList();

                // Used only for progress; with no VMs it is 0 and the loop body never runs, so the
                // division below is never reached.
                int totalSteps = bootOrder.Count();
                int countStep = 0;

                // global results
                var oResults = new ConcurrentBag<JobResult>();

                // Groups are processed one after another in boot order; the VMs inside one group
                // are passed together to ParallelExecutions.
                foreach (var group in bootOrder)
                {
                    // Groups produced by GroupBy always hold at least one element, so this check
                    // always passes.
                    if (group.Any())
                    {
                        // One child node per boot-order group, named through the
                        // infoBootOrderGroup message with the group key.
                        var bootOrderNode = SessionManager.GetInstance().CreateNode(node, JobStepAction.PowerOnGroup,
                            String.Format(Messages.infoBootOrderGroup, group.Key));

                        // Create vm power on task.
                        Common.ParallelExecutions(bootOrderNode, group.Select(vm => new Task<JobResult>(() =>
                            {
                                // Each VM gets its own node under its group node, created inside
                                // the task so it is created when the task body runs.
                                var vmNode = SessionManager.GetInstance().CreateNode(bootOrderNode, JobStepAction.VirtualMachine,
                                    vm.name);
                                // ControlExecution receives extra arguments (1, true, false, vm)
                                // here that other steps do not pass; its result is also collected
                                // for the overall status.
                                var oResult = Common.ControlExecution(vmNode, () =>
                                {
                                    // VMs not selected for power on are reported as Skipped;
                                    // Skipped does not turn the overall result into an error.
                                    if (!vm.is_poweron)
                                    {
                                        vmNode.Description = Messages.messageVMSkipPowerOn;
                                        return JobResult.Skipped;
                                    }

                                    // A VM marked Failed by an earlier step is not started and
                                    // counts as an error for this step.
                                    if (vm.vm_state == VirtualMachineState.Failed)
                                    {
                                        vmNode.Description = Messages.infoVMPowerOnPreviousError;
                                        return JobResult.Error;
                                    }

                                    // poweron_timeout is in minutes; both hypervisor calls below
                                    // receive it multiplied by 60, so 10 becomes 600 seconds.
                                    Logger.Information($"  [{vm.name}] PowerOn(vmref={vm.vm_ref},timeout={_job.poweron_timeout})");
                                    // Power on is dispatched by hypervisor type; any other server
                                    // type does nothing and goes straight to the guest scripts.
                                    switch (_job.profile.server.ServerType)
                                    {
                                        // For VMware, VMs of type AActiveIr or Appliance are
                                        // passed as appliances to PowerOn.
                                        case ServerType.vmware:
                                            // Check if is vcsa or css
                                            var isAppliance = vm.vm_type == VirtualMachineType.AActiveIr ||
                                                            vm.vm_type == VirtualMachineType.Appliance;
                                            // The description explains the wait while PowerOn
                                            // blocks on the guest heartbeat.
                                            vmNode.Description = "Waiting for OS heartbeat... if vmtools are not installed operation will timeout in " + _job.poweron_timeout + " min";
                                            // Timeout in seconds, from the minute value in the
                                            // profile.
                                            GetVMware.PowerOn(vm.vm_ref, vm.name, isAppliance, _job.poweron_timeout * 60);
                                            // Falls through to the shared script step after the
                                            // VMware power on.
                                            break;
                                        // Hyper-V power on takes only the VM reference and the
                                        // timeout in seconds.
                                        case ServerType.hyperv:
                                            // Description shown while the Hyper-V call waits.
                                            vmNode.Description = "Waiting for OS heartbeat... ";
                                            // Same minutes-to-seconds conversion as the VMware
                                            // branch.
                                            GetHyperV.PowerOn(vm.vm_ref, _job.poweron_timeout * 60);
                                            // Continues to the shared script step.
                                            break;
                                        // Unknown server types skip power on.
                                        default:
                                            // Nothing runs for other server types.
                                            break;
                                    }

                                    // Execute guest actions: apptest or reip
                                    vmNode.Description = "";
                                    // Network reconfiguration and application tests run only after
                                    // the VM has been powered on; any failed sub-step makes the
                                    // whole VM result Error.
                                    var result = this.ExecuteScripts(vmNode, vm, _job.profile.server) ? JobResult.Complete : JobResult.Error;

                                    // set rta time to next vm if exists.
                                    if (result == JobResult.Complete)
                                    {
                                        // Stores the whole minutes elapsed since
                                        // Program.StartTime, truncated by the cast, so 12.7
                                        // minutes is stored as 12; CheckCompliance later reads
                                        // this as the RTA.
                                        vm.last_rt = (long)DateTimeOffset.Now.Subtract(Program.StartTime).TotalMinutes;
                                        // Available lets later steps treat the VM as usable;
                                        // Failed makes StorageMove and ReconfigureResources report
                                        // it as an error and CommitVMs leave it out.
                                        vm.vm_state = VirtualMachineState.Available;
                                    }
                                    else
                                        vm.vm_state = VirtualMachineState.Failed;

                                    // This value becomes the VM node result through
                                    // ControlExecution.
                                    return result;
                                }, 1, true, false, vm);

                                // ConcurrentBag is used because tasks for VMs in the same group
                                // add results concurrently.
                                oResults.Add(oResult);

                                // The same result is also returned to ParallelExecutions for the
                                // group node.
                                return oResult;
                            },
                            TaskCreationOptions.LongRunning)));
                        // Counts groups, not VMs.
                        countStep++;
                        // Integer percentage; with 3 groups progress goes 33, 66, 100.
                        node.Progress = (countStep * 100) / totalSteps;
                    }

                }

                // Set final status power on node
                if (oResults.Any(r => r == JobResult.Error))
                    node.Result = JobResult.Error;
                else if (oResults.Any(r => r == JobResult.Warning))
                    node.Result = JobResult.Warning;
                else
                {
                    // Reached when no collected result is Error or Warning, which includes the
                    // case where every VM was Skipped or there were no VMs.
                    node.Result = JobResult.Complete;
                    // The description is cleared only on full success; on error or warning it
                    // keeps whatever was set earlier.
                    node.Description = string.Empty;
                }

                // Power on sets and ends its root node itself instead of relying on
                // ControlExecution.
                node.EndTask();
                
                // Warning counts as failure here, unlike CheckCompliance.
                return node.Result == JobResult.Complete;
            }
        }

        /// <summary>
        /// Builds the VMware argument string for an application test; a null parameter list gives
        /// an empty string.
        /// </summary>
        private static string VMW_GetAppTestParams(IEnumerable<vm_test_param> parameters)
        {
            if (parameters == null)
                return string.Empty;

            // Each parameter is appended with a leading space, so name port and value 80 yield "
            // -port '80'".
            var ret = new StringBuilder();
            foreach (var param in parameters)
            {
                // Values are wrapped in single quotes and names are prefixed with a dash.
                ret.Append(string.Format(" -{0} '{1}'", param.name, param.value));
            }
            // Parameter order follows the input sequence.
            return ret.ToString();
        }

        /// <summary>
        /// Builds the VMware argument string for the IP-change script from one NIC configuration.
        /// </summary>
        private static string VMW_GetChangeNetworkParams(vm_ip netConfig)
        {
            // The name part is always written; every other field is appended only when not null or
            // empty.
            var ret = new StringBuilder();
            ret.Append(string.Format("-name '{0}'", netConfig.name));
            // Empty fields are omitted, so the script sees only the settings that were configured.
            if (!string.IsNullOrEmpty(netConfig.ip_addr))
                ret.Append(string.Format(" -ip {0}", netConfig.ip_addr));
            // Mask is added without quotes, like the other address fields.
            if (!string.IsNullOrEmpty(netConfig.mask))
                ret.Append(string.Format(" -mask {0}", netConfig.mask));
            // Gateway is optional.
            if (!string.IsNullOrEmpty(netConfig.gateway))
                ret.Append(string.Format(" -gateway {0}", netConfig.gateway));
            // First DNS server is optional.
            if (!string.IsNullOrEmpty(netConfig.dns1))
                ret.Append(string.Format(" -dns1 {0}", netConfig.dns1));
            // Second DNS server is optional and independent of the first.
            if (!string.IsNullOrEmpty(netConfig.dns2))
                ret.Append(string.Format(" -dns2 {0}", netConfig.dns2));
            // The returned string has no leading space, unlike the app-test parameters.
            return ret.ToString();
        }

        /// <summary>
        /// Hyper-V counterpart of VMW_GetChangeNetworkParams: the same fields and emptiness rules,
        /// returned as name/value pairs instead of one string.
        /// </summary>
        private static List<HVParam> HV_GetChangeNetworkParams(vm_ip netConfig)
        {
            // The name pair is always first; key names here are shorter than some property names
            // (ip, not ip_addr).
            var ret = new List<HVParam>() { new HVParam("name", netConfig.name) };
            // Adds ip only when set.
            if (!string.IsNullOrEmpty(netConfig.ip_addr))
                ret.Add(new HVParam("ip", netConfig.ip_addr));
            // Adds mask only when set.
            if (!string.IsNullOrEmpty(netConfig.mask))
                ret.Add(new HVParam("mask", netConfig.mask));
            // Adds gateway only when set.
            if (!string.IsNullOrEmpty(netConfig.gateway))
                ret.Add(new HVParam("gateway", netConfig.gateway));
            // Adds dns1 only when set.
            if (!string.IsNullOrEmpty(netConfig.dns1))
                ret.Add(new HVParam("dns1", netConfig.dns1));
            // Adds dns2 only when set.
            if (!string.IsNullOrEmpty(netConfig.dns2))
                ret.Add(new HVParam("dns2", netConfig.dns2));
            // The list keeps the same order as the VMware string.
            return ret;
        }

        /// <summary>
        /// Hyper-V counterpart of VMW_GetAppTestParams; a null list gives an empty list, not null.
        /// </summary>
        private static List<HVParam> HV_GetAppTestParams(IEnumerable<vm_test_param> parameters)
        {
            // Created before the null check so the empty case still returns a usable list.
            var ret = new List<HVParam>();
            // A null parameter list produces no pairs.
            if (parameters == null)
                return ret;

            // One pair per test parameter, in input order.
            ret.AddRange(from p in parameters select new HVParam(p.name, p.value));
            // Returned to ExecuteScripts for GetHyperV.RunAppScript.
            return ret;
        }

        /// <summary>
        /// Execute applications tests runned from appliance site, acording to remote operation system platform and hypervisor. 
        /// </summary>
        /// <param name="pnode"></param>
        /// <param name="vm"></param>
        /// <param name="server"></param>
        /// <returns></returns>
        private bool ExecuteScripts(JobStep pnode, vm vm, ServerDto server)
        {
            // A VM with no NIC settings and no tests needs no guest work and counts as success
            // without any wait.
            if (vm.vm_ips.Count == 0 && vm.vm_tests.Count == 0)
                return true;

            // Somehow, hyperv not detect when vm is online. Need to sleep 2 minutes more, before start execution.
            if (server.ServerType == ServerType.hyperv)
            {
                // Hyper-V always adds a fixed two-minute wait before guest work, on top of any
                // per-VM delay.
                Logger.Information($"  [{vm.name}] ExecuteScripts(): hyperv detected delaying scripts for (2)min");
                // Blocks the calling task thread; the VM's power-on task is started with
                // LongRunning.
                System.Threading.Thread.Sleep(new TimeSpan(0, 0, 2, 0));
            }

            // vm.delay is in minutes; zero or negative means no extra wait.
            if (vm.delay > 0)
            {
                // Logged so the pause is visible in the job log.
                Logger.Information($"  [{vm.name}] ExecuteScripts(): vm delay of ({vm.delay})min");
                // A delay of 3 sleeps 3 minutes.
                System.Threading.Thread.Sleep(new TimeSpan(0, 0, vm.delay, 0));
            }

            // Starts true and is only ever set to false, so one failed NIC or test fails the VM
            // while the remaining ones still run.
            bool operationComplete = true;
            // Scripts are looked up relative to the process working directory.
            var path = $"{Environment.CurrentDirectory}/apptests/scripts/";

            // Guest OS is needed to pick the Windows or shell script; the exception reaches the
            // caller's ControlExecution in PowerOn.
            if (String.IsNullOrEmpty(vm.guest_os))
                throw new Exception($"  [{vm.name}] VM GuestOS is null, you need to backup this VM while it is powered on");

            // Any guest_os containing "windows", case-insensitively, is treated as Windows;
            // everything else uses the .sh scripts.
            var isWindows = vm.guest_os.ToLower().Contains("windows");

            // Get guest credentials for guest operations
            string guest_user = "";
            // Credentials stay empty for Hyper-V when none are configured.
            string guest_password = "";
            // A positive id means credentials are configured and are fetched from the UEB API.
            if (vm.guest_credential_id > 0)
            {
                // Lookup happens once per VM, before any NIC or test runs.
                var credential = GetUEB.GetUebCredential(vm.guest_credential_id);

                // Username is used as returned.
                guest_user = credential.username;
                // The password is stored Base64-encoded and decoded here.
                guest_password = credential.password.FromBase64();
            }
            else if(_job.profile.server.ServerType == ServerType.vmware)
            {
                // Hyperv does not need credentials to operate guest
                throw new Exception($"  [{vm.name}] VM GuestOS credentials are not configured to run reip or run tests inside the OS.");
            }

            // NIC reconfiguration runs before any application test.
            foreach (var appNet in vm.vm_ips)
            {
                // Entries missing either an IP or a NIC name are skipped without a node.
                if (!string.IsNullOrEmpty(appNet.ip_addr) && !string.IsNullOrEmpty(appNet.name))
                {
                    // One node per reconfigured NIC, named after the NIC, under the VM's node.
                    var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.NetworkReconfigure, appNet.name);

                    // Logged before the attempt, so retries are not logged separately here.
                    Logger.Information($"  [{vm.name}] ReconfigureIp(nic={appNet.name})");

                    // The lambda chooses the script by OS and then dispatches by hypervisor.
                    Common.ControlExecution(vmNode, () =>
                    {
                        // Windows guests use the PowerShell script, others the shell script.
                        var script = isWindows ? "change_ip.ps1" : "change_ip.sh";
                        // Dispatch by hypervisor; other server types do nothing and report
                        // Complete.
                        switch (server.ServerType)
                        {
                            // VMware runs the script inside the guest with the guest credentials.
                            case ServerType.vmware:
                                // VMware receives the script name and folder plus a 300-second
                                // timeout; false marks it as a built-in script.
                                GetVMware.RunAppScript(vm.vm_ref, vm.name, guest_user, guest_password, false, 300, script, VMW_GetChangeNetworkParams(appNet), path);
                                // Leaves the switch after the VMware call.
                                break;
                            // Hyper-V receives the script text itself, so the file is read here.
                            case ServerType.hyperv:
                                // Filled from the script file below.
                                string command = "";
                                // The file must exist in the scripts folder; otherwise the attempt
                                // fails with the full path in the message.
                                if (File.Exists(Path.Combine(path, script)))
                                {
                                    // The whole script text is read into memory and passed as the
                                    // command.
                                    command = File.ReadAllText(Path.Combine(path, script));
                                }
                                else
                                {
                                    // Thrown inside ControlExecution, so it is recorded on the NIC
                                    // node and the loop moves on to the next NIC.
                                    throw new Exception($"  [{vm.name}] ReconfigureIP script file not found ({Path.Combine(path, script)})");
                                }

                                // Hyper-V call with a 60-second timeout, the parameter list and
                                // "localhost" as the last argument.
                                GetHyperV.RunAppScript(vm.vm_ref, isWindows, false, command, 60, HV_GetChangeNetworkParams(appNet), script, "localhost");
                                // Leaves the switch after the Hyper-V call.
                                break;
                            // Other server types skip the reconfiguration.
                            default:
                                // Nothing runs for other server types.
                                break;
                        }

                        // Reached only if the hypervisor call did not throw.
                        return JobResult.Complete;
                    },retries:2);

                    // A failed NIC marks the whole script step as failed but does not stop the
                    // remaining NICs or tests.
                    if (vmNode.Result != JobResult.Complete)
                        operationComplete = false;
                }
            }

            // Tests run one at a time in ascending priority.
            foreach (var appTest in vm.vm_tests.OrderBy((o) => { return o.priority; }))
            {
                //By default, command is script name, generally custom test will have a custom command
                var is_custom = String.IsNullOrEmpty(appTest.command);

                // One node per test, under the VM's node.
                var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.AppTest, appTest.name);

                // Logged before any scan-database preparation.
                Logger.Information($"  [{vm.name}] RunApplicationTests(test={appTest.name})");

                // The archive is checked before each test, so a download can happen during the
                // test loop.
                var clamavArchive = new FileInfo("/usr/bp/bin/rdr/apptests/tools/clamav_scan.zip");
                // Only the test with this exact command triggers the check; an archive that is
                // missing or smaller than 20971520 bytes (20 MiB) is downloaded again.
                if (appTest.command == "clamav_scan.ps1" && (!clamavArchive.Exists || clamavArchive.Length < 20971520L))
                {
                    // The download happens outside ControlExecution, so its outcome does not
                    // change the test node result.
                    Logger.Information($"     Clamav db not found, downloading...");
                    // The update script is started directly, without a shell.
                    using (var updateProcess = Process.Start(new ProcessStartInfo("/usr/bp/bin/rdr/apptests/tools/update_clamav_db.sh") { UseShellExecute = false, RedirectStandardInput = true }))
                    {
                        // WaitForExit takes milliseconds, so this waits up to 20 minutes. A script
                        // still running then counts as a failed download.
                        if (!updateProcess.WaitForExit(1200000) || updateProcess.ExitCode != 0)
                            Logger.Information($"     Clamav db download failed, run manually command: /usr/bp/bin/rdr/apptests/tools/update_clamav_db.sh");
                        else
                            Logger.Information($"     Clamav db downloaded successfully.");
                    }
                }

                // The test itself runs under ControlExecution with the default retry settings.
                Common.ControlExecution(vmNode, () =>
                {
                    // Dispatch by hypervisor; other server types do nothing and report Complete.
                    switch (server.ServerType)
                    {
                        // VMware receives the command name, the is_custom flag and the quoted
                        // parameter string.
                        case ServerType.vmware:
                            // timeout_m is in minutes; a test with timeout_m 5 gets 300 seconds.
                            GetVMware.RunAppScript(vm.vm_ref, vm.name, guest_user, guest_password, is_custom, appTest.timeout_m * 60, appTest.command, VMW_GetAppTestParams(appTest.vm_test_params), path);
                            // Leaves the switch after the VMware call.
                            break;
                        // Hyper-V needs the command text, taken either from the test or from the
                        // script file.
                        case ServerType.hyperv:
                            // custom command has priority over command.
                            string command;
                            // is_custom is true exactly when appTest.command is null or empty, in
                            // which case that value is passed as is.
                            if (is_custom)
                            {
                                // Custom commands are passed without reading any file.
                                command = appTest.command;
                            }
                            else if (File.Exists(Path.Combine(path, appTest.command)))
                            {
                                // Otherwise the command names a file in the scripts folder and its
                                // full text is sent.
                                command = File.ReadAllText(Path.Combine(path, appTest.command));
                            }
                            else
                            {
                                // A missing script file fails this test's node only.
                                throw new Exception($"  [{vm.name}] App_test script file not found ({Path.Combine(path, appTest.command)})");
                            }

                            // appliance ip address
                            string appliance_access_ip = string.Empty;
                            // Looks up the appliance IP on the profile's appliance network; any
                            // failure is logged and an empty IP is used.
                            try
                            {
                                // Lists all networks known to the appliance.
                                var networks = GetUEB.GetUEBNetworks();
                                // Matched by the profile's appliance_network id; no match leaves
                                // the IP empty.
                                var content = networks.FirstOrDefault(x => x.Id == _job.profile.appliance_network);
                                // Only a matching network sets the IP.
                                if (content != null)
                                    appliance_access_ip = content.Ip;
                            }
                            catch (Exception ex)
                            {
                                // The error is logged but not rethrown, so the test still runs.
                                Logger.Error(ex);
                            }

                            // Parameters are converted to name/value pairs for Hyper-V.
                            var testParams = HV_GetAppTestParams(appTest.vm_test_params);
                            // The appliance IP is the last argument in place of "localhost" used
                            // for NIC changes.
                            GetHyperV.RunAppScript(vm.vm_ref, isWindows, is_custom, command, appTest.timeout_m * 60, testParams, appTest.command, appliance_access_ip);
                            // Leaves the switch after the Hyper-V call.
                            break;
                        // Other server types skip the test.
                        default:
                            // Nothing runs for other server types.
                            break;
                    }

                    // Reached only if the hypervisor call did not throw.
                    return JobResult.Complete;
                });

                // Same rule as for NICs: one failed test makes the result false while the loop
                // continues.
                if (vmNode.Result != JobResult.Complete)
                    operationComplete = false;
            }

            // False if any NIC change or test node did not end Complete.
            return operationComplete;
        }

        #region PowerOff
        /// <summary>
        /// Powers off, in parallel, every VM marked for power on, resolving its reference first.
        /// </summary>
        public bool PowerOff()
        {
            // Logged scope for the power-off step.
            using (new BoxLogger("PowerOffVM"))
            {
                // Root node for power off; each VM gets a child node.
                var pnode = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.PowerOffVM, "");

                // Tasks are created unstarted and handed to ParallelExecutions.
                Common.ParallelExecutions(pnode,
                    _job.vms.Select(vm => new Task<JobResult>(() =>
                    {
                        // Per-VM node under the power-off node.
                        var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.VirtualMachine, vm.name);
                        // The ControlExecution result is the task result.
                        return Common.ControlExecution(vmNode, () =>
                        {
                            // Uses the same is_poweron flag as PowerOn, so only VMs that were
                            // powered on are powered off.
                            if (!vm.is_poweron)
                            {
                                // Reuses the power-on skip message.
                                vmNode.Description = Messages.messageVMSkipPowerOn;
                                return JobResult.Skipped;
                            }

                            // before powewroff, make sure vmref is correct
                            vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);

                            // The log line shows poweron_timeout although neither power-off call
                            // below receives a timeout.
                            Logger.Information($"  [{vm.name}] PowerOff(vmref={vm.vm_ref},timeout={_job.poweron_timeout})");
                            // Dispatch by hypervisor; other server types do nothing.
                            switch (_job.profile.server.ServerType)
                            {
                                // VMware branch.
                                case ServerType.vmware:
                                    // AActiveIr VMs use Shutdown; all others use PowerOff.
                                    if (vm.vm_type == VirtualMachineType.AActiveIr)
                                        GetVMware.Shutdown(vm.vm_ref, vm.name);
                                    else
                                        GetVMware.PowerOff(vm.vm_ref, vm.name);
                                    // Leaves the switch after the VMware call.
                                    break;
                                // Hyper-V powers off by reference only, with no type distinction.
                                case ServerType.hyperv:
                                    // Single call for every Hyper-V VM type.
                                    GetHyperV.PowerOff(vm.vm_ref);
                                    // Leaves the switch after the Hyper-V call.
                                    break;
                                // Other server types skip power off.
                                default:
                                    // Nothing runs for other server types.
                                    break;
                            }

                            // Reached only if the hypervisor call did not throw.
                            return JobResult.Complete;
                        });

                    }, TaskCreationOptions.LongRunning)));

                // True only when the parallel result on the root node is Complete.
                return (pnode.Result == JobResult.Complete);
            }
        }

        #endregion

        #region StorageMove

        /// <summary>
        /// Move storages and rename vm
        /// </summary>
        /// <returns></returns>
        public bool StorageMove()
        {
            // This node is not created through SessionManager; it is only used in the all-skipped
            // branch below.
            JobStep node = new JobStep();

            // active ir and replica vms are not storage moved
            if (_job.vms.All((a) => { return a.vm_type == VirtualMachineType.AActiveIr || a.vm_type == VirtualMachineType.Replica; }))
            {
                // The task is ended before its result is set.
                node.EndTask();
                // Skipped is set on the local node only.
                node.Result = JobResult.Skipped;

                // Nothing to move counts as success.
                return true;
            }

            // Logged scope for the storage move.
            using (new BoxLogger("StorageMove"))
            {
                // Root node for the storage move.
                var pnode = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.StoragePathLocate, "");

                // Only Native and Appliance VMs get a task, so a job mixing Replica or Other VMs
                // with natives moves only the natives.
                Common.ParallelExecutions(pnode,
                    _job.vms.Where(w => w.vm_type == VirtualMachineType.Native || w.vm_type == VirtualMachineType.Appliance).Select(vm => new Task<JobResult>(() =>
                    {
                        // Per-VM node under the storage-move node.
                        var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.VirtualMachine, vm.name);
                        // The ControlExecution result is the task result.
                        return Common.ControlExecution(vmNode, () =>
                        {
                            // If vm failed before, skip execution.
                            if (vm.vm_state == VirtualMachineState.Failed)
                            {
                                // The node result is set directly and also returned.
                                vmNode.Description = Messages.infoVMStorageMovePreviousError;
                                // Error propagates to the parent result.
                                vmNode.Result = JobResult.Error;
                                // Returns the same Error value.
                                return vmNode.Result;
                            }

                            // Rename vm with suffix and failover appened
                            string new_name = !string.IsNullOrEmpty(_job.suffix_name) ?
                                    vm.name + _job.suffix_name + "_failover" : vm.name + "_failover";

                            // before storage move or rename make sure vmref is correct
                            vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);

                            // Both hypervisors move storage first and rename second, using the
                            // same new_name rule.
                            switch (_job.profile.server.ServerType)
                            {
                                // VMware moves the VM to the profile's datastore by ref and name.
                                case ServerType.vmware:
                                    // Storage vMotion must succeed before the rename, since an
                                    // exception skips the rest of this lambda.
                                    GetVMware.StorageVmotion(vm.vm_ref, vm.name, _job.profile.datastore_ref, _job.profile.datastore_name);
                                    // vm.name itself is not changed, so later nodes and logs still
                                    // use the original name.
                                    Logger.Information($"  [{vm.name}] Rename VM to: {new_name}");
                                    // Renames by reference.
                                    GetVMware.RenameVM(vm.vm_ref, new_name);
                                    // Leaves the switch after the VMware calls.
                                    break;
                                // Hyper-V passes only the datastore name to StorageMove.
                                case ServerType.hyperv:
                                    // The move runs before the rename, as on VMware.
                                    GetHyperV.StorageMove(vm.vm_ref, _job.profile.datastore_name);
                                    // Same rename log as VMware.
                                    Logger.Information($"  [{vm.name}] Rename VM to: {new_name}");
                                    // Renames by reference.
                                    GetHyperV.RenameVM(vm.vm_ref, new_name);
                                    // Leaves the switch after the Hyper-V calls.
                                    break;
                                // Other server types do nothing.
                                default:
                                    // Nothing runs for other server types.
                                    break;
                            }

                            // Reached only if the calls did not throw.
                            return JobResult.Complete;
                        });

                    }, TaskCreationOptions.LongRunning)));

                // True only when every moved VM completed.
                return (pnode.Result == JobResult.Complete);
            }
        }
        #endregion

        #region Configure network
        /// <summary>
        /// ReconfigureNetwork and ReconfigureMemoryCpu
        /// </summary>
        /// <returns></returns>
        public bool ReconfigureResources(bool isTest)
        {
            // Logged scope for resource reconfiguration.
            using (new BoxLogger("ReconfigureResources"))
            {
                // Root node for resource reconfiguration.
                var pnode = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.ReconfigureResources, "");

                // Every VM gets a task, including Replica and AActiveIr types.
                Common.ParallelExecutions(pnode,
                    _job.vms.Select(vm => new Task<JobResult>(() =>
                    {
                        // Per-VM node under the reconfiguration node.
                        var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.VirtualMachine, vm.name);
                        // The ControlExecution result is the task result.
                        return Common.ControlExecution(vmNode, () =>
                        {
                            // If vm failed before, skip execution.
                            if (vm.vm_state == VirtualMachineState.Failed)
                            {
                                // VMs that failed earlier are reported as errors without being
                                // touched.
                                vmNode.Description = Messages.infoReconfigureNetworkPreviousError;
                                // The node result is set directly and also returned.
                                vmNode.Result = JobResult.Error;
                                // Returns the same Error value.
                                return vmNode.Result;
                            }

                            // Test runs use the profile's test network, other runs the recovery
                            // network.
                            string network_ref = isTest ? _job.profile.test_network_ref : _job.profile.recovery_network_ref;
                            // The name is picked by the same rule as the ref.
                            string network_name = isTest ? _job.profile.test_network_name : _job.profile.recovery_network_name;

                            // Test do not have replica network test, compliance backup neither, so use specific netref and netlabel.
                            if ((!string.IsNullOrEmpty(vm.recovery_network_ref) && !isTest))
                            {
                                // For non-test runs a per-VM recovery network ref replaces the
                                // profile one.
                                network_ref = vm.recovery_network_ref;
                                // The name is taken from the same VM in that case.
                                network_name = vm.recovery_network_name;
                            }

                            // Dispatch by hypervisor; other server types do nothing.
                            switch (_job.profile.server.ServerType)
                            {
                                // VMware: network, memory and CPU change in one call.
                                case ServerType.vmware:
                                    // The log line mirrors the arguments of the call below.
                                    Logger.Information($"  [{vm.name}] ReconfigureResources(moref={vm.vm_ref}, vmname={vm.name}, netmoref={network_ref}, netname={network_name}, nic_mac_addr=*, nic_label=*, mem_mb={vm.memory_mb}, num_cpu={vm.num_cpu}");
                                    // "*" is passed for both NIC MAC address and NIC label, as the
                                    // log line shows.
                                    GetVMware.ReconfigureResources(vm.vm_ref, vm.name, network_ref, network_name, "*", "*", vm.memory_mb, vm.num_cpu);
                                    // Leaves the switch after the VMware call.
                                    break;
                                // Hyper-V: network first, then CPU and memory as two calls.
                                case ServerType.hyperv:
                                    // The log prints network_ref, which can be the per-VM ref in a
                                    // non-test run.
                                    Logger.Information($"  [{vm.vm_ref}] ReconfigureNetwork(vm_uuid={vm.vm_ref}, vswitch_id={network_ref}, vlan_id={(isTest ? _job.profile.test_network_vlan : _job.profile.recovery_network_vlan)}");
                                    // The Hyper-V call takes the switch and VLAN straight from the
                                    // profile by isTest, so the per-VM ref chosen above only
                                    // reaches the VMware call and the log.
                                    GetHyperV.ReconfigureNetwork(vm.vm_ref, isTest ? _job.profile.test_network_ref : _job.profile.recovery_network_ref, isTest ? _job.profile.test_network_vlan : _job.profile.recovery_network_vlan);
                                    // Logged before the CPU and memory call.
                                    Logger.Information($"  [{vm.vm_ref}] ReconfigureCpuMemory(vm_uuid={vm.vm_ref}, num_cpu={vm.num_cpu}, mem_mb={vm.memory_mb}");
                                    // Only runs if the network call did not throw.
                                    GetHyperV.ReconfigureCpuMemory(vm.vm_ref, vm.num_cpu, vm.memory_mb);
                                    // Leaves the switch after the Hyper-V calls.
                                    break;
                                // Other server types do nothing.
                                default:
                                    // Nothing runs for other server types.
                                    break;
                            }

                            // Reached only if the hypervisor calls did not throw.
                            return JobResult.Complete;
                        });

                    }, TaskCreationOptions.LongRunning)));

                // True only when every VM completed.
                return (pnode.Result == JobResult.Complete);
            }
        }
        #endregion

        #region CommitVMs
        /// <summary>
        /// Commit changes for native vm from guest:restore-state to recoveryjobconsole:set
        /// </summary>
        /// <returns></returns>
        public bool CommitVMs()
        {
            // Logged scope for the commit step.
            using (new BoxLogger("CommitVMs"))
            {
                // Root node for the commit step.
                var step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.ReconfigureResources, "");
                // Failed VMs get no task and no node, so they cannot affect this step's result.
                Common.ParallelExecutions(step,
                    _job.vms.Where(w => w.vm_state != VirtualMachineState.Failed).Select(vm => new Task<JobResult>(() =>
                    {
                        // Per-VM node under the commit node.
                        var vmNode = SessionManager.GetInstance().CreateNode(step, JobStepAction.VirtualMachine, vm.name);
                        // The ControlExecution result is the task result.
                        return Common.ControlExecution(vmNode, () =>
                        {

                            // before commit, make sure vmref is correct
                            vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);

                            // Only VMware has work to do; other types report Complete.
                            switch (_job.profile.server.ServerType)
                            {
                                // VMware branch.
                                case ServerType.vmware:
                                    // Setting the extra-config key to an empty string is the whole
                                    // commit.
                                    GetVMware.SetVMExtraConfigValue(vm.vm_ref, vm.name, "unitrends.vm.type", string.Empty);
                                    // Leaves the switch after the VMware call.
                                    break;
                                // Hyper-V branch; no call is made.
                                case ServerType.hyperv:
                                    // None is necessary for hyperv
                                    break;
                                // Other server types do nothing.
                                default:
                                    // Nothing runs for other server types.
                                    break;
                            }

                            // Reached only if any call did not throw.
                            return JobResult.Complete;
                        });

                    }, TaskCreationOptions.LongRunning)));

                // True only when every non-failed VM completed.
                return (step.Result == JobResult.Complete);
            }
        }
        #endregion CommitVMs

        #region PostScript

        /// <summary>
        /// This method get a post script command to be executed, after recovery job finish (after start or test job is completed).
        /// All vms in job will be sent to this script as argument.
        /// </summary>
        /// <returns>void</returns>
        public bool PostScript(JobOperationType operationType)
        {
            // Without a command the step is not logged and creates no node.
            if (string.IsNullOrEmpty(_job.post_script_cmd))
                return true;

            // Logged scope for the post script.
            using (new BoxLogger("PostScript"))
            {
                // Root node for the post script, ended in the finally block.
                var node = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.PostScript, "");
                // Any failure is caught and turned into a Warning.
                try
                {
                    // VM names are comma-joined and each single quote becomes '\'' so the list can
                    // sit inside single quotes; names a and b's give a,b'\''s.
                    string list_vms = String.Join(",", _job.vms.Select(s => s.name)).Replace("'", "'\\''");
                    // User arguments come first, then operation, hypervisor name and the quoted VM
                    // list.
                    string args = _job.post_script_args + " -operation " + operationType.ToString().ToLower() +
                        " -hypervisor " + _job.profile.server.Name + " -vms '" + list_vms + "'";

                    // Runs with a 60-second timeout; the output is only logged.
                    string result = Helper.RunCmd(_job.post_script_cmd, args, 60); // execute with 1 minute timout
                    // Output is logged whatever it contains.
                    Logger.Information($"PostScript result: {result}");

                    // Complete once RunCmd returned without throwing.
                    node.Result = JobResult.Complete;
                }
                catch (Exception e)
                {
                    // Logged with the full exception.
                    Logger.Error(e);

                    // The exception message becomes the node description.
                    node.Description = e.Message;
                    // A failing script only warns and never fails the job.
                    node.Result = JobResult.Warning;
                }
                finally
                {
                    // Ends the node in both outcomes.
                    node.EndTask();
                }
                // Always true, so callers cannot see whether the script failed.
                return true;
            }
        }
        #endregion PostScript

        #region RemoveVM
        /// <summary>
        /// Deletes Native VMs; returns true at once when the job contains none of the other types
        /// either.
        /// </summary>
        public bool RemoveVM()
        {
            // only native vms are removed
            if (_job.vms.All((w) => { return w.vm_type == VirtualMachineType.AActiveIr || w.vm_type == VirtualMachineType.Replica || w.vm_type == VirtualMachineType.Other; }))
                return true;

            // Logged scope for VM removal.
            using (new BoxLogger("RemoveVM"))
            {
                // Root node for removal.
                var pnode = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.PowerDownVM, "");

                // Only Native VMs get a task.
                Common.ParallelExecutions(pnode,
                    _job.vms.Where(w => w.vm_type == VirtualMachineType.Native).Select(vm =>
                    {
                        // not use new task to unitest works properlly
                        return Task<JobResult>.Factory.StartNew(() =>
                        {
                            // Per-VM node, created inside the already running task.
                            var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.VirtualMachine, vm.name);
                            // The ControlExecution result is the task result.
                            return Common.ControlExecution(vmNode, () =>
                            {
                                // A VM without a reference cannot be deleted and is reported as
                                // Skipped with an error log.
                                if (String.IsNullOrEmpty(vm.vm_ref))
                                {
                                    // The message names the VM.
                                    vmNode.Description = string.Format(Messages.exceptionVMEmptyId, vm.name);
                                    // Logged at error level although the node result is Skipped.
                                    Logger.Error(vmNode.Description);
                                    // Skipped does not fail this step.
                                    return JobResult.Skipped;
                                }

                                // The log line prints poweron_timeout although Delete receives no
                                // timeout.
                                Logger.Information($"  [{vm.name}] RemoveVM(vmref={vm.vm_ref},timeout={_job.poweron_timeout})");
                                // Only VMware deletes anything; Hyper-V and other types report
                                // Complete.
                                switch (_job.profile.server.ServerType)
                                {
                                    // VMware branch.
                                    case ServerType.vmware:
                                        // Deletes by reference and name.
                                        GetVMware.Delete(vm.vm_ref, vm.name);
                                        // Leaves the switch after the VMware call.
                                        break;
                                    // No call is made for Hyper-V.
                                    case ServerType.hyperv:
                                        // Common function for power on is PowerOFF_IR. If vm is already Online,
                                        // ir command would not work. So we have to do manually
                                        break;
                                    // Other server types do nothing.
                                    default:
                                        // Nothing runs for other server types.
                                        break;
                                }

                                // Reached only if any call did not throw.
                                return JobResult.Complete;
                            });
                        });

                    }));

                // True only when every Native VM completed.
                return (pnode.Result == JobResult.Complete);
            }
        }
        #endregion RemoveVM

        #region Compliance

        /// <summary>
        /// Check RTA on vms prior to powering them on
        /// </summary>
        /// <returns></returns>
        public bool CheckCompliance()
        {
            // No profile or disabled compliance means nothing to check and no node.
            if (_job.profile == null || !_job.profile.is_compliance_enabled)
                return true;

            // Get node
            var pnode = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.ComplianceClvl, "");

            // Logged scope for the compliance check.
            using (new BoxLogger("CheckCompliance"))
            {
                // Tasks are created unstarted, like in most other steps.
                Common.ParallelExecutions(pnode,
                    _job.vms.Select(vm => new Task<JobResult>(() =>
                    {
                        // Per-VM node under the compliance node.
                        var vmNode = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.VirtualMachine, vm.name);
                        // The ControlExecution result is the task result.
                        return Common.ControlExecution(vmNode, () =>
                        {
                            // RTO and RPO are judged separately; both must be Complete for the VM
                            // to be compliant.
                            var rtoOk = JobResult.Complete;
                            // RPO verdict, set below.
                            var rpoOk = JobResult.Complete;

                            // Overwritten below in both branches.
                            var compliant = JobResult.Warning;

                            // RTA in minutes, from last_rt written by PowerOn; stays null when no
                            // recovery time was recorded.
                            TimeSpan? rta = null;
                            // Check RTA
                            if (_job.profile != null)
                            {
                                // when compliance is disabled return as ok
                                if (_job.profile.rto <= 0)
                                {
                                    // if no rto is configured, theres nothing to check
                                    rtoOk = JobResult.Complete;

                                    // if vm has an rta calculate how long it takes
                                    if (vm.last_rt != null)
                                        rta = new TimeSpan(0, 0, Convert.ToInt32(vm.last_rt), 0);
                                }
                                // need to check if rto and/or rpo is configured and check the frequency
                                else
                                {
                                    // if we have a value, check if this rta is compliant
                                    if (vm.last_rt != null)
                                    {
                                        // get the time framework
                                        rta = new TimeSpan(0, 0, Convert.ToInt32(vm.last_rt), 0);

                                        // check if exceed
                                        rtoOk = _job.CalculateExceed((long)vm.last_rt, _job.profile.rto_frequency, _job.profile.rto) ? JobResult.Warning : JobResult.Complete;
                                    }
                                    else
                                        rtoOk = JobResult.Warning; // no rta to check is a violation
                                }
                            }

                            // Check RPO

                            // use a static now to prevent timing test failures
                            var now = DateTime.Now;

                            // RPA is the age of the last backup, measured from now.
                            TimeSpan? rpa = null;
                            // Same null check as for RTO.
                            if (_job.profile != null)
                            {
                                // when compliance is disabled return as ok
                                if (_job.profile.rpo <= 0)
                                {
                                    // No configured RPO counts as compliant, but the RPA is still
                                    // computed for the log.
                                    rpoOk = JobResult.Complete;

                                    // if the vm has a backup date, calculate how much time has passed since then
                                    if (vm.last_rp != null)
                                        rpa = now - vm.last_rp;
                                }
                                else
                                {
                                    // if we have a value, check if this rpa is compliant
                                    if (vm.last_rp != null)
                                    {
                                        // get the time framework
                                        rpa = now - vm.last_rp;

                                        // The allowed backup age is computed by the job from now,
                                        // the frequency unit and the RPO value.
                                        var rpo_timeSpan = _job.CalculateTimeSpan(now, _job.profile.rpo_frequency, _job.profile.rpo);

                                        // An RPA longer than the allowed span is a warning.
                                        rpoOk = (rpa > rpo_timeSpan) ? JobResult.Warning : JobResult.Complete;
                                    }
                                    else
                                        rpoOk = JobResult.Warning; // no rpa to check is a violation
                                }
                            }

                            // Formatted only when a value exists; otherwise the log shows an empty
                            // field.
                            var strRta = rta != null ? ((TimeSpan)rta).ToShortFormatString() : string.Empty;
                            // Same for the RPA.
                            var strRpa = rpa != null ? ((TimeSpan)rpa).ToShortFormatString() : string.Empty;

                            // The frequency is shortened to its first letter in lower case, so RTO
                            // 4 with a frequency whose name starts with H prints "4 h".
                            var strRto = Convert.ToString(_job.profile.rto) + " " + _job.profile.rto_frequency.ToString().Substring(0, 1).ToLower();
                            // Same short form for the RPO.
                            var strRpo = Convert.ToString(_job.profile.rpo) + " " + _job.profile.rpo_frequency.ToString().Substring(0, 1).ToLower();

                            // Logged for every VM, compliant or not.
                            Logger.Information($"  [{vm.name}] Backup date: {vm.last_rp}, RTA: {strRta}, RTO: {strRto}, RPA: {strRpa}, RPO: {strRpo}");

                            // Create summary of rpo and rta not met.
                            var description = $"Backup date: {vm.last_rp}, RTA: {strRta}, RTO: {strRto}, RPA: {strRpa}, RPO: {strRpo}";

                            // Both checks must pass.
                            if (rpoOk == JobResult.Complete && rtoOk == JobResult.Complete)
                                compliant = JobResult.Complete;
                            else
                            {
                                // Any violation gives a Warning and puts the summary on the node.
                                compliant = JobResult.Warning;
                                // The description is set only for non-compliant VMs.
                                vmNode.Description = description;
                            }

                            // Returned as the VM node result.
                            return compliant;
                        });

                    })));
            }

            // Warnings count as success, so a compliance violation never stops the job.
            return (pnode.Result == JobResult.Complete || pnode.Result == JobResult.Warning);
        }

        #endregion Compliance


        #region Utils

        /// <summary>
        /// Get current vm_ref for the vm that will be used in the rest of the operation
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public string GetVmRef(vm vm, ServerType server_type)
        {
            // A reference already on the VM is returned unchanged, so the callers' reassignments
            // only resolve VMs whose vm_ref is null.
            if (vm.vm_ref != null)
                return vm.vm_ref;

            // AActiveIr VMs are found among the appliance's wir entries by instance_id.
            if (vm.vm_type == VirtualMachineType.AActiveIr)
            {
                // Vm is a active system inside active vm. Inspect all ir_vm to get vm_ref.
                var wir = GetUEB.GetActiveIR().wir.FirstOrDefault(x => x.id == vm.instance_id);

                // No matching entry throws.
                if (wir != null)
                {
                    // VMware converts the guid to a moref; Hyper-V uses the guid string directly.
                    if (server_type == ServerType.vmware)
                        return GetVMware.GetVmMorefByGuidId(vm.name, wir.vm_guid.ToString());
                    else
                        return wir.vm_guid.ToString();
                }
                else
                    throw new Exception("ERROR: vm_guid is null. Cant get vmref from vm_guid");
            }
            else if (vm.vm_type == VirtualMachineType.Appliance || vm.vm_type == VirtualMachineType.Native)
            {
                // Vm is the current appliance or native vm
                var activeIr = GetUEB.GetActiveIR();
                // Appliance and Native VMs take the moref from the vm_ir list on VMware.
                if (server_type == ServerType.vmware)
                {
                    // Matched by instance_id.
                    var activeVm = activeIr.vm_ir.FirstOrDefault(x => x.id == vm.instance_id);
                    // No match throws.
                    if (activeVm != null)
                        return activeVm.moref;
                    else
                        throw new Exception("ERROR: activeir not found for " + vm.name);
                }
                else if (server_type == ServerType.hyperv)
                {
                    // On Hyper-V the hv_ir list is searched the same way.
                    var activeVm = activeIr.hv_ir.FirstOrDefault(x => x.id == vm.instance_id);
                    // No match throws.
                    if (activeVm != null)
                        return activeVm.moref;
                    else
                        throw new Exception("ERROR: activeir not found for " + vm.name);
                }
            }
            else if (vm.vm_type == VirtualMachineType.Replica)
            {
                // Replicas are found by instance_id in the replica list.
                var replica = GetUEB.GetReplicas().FirstOrDefault(x => x.instance_id == vm.instance_id);
                // No match throws.
                if (replica != null)
                {
                    // VMware looks up the moref by instance UUID; Hyper-V uses the guid string
                    // directly.
                    if (server_type == ServerType.vmware)
                        return GetVMware.GetVmMorefByInstanceUuid(vm.name, replica.replica_guid.ToString());
                    else
                        return replica.replica_guid.ToString();
                }
                else
                    throw new Exception("ERROR: vm_guid is null. Cant get vmref from vm_guid");
            }

            // Reached for VM type Other, or for Appliance and Native on a server type that is
            // neither VMware nor Hyper-V.
            return null;
        }

        #endregion
        /// <summary>
        /// Lazily creates one VMware wrapper per instance from the profile's server address and
        /// credentials.
        /// </summary>
        protected VimWrapper GetVMware
        {
            // Double-checked creation: a fast path without the lock, then a second check under it.
            get
            {
                // Fast path once the wrapper exists.
                if (_vimWrapper != null) return _vimWrapper;

                // Serializes creation among the parallel VM tasks.
                lock (_lockObject)
                {
                    // A task that waited for the lock returns the wrapper created meanwhile.
                    if (_vimWrapper != null) return _vimWrapper;

                    // Built from the profile server's IP, username and password.
                    _vimWrapper = new VimWrapper(_job.profile.server.Ip, _job.profile.server.Username, _job.profile.server.Password);
                    // Reused for the rest of this instance's lifetime.
                    return _vimWrapper;
                }
            }
        }
        /// <summary>
        /// Backing field for GetVMware; null until the first access.
        /// </summary>
        VimWrapper _vimWrapper;

        /// <summary>
        /// Unlike GetVMware, every access builds a new wrapper, so each call uses its own instance.
        /// </summary>
        protected HypervWrapper GetHyperV
        {
            // Only the server IP is passed.
            get { return new HypervWrapper(_job.profile.server.Ip); }
        }

        /// <summary>
        /// Get wrapper for UEB api.
        /// </summary>
        protected UebWrapper GetUEB
        {
            // A new wrapper on every access.
            get
            {
                // Outside Unix the wrapper gets an explicit host, port 80 and credentials; on Unix
                // the parameterless constructor is used.
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                    return new UebWrapper("localhost", 80, "root", "PASSWORD_PLACEHOLDER");
                else
                    return new UebWrapper();
            }
        }

        /// <summary>
        /// Static, and a new wrapper on every access.
        /// </summary>
        protected static RdrWrapper GetRdr
        {
            get
            {
                // Takes no arguments.
                return new RdrWrapper();
            }
        }
    }
}
