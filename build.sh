#!/usr/bin/env bash
# Builds a release: the MinoLor app folder, its payload zip, and the single-file setup that embeds it.
#   ./build.sh [version] [sequence] [update-base-url]     (defaults: 1.0.0 1 "")
# Outputs (under out/, which is gitignored):
#   out/app-<version>/            self-contained win-x64 app folder (MinoLor.exe + MinoLor.dll + runtime)
#   out/payload-<version>.zip     that folder's contents, files at the zip root
#   out/setup-<version>/MinoLor.Setup.exe   the single-file setup with the payload embedded
# Note: the app built here is stubs/MinoLor, a stand-in for the real MinoLor PDF app.
set -euo pipefail

version="${1:-1.0.0}"
sequence="${2:-1}"
url="${3:-}"

# The version names output folders that get removed, so keep it to a plain version string.
if [[ ! "$version" =~ ^[0-9A-Za-z][0-9A-Za-z.+-]*$ ]]; then
    echo "error: bad version '$version' (expected like 1.2.3 or 1.2.3-beta.1)" >&2
    exit 2
fi
if [[ ! "$sequence" =~ ^[0-9]+$ ]]; then
    echo "error: bad sequence '$sequence' (expected a whole number)" >&2
    exit 2
fi

root="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
cd "$root"

# MSBuild reads ';' and ',' in -p: values as separators and '%XX' as escapes, so escape them.
msbuild_escape() {
    local v="$1"
    v="${v//%/%25}"
    v="${v//;/%3B}"
    v="${v//,/%2C}"
    printf '%s' "$v"
}

out="$root/out"
app_dir="$out/app-$version"
payload="$out/payload-$version.zip"
setup_dir="$out/setup-$version"

mkdir -p "$out"
rm -rf "$app_dir" "$setup_dir"
rm -f "$payload"

echo "==> Publishing the app (stand-in) $version, sequence $sequence"
dotnet publish stubs/MinoLor/MinoLor.csproj -c Release \
    "-p:Version=$(msbuild_escape "$version")" \
    "-p:MinoLorSequence=$(msbuild_escape "$sequence")" \
    -o "$app_dir"

echo "==> Zipping the app folder into the payload"
# python3's zipfile, deflated ('python3 -m zipfile -c' would store the files uncompressed).
(cd "$app_dir" && python3 - "$payload" <<'PY'
import os
import sys
import zipfile

with zipfile.ZipFile(sys.argv[1], "w", compression=zipfile.ZIP_DEFLATED, compresslevel=9) as zf:
    for folder, dirs, files in os.walk("."):
        dirs.sort()
        for name in sorted(files):
            path = os.path.join(folder, name)
            zf.write(path, os.path.relpath(path, ".").replace(os.sep, "/"))
PY
)

echo "==> Publishing the setup $version, sequence $sequence, update url '${url}'"
dotnet publish MinoLor.Setup/MinoLor.Setup.csproj -c Release \
    "-p:Version=$(msbuild_escape "$version")" \
    "-p:MinoLorSequence=$(msbuild_escape "$sequence")" \
    "-p:MinoLorUpdateUrl=$(msbuild_escape "$url")" \
    "-p:MinoLorPayload=$(msbuild_escape "$payload")" \
    -p:DebugType=none -p:DebugSymbols=false \
    -o "$setup_dir"

setup_exe="$setup_dir/MinoLor.Setup.exe"
if [[ ! -f "$setup_exe" ]]; then
    echo "error: $setup_exe was not produced" >&2
    exit 1
fi

echo
echo "Done."
echo "  app folder : $app_dir"
echo "  payload    : $payload ($(stat -c %s "$payload") bytes)"
echo "  setup      : $setup_exe ($(stat -c %s "$setup_exe") bytes)"
echo "  setup dir  : $(ls -1 "$setup_dir" | tr '\n' ' ')"
