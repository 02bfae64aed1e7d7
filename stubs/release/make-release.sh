#!/usr/bin/env bash
# Stand-in for the vendor's release pipeline (the real one is not part of this project).
# It turns what ./build.sh produced into the two files an update server offers:
#   stubs/release/make-release.sh <version> <sequence> <dest-dir>
# reads
#   out/app-<version>/                      the published app folder
#   out/setup-<version>/MinoLor.Setup.exe   the single-file setup of the same release
# and writes
#   <dest-dir>/MinoLor-<version>-win-x64.zip   release.json + every app file + MinoLor.Setup.exe (zip root, sorted, deflated)
#   <dest-dir>/latest.json                     the manifest naming that zip (size, sha256, unpacked size:
#                                              every member's size, release.json included)
# Contracts: MinoLor.Update/src/MinoLor.Update/LatestManifest.cs (latest.json) and ReleaseManifest.cs (release.json).
# .pdb files are left out. Run ./build.sh <version> <sequence> <url> first with the same version and sequence:
# the updater checks that MinoLor.dll carries them.
set -euo pipefail

if [[ $# -ne 3 ]]; then
    echo "usage: $0 <version> <sequence> <dest-dir>" >&2
    exit 2
fi

version="$1"
sequence="$2"
dest="$3"

# The same version syntax the library accepts (LatestManifest.IsValidVersion, the plain part).
if [[ ! "$version" =~ ^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$ ]]; then
    echo "error: bad version '$version' (expected like 1.2.3 or 1.2.3-beta.1)" >&2
    exit 2
fi
if [[ ! "$sequence" =~ ^[1-9][0-9]*$ ]]; then
    echo "error: bad sequence '$sequence' (expected a whole number >= 1)" >&2
    exit 2
fi

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
app_dir="$root/out/app-$version"
setup_exe="$root/out/setup-$version/MinoLor.Setup.exe"

for required in "$app_dir/MinoLor.exe" "$app_dir/MinoLor.dll" "$setup_exe"; do
    if [[ ! -f "$required" ]]; then
        echo "error: $required is missing; run ./build.sh $version $sequence <update-base-url> first" >&2
        exit 1
    fi
done

mkdir -p "$dest"

python3 - "$version" "$sequence" "$app_dir" "$setup_exe" "$dest" <<'PY'
import hashlib
import json
import os
import sys
import zipfile

version, sequence, app_dir, setup_exe, dest = sys.argv[1], int(sys.argv[2]), *sys.argv[3:]
rid = "win-x64"
archive_name = f"MinoLor-{version}-{rid}.zip"
# Names the release may not carry as files (ReleaseManifest.Parse refuses them).
forbidden = {"release.json", "install-manifest.txt"}


def sha256_of(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


# Every app file (relative, forward slashes) -> its path on disk; then the setup at the root.
sources = {}
for folder, dirs, files in os.walk(app_dir):
    for name in files:
        full = os.path.join(folder, name)
        rel = os.path.relpath(full, app_dir).replace(os.sep, "/")
        if name.lower().endswith(".pdb"):
            continue
        if os.path.islink(full) or not os.path.isfile(full):
            sys.exit(f"error: {rel} is not a regular file")
        if rel.lower() in forbidden:
            sys.exit(f"error: the app folder holds {rel}, which a release may not list")
        sources[rel] = full
if any(rel.lower() == "minolor.setup.exe" for rel in sources):
    sys.exit("error: the app folder already holds a MinoLor.Setup.exe")
sources["MinoLor.Setup.exe"] = setup_exe

# Paths compare case-insensitively on Windows: refuse two that differ only in case.
seen = {}
for rel in sources:
    if rel.upper() in seen:
        sys.exit(f"error: {rel} and {seen[rel.upper()]} differ only in case")
    seen[rel.upper()] = rel

paths = sorted(sources)
files = [{"path": p, "size": os.path.getsize(sources[p]), "sha256": sha256_of(sources[p])} for p in paths]
release = {
    "schemaVersion": 1,
    "product": "MinoLor",
    "version": version,
    "sequence": sequence,
    "rid": rid,
    "files": files,
}
release_bytes = (json.dumps(release, indent=2) + "\n").encode("utf-8")

archive = os.path.join(dest, archive_name)
part = archive + ".part"
# Regular-file entries only (no directory entries), deflated; mode 0644 marks them as plain files.
with zipfile.ZipFile(part, "w", compression=zipfile.ZIP_DEFLATED, compresslevel=9) as zf:
    def add(name, data=None, path=None):
        info = zipfile.ZipInfo(name, date_time=(2020, 1, 1, 0, 0, 0))
        info.compress_type = zipfile.ZIP_DEFLATED
        info.external_attr = 0o100644 << 16
        if data is None:
            with open(path, "rb") as src, zf.open(info, "w", force_zip64=False) as out:
                for block in iter(lambda: src.read(1 << 20), b""):
                    out.write(block)
        else:
            zf.writestr(info, data)

    add("release.json", data=release_bytes)
    for p in paths:
        add(p, path=sources[p])

# The updater's zip-bomb guard: a member of 64 KiB or more may not compress better than 200:1.
with zipfile.ZipFile(part) as zf:
    for info in zf.infolist():
        if info.file_size >= 64 * 1024 and info.file_size > info.compress_size * 200:
            os.remove(part)
            sys.exit(f"error: {info.filename} compresses {info.file_size}/{info.compress_size}, beyond 200:1")
os.replace(part, archive)

latest = {
    "schemaVersion": 1,
    "product": "MinoLor",
    "version": version,
    "sequence": sequence,
    "updaterProtocol": 1,
    "notes": f"MinoLor {version} (stand-in release)",
    "architectures": {
        rid: {
            "archive": archive_name,
            "sha256": sha256_of(archive),
            "size": os.path.getsize(archive),
            # Everything the zip unpacks to, release.json included (UpdateStager counts every member).
            "unpackedSize": sum(f["size"] for f in files) + len(release_bytes),
        }
    },
}
latest_path = os.path.join(dest, "latest.json")
with open(latest_path + ".part", "w", encoding="utf-8") as f:
    f.write(json.dumps(latest, indent=2) + "\n")
os.replace(latest_path + ".part", latest_path)

print(f"  archive     : {archive} ({latest['architectures'][rid]['size']} bytes, {len(files)} files + release.json)")
print(f"  latest.json : {latest_path}")
print(f"  sha256      : {latest['architectures'][rid]['sha256']}")
PY
