#!/usr/bin/env bash
# The project's test command: installs what is missing, builds, starts the stand-in reporting
# service, runs the tests under Mono (stubs/ first on PATH, for powershell.exe) and stops the
# stand-in again.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! dpkg -s mono-devel ca-certificates-mono openssl >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel ca-certificates-mono openssl
fi
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
dotnet build tests/MeltaRia.Reporter.Tests -nologo
stubs/start-report-server.sh
trap 'kill "$(cat .standin/server.pid)"' EXIT
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
rc=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/MeltaRia.Reporter.Tests/bin/Debug/net48/MeltaRia.Reporter.Tests.dll | tee .standin/tests.log || rc=$?
set -- $(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' .standin/tests.log | tr -c '0-9' ' ') 0 0 0 0
echo "tests: $(($1 - $2 - $3 - $4)) passed, $(($2 + $3)) failed, $4 skipped"
exit $rc
