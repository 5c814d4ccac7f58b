# Sourced by run.sh and test.sh: the namespace "aldavex" (loopback only, so the program's UDP
# broadcast never leaves this machine), the USB preload, and the stand-ins first on PATH.
set -e
cd "$(dirname "${BASH_SOURCE[0]}")/.."
ROOT=$PWD NS=aldavex
mkdir -p .run
if ! ip netns list | grep -qw $NS; then
 ip netns add $NS; ip -n $NS link set lo up; ip -n $NS route add default dev lo
fi
gcc -shared -fPIC -O2 -o .run/ttyfix.so stubs/ttyfix.c -ldl
export PATH="$ROOT/stubs/bin:$PATH" LD_PRELOAD="$ROOT/.run/ttyfix.so" MONO_IOMAP=all
in_ns(){ ip netns exec $NS "$@"; }
