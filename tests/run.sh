#!/usr/bin/env bash
# Builds the program and its tests and runs every test that can run here. The discovery test
# broadcasts to every subnet, so it runs alone inside a private network namespace made here, where
# the only network is a veth pair with no one on the far end.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SimpleSignman.Tests.csproj
dotnet test SimpleSignman.Tests.csproj --no-build --filter "Category!=Netns"
ns="signman-test-$$"
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip link add veth0 type veth peer name veth1
ip netns exec "$ns" ip addr add 10.77.0.1/24 dev veth0
ip netns exec "$ns" ip link set veth0 up
ip netns exec "$ns" ip link set veth1 up
ip netns exec "$ns" dotnet test SimpleSignman.Tests.csproj --no-build --filter "Category=Netns"
