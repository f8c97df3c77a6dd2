#!/usr/bin/env bash
# Readies this machine for a run against the stand-in support server (stubs/server) and starts it
# in the foreground: its console (stdin/stdout, JSON lines) plays the technician. As root: the
# hosts entry for both server names, the stand-in's two CA certificates in a Mono certificate store
# of its own (XDG_CONFIG_HOME=stubs/server/state/config for every LanleNia run), port 443.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=$here/server/state
grep -q "devices.manager.example" /etc/hosts || echo "127.0.0.1 manager.example devices.manager.example" >> /etc/hosts
dotnet build -v q -nologo "$here/server" >&2
server=$here/server/bin/Debug/net10.0/server.dll
dotnet "$server" "$state" --init
for authority in public-ca device-ca; do XDG_CONFIG_HOME=$state/config cert-sync --quiet --user "$state/$authority.pem" >&2; done
exec dotnet "$server" "$state"
