#!/usr/bin/env bash
# Builds everything, then runs the tests one area at a time, each in a test host of its own: the
# plug-in tests load a plug-in per AppDomain, and Mono keeps a host steadier with fewer of them.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PinPad.slnx
failed=0
log=$(mktemp)
# Matching ignores case: IxdaRa also runs the Ixdara tests.
for area in Relauncher StartChain Gateway Libraries DeviceFramework Hal Window UniMag Ingenico RalteRen IxdaRa; do
    echo "== $area"
    dotnet test tests/Tests.csproj --no-build --filter "FullyQualifiedName~Tests.$area." --blame-hang-timeout 5m | tee -a "$log" || failed=1
done
count() { grep -o "$1: *[0-9]*" "$log" | awk '{ s += $2 } END { print s + 0 }'; }
echo "$(count Passed) passed, $(count Failed) failed"
exit $failed
