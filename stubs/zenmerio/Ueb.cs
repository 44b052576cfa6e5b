// Stand-in for the maker's client of the backup appliance (UEB), which commands other machines and
// is not rebuilt: it answers from the inventory file named by APPLIANCE_DATA, checks each action's
// inputs as the appliance would, logs what it did and returns refs made from its inputs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.ueb.dtos;
using zenmerio.rdr.ueb.models;
using zenmerio.rdr.vmware;

namespace zenmerio.rdr.ueb.dtos
{
    /// <summary>A protected server as the appliance knows it: the same fields as the job's server.</summary>
    public class UEBClient : ServerDto { }

    public class UEBVmwareCredential
    {
        public string address { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class UEBCredential
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    public class UEBNetwork
    {
        public int Id { get; set; }
        public string Ip { get; set; }
    }
}

namespace zenmerio.rdr.ueb.models
{
    public class Backup
    {
        public int backup_id { get; set; }
        public DateTime start_time_string { get; set; }
    }

    public class WirBackup
    {
        public int Id { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
    }

    public class WirClient
    {
        public int id { get; set; }
        public string state { get; set; }
        public Guid vm_guid { get; set; }
        public List<WirBackup> backups { get; set; } = new List<WirBackup>();
    }

    public class RecoveryPoint
    {
        public string snap_id { get; set; }
        public string timestamp { get; set; }
        public int backup_id { get; set; }
    }

    public class Replica
    {
        public int replica_id { get; set; }
        public int instance_id { get; set; }
        public Guid replica_guid { get; set; }
        public string current_state { get; set; }
        public List<RecoveryPoint> recovery_points { get; set; } = new List<RecoveryPoint>();
    }

    public class ActiveVm
    {
        public int id { get; set; }
        public string moref { get; set; }
    }

    public class ActiveIR
    {
        public List<WirClient> wir { get; set; } = new List<WirClient>();
        public List<ActiveVm> vm_ir { get; set; } = new List<ActiveVm>();
        public List<ActiveVm> hv_ir { get; set; } = new List<ActiveVm>();
    }

    /// <summary>The inventory that the appliance and hypervisor stand-ins answer from.</summary>
    public class Inventory
    {
        public Dictionary<int, UEBClient> clients { get; set; } = new Dictionary<int, UEBClient>();
        public Dictionary<int, UEBVmwareCredential> vmware_credentials { get; set; } = new Dictionary<int, UEBVmwareCredential>();
        public Dictionary<int, UEBCredential> guest_credentials { get; set; } = new Dictionary<int, UEBCredential>();
        public List<UEBNetwork> networks { get; set; } = new List<UEBNetwork>();
        public Dictionary<int, List<Backup>> backups { get; set; } = new Dictionary<int, List<Backup>>();
        public List<WirClient> wir_clients { get; set; } = new List<WirClient>();
        public List<Replica> replicas { get; set; } = new List<Replica>();
        public ActiveIR active_ir { get; set; } = new ActiveIR();
        public Dictionary<string, string> vms_by_guid { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> vms_by_instance_uuid { get; set; } = new Dictionary<string, string>();
        public Dictionary<int, StandbyVm> standby_vms { get; set; } = new Dictionary<int, StandbyVm>();

        public static Inventory Load()
        {
            var path = Environment.GetEnvironmentVariable("APPLIANCE_DATA");
            if (string.IsNullOrEmpty(path))
                throw new Exception("APPLIANCE_DATA names no inventory file");
            return JsonConvert.DeserializeObject<Inventory>(File.ReadAllText(path));
        }

        public StandbyVm Standby(int instance_id, string what)
        {
            StandbyVm vm;
            if (!standby_vms.TryGetValue(instance_id, out vm))
                throw new Exception($"{what}: no standby VM for instance {instance_id}");
            return vm;
        }

        public static void RequireRef(string vm_ref, string what)
        {
            if (string.IsNullOrEmpty(vm_ref))
                throw new Exception($"{what}: empty VM reference");
            Logger.Information($"    {what} ({vm_ref})");
        }
    }
}

namespace zenmerio.rdr.ueb
{
    public class UebWrapper
    {
        private readonly Inventory _inventory = Inventory.Load();

        public UebWrapper() { }

        public UebWrapper(string host, int port, string user, string password) { }

        public UEBClient GetClient(int server_id)
        {
            UEBClient client;
            return _inventory.clients.TryGetValue(server_id, out client) ? client : null;
        }

        public UEBVmwareCredential GetVMwareCredentials(int server_id)
        {
            UEBVmwareCredential credential;
            return _inventory.vmware_credentials.TryGetValue(server_id, out credential) ? credential : null;
        }

        public UEBCredential GetUebCredential(int credential_id)
        {
            UEBCredential credential;
            return _inventory.guest_credentials.TryGetValue(credential_id, out credential) ? credential : null;
        }

        public IEnumerable<UEBNetwork> GetUEBNetworks() => _inventory.networks;

        public Backup GetLastVMBackup(int instance_id)
        {
            List<Backup> backups;
            return _inventory.backups.TryGetValue(instance_id, out backups) ? backups.OrderByDescending(b => b.start_time_string).FirstOrDefault() : null;
        }

        public string StartIR_Vim(string uebIp, int instance_id, string backup_id, string host_ref, string name, string datastore, string pool_ref, bool replica, int timeoutSec)
        {
            CheckBackup(uebIp, instance_id, backup_id);
            Logger.Information($"    UEB StartIR_Vim {name} from backup {backup_id} on host {host_ref}, datastore {datastore}, pool {pool_ref}, replica {replica}");
            return $"vm-{instance_id}-{backup_id}";
        }

        public string StartIR_Hv(string uebIp, int instance_id, string backup_id, string server, string name, string datastore, string network, bool replica, int timeoutSec)
        {
            CheckBackup(uebIp, instance_id, backup_id);
            Logger.Information($"    UEB StartIR_Hv {name} from backup {backup_id} on {server}, path {datastore}, network {network}, replica {replica}");
            return new Guid(instance_id, 0, 0, BitConverter.GetBytes(long.Parse(backup_id))).ToString();
        }

        public void StopIR(int instance_id, short vm_type, bool deleteVM, string kind, int timeoutSec)
        {
            if (!_inventory.backups.ContainsKey(instance_id) && GetWir(instance_id) == null && GetReplicaFromInstanceId(instance_id) == null)
                throw new Exception($"StopIR: instance {instance_id} is unknown");
            Logger.Information($"    UEB StopIR {kind} instance {instance_id} type {vm_type} delete {deleteVM}");
        }

        public void CheckWirStatus(int instance_id, string state)
        {
            var wir = GetWir(instance_id);
            if (wir == null)
                throw new Exception($"Instance {instance_id} is not a Windows Replica client");
            if (wir.state != state)
                throw new Exception($"Windows Replica client {instance_id} is {wir.state}, not {state}");
        }

        public IEnumerable<WirBackup> GetLastWIRBackups(int instance_id)
        {
            var backups = GetWir(instance_id)?.backups;
            return backups != null && backups.Any() ? backups : null;
        }

        public string Start_WIR(int instance_id, int timeoutSec)
        {
            CheckWirStatus(instance_id, "idle");
            Logger.Information($"    UEB Start_WIR instance {instance_id} in audit mode");
            return GetWir(instance_id).vm_guid.ToString();
        }

        public Replica GetReplicaFromInstanceId(int instance_id) => _inventory.replicas.FirstOrDefault(r => r.instance_id == instance_id);

        public IEnumerable<Replica> GetReplicas() => _inventory.replicas;

        public RecoveryPoint GetLastReplica(int replica_id)
        {
            return _inventory.replicas.FirstOrDefault(r => r.replica_id == replica_id)?.recovery_points.OrderByDescending(p => long.Parse(p.timestamp)).FirstOrDefault();
        }

        public string StartReplicaAudit(int replica_id, string snap_id, int timeoutSec)
        {
            var replica = _inventory.replicas.FirstOrDefault(r => r.replica_id == replica_id);
            if (replica == null || replica.current_state != "idle")
                throw new Exception($"Replica {replica_id} is unknown or not idle");
            if (!replica.recovery_points.Any(p => p.snap_id == snap_id))
                throw new Exception($"Replica {replica_id} has no recovery point {snap_id}");
            Logger.Information($"    UEB StartReplicaAudit replica {replica_id} at {snap_id}");
            return replica.replica_guid.ToString();
        }

        public void SetBackupCertified(string backup_id, int vm_state)
        {
            if (!_inventory.backups.Values.Any(list => list.Any(b => b.backup_id.ToString() == backup_id))
                && !_inventory.replicas.Any(r => r.recovery_points.Any(p => p.backup_id.ToString() == backup_id)))
                throw new Exception($"SetBackupCertified: backup {backup_id} is unknown");
            Logger.Information($"    UEB SetBackupCertified backup {backup_id} state {vm_state}");
        }

        public ActiveIR GetActiveIR() => _inventory.active_ir;

        private WirClient GetWir(int instance_id) => _inventory.wir_clients.FirstOrDefault(w => w.id == instance_id);

        private void CheckBackup(string uebIp, int instance_id, string backup_id)
        {
            if (!_inventory.networks.Any(n => n.Ip == uebIp))
                throw new Exception($"StartIR: {uebIp} is not an appliance address");
            List<Backup> backups;
            if (!_inventory.backups.TryGetValue(instance_id, out backups) || !backups.Any(b => b.backup_id.ToString() == backup_id))
                throw new Exception($"StartIR: instance {instance_id} has no backup {backup_id}");
        }
    }
}
