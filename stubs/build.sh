#!/usr/bin/env bash
# Builds the launcher (bin/Release/net48) with the kernel32/user32 stand-in beside it, the game
# client stand-in (stubs/out/RF_Online.bin) and the update server's folder (stubs/out/site).
set -e
cd "$(dirname "$0")/.."
dotnet build RFLauncher.csproj -c Release -nologo -v q
gcc -shared -fPIC -O2 -o bin/Release/net48/libwinapi.so stubs/winapi/winapi.c -ldl
mkdir -p stubs/out
python3 stubs/game/make_bin.py stubs/out/RF_Online.bin
python3 stubs/server/generate.py --out stubs/out/site --launcher bin/Release/net48 --bin stubs/out/RF_Online.bin "$@"
