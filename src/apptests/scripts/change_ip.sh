#!/bin/sh
# Re-IPs a Linux guest's NIC: change_ip.sh -name 'eth0' -ip A [-mask M] [-gateway G] [-dns1 D] [-dns2 D]
while [ $# -gt 1 ]; do
  case "$1" in
    -name) name=$2 ;;
    -ip) ip=$2 ;;
    -mask) mask=$2 ;;
    -gateway) gateway=$2 ;;
    -dns1) dns1=$2 ;;
    -dns2) dns2=$2 ;;
  esac
  shift 2
done
prefix=0
for octet in $(echo "${mask:-255.255.255.0}" | tr . ' '); do
  while [ "$octet" -gt 0 ]; do prefix=$((prefix + (octet & 1))); octet=$((octet >> 1)); done
done
ip addr flush dev "$name"
ip addr add "$ip/$prefix" dev "$name"
ip link set "$name" up
if [ -n "$gateway" ]; then ip route replace default via "$gateway" dev "$name"; fi
if [ -n "$dns1$dns2" ]; then
  : > /etc/resolv.conf
  for dns in $dns1 $dns2; do echo "nameserver $dns" >> /etc/resolv.conf; done
fi
