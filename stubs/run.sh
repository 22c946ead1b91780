#!/usr/bin/env bash
# Starts the stand-in for the loyalty service that SelnorenClient calls (not part of the library):
# makes a self-signed certificate for localhost when missing, adds it to Mono's trust store, then
# serves https://localhost:${LOYALTY_STUB_PORT:-5443} in the foreground.
set -euo pipefail
cd "$(dirname "$0")"
# The organisation is new for each certificate: Mono's BTLS store names a file by the subject's
# hash, so a certificate of another checkout with the same subject would clash with this one.
if [ ! -f cert.pem ] || [ ! -f key.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout key.pem -out cert.pem \
    -subj "/O=loyalty stand-in $(date +%s%N)/CN=localhost" -addext "subjectAltName=DNS:localhost" 2>/dev/null
fi
cert-sync --user cert.pem >/dev/null
exec python3 loyalty_service.py
