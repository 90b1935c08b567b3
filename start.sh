#!/usr/bin/env bash
# Builds the program and the Tell server stand-in, registers the virtual serial port stand-in
# once, starts the server stand-in on 127.0.0.1 (clients on 2020, device end on 2021, device ID
# 12345678) and then the program from its output folder, under xvfb-run where there is no display.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a "$0" "$@"
fi
dotnet build src -nologo -v q
dotnet build stubs/TellServer -nologo -v q
root=$PWD
cd src/bin/Debug/net48
mono vspax_oem_8.exe
config=VirtualSerialForTellDevices.exe.config
grep -q 'key="serverIp"' $config || sed -i 's|</configuration>|  <appSettings>\n    <add key="serverIp" value="127.0.0.1" />\n  </appSettings>\n</configuration>|' $config
# The server reads this terminal: Enter ends every session.
mono "$root/stubs/TellServer/bin/Debug/net48/TellServer.exe" 2020 2021 12345678 <&0 &
server=$!
trap 'kill $server' EXIT
FONTCONFIG_FILE="$root/stubs/fonts.conf" mono VirtualSerialForTellDevices.exe
