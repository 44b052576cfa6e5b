/*
 * Drives the instant-recovery lifecycle of a job's virtual machines against a backup appliance and
 * the hypervisor behind it. StartIR chooses a recovery action for each VM by its type: instant
 * recovery from the last backup, a Windows replica client started in audit mode, a replica audit,
 * or a snapshot of a standby script VM. It records the chosen recovery point, the hypervisor
 * reference and the failover flag on each VM object. The WIR_ methods and StopIR act on those
 * stored values, so they depend on StartIR having run first for the same job, and
 * UpdateBackupCertified sends each stored failover_id back to the appliance. Each multi-VM step
 * creates a parent job step and one child step per VM, then runs the VM work as long-running tasks
 * through Common.ParallelExecutions.
 */
using rdrjob.Extensions;
using rdrjob.Resources;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.ueb.dtos;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;


namespace rdrjob.Management
{
    /// <summary>
    /// Works on the job passed to the constructor; every method reads _job.vms and _job.profile,
    /// and the VM objects are changed in place so later calls see what earlier calls stored on
    /// them.
    /// </summary>
    internal class Ueb_Operations : BaseOperations
    {
        /// <summary>
        /// Timeout value passed to each appliance start, stop and audit call in this class.
        /// </summary>
        static int IRTIMEOUTSEC = 900;

        /// <summary>
        /// Yields the job typed as job_ueb, or null when the job is of another type, because it
        /// uses the as operator.
        /// </summary>
        private job_ueb _jobUeb
        {
            get
            {
                return _job as job_ueb;
            }
        }

        public Ueb_Operations(job job)
            : base(job)
        {
        }

        /// <summary>
        /// Start InstantRecovey
        /// </summary>
        /// <returns></returns>  
        public bool StartIR(bool isTest)
        {
            // Returns true when at least one VM step passed or every VM step was skipped. In test
            // runs a fresh recovery point is always chosen, Hyper-V recoveries use the test
            // network, and is_failover is left untouched. Production runs reuse a stored
            // failover_id and mark VMs as failed over.
            using (new BoxLogger("StartIR"))
            {

                // Parent node under which one child step per VM is recorded; the return value at
                // the end is computed from these child results.
                JobStep parent_step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.StartIr);

                // Stays empty when the job has no VM or RHV machine or the network lookup fails;
                // each VM or RHV step then throws the no-IP message instead of the whole call
                // failing.
                string uebIp = string.Empty;

                // Only appliance instant recovery of VM and RHV machines needs the appliance IP,
                // so the network query is skipped for jobs made only of WIR, replica or script
                // VMs.
                if (_job.vms.Any(a => a.vm_type == VirtualMachineType.VM || a.vm_type == VirtualMachineType.RHV))
                {
                    try
                    {
                        // Picks the appliance network whose Id equals the profile's
                        // appliance_network; with no match uebIp stays empty.
                        var uebNetwork = GetUEB.GetUEBNetworks().FirstOrDefault(x => x.Id == _job.profile.appliance_network);
                        if (uebNetwork != null)
                        {
                            uebIp = uebNetwork.Ip;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Lookup errors are logged and swallowed, so the failure shows up per VM
                        // at the IP check inside each task.
                        Logger.Error(ex);
                    }
                }

                // Builds one unstarted long-running task per VM; this is the only call in this
                // class that passes forceNumber: 1, the other methods omit it.
                Common.ParallelExecutions(parent_step,
                    _job.vms.Select(vm => new Task<JobResult>( () => {

                        // Each VM gets its own child step created as Initializing; the JobResult
                        // returned by the lambda, or an exception thrown from it, is handled by
                        // ControlExecution against this step.
                        JobStep vm_step = SessionManager.GetInstance().CreateNode(parent_step, JobStepAction.Step, vm.name, JobResult.Initializing);

                        return Common.ControlExecution(vm_step, () =>
                            {

                                // VM and RHV machines go through appliance instant recovery from a
                                // backup; every other type is handled in the else branch.
                                if (vm.vm_type == VirtualMachineType.VM || vm.vm_type == VirtualMachineType.RHV)
                                {
                                    if (string.IsNullOrEmpty(uebIp))
                                        throw new RDRException(Messages.messageUEBNoIp);

                                    // A backup is looked up on every test run, and on production
                                    // only when no backup was chosen yet; production with a stored
                                    // failover_id reuses it, so a rerun recovers the same point.
                                    if (isTest || (!isTest && string.IsNullOrEmpty(vm.failover_id)))
                                    {

                                        var lastBackup = GetUEB.GetLastVMBackup(vm.instance_id);
                                        if (lastBackup == null)
                                        {
                                            // Clears any earlier id so the check below throws the
                                            // no-backup message.
                                            vm.failover_id = null;
                                        }
                                        else
                                        {
                                            // The backup's start time becomes the VM's recovery
                                            // point, and its backup_id, converted to a string,
                                            // becomes failover_id.
                                            vm.last_rp = lastBackup.start_time_string;
                                            vm.failover_id = lastBackup.backup_id.ToString();
                                        }

                                        if (string.IsNullOrEmpty(vm.failover_id))
                                            throw new Exception(Messages.messageUEBNoBackup);
                                    }
                                    else if (string.IsNullOrEmpty(vm.failover_id))
                                    {
                                        return JobResult.Skipped;
                                    }

                                    // Example: VM web01 with suffix_name _dr is recovered as
                                    // web01_dr; with no suffix the recovered VM keeps the source
                                    // name.
                                    string name = String.IsNullOrEmpty(_job.suffix_name) ? vm.name : vm.name + _job.suffix_name;

                                    Logger.Information(string.Format("  [{0}] StartIR from backupid ({1}) as {2}", vm.name, vm.failover_id, name));

                                    // RHV sources are recovered with the replica flag set; plain
                                    // VM sources pass false.
                                    var replica = false;
                                    if (vm.vm_type == VirtualMachineType.RHV)
                                        replica = true;

                                    // Server types other than VMware and Hyper-V match no case, so
                                    // no recovery is started and vm_ref keeps its value, while the
                                    // step still passes.
                                    switch (_job.profile.server.ServerType)
                                    {
                                        case ServerType.VMWARE:

                                            // A resource pool or datastore set on the VM overrides
                                            // the profile default for that VM only.
                                            var pool_ref = _job.profile.resource_pool_ref;
                                            if (!string.IsNullOrEmpty(vm.resource_pool_ref))
                                                pool_ref = vm.resource_pool_ref;

                                            var ds_name = _job.profile.datastore_name;
                                            if (!string.IsNullOrEmpty(vm.datastore_name))
                                                ds_name = vm.datastore_name;

                                            // vm_ref receives the VMware managed object reference
                                            // returned for the recovered VM; later steps use it to
                                            // reach that VM.
                                            vm.vm_ref = GetUEB.StartIR_Vim(uebIp, vm.instance_id, vm.failover_id,
                                                _job.profile.host_ref, name, ds_name, pool_ref, replica, IRTIMEOUTSEC);

                                            Logger.Information(string.Format("  [{0}] StartIR completed as {1} - VM moref ({2})", vm.name, name, vm.vm_ref));
                                            break;

                                        case ServerType.HYPERV:

                                            // Datastore precedence on Hyper-V is the VM's own
                                            // datastore, then the profile's, then C:\ as the
                                            // fallback path.
                                            var ds_hv = _job.profile.datastore_name;
                                            if (string.IsNullOrEmpty(ds_hv))
                                                ds_hv = "C:\\";

                                            if (!string.IsNullOrEmpty(vm.datastore_name))
                                                ds_hv = vm.datastore_name;

                                            // Test runs attach the recovered VM to the test
                                            // network, production runs to the recovery network.
                                            var net_hv = isTest ? _job.profile.test_network_name : _job.profile.recovery_network_name;

                                            // Here the host is addressed by the server name, and
                                            // the returned reference is the Hyper-V VM UUID rather
                                            // than a moref.
                                            vm.vm_ref = GetUEB.StartIR_Hv(uebIp, vm.instance_id, vm.failover_id,
                                                _job.profile.server.Name, name, ds_hv, net_hv, replica, IRTIMEOUTSEC);

                                            Logger.Information(string.Format("  [{0}] StartIR completed as {1} - VM UUID ({2})", vm.name, name, vm.vm_ref));
                                            break;
                                    }
                                }
                                else
                                {
                                    // WIR handling starts an existing Windows replica client in
                                    // audit mode instead of restoring a backup.
                                    if (vm.vm_type == VirtualMachineType.WIR)
                                    {
                                        if (!isTest && !string.IsNullOrEmpty(vm.failover_id))
                                        { //but this will happen only on production

                                            // Production with a stored failover_id leaves the WIR
                                            // untouched; the Skipped result is set on the step
                                            // directly as well as returned.
                                            vm_step.Result = JobResult.Skipped;
                                            return vm_step.Result;
                                        }

                                        //check if wir client exists
                                        GetUEB.CheckWirStatus(vm.instance_id, "idle");

                                        //get last backups from a client
                                        var backups = GetUEB.GetLastWIRBackups(vm.instance_id);
                                        // A null history is an error, but an empty list is not: it
                                        // leaves last_rp unset, and WIR_CreateVMSnapshot later
                                        // leaves out VMs without last_rp.
                                        if (backups == null)
                                            throw new Exception(string.Format("  [{0}] Windows Replica client does not have any backup history or is not in idle state", vm.name));

                                        //set last rp from the last backups
                                        var last_backup = backups.OrderByDescending(o => o.Id).FirstOrDefault();
                                        if (last_backup != null)
                                        {
                                            // Date and Time are joined with a space and parsed
                                            // with the invariant culture, so the result does not
                                            // depend on the host locale; a pair that cannot be
                                            // parsed throws and fails the step.
                                            vm.last_rp = DateTime.Parse(string.Format("{0} {1}", last_backup.Date, last_backup.Time), CultureInfo.InvariantCulture);
                                            Logger.Information(string.Format("  [{0}] Windows Replica backup_date: {1} backup_id: {2}", vm.name, vm.last_rp, last_backup.Id));
                                        }

                                        //start WIR active
                                        var moref_id = GetUEB.Start_WIR(vm.instance_id, IRTIMEOUTSEC);

                                        // On VMware the id returned by Start_WIR is resolved to a
                                        // moref by a GUID lookup; on Hyper-V it is used as the
                                        // reference directly.
                                        switch (_job.profile.server.ServerType)
                                        {
                                            case ServerType.VMWARE:
                                                vm.vm_ref = GetVMware.GetVmMorefByGuidId(vm.name, moref_id);
                                                break;
                                            case ServerType.HYPERV:
                                                vm.vm_ref = moref_id;
                                                break;
                                        }

                                        Logger.Information(string.Format("  [{0}] Windows Replica is in audit mode", vm.name));
                                    }

                                    // The type checks are separate if blocks rather than else-if;
                                    // a VM has a single vm_type, so at most one block runs, and a
                                    // type matched by none of them still reaches the Passed
                                    // result.
                                    if (vm.vm_type == VirtualMachineType.REPLICA)
                                    {
                                        string replica_snap_id = null;
                                        int replica_id = 0;

                                        // The replica must exist and be idle before an audit
                                        // starts; any other state stops the step and puts that
                                        // state in the message.
                                        var replica = GetUEB.GetReplicaFromInstanceId(vm.instance_id);
                                        if (replica == null)
                                            throw new Exception(string.Format("  [{0}] Cant find VM Replica, it may have been deleted from appliance.", vm.name));

                                        if (replica.current_state != "idle")
                                            throw new Exception(string.Format("  [{0}] VM Replica found but state should be idle, cant continue in current state: {1}", vm.name, replica.current_state));

                                        replica_id = replica.replica_id;
                                        // Same refresh rule as for instant recovery: test always
                                        // takes the newest replica point, while production keeps
                                        // an existing failover_id and audits from its point.
                                        if (isTest || (!isTest && string.IsNullOrEmpty(vm.failover_id)))
                                        {
                                            var last_rp = GetUEB.GetLastReplica(replica.replica_id);
                                            if (last_rp == null)
                                                throw new Exception(string.Format("  [{0}] VM Replica found but it doesnt have valid recovery points", vm.name));

                                            replica_id = replica.replica_id;
                                            // The snapshot id is what the audit call needs, while
                                            // failover_id keeps the backup id.
                                            replica_snap_id = last_rp.snap_id;

                                            // timestamp holds Unix seconds as a string, added to 1
                                            // January 1970 in local time; for example "86400"
                                            // gives 2 January 1970 00:00, and a non-numeric value
                                            // makes int.Parse throw.
                                            DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
                                            vm.last_rp = time.AddSeconds(int.Parse(last_rp.timestamp));

                                            // failover_id holds the backup_id, not the snap_id;
                                            // a later production rerun finds its point again.
                                            vm.failover_id = last_rp.backup_id.ToString();
                                        }
                                        else
                                        {
                                            // Production with a stored failover_id looks for the
                                            // recovery point whose backup_id, converted to a
                                            // string, equals it; no match yields a null snap id,
                                            // and the check below throws.
                                            replica_snap_id = replica.recovery_points.FirstOrDefault(p => p.backup_id.ToString() == vm.failover_id)?.snap_id;
                                        }

                                        if (replica_snap_id == null)
                                            throw new Exception(string.Format("  [{0}] Invalid VM Replica recovery point to start audit (replica_snap=null)", vm.name));

                                        // The identifier returned by the audit call is used as the
                                        // Hyper-V reference as it is, and on VMware it is resolved
                                        // to a moref by instance UUID.
                                        var stat_id = GetUEB.StartReplicaAudit(replica_id, replica_snap_id, IRTIMEOUTSEC);

                                        switch (_job.profile.server.ServerType)
                                        {
                                            case ServerType.VMWARE:
                                                vm.vm_ref = GetVMware.GetVmMorefByInstanceUuid(vm.name, stat_id);
                                                break;
                                            case ServerType.HYPERV:
                                                vm.vm_ref = stat_id;
                                                break;
                                        }

                                    }

                                    //vm_script / standby vm only on test, on prod has been recovered alresdy as normal (or we stop production)
                                    if (vm.vm_type == VirtualMachineType.REPLICA_SCRIPT)
                                    {
                                        // Production runs reject script VMs by throwing, which
                                        // fails this VM's step.
                                        if (!isTest)
                                            throw new Exception("Only Test is supported for replica script VMs");

                                        Logger.Information(string.Format("  [{0}] This is a replica script standby VM, instanceid ({1}), ignoring IR but creating snapshot to prepare poweron", vm.name, vm.instance_id));

                                        switch (_job.profile.server.ServerType)
                                        {
                                            case ServerType.VMWARE:

                                                // The newest standby script VM supplies both the
                                                // reference and the recovery point time. On Hyper-V,
                                                // StopIR later reverts to the temporary snapshot
                                                // taken here. On VMware, StopIR calls BackToWinPE
                                                // instead.
                                                var script_vm_vm = GetVMware.GetLastReplicaScriptVm(vm.name, vm.instance_id);
                                                vm.vm_ref = script_vm_vm.moref;
                                                vm.last_rp = script_vm_vm.rp;

                                                GetVMware.CreateTempSnapshot(vm.vm_ref, vm.name);

                                                break;
                                            case ServerType.HYPERV:
                                                var script_vm_hv = GetHyperV.GetLastReplicaScriptVm(vm.name, vm.instance_id);
                                                vm.vm_ref = script_vm_hv.vmguid;
                                                vm.last_rp = script_vm_hv.rp;
                                                GetHyperV.CreateTempSnapshot(vm.vm_ref);
                                                break;
                                        }
                                    }
                                }

                                // Reached by every type that did not return early; only production
                                // runs flag the VM as failed over, and test runs leave the flag as
                                // it was.
                                if (!isTest)
                                    vm.is_failover = true;

                                return JobResult.Passed;
                            },
                            vm: vm
                        );
                    }, TaskCreationOptions.LongRunning)),
                    forceNumber: 1);

                // Example: Passed and Failed give true, Failed and Skipped give false, and Skipped
                // and Skipped give true; with no child steps All is true, so the call returns
                // true.
                return parent_step.SubSteps.Any(a => a.Result == JobResult.Passed) || parent_step.SubSteps.All(a => a.Result == JobResult.Skipped);
            }
        }

        /// <summary>
        /// Stop InstantRecovey
        /// </summary>
        /// <returns>True on success</returns>
        public bool StopIR(bool ignore_wir, bool deleteVM, bool isTest)
        {
            // Undoes StartIR for each VM; ignore_wir skips every WIR machine, and deleteVM is
            // passed on to the appliance stop call.
            using (new BoxLogger("StopIR"))
            {
                var parent_step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.StopIr);

                Common.ParallelExecutions(parent_step,
                    _job.vms.Select(vm => new Task<JobResult>(() => {

                        JobStep child_step = SessionManager.GetInstance().CreateNode(parent_step, JobStepAction.Step, vm.name, JobResult.Initializing);

                        return Common.ControlExecution(child_step, () =>
                            {

                                if (ignore_wir && vm.vm_type == VirtualMachineType.WIR)
                                    return JobResult.Skipped;

                                //ignore wir removal if on production
                                if (vm.vm_type == VirtualMachineType.WIR && !string.IsNullOrEmpty(vm.failover_id) && !isTest)
                                    return JobResult.Skipped;

                                // Script VMs never went through appliance recovery, so on VMware
                                // they are returned to WinPE and on Hyper-V reverted to their
                                // temporary snapshot instead of stopping an IR session; other
                                // server types do nothing and pass.
                                switch (this._job.profile.server.ServerType)
                                {
                                    case ServerType.VMWARE:
                                        if (vm.vm_type == VirtualMachineType.REPLICA_SCRIPT)
                                        {
                                            GetVMware.BackToWinPE(vm.vm_ref, vm.name);
                                        }
                                        else
                                        {
                                            // The VM type is passed as its short numeric value,
                                            // together with a mode string that differs per
                                            // hypervisor: vm_ir here, hv_ir for Hyper-V.
                                            GetUEB.StopIR(vm.instance_id, (short)vm.vm_type, deleteVM, "vm_ir", IRTIMEOUTSEC);
                                        }
                                        break;
                                    case ServerType.HYPERV:
                                        if (vm.vm_type == VirtualMachineType.REPLICA_SCRIPT)
                                        {
                                            GetHyperV.RevertSnapshot(vm.vm_ref);
                                        }
                                        else
                                        {
                                            GetUEB.StopIR(vm.instance_id, (short)vm.vm_type, deleteVM, "hv_ir", IRTIMEOUTSEC);
                                        }
                                        break;
                                }

                                return JobResult.Passed;
                            }
                        );
                    }, TaskCreationOptions.LongRunning)));

                // Unlike StartIR, success is read from the parent step's own result rather than
                // from the child results.
                return parent_step.Result == JobResult.Passed;
            }
        }

        /// <summary>
        /// WIR is in Audit mode and we need to revert to first workable snapshot so we can connect
        /// from a winPE disk to the stopped VMDK. When WIR is stopped VM will boot normally.
        /// </summary>
        public bool WIR_CreateVMSnapshot()
        {

            // Jobs without WIR machines succeed without creating any step.
            if (!_job.vms.Any(w => w.vm_type == VirtualMachineType.WIR))
                return true;

            using (new BoxLogger("CreateVMSnapshot"))
            {

                var parent_step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.WindowRp);

                // Only WIR machines that are not agent_inactive and received a last_rp in StartIR
                // get a task; the others get no child step at all.
                Common.ParallelExecutions(parent_step,
                    _job.vms.Where(w => w.vm_type == VirtualMachineType.WIR && w.vm_state != VirtualMachineState.agent_inactive && w.last_rp.HasValue).Select(vm => new Task<JobResult>(() =>
                    {

                        JobStep child_step = SessionManager.GetInstance().CreateNode(parent_step, JobStepAction.Step, vm.name, JobResult.Initializing);

                        return Common.ControlExecution(child_step, () =>
                            {

                                // Produces backup_date:"<last_rp>",epoch_backup_date:"<Unix
                                // seconds>",vm_status:"<numeric state>", where the date is
                                // formatted with the current culture, and passes it with the
                                // snapshot request.
                                string backup_info = string.Format("backup_date:\"{0}\",epoch_backup_date:\"{1}\",vm_status:\"{2}\"", vm.last_rp.Value, vm.last_rp.Value.ToUnixTime(), (int)vm.vm_state);

                                // Only VMware creates a snapshot; on Hyper-V nothing happens and
                                // the step passes.
                                switch (_job.profile.server.ServerType)
                                {
                                    case ServerType.VMWARE:
                                        GetVMware.CreateVMSnapshot(vm.vm_ref, vm.name, backup_info, (int)vm.max_recovery_point);
                                        break;
                                }

                                return JobResult.Passed;
                            }
                        );
                    }, TaskCreationOptions.LongRunning)));


                return parent_step.Result == JobResult.Passed;
            }
        }

        public bool WIR_RevertToSnapshot()
        {

            // Jobs without WIR machines succeed without creating any step.
            if (!_job.vms.Any(w => w.vm_type == VirtualMachineType.WIR))
                return true;

            using (new BoxLogger("RevertToSnapshot"))
            {

                var parent_step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.WindowRt);

                Common.ParallelExecutions(parent_step,
                    _job.vms.Where(w => w.vm_type == VirtualMachineType.WIR && w.vm_state != VirtualMachineState.agent_inactive).Select(vm => new Task<JobResult>(() =>
                    {

                        JobStep child_step = SessionManager.GetInstance().CreateNode(parent_step, JobStepAction.Step, vm.name, JobResult.Initializing);

                        return Common.ControlExecution(child_step, () =>
                            {
                                // WIR machines with no failover_id are skipped, so only those
                                // holding a recovery point id are reverted and marked as failed
                                // over.
                                if (string.IsNullOrEmpty(vm.failover_id))
                                    return JobResult.Skipped;

                                switch (_job.profile.server.ServerType)
                                {
                                    case ServerType.VMWARE:
                                        // The reference is fetched again through GetVmRef instead
                                        // of using the value stored by StartIR. A temporary
                                        // snapshot is then taken before reverting to the snapshot
                                        // identified by failover_id.
                                        vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);
                                        GetVMware.CreateTempSnapshot(vm.vm_ref, vm.name);

                                        //if it is to be reported as "not failed-over" we dont do anything to wir to revert
                                        if (!string.IsNullOrEmpty(vm.failover_id))
                                            GetVMware.RevertToSnapshot(vm.vm_ref, vm.name, vm.failover_id);

                                        vm.is_failover = true;
                                        break;
                                    case ServerType.HYPERV:
                                        // Hyper-V only sets the flag; no snapshot work is done
                                        // there.
                                        vm.is_failover = true;
                                        break;
                                }

                                return JobResult.Passed;
                            }
                        );
                    }, TaskCreationOptions.LongRunning)));

                return parent_step.Result == JobResult.Passed;
            }
        }

        public bool WIR_BackToWinPE()
        {

            // Jobs without WIR machines succeed without creating any step.
            if (!_job.vms.Any(w => w.vm_type == VirtualMachineType.WIR))
                return true;

            using (new BoxLogger("BackToWinPE"))
            {

                // Records its steps under the same WindowRt action as WIR_RevertToSnapshot.
                var parent_step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.WindowRt);

                Common.ParallelExecutions(parent_step,
                    _job.vms.Where(w => w.vm_type == VirtualMachineType.WIR && w.vm_state != VirtualMachineState.agent_inactive).Select(vm => new Task<JobResult>(() =>
                    {

                        JobStep child_step = SessionManager.GetInstance().CreateNode(parent_step, JobStepAction.Step, vm.name, JobResult.Initializing);

                        return Common.ControlExecution(child_step, () =>
                            {
                                // Same rule as the revert: WIR machines with no failover_id are
                                // skipped.
                                if (string.IsNullOrEmpty(vm.failover_id))
                                    return JobResult.Skipped;

                                // The reference is fetched again for both hypervisors, although
                                // only the VMware case uses it here.
                                vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);

                                switch (_job.profile.server.ServerType)
                                {
                                    case ServerType.VMWARE:
                                        GetVMware.BackToWinPE(vm.vm_ref, vm.name);
                                        break;
                                    case ServerType.HYPERV:
                                        break;
                                }

                                return JobResult.Passed;
                            }
                        );
                    }, TaskCreationOptions.LongRunning)));

                return parent_step.Result == JobResult.Passed;
            }
        }

        /// <summary>
        /// Set backup is certified, from "running nightly test" or similar
        /// </summary>
        /// <returns></returns>
        public bool UpdateBackupCertified()
        {
            // Without a profile, or with compliance disabled, nothing is certified and the call
            // reports success.
            if (_job.profile == null || !_job.profile.is_compliance_enabled)
                return true; //recovery only and compliance jobs

            Logger.Information("Start (UpdateBackupCertified)");

            // Runs one VM at a time rather than through ParallelExecutions, and creates no job
            // step.
            foreach (var vm in _job.vms)
            {
                if (vm.vm_type != VirtualMachineType.REPLICA_SCRIPT)  //only if is not script vm standby
                {
                    Logger.Information(string.Format("  [{0}] SetBackupCertified(backupid={1},vm_state={2})", vm.name, vm.failover_id, vm.vm_state));
                    try
                    {
                        // Sends the VM's failover_id together with its state as an integer; the id
                        // is passed as stored, even when empty.
                        GetUEB.SetBackupCertified(vm.failover_id, (int)vm.vm_state);
                    }
                    catch
                    {
                        // The first failure ends the loop and returns false without logging the
                        // exception, so later VMs stay uncertified and the Stop line is not
                        // written.
                        return false;
                    }
                }
            }

            Logger.Information("Stop (UpdateBackupCertified)");

            return true;
        }
    }
}
