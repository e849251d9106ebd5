#!/usr/bin/env bash
# Builds every project, starts the IPN Server and its stand-ins (scripts/start.sh, in .run/test, on the
# same ports as the README's start command, which must not be running), runs the tests on Mono, stops them.
set -eu -o pipefail
cd "$(dirname "$0")/.."
dotnet build InfralutionIpnServer.slnx -nologo -v q
export RUN_DIR=.run/test
bash scripts/stop.sh
rm -rf "$RUN_DIR"
trap 'bash scripts/stop.sh' EXIT
# the tests' custom key generator is loaded by the server from its bin folder, as a user's would be
cp tests/bin/Debug/net48/Tests.dll IpnServer/src/IpnServer/bin/
bash scripts/start.sh
status=0
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow | tee .run-tests.log || status=$?
summary=$(grep -E "Tests +Total:" .run-tests.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
rm -f .run-tests.log
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
