# Re-IPs a Windows guest's NIC: change_ip.ps1 -name 'Ethernet0' -ip A [-mask M] [-gateway G] [-dns1 D] [-dns2 D]
param([string]$name, [string]$ip, [string]$mask = "255.255.255.0", [string]$gateway, [string]$dns1, [string]$dns2)
if ($gateway) { netsh interface ip set address name="$name" static $ip $mask $gateway }
else { netsh interface ip set address name="$name" static $ip $mask }
if ($dns1) { netsh interface ip set dns name="$name" static $dns1 }
if ($dns2) { netsh interface ip add dns name="$name" $dns2 index=2 }
