#!/usr/bin/env bash
# Starts EACapture here: builds it, starts the tuner and server stand-ins (flags are passed on to
# them), points the program at them and runs it under Mono; the stand-ins stop when it exits.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/EACapture.csproj -nologo -v q
dotnet build stubs/StandIns -nologo -v q
mkdir -p stubs/bin
gcc -shared -fPIC -Wl,-soname,libuser32.so -o stubs/bin/libuser32.so stubs/win32.c
mono stubs/StandIns/bin/Debug/net48/StandIns.exe "$@" &
trap "kill $!" EXIT
out=src/bin/Debug/net48
sed -i 's|key="CheckInServerUrl" value="[^"]*"|key="CheckInServerUrl" value="http://127.0.0.1:8080/checkin"|' $out/EACapture.exe.config
export HDHOMERUN_DISCOVER_ADDRESS=127.0.0.1
run=(env LD_PRELOAD=$PWD/stubs/bin/libuser32.so mono $out/EACapture.exe)
if [ -z "${DISPLAY:-}" ]; then
    run=(xvfb-run -a "${run[@]}")
fi
"${run[@]}"
