#!/usr/bin/env bash
# Builds the launcher, its stand-ins and the tests, then runs the tests under Mono and Xvfb with the
# kernel32/user32 stand-in loaded as the start command loads it.
set -e
cd "$(dirname "$0")/.."
bash stubs/build.sh
dotnet build tests/RFLauncher.Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
cp bin/Release/net48/libwinapi.so "$out/"
export LD_PRELOAD="$PWD/$out/libwinapi.so" MONO_REGISTRY_PATH="$PWD/stubs/registry"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/xunit.console.exe" "$out/RFLauncher.Tests.dll" -noappdomain -noshadow -parallel none "$@"
