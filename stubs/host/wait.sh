#!/bin/bash
# Waits until LorroRo answers at https://localhost:$LORRORO_PORT/LorroRo (401 without a client
# certificate), for at most 120 s; exits 1 when it does not.
for i in $(seq 1 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' "https://localhost:${LORRORO_PORT:-8443}/LorroRo/v1/printJobList" || true)
    [ "$code" = 401 ] && exit 0
    sleep 1
done
echo "LorroRo did not start (last answer $code)" >&2; exit 1
