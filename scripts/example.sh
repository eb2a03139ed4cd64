#!/usr/bin/env bash
# Starts the servers where needed, builds the example and runs it under Mono.
set -euo pipefail
here="$(cd "$(dirname "$0")/.." && pwd)"
bash "$here/scripts/servers.sh"
dotnet build "$here/example/Example.csproj" -c Release -nologo -v q
mono "$here/example/bin/Release/net48/Example.exe"
