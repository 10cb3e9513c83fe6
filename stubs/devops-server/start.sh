#!/bin/sh
# Starts the stand-in NuGet v3 feed and Azure DevOps Build API (server.py) on https port 443, as root:
# makes a local CA and a certificate for localhost and dev.azure.com (once, kept in $STATE), trusts the CA
# (update-ca-certificates, and cert-sync for Mono when present) and points dev.azure.com at 127.0.0.1.
# Usage: start.sh <folder of .nupkg files> <builds.json> [token]
set -eu
[ $# -ge 2 ] || { echo "usage: $0 <packages-folder> <builds.json> [token]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
packages=$(cd "$1" && pwd)
builds=$(cd "$(dirname "$2")" && pwd)/$(basename "$2")
STATE=${STATE:-${HOME:-/root}/.cache/switchyard-devops-stand-in}
mkdir -p "$STATE"
cd "$STATE"

if [ ! -f server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Switchyard stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout ca.key -out ca.crt
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr
    printf '%s\n' "subjectAltName=DNS:localhost,DNS:dev.azure.com,IP:127.0.0.1" "basicConstraints=CA:FALSE" \
        "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
        -extfile server.ext -out server.crt
fi

cp ca.crt /usr/local/share/ca-certificates/switchyard-devops-stand-in.crt
update-ca-certificates >/dev/null
if command -v cert-sync >/dev/null 2>&1; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
grep -Eq '^127\.0\.0\.1[[:space:]].*\bdev\.azure\.com\b' /etc/hosts || echo "127.0.0.1 dev.azure.com" >> /etc/hosts

set -- --packages "$packages" --builds "$builds" --cert "$STATE/server.crt" --key "$STATE/server.key" ${3:+--token "$3"}
exec python3 "$here/server.py" "$@"
