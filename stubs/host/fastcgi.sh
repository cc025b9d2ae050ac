#!/bin/bash
# Runs LorroRo in fastcgi-mono-server4 and, as IIS does, restarts it when it stops or the deployed Web.config
# changes (Mono 6.8 does not restart an application after it saves its own Web.config). Mono's
# Configuration.Save() also writes a <pages> and a <roleManager> entry that fail the next start:
# they are dropped before the restart.
RUN=$1
APP=$RUN/www/LorroRo
export TMPDIR=$RUN/tmp
trap 'kill $pid 2>/dev/null; exit 0' TERM INT
while true; do
    fastcgi-mono-server4 /applications=/LorroRo:"$APP" /socket=tcp:127.0.0.1:"$2" &
    pid=$!
    stamp=$(md5sum < "$APP/Web.config")
    while kill -0 $pid 2>/dev/null && [ "$(md5sum < "$APP/Web.config")" = "$stamp" ]; do
        sleep 0.5
    done
    echo "$(date '+%F %T') LorroRo stopped or Web.config changed: restarting it"
    sleep 1
    kill $pid 2>/dev/null; wait $pid
    perl -0pi -e 's#<pages>\s*<namespaces>\s*<add namespace="" />\s*</namespaces>\s*</pages>##; s#<roleManager>\s*<providers>\s*<add type="[^"]*" />\s*</providers>\s*</roleManager>##' "$APP/Web.config"
done
