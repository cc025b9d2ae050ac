#!/bin/bash
# Stands in for the Windows-only signing step of LorroRo's certificate job: makes the instance CA
# "CN=DalroToMobilePrint Instance CA" once (into Mono's machine Root store, where chain building
# finds it, and as CADNName/CAHashString into the deployed Web.config) and a device certificate
# for each email given: $QUANELIX_RUN/certs/<email>.crt and .key. Their usage extension is not marked
# critical as the job marks it: Mono's chain building rejects a critical extended key usage.
set -euo pipefail
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN=${QUANELIX_RUN:-/tmp/quanelix}
cd "$RUN/pki"
if [ ! -f instca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 7305 -subj "/CN=DalroToMobilePrint Instance CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=keyCertSign,cRLSign,digitalSignature" -keyout instca.key -out instca.crt 2>/dev/null
    for f in /usr/share/.mono/certs/Trust/*; do
        openssl x509 -inform DER -in "$f" -noout -subject 2>/dev/null | grep -q "DalroToMobilePrint Instance CA" && rm -f "$f"
    done
    certmgr -add -c -m Root instca.crt >/dev/null
fi
"$STUBS/setting.sh" CADNName "CN=DalroToMobilePrint Instance CA"
"$STUBS/setting.sh" CAHashString "$(openssl x509 -in instca.crt -noout -fingerprint -sha1 | sed 's/.*=//; s/://g')"
printf 'keyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=clientAuth,1.3.6.1.4.1.20697.2.1\n' > device.ext
for email in "$@"; do
    openssl req -newkey rsa:2048 -nodes -subj "/CN=$email" -keyout "$RUN/certs/$email.key" -out "$RUN/certs/$email.csr" 2>/dev/null
    openssl x509 -req -in "$RUN/certs/$email.csr" -CA instca.crt -CAkey instca.key -CAcreateserial -days 365 -extfile device.ext -out "$RUN/certs/$email.crt" 2>/dev/null
done
