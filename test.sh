#!/usr/bin/env bash
# Builds, then runs the tests inside the network namespace mcast, whose loopback carries
# multicast, so that nothing is sent off this machine. Run as root.
set -e
cd "$(dirname "$0")"
dotnet build
ip netns list | grep -qw mcast || ip netns add mcast
ip netns exec mcast ip link set lo up multicast on
ip netns exec mcast ip route replace 224.0.0.0/4 dev lo
ip netns exec mcast dotnet test --no-build
