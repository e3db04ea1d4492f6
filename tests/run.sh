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
log=$(mktemp)
status=0
xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/xunit.console.exe" "$out/RFLauncher.Tests.dll" -noappdomain -noshadow -parallel none "$@" \
    | tee "$log" || status=$?
unset LD_PRELOAD
# The runner's summary as the plain closing line: "Tests: N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
    awk '{ print "Tests: " ($1 - $2 - $3 - $4) " passed, " ($2 + $3) " failed" }'
rm -f "$log"
exit $status
