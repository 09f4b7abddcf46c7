#!/bin/bash
# Builds the launcher, the stand-ins in stubs/ and the tests into out/.
set -e
cd "$(dirname "$0")"
dotnet build tests/NDIRSensorUpgradeHost.Tests.csproj -c Release -o out
gcc -shared -fPIC -O2 -o out/ptyshim.so stubs/ptyshim.c -ldl
