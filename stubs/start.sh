#!/bin/bash
# Builds the upgrader and its stand-ins, serves the stand-in program on 127.0.0.1:8800 and runs the upgrader against it.
set -e
cd "$(dirname "$0")/.."
dotnet build
mkdir -p stubs/files/iCUBE/System
cp -p stubs/iCUBE/bin/Debug/net48/Zalvinor.China.iCUBE.exe stubs/files/iCUBE/System/Zalvinor.China.iCUBE.exe
cp stubs/iCUBE/bin/Debug/net48/Zalvinor.China.iCUBE.exe src/bin/Debug/net48/NeoiCube.exe
dotnet stubs/UpgradeServer/bin/Debug/net10.0/UpgradeServer.dll stubs/files --urls http://127.0.0.1:8800 --Logging:LogLevel:Default=Warning &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/8800) 2>/dev/null; do sleep 0.5; done
CERTIFY_SERVER_INFO=127.0.0.1:8800 MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out mono src/bin/Debug/net48/Zalvinor.China.iCUBE.Upgrade.exe
