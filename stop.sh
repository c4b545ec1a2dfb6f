#!/usr/bin/env bash
# Stops what ./start.sh started, by the process ids it recorded.
cd "$(dirname "$0")"
run="$(pwd)/.run/site"
for pidfile in "$run/nginx.pid" "$run/fastcgi.pid"; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null; rm -f "$pidfile"
done
stubs/CloudStandIn/standin.sh stop "$run"
echo "Meldevia stopped"
