#!/usr/bin/env bash
# Builds every project and runs every test (xunit on net48 under Mono).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx -nologo -v q
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
# A zone off UTC (CI runs in UTC), so that local and UTC dates are told apart.
TZ=Europe/Istanbul mono "$runner" tests/bin/Debug/net48/Security.Tests.dll -parallel none "$@" | tee /tmp/xunit-$$.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E 'Total: [0-9]+' /tmp/xunit-$$.log | tail -1)
rm -f /tmp/xunit-$$.log
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit "$status"
