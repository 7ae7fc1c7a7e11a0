#!/usr/bin/env bash
# Starts the stand-in support server (not the real one) on https://localhost:8443/remote/.
# Extra arguments are passed to it, e.g. --AccountsFile /tmp/accounts.json
set -e
cd "$(dirname "$0")"
if [ ! -f certs/localhost.pem ]; then
  mkdir -p certs
  # A subject of its own, so that Mono finds this certificate and not one made before it.
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost/O=Remote Plus stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost" -keyout certs/localhost.key -out certs/localhost.pem 2>/dev/null
fi
# Mono checks server certificates against its own store.
if command -v cert-sync >/dev/null; then cert-sync --user --quiet certs/localhost.pem >/dev/null 2>&1 || true; fi
dotnet build -nologo -v q -o bin/out >/dev/null
exec dotnet bin/out/RemotePlusStubServer.dll "$@"
