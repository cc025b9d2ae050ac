#!/bin/bash
# Starts the FENTELIO stand-in on https://127.0.0.1:443 (api.*.example in /etc/hosts) in the
# background; its log is $QUANELIX_RUN/logs/fentelio.log.
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN=${QUANELIX_RUN:-/tmp/quanelix}
nohup dotnet "$STUBS/fentelio/bin/Debug/net10.0/Fentelio.dll" serve "$RUN/fentelio" "$RUN/pki/server.crt" "$RUN/pki/server.key" https://127.0.0.1:443 >> "$RUN/logs/fentelio.log" 2>&1 &
echo $! > "$RUN/fentelio.pid"
for i in $(seq 1 30); do
    curl -s -o /dev/null https://api.vendor.example/fentelio/v1/validate && exit 0
    sleep 0.5
done
echo "FENTELIO stand-in did not start" >&2; exit 1
