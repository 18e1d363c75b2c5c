#!/usr/bin/env bash
# Builds everything, then runs the tests one area at a time, each in a test host of its own: the
# plug-in tests load a plug-in per AppDomain, and Mono keeps a host steadier with fewer of them.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PinPad.slnx
failed=0
# Matching ignores case: IxdaRa also runs the Ixdara tests.
for area in Relauncher StartChain Gateway Libraries DeviceFramework Hal Window UniMag Ingenico RalteRen IxdaRa; do
    echo "== $area"
    dotnet test tests/Tests.csproj --no-build --filter "FullyQualifiedName~Tests.$area." --blame-hang-timeout 5m || failed=1
done
exit $failed
