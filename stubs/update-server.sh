#!/usr/bin/env bash
# STAND-IN for the update server, a host these machines lack (not the real server). At start it makes
# a package zip (server/VERSION.txt) and a manifest naming it and its SHA-256, and serves both with
# Python's static file server on this machine. Point the server's UpdaterManifestUri at the manifest it prints.
# Usage: stubs/update-server.sh [version] [port]    e.g. stubs/update-server.sh 20991231.1 5091
set -euo pipefail
version=${1:-20991231.1}
port=${2:-5091}
root=$(mktemp -d)
mkdir -p "$root/package/server"
echo "World Treasure Hunt $version" > "$root/package/server/VERSION.txt"
(cd "$root/package" && python3 -m zipfile -c "$root/$version.zip" server)
sha256=$(sha256sum "$root/$version.zip" | cut -d' ' -f1)
printf '{"Version":"%s","PackageUri":"http://127.0.0.1:%s/%s.zip","Sha256":"%s"}\n' "$version" "$port" "$version" "$sha256" > "$root/manifest.json"
echo "Manifest: http://127.0.0.1:$port/manifest.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
