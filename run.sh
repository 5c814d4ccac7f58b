#!/usr/bin/env bash
# Starts the program here: the stand-ins (update server, a board with its USB bridge on
# /dev/ttyUSB0 and its access point at 127.0.0.2) inside the namespace, then the program under
# Mono and Xvfb. Arguments go to the program ("--self-test"). DISPLAY=:N uses that X server.
. "$(dirname "$0")/stubs/here.sh"
dotnet build AldaVex.csproj -c Release -o .run/bin -nologo -v q
sed -i 's#value="https\?://[^"]*manifest.json"#value="http://127.0.0.1:8431/manifest.json"#' .run/bin/AldaVex.exe.config
export XDG_DATA_HOME=$ROOT/.run/data NETSH_STATE=$ROOT/.run/data/netsh.json
mkdir -p .run/data/ZALSARO/PulsadorX4
[ -f .run/data/ZALSARO/PulsadorX4/conexion.json ] || echo '{"apHost":"127.0.0.2"}' >.run/data/ZALSARO/PulsadorX4/conexion.json
[ -f "$NETSH_STATE" ] || echo '{"profiles":{"Taller":{"ssid":"Taller","key":"clave-taller"}},"current":"Taller"}' >"$NETSH_STATE"
ip netns exec $NS python3 -m http.server 8431 --bind 127.0.0.1 --directory stubs/updates 2>/dev/null & web=$!
ip netns exec $NS python3 stubs/board.py --ap 127.0.0.2 --lan 127.0.0.3 --usb 0 & board=$!
trap 'kill $web $board 2>/dev/null' EXIT INT TERM
in_ns bash -c 'until (exec 3<>/dev/tcp/127.0.0.2/80 && exec 4<>/dev/tcp/127.0.0.1/8431) 2>/dev/null; do sleep .2; done'
if [ -n "$DISPLAY" ]; then in_ns mono .run/bin/AldaVex.exe "$@"; else in_ns xvfb-run -a -s "-screen 0 1280x1024x24" mono .run/bin/AldaVex.exe "$@"; fi
