#!/usr/bin/env bash
# Readies this machine for the stand-in release site (server.py): points updates.example at it,
# makes a self-signed certificate for updates.example that Mono trusts (update-ca-certificates
# updates Mono's store through ca-certificates-mono), and builds the stand-in installer into bin/.
# Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
grep -q ' updates\.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
cert=/usr/local/share/ca-certificates/updates.example.crt
if [ ! -f "$cert" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example -addext subjectAltName=DNS:updates.example \
    -keyout /etc/ssl/private/updates.example.key -out "$cert" 2>/dev/null
  update-ca-certificates >/dev/null
fi
mkdir -p "$here/bin"
[ -f "$here/bin/TunaLogViewerSetup.exe" ] || mcs -out:"$here/bin/TunaLogViewerSetup.exe" "$here/Setup.cs"
