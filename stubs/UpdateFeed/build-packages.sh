#!/usr/bin/env bash
# Builds the two control-only stand-in packages for the update feed stand-in, with dpkg-deb:
# meltevio-linux 1.0.0 amd64 ("the program", to install with dpkg -i) and 1.1.0 amd64 (the update
# the feed offers). They hold no files. Usage: build-packages.sh [FOLDER] (default: packages).
set -euo pipefail
out=${1:-packages}
mkdir -p "$out"
for version in 1.0.0 1.1.0; do
  root=$(mktemp -d)
  mkdir "$root/DEBIAN"
  cat > "$root/DEBIAN/control" <<CONTROL
Package: meltevio-linux
Version: $version
Architecture: amd64
Maintainer: Update feed stand-in <root@localhost>
Description: Stand-in package for the update feed test
CONTROL
  dpkg-deb --root-owner-group --build "$root" "$out/meltevio-linux_${version}_amd64.deb" >/dev/null
  rm -rf "$root"
done
ls "$out"
