#!/usr/bin/env bash
# Starts the game server stand-in (stubs/AlterenServer) in the background on 127.0.0.1, ports
# 47000 (UDP) and 47080 (HTTP) as the shipped client settings expect, then runs the host
# (stubs/UnityPlayer) with the given arguments, reading its commands from standard input.
# The server stops when the host ends.
#   stubs/start.sh --data /tmp/garrovan [--mobile]
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
config=Debug
dotnet build "$root/stubs/AlterenServer/AlterenServer.csproj" -c $config -v q -nologo -clp:ErrorsOnly >&2
dotnet build "$root/stubs/UnityPlayer/UnityPlayer.csproj" -c $config -v q -nologo -clp:ErrorsOnly >&2

log="$(mktemp -t alteren-server.XXXXXX)"
dotnet "$root/stubs/AlterenServer/bin/$config/net10.0/AlterenServer.dll" --port 47000 --http-port 47080 >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true; wait $server 2>/dev/null || true; rm -f "$log"' EXIT
until grep -q "^listening" "$log"; do
    if ! kill -0 $server 2>/dev/null; then cat "$log" >&2; exit 1; fi
    sleep 0.1
done

dotnet "$root/stubs/UnityPlayer/bin/$config/net10.0/UnityPlayer.dll" "$@"
