/*
 * Builds the fixture data as anonymous objects, serializes them with Json.NET and writes two files
 * into a per-run temp folder: jobs.json, passed to rdrd, and appliance.json, whose path rdrjob
 * gets through APPLIANCE_DATA. Job ids pick the scenario, and VM ids and names derive from the job
 * id, so tests can name a VM without reading the file. The inventory ties to the jobs by server,
 * instance and credential ids. Its timestamps are taken from the current time when Write runs, so
 * backups and recovery points start the run at a fixed age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace rdrjob.Tests
{
    /// <summary>The jobs that rdrd serves to the tests and the inventory that the appliance answers from.</summary>
    internal static class TestData
    {
        /// <summary>
        /// A new GUID per run keeps separate runs from sharing files; format N has no hyphens.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rdrjob-tests-" + Guid.NewGuid().ToString("N"));
        public static string InventoryFile => Path.Combine(Folder, "appliance.json");

        // Instances: 1 native VM, 2 RHV appliance, 3 Windows replica client, 4 VM replica,
        // 5 replica-script standby VM, 6 a VM that was never backed up.
        const string WirGuid = "00000000-0000-0000-0000-000000000003", ReplicaGuid = "00000000-0000-0000-0000-000000000004";

        /// <summary>
        /// The name is the lowercased type plus the id, e.g. REPLICA_SCRIPT with id 1015 gives
        /// replica_script1015; only WIR VMs get a Windows guest OS, and a missing ips becomes an
        /// empty array, not null.
        /// </summary>
        static object Vm(int id, string type, int instance, int bootOrder = 1, object[] ips = null, int credential = 1, int delay = 0, string failover = null) => new
        {
            id, name = $"{type.ToLower()}{id}", vm_type = type, instance_id = instance, boot_order = bootOrder, is_poweron = true, delay,
            guest_os = type == "WIR" ? "Windows Server 2019" : "Debian Linux", guest_credential_id = credential,
            memory_mb = 2048, num_cpu = 2, max_recovery_point = 2, vm_ips = ips ?? new object[0], failover_id = failover
        };

        /// <summary>
        /// The single NIC for VMs the tests expect to be re-addressed; tests find its step by the
        /// name eth0.
        /// </summary>
        static readonly object[] Nic = { new { name = "eth0", ip_addr = "192.0.2.10", mask = "255.255.255.0", gateway = "192.0.2.1" } };

        /// <summary>
        /// One VM per kind on instances 1 to 5, ids job*10+1 to job*10+5 (1011 to 1015 for job
        /// 101); only the first gets ips, and boot orders run 1, 1, 2, 2, 3.
        /// </summary>
        static object[] AllKinds(int id, object[] ips) => new[]
        {
            Vm(id * 10 + 1, "VM", 1, 1, ips), Vm(id * 10 + 2, "RHV", 2), Vm(id * 10 + 3, "WIR", 3, 2),
            Vm(id * 10 + 4, "REPLICA", 4, 2), Vm(id * 10 + 5, "REPLICA_SCRIPT", 5, 3)
        };

        /// <summary>
        /// Every job shares one profile with compliance on, RTO 1 hour and RPO 1 day; status and
        /// type default to Empty and UEB.
        /// </summary>
        static object Job(int id, int server, object[] vms, string status = "Empty", string type = "UEB") => new
        {
            id, name = "job" + id, JobType = type, status, suffix_name = "_t", poweron_timeout = 5,
            post_script_cmd = "/bin/true", post_script_args = "-from tests",
            profile = new
            {
                server_id = server, appliance_network = 1, host_ref = "host-1", datastore_ref = "datastore-1", datastore_name = "ds1",
                test_network_ref = "net-test", test_network_name = "test", recovery_network_ref = "net-prod", recovery_network_name = "prod",
                is_compliance_enabled = true, rto = 1, rto_frequency = "Hours", rpo = 1, rpo_frequency = "Days"
            },
            vms
        };

        /// <summary>
        /// Jobs 104 to 106 keep the first four kinds and drop REPLICA_SCRIPT; 109 serializes vms as
        /// null; neither 99 nor 112 is defined here.
        /// </summary>
        static object[] Jobs() => new[]
        {
            Job(101, 10, AllKinds(101, Nic)),
            Job(102, 20, AllKinds(102, Nic)),
            Job(103, 10, new object[0], type: "SAN"),
            Job(104, 10, AllKinds(104, null).Take(4).ToArray()),
            Job(105, 20, AllKinds(105, null).Take(4).ToArray()),
            Job(106, 10, AllKinds(106, null).Take(4).ToArray()),
            Job(107, 10, new[] { Vm(1071, "VM", 1, ips: Nic, delay: 1), Vm(1072, "VM", 1) }),
            Job(108, 10, new[] { Vm(1081, "VM", 1, ips: Nic, delay: 1) }),
            Job(109, 10, null),
            Job(110, 10, new[] { Vm(1101, "VM", 1) }, "ActivelyRecovering"),
            Job(111, 10, new[] { Vm(1111, "VM", 6), Vm(1112, "VM", 1, ips: Nic, credential: 0) }),
            Job(113, 10, new[] { Vm(1131, "VM", 1) }),
            Job(114, 10, new[] { Vm(1144, "REPLICA", 4, failover: "401") }),
        };

        static object Inventory()
        {
            var now = DateTime.Now;
            // Instances 1 and 2 each get two backups, ids instance*100+1 and +2, aged three days
            // and two hours, e.g. 201 and 202 for instance 2.
            Func<int, object[]> backups = instance => new object[]
            {
                new { backup_id = instance * 100 + 1, start_time_string = now.AddDays(-3) },
                new { backup_id = instance * 100 + 2, start_time_string = now.AddHours(-2) }
            };
            var wirBackup = now.AddHours(-3);
            // Seconds since the Unix epoch, counted from local time as is, four hours back and
            // stored as a string.
            var replicaPoint = (long)(now.AddHours(-4) - new DateTime(1970, 1, 1)).TotalSeconds;
            // Clients are keyed by the server ids the jobs use, 10 and 20; only server 10 has host
            // credentials and only guest credential 1 exists, with passwords Base64-encoded; the
            // WIR backup keeps date and time as separate strings.
            return new
            {
                clients = new Dictionary<int, object>
                {
                    [10] = new { Name = "vcenter", Ip = "vcenter.test", ServerType = "VMware" },
                    [20] = new { Name = "hyperv", Ip = "hyperv.test", ServerType = "hyperv" }
                },
                vmware_credentials = new Dictionary<int, object> { [10] = new { address = "vcenter.test", username = "admin", password = Base64("vc-secret") } },
                guest_credentials = new Dictionary<int, object> { [1] = new { username = "root", password = Base64("guest-secret") } },
                networks = new[] { new { Id = 1, Ip = "127.0.0.1" } },
                backups = new Dictionary<int, object> { [1] = backups(1), [2] = backups(2) },
                wir_clients = new[] { new { id = 3, state = "idle", vm_guid = WirGuid, backups = new[] { new { Id = 9, Date = wirBackup.ToString("MM/dd/yyyy"), Time = wirBackup.ToString("HH:mm:ss") } } } },
                replicas = new[] { new { replica_id = 40, instance_id = 4, replica_guid = ReplicaGuid, current_state = "idle", recovery_points = new[] { new { snap_id = "snap-4", timestamp = replicaPoint.ToString(), backup_id = 401 } } } },
                active_ir = new { wir = new[] { new { id = 3, vm_guid = WirGuid } } },
                vms_by_guid = new Dictionary<string, string> { [WirGuid] = "vm-wir" },
                vms_by_instance_uuid = new Dictionary<string, string> { [ReplicaGuid] = "vm-replica" },
                standby_vms = new Dictionary<int, object> { [5] = new { moref = "vm-standby", vmguid = "00000000-0000-0000-0000-000000000005", rp = now.AddHours(-1) } }
            };
        }

        static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>Writes both files and returns the jobs file's path.</summary>
        public static string Write()
        {
            // Everything is rebuilt on each call, with timestamps from that moment; Rdrd.Start
            // calls it once per run.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(InventoryFile, JsonConvert.SerializeObject(Inventory()));
            var jobs = Path.Combine(Folder, "jobs.json");
            File.WriteAllText(jobs, JsonConvert.SerializeObject(Jobs()));
            return jobs;
        }
    }
}
