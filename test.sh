#!/bin/bash
# Builds everything into out/ and runs all tests under Xvfb, with the pty shim for the serial port.
set -e
cd "$(dirname "$0")"
bash build.sh
packages="$(dotnet nuget locals global-packages --list | sed -n 's/^global-packages: //p')"
runner="${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a env LD_PRELOAD="$PWD/out/ptyshim.so" mono "$runner" out/NDIRSensorUpgradeHost.Tests.dll -noshadow -parallel none
