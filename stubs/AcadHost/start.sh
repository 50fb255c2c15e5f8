#!/usr/bin/env bash
# Starts the AutoCAD stand-in with the loader, installed beside the plug-in in bin/Podium_AutoCAD, its
# manifestUrl setting pointed at the server stand-in; commands are read from standard input.
set -euo pipefail
cd "$(dirname "$0")/../.."
grep -q " demo.app-qa.tenanthub.example" /etc/hosts || echo "127.0.0.1 demo.app-qa.tenanthub.example" >> /etc/hosts
dotnet build Podium.sln > /dev/null
settings="${XDG_DATA_HOME:-$HOME/.local/share}/Podium/AutoCAD/2025/loader.settings.json"
if [ ! -f "$settings" ]; then
    mkdir -p "$(dirname "$settings")"
    echo '{ "manifestUrl": "http://127.0.0.1/autocad/{autocadVersion}/manifest.json" }' > "$settings"
fi
exec dotnet stubs/AcadHost/bin/Debug/net8.0-windows/AcadHost.dll bin/Podium_AutoCAD/Podium_AutoCAD.Loader.dll
