#!/bin/bash
# Builds the tests, then runs them inside a network namespace made here (../shared/JOBS.md's rule): lzt-a,
# with 10.77.0.2/24, joined by a veth pair to lzt-b, with 10.77.0.1/24, where a second server of the system
# serves stubs/xampp/htdocs on ports 80 and 8080. HOME is a temporary folder; both are removed at the end.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$raiz/tests" -v q -nologo
casa=$(mktemp -d)
trap 'kill $servidores 2>/dev/null; ip netns del lzt-a; ip netns del lzt-b; rm -rf "$casa"' EXIT
ip netns add lzt-a; ip netns add lzt-b
ip link add lzt0 netns lzt-a type veth peer name lzt1 netns lzt-b
ip -n lzt-a addr add 10.77.0.2/24 dev lzt0; ip -n lzt-b addr add 10.77.0.1/24 dev lzt1
for ns in lzt-a lzt-b; do ip -n $ns link set lo up; done
ip -n lzt-a link set lzt0 up; ip -n lzt-b link set lzt1 up
for porta in 80 8080; do ip netns exec lzt-b php -S 0.0.0.0:$porta -t "$raiz/stubs/xampp/htdocs" >/dev/null 2>&1 & servidores="$servidores $!"; done
ip netns exec lzt-a env HOME="$casa" MONO_IOMAP=all PATH="$raiz/stubs/bin:$PATH" xvfb-run -a dotnet test "$raiz/tests" --no-build
