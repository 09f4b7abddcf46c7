#!/bin/bash
# Builds everything, lays a virtual serial cable (a socat pty pair), starts the device stand-in on
# one end and the program, with the pty shim, beside the tool stand-in. Connect the tool to the
# printed port; the cable and the device stop when the program exits.
set -e
cd "$(dirname "$0")"
bash build.sh > /dev/null
cable="$(mktemp -d)"
socat pty,raw,echo=0,link="$cable/tool" pty,raw,echo=0,link="$cable/device" &
socatId=$!
trap 'kill $deviceId $socatId 2> /dev/null; rm -rf "$cable"' EXIT
while [ ! -e "$cable/device" ]; do sleep 0.1; done
mono out/NDIRSensorDeviceStandIn.exe "$cable/device" "$PWD/received-firmware.bin" &
deviceId=$!
echo "串口: $cable/tool (9600); 设备收到的固件写入 $PWD/received-firmware.bin"
LD_PRELOAD="$PWD/out/ptyshim.so" mono out/NDIRSensorUpgradeHost.exe
