// Stand-in for the maker's zenmerio.rdr.domain library, which can't be had: the job models and
// enums that rdrjob and rdrd exchange as JSON, written from their callers.
using System;
using System.Collections.Generic;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;

namespace zenmerio.rdr.domain.models
{
    // Members that share a value are one result under the names different callers use.
    public enum JobResult
    {
        pass, Passed = pass, Success = pass, Complete = pass, OK = pass,
        failed, Error = failed,
        warning, Warning = warning,
        cancelled, Canceled = cancelled,
        running,
        Initializing,
        paused,
        Skipped
    }

    public enum JobStepAction
    {
        [StringValue("Not set")] notSet,
        [StringValue("Job")] None,
        [StringValue("Get job profile")] get_profile,
        [StringValue("Start instant recovery")] StartIr,
        [StringValue("Stop instant recovery")] StopIr,
        [StringValue("Create Windows replica snapshot")] WindowRp,
        [StringValue("Revert Windows replica")] WindowRt,
        [StringValue("Step")] Step,
        [StringValue("Other")] Other,
        [StringValue("Power on VMs")] PowerOnVM,
        [StringValue("Boot order group")] PowerOnGroup,
        [StringValue("Virtual machine")] VirtualMachine,
        [StringValue("Reconfigure IP")] NetworkReconfigure,
        [StringValue("Application test")] AppTest,
        [StringValue("Power off VMs")] PowerOffVM,
        [StringValue("Storage move")] StoragePathLocate,
        [StringValue("Reconfigure resources")] ReconfigureResources,
        [StringValue("Post script")] PostScript,
        [StringValue("Remove VMs")] PowerDownVM,
        [StringValue("Check compliance")] ComplianceClvl
    }

    public enum JobStatus { Empty, Complete = Empty, ActivelyTesting, ActivelyRecovering }

    public enum JobOperationType { test, failover, instant_lab, commit, discard }

    public enum JobType { UEB, SAN }

    public enum ServerType { None, VMware, vmware = VMware, VMWARE = VMware, hyperv, HYPERV = hyperv }

    public enum VirtualMachineType
    {
        VM, Native = VM,
        RHV, Appliance = RHV,
        WIR, AActiveIr = WIR,
        REPLICA, Replica = REPLICA,
        REPLICA_SCRIPT,
        Other
    }

    public enum VirtualMachineState { Inactive, Available, Failed, Unsuccessfull_Backup, agent_inactive }

    public enum Frequency { Minutes, Hours, Days, Weeks, Months }

    public class job
    {
        public int id { get; set; }
        public string name { get; set; }
        public JobType JobType { get; set; }
        public JobStatus status { get; set; }
        public string suffix_name { get; set; }
        public int poweron_timeout { get; set; }
        public string post_script_cmd { get; set; }
        public string post_script_args { get; set; }
        public job_profile profile { get; set; }
        public List<vm> vms { get; set; }

        /// <summary>True when the minutes taken pass the allowed amount of the frequency unit.</summary>
        public bool CalculateExceed(long minutes, Frequency frequency, int amount)
        {
            return TimeSpan.FromMinutes(minutes) > CalculateTimeSpan(DateTime.Now, frequency, amount);
        }

        /// <summary>The window of amount units back from now; a month's length depends on the date.</summary>
        public TimeSpan CalculateTimeSpan(DateTime now, Frequency frequency, int amount)
        {
            switch (frequency)
            {
                case Frequency.Minutes: return TimeSpan.FromMinutes(amount);
                case Frequency.Hours: return TimeSpan.FromHours(amount);
                case Frequency.Days: return TimeSpan.FromDays(amount);
                case Frequency.Weeks: return TimeSpan.FromDays(7 * amount);
                default: return now - now.AddMonths(-amount);
            }
        }
    }

    public class job_ueb : job { }

    public class job_san : job { }

    public class job_profile
    {
        public int server_id { get; set; }
        public ServerDto server { get; set; }
        public int appliance_network { get; set; }
        public string host_ref { get; set; }
        public string resource_pool_ref { get; set; }
        public string datastore_ref { get; set; }
        public string datastore_name { get; set; }
        public string test_network_ref { get; set; }
        public string test_network_name { get; set; }
        public int test_network_vlan { get; set; }
        public string recovery_network_ref { get; set; }
        public string recovery_network_name { get; set; }
        public int recovery_network_vlan { get; set; }
        public bool is_compliance_enabled { get; set; }
        public int rto { get; set; }
        public Frequency rto_frequency { get; set; }
        public int rpo { get; set; }
        public Frequency rpo_frequency { get; set; }
    }

    public class vm
    {
        public int id { get; set; }
        public string name { get; set; }
        public VirtualMachineType vm_type { get; set; }
        public VirtualMachineState vm_state { get; set; }
        public int instance_id { get; set; }
        public string vm_ref { get; set; }
        public string failover_id { get; set; }
        public bool is_failover { get; set; }
        public bool is_poweron { get; set; }
        public int boot_order { get; set; }
        public int delay { get; set; }
        public string guest_os { get; set; }
        public int guest_credential_id { get; set; }
        public int memory_mb { get; set; }
        public int num_cpu { get; set; }
        public string datastore_name { get; set; }
        public string resource_pool_ref { get; set; }
        public string recovery_network_ref { get; set; }
        public string recovery_network_name { get; set; }
        public int max_recovery_point { get; set; }
        public long? last_rt { get; set; }
        public DateTime? last_rp { get; set; }
        public List<vm_ip> vm_ips { get; set; } = new List<vm_ip>();
        public List<vm_test> vm_tests { get; set; } = new List<vm_test>();
    }

    public class vm_ip
    {
        public string name { get; set; }
        public string ip_addr { get; set; }
        public string mask { get; set; }
        public string gateway { get; set; }
        public string dns1 { get; set; }
        public string dns2 { get; set; }
    }

    public class vm_test
    {
        public string name { get; set; }
        public string command { get; set; }
        public int priority { get; set; }
        public int timeout_m { get; set; }
        public List<vm_test_param> vm_test_params { get; set; }
    }

    public class vm_test_param
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class job_session
    {
        public int id { get; set; }
        public int job_id { get; set; }
        public JobOperationType operation { get; set; }
        public ServerType server_type { get; set; }
        public JobResult result { get; set; }
        public DateTime start_time { get; set; }
        public DateTime? end_time { get; set; }
        public string detail { get; set; }
        public string debug_trace { get; set; }
    }
}

namespace zenmerio.rdr.domain.dtos
{
    using zenmerio.rdr.domain.models;

    public class VMDto
    {
        public VMDto(int id, string vm_ref, bool is_failover)
        {
            this.id = id;
            this.vm_ref = vm_ref;
            this.is_failover = is_failover;
        }

        public int id { get; set; }
        public string vm_ref { get; set; }
        public bool is_failover { get; set; }
    }

    public class ServerDto
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public ServerType ServerType { get; set; }
    }
}
