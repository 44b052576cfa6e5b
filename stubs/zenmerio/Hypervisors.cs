// Stand-ins for the maker's vCenter and Hyper-V clients, which command other machines and are not
// rebuilt: lookups answer from the inventory file named by APPLIANCE_DATA; actions check their
// inputs as the hypervisor would and log what they did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zenmerio.rdr.common;
using zenmerio.rdr.ueb.models;

namespace zenmerio.rdr.vmware
{
    /// <summary>A replica-script standby VM: its vCenter moref, its Hyper-V GUID and its recovery point.</summary>
    public class StandbyVm
    {
        public string moref { get; set; }
        public string vmguid { get; set; }
        public DateTime? rp { get; set; }
    }

    public class VimWrapper
    {
        private readonly string _host;

        public VimWrapper(string host, string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                throw new Exception($"vCenter {host}: no credentials");
            _host = host;
        }

        public string GetVmMorefByGuidId(string name, string guid) => Find(Inventory.Load().vms_by_guid, guid, name);

        public string GetVmMorefByInstanceUuid(string name, string uuid) => Find(Inventory.Load().vms_by_instance_uuid, uuid, name);

        public StandbyVm GetLastReplicaScriptVm(string name, int instance_id) => Inventory.Load().Standby(instance_id, $"vCenter {_host}: {name}");

        public void PowerOn(string vm_ref, string name, bool isAppliance, int timeoutSec) => Act(vm_ref, $"PowerOn {name} appliance={isAppliance}");

        public void PowerOff(string vm_ref, string name) => Act(vm_ref, $"PowerOff {name}");

        public void Shutdown(string vm_ref, string name) => Act(vm_ref, $"Shutdown {name}");

        public void Delete(string vm_ref, string name) => Act(vm_ref, $"Delete {name}");

        public void CreateTempSnapshot(string vm_ref, string name) => Act(vm_ref, $"CreateTempSnapshot {name}");

        public void CreateVMSnapshot(string vm_ref, string name, string description, int maxSnapshots) => Act(vm_ref, $"CreateVMSnapshot {name} [{description}] keep {maxSnapshots}");

        public void RevertToSnapshot(string vm_ref, string name, string snapshot) => Act(vm_ref, $"RevertToSnapshot {name} to {snapshot}");

        public void BackToWinPE(string vm_ref, string name) => Act(vm_ref, $"BackToWinPE {name}");

        public void StorageVmotion(string vm_ref, string name, string datastore_ref, string datastore_name) => Act(vm_ref, $"StorageVmotion {name} to {datastore_name} ({datastore_ref})");

        public void RenameVM(string vm_ref, string new_name) => Act(vm_ref, $"RenameVM to {new_name}");

        public void SetVMExtraConfigValue(string vm_ref, string name, string key, string value) => Act(vm_ref, $"SetVMExtraConfigValue {name} {key}='{value}'");

        public void ReconfigureResources(string vm_ref, string name, string network_ref, string network_name, string nic_mac, string nic_label, int memory_mb, int num_cpu)
        {
            if (string.IsNullOrEmpty(network_ref))
                throw new Exception($"vCenter {_host}: no network for {name}");
            Act(vm_ref, $"ReconfigureResources {name} network {network_name} ({network_ref}) nic {nic_mac}/{nic_label} memory {memory_mb} MB cpu {num_cpu}");
        }

        public void RunAppScript(string vm_ref, string name, string user, string password, bool isCustom, int timeoutSec, string script, string args, string path)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                throw new Exception($"vCenter {_host}: guest login to {name} refused");
            if (!isCustom && !File.Exists(Path.Combine(path, script)))
                throw new Exception($"vCenter {_host}: script {Path.Combine(path, script)} not found");
            Act(vm_ref, $"RunAppScript {name} as {user}: {script} {args}");
        }

        private string Find(Dictionary<string, string> vms, string id, string name)
        {
            string moref;
            if (string.IsNullOrEmpty(id) || !vms.TryGetValue(id, out moref))
                throw new Exception($"vCenter {_host}: no VM {name} with id {id}");
            return moref;
        }

        private void Act(string vm_ref, string what) => Inventory.RequireRef(vm_ref, $"vCenter {_host}: {what}");
    }
}

namespace zenmerio.rdr.hyperv
{
    using zenmerio.rdr.vmware;

    public class HVParam
    {
        public HVParam(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HypervWrapper
    {
        private readonly string _host;

        public HypervWrapper(string host) { _host = host; }

        public StandbyVm GetLastReplicaScriptVm(string name, int instance_id) => Inventory.Load().Standby(instance_id, $"Hyper-V {_host}: {name}");

        public void PowerOn(string vm_uuid, int timeoutSec) => Act(vm_uuid, "PowerOn");

        public void PowerOff(string vm_uuid) => Act(vm_uuid, "PowerOff");

        public void CreateTempSnapshot(string vm_uuid) => Act(vm_uuid, "CreateTempSnapshot");

        public void RevertSnapshot(string vm_uuid) => Act(vm_uuid, "RevertSnapshot");

        public void StorageMove(string vm_uuid, string path) => Act(vm_uuid, $"StorageMove to {path}");

        public void RenameVM(string vm_uuid, string new_name) => Act(vm_uuid, $"RenameVM to {new_name}");

        public void ReconfigureNetwork(string vm_uuid, string switch_id, int vlan_id) => Act(vm_uuid, $"ReconfigureNetwork switch {switch_id} vlan {vlan_id}");

        public void ReconfigureCpuMemory(string vm_uuid, int num_cpu, int memory_mb) => Act(vm_uuid, $"ReconfigureCpuMemory cpu {num_cpu} memory {memory_mb} MB");

        public void RunAppScript(string vm_uuid, bool isWindows, bool isCustom, string command, int timeoutSec, List<HVParam> parameters, string script, string applianceIp)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new Exception($"Hyper-V {_host}: empty command for {script}");
            var args = string.Join(" ", parameters.Select(p => $"-{p.Name} '{p.Value}'"));
            Act(vm_uuid, $"RunAppScript {(isWindows ? "powershell" : "sh")} {script} {args} appliance {applianceIp}");
        }

        private void Act(string vm_uuid, string what) => Inventory.RequireRef(vm_uuid, $"Hyper-V {_host}: {what}");
    }
}
