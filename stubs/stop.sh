#!/bin/bash
# Stops what stubs/start.sh started.
RUN=${QUANELIX_RUN:-/tmp/quanelix}
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null
for p in fastcgi fentelio ldap/slapd; do
    [ -f "$RUN/$p.pid" ] && kill "$(cat "$RUN/$p.pid")" 2>/dev/null
done
pkill -f "fastcgi-mono-server4.exe /applications=/LorroRo" 2>/dev/null
sleep 0.5
exit 0
