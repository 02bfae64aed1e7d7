#!/usr/bin/env bash
# Builds the test exe for win-x64 and runs it under Wine; installs Wine and Xvfb when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/lib/wine/wine64 ] || ! command -v xvfb-run >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64 xvfb xauth
fi
dotnet publish tests/MinoLor.Tests -c Release -o out/tests
export WINEDEBUG=-all WINEPREFIX="${WINEPREFIX:-$HOME/.wine-minolor}"
set +e
timeout 600 xvfb-run -a /usr/lib/wine/wine64 out/tests/MinoLor.Tests.exe | tee out/tests.log
code=${PIPESTATUS[0]}
set -e
# xunit's summary as the plain closing line: "N passed, N failed".
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' out/tests.log |
  while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"; done
exit "$code"
