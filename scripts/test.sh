#!/usr/bin/env bash
# Starts the servers where needed, builds the library and its tests, and runs the tests under Mono,
# one at a time (the library keeps static state).
set -euo pipefail
here="$(cd "$(dirname "$0")/.." && pwd)"
bash "$here/scripts/servers.sh"
dotnet build "$here/tests/BackEnd.Tests.csproj" -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
mono --debug "$runner" "$here/tests/bin/Release/net48/BackEnd.ModelTests.dll" -parallel none -noshadow "$@" | tee /tmp/backend-xunit.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/backend-xunit.log | tail -1)
if [ -n "$summary" ]; then
  read -r total errors failed skipped <<<"$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
  echo "tests: $((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
fi
exit "$status"
