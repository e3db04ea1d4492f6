#!/usr/bin/env bash
# Starts the launcher from a game folder under Mono, with the stand-ins running: builds everything,
# serves stubs/out/site on 127.0.0.1:PORT, copies the launcher into GAME_DIR (without the native WebView2
# loader, which the launcher fetches from the stand-in server), points its settings at this
# machine and runs it, under Xvfb when there is no display.
# Usage: stubs/start.sh GAME_DIR [PORT [--version V]]   (--version: the launcher version served)
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
game=$(cd "$1" && pwd)
port=${2:-8080}
shift $(($# < 2 ? $# : 2))
bash "$root/stubs/build.sh" "$@"
(cd "$root/bin/Release/net48" && cp RFLauncher.exe RFLauncher.exe.config libwinapi.so *.dll "$game/")
sed -i -e "s#https://www.gamesite.example/#http://127.0.0.1:$port/#" -e "s#https://updates.example/#http://127.0.0.1:$port/#" \
    -e "s#203\.0\.113\.[0-9]*#127.0.0.1#" "$game/RFLauncher.exe.config"
python3 "$root/stubs/server/server.py" --root "$root/stubs/out/site" --port "$port" &
server=$!
trap 'kill $server' EXIT
cd "$game"
export LD_PRELOAD="$game/libwinapi.so" MONO_REGISTRY_PATH="$root/stubs/registry"
if [ -n "$DISPLAY" ]; then mono RFLauncher.exe; else xvfb-run -a -s "-screen 0 1280x800x24" mono RFLauncher.exe; fi
