#!/bin/sh
# Stand-in for the patch server: writes DIR/manifest.txt for every file under DIR/files, in the
# format that src/Updater.cs reads, with flag "-" (edit it to "k" for user data), then serves DIR
# on 127.0.0.1:PORT with busybox httpd, which answers Range requests with 206.
set -e
dir=${1:?usage: patch-server.sh DIR [PORT]}
cd "$dir"
find files -type f | sort | while IFS= read -r f; do
    echo "$(sha256sum < "$f" | cut -c1-64) $(stat -c %s "$f") - ${f#files/}"
done > manifest.txt
exec busybox httpd -f -p "127.0.0.1:${2:-8080}" -h .
