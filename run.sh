#!/usr/bin/env bash
# Builds the launcher and its stand-ins, starts the stand-in server with the game client stand-in
# published, trusts the server's certificate for Mono, then runs every test (./run.sh test) or the
# launcher in this terminal (./run.sh start), and stops the server after.
# Another release: FOLDER=path VERSION=1.1.0 RELEASE=2 ./run.sh start
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/RangerClient -nologo -v q
dotnet build stubs/NomadServer -nologo -v q
certificate=$(mktemp --suffix=.pem)
dotnet stubs/NomadServer/bin/Debug/net10.0/NomadServer.dll "${FOLDER:-stubs/RangerClient/bin/Debug/net48}" "${VERSION:-1.0.0}" "${RELEASE:-1}" "$certificate" &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$certificate"' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/localhost/8443) 2>/dev/null && break; sleep 0.3; done
cert-sync --quiet --user "$certificate"
case "${1:-}" in
  test) dotnet test tests -nologo ;;
  start) dotnet build examples/LauncherHost -nologo -v q && mono examples/LauncherHost/bin/Debug/net48/LauncherHost.exe ;;
  *) echo "usage: ./run.sh test|start" >&2; exit 2 ;;
esac
