#!/bin/bash
# Stands in for a finished registration of this server on Windows: the FENTELIO stand-in's CA issues
# this server a client certificate, which goes into LocalMachine\My with its key. Registration step 1
# removes it again, as it removes every earlier client certificate. A running LorroRo is restarted, as
# IIS restarts it when step 2 saves Web.config, so that it opens the store and FENTELIO anew.
set -euo pipefail
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN=${QUANELIX_RUN:-/tmp/quanelix}
FENTELIO="dotnet $STUBS/fentelio/bin/Debug/net10.0/Fentelio.dll"
S=$RUN/certs/server
mkdir -p "$S"
# Mono's store now and then reads such a certificate back without its key: then it is made anew.
for attempt in 1 2 3 4 5; do
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=admin@dalroto.example" -keyout "$S/client.key" -out "$S/self.crt" 2>/dev/null
    $FENTELIO issue "$RUN/fentelio" "$S/self.crt" "$S/client.crt"
    openssl pkcs12 -export -legacy -passout pass:quanelix -in "$S/client.crt" -inkey "$S/client.key" -out "$S/client.pfx"
    for f in /usr/share/.mono/certs/My/*; do
        [ -f "$f" ] && openssl x509 -inform DER -in "$f" -noout -issuer 2>/dev/null | grep -q "DalroTo Notification Service CA" && rm -f "$f"
    done
    certmgr -add -c -m -p quanelix My "$S/client.pfx" >/dev/null
    csharp -e 'var s = new System.Security.Cryptography.X509Certificates.X509Store("My", System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine); s.Open(0); foreach (var c in s.Certificates) if (c.Issuer.Contains("DalroTo Notification Service CA") && c.HasPrivateKey) print("KEY");' 2>/dev/null | grep -q KEY && break
    [ $attempt = 5 ] && { echo "the server's client certificate could not be stored with its key" >&2; exit 1; }
done
APP="fastcgi-mono-server4.exe /applications=/LorroRo"
pkill -f "$APP" || exit 0
while pgrep -f "$APP" >/dev/null; do sleep 0.2; done
exec "$STUBS/host/wait.sh"
