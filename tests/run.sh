#!/usr/bin/env bash
# Builds everything, then runs the tests inside a network namespace of their own, so that
# discovery's broadcasts never leave this machine: one veth end holds the test network's
# 10.27.28.1, .2 and .3 and knows 10.27.28.9 as a learnt neighbour; stubs/ comes first on PATH.
# Needs root (ip netns) and mono.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build Lantedor.sln

ns="lantedor-test-$$"
ip netns add "$ns"
trap 'ip netns delete "$ns"' EXIT
ip -n "$ns" link set lo up
ip -n "$ns" link add veth0 type veth peer name veth1
for host in 1 2 3; do
    ip -n "$ns" addr add "10.27.28.$host/24" dev veth0
done
ip -n "$ns" link set veth0 up
ip -n "$ns" link set veth1 up
ip -n "$ns" neigh add 10.27.28.9 lladdr 02:00:00:00:00:09 dev veth0 nud reachable

PATH="$PWD/stubs:$PATH" ip netns exec "$ns" dotnet test Lantedor.sln --no-build "$@"
