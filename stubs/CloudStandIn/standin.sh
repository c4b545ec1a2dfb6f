#!/usr/bin/env bash
# Starts or stops the cloud stand-in (see Program.cs) on 127.0.0.1 over HTTPS.
#   standin.sh start <directory.json> <port> <run folder>   (the certificate is made there once and trusted by Mono)
#   standin.sh stop <run folder>
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
case "$1" in
start)
    seed="$(cd "$(dirname "$2")" && pwd)/$(basename "$2")"; port="$3"; run="$4"
    mkdir -p "$run"
    if curl -sk -o /dev/null "https://127.0.0.1:$port/"; then echo "port $port is already in use" >&2; exit 1; fi
    if [ ! -f "$run/cert.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -keyout "$run/key.pem" -out "$run/cert.pem" -days 365 -subj "/CN=localhost/OU=Meldevia stand-in $(date +%s%N)" \
            -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
        cert-sync --quiet --user "$run/cert.pem" >/dev/null
    fi
    dotnet "$here/bin/Debug/net10.0/CloudStandIn.dll" "$seed" "$port" "$run/cert.pem" "$run/key.pem" > "$run/standin.log" 2>&1 &
    echo $! > "$run/standin.pid"
    for _ in $(seq 1 100); do
        curl -sk -o /dev/null "https://127.0.0.1:$port/" && exit 0
        sleep 0.2
    done
    echo "the cloud stand-in did not start, see $run/standin.log" >&2; exit 1;;
stop)
    if [ -f "$2/standin.pid" ]; then kill "$(cat "$2/standin.pid")" 2>/dev/null || true; rm -f "$2/standin.pid"; fi;;
esac
