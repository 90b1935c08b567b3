#!/usr/bin/env bash
# Builds the program, registers the virtual serial port stand-in and starts the program from its
# output folder, under xvfb-run where there is no display.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a "$0" "$@"
fi
dotnet build src -nologo -v q
root=$PWD
cd src/bin/Debug/net48
mono vspax_oem_8.exe
config=VirtualSerialForTellDevices.exe.config
grep -q 'key="serverIp"' $config || sed -i 's|</configuration>|  <appSettings>\n    <add key="serverIp" value="127.0.0.1" />\n  </appSettings>\n</configuration>|' $config
FONTCONFIG_FILE="$root/stubs/fonts.conf" mono VirtualSerialForTellDevices.exe
