#!/bin/bash
# Builds everything, then starts the stand-ins and LorroRo here in place of Windows, IIS and the
# cloud: slapd (directory), the FENTELIO stand-in, nginx + fastcgi-mono-server4 (IIS) serving a
# deployed copy of LorroRo at https://localhost:$LORRORO_PORT/LorroRo. Stop with stubs/stop.sh.
# Everything it writes lives in $QUANELIX_RUN (default /tmp/quanelix), never in the tracked tree.
set -euo pipefail
STUBS=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$STUBS")
RUN=${QUANELIX_RUN:-/tmp/quanelix}
PORT=${LORRORO_PORT:-8443}
FCGI_PORT=${FCGI_PORT:-9000}
LDAP_PORT=${LDAP_PORT:-3389}
URL=https://localhost:$PORT/LorroRo
export TMPDIR=$RUN/tmp
"$STUBS/stop.sh" >/dev/null 2>&1 || true
rm -rf "$RUN"; mkdir -p "$RUN"/{tmp,logs,pki,www,ldap/db,jobs,fentelio,certs}

echo "== build"
for p in 001_QUANELIX/src/LorroRo/LorroRo.csproj 002_QUANELIX/src/DorvaVik/DorvaVik.csproj \
         003_QUANELIX/src/FENTELIOUserSync/FENTELIOUserSync.csproj stubs/AccountManagement/System.DirectoryServices.AccountManagement.csproj \
         stubs/WindowsAuthentication/WindowsAuthentication.csproj stubs/fentelio/Fentelio.csproj; do
    dotnet build -nologo -v q "$ROOT/$p" >"$RUN/logs/build.log" 2>&1 || { cat "$RUN/logs/build.log"; exit 1; }
done

echo "== TLS certificates (trusted by Mono through Debian's CA store)"
cd "$RUN/pki"
CA=/var/lib/quanelix-test-tls-ca
if [ ! -f $CA/tlsca.key ] || ! cmp -s $CA/tlsca.crt /usr/local/share/ca-certificates/quanelix-test-tls-ca.crt; then
    mkdir -p $CA
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=QUANELIX Test TLS CA" -keyout $CA/tlsca.key -out $CA/tlsca.crt 2>/dev/null
    cp $CA/tlsca.crt /usr/local/share/ca-certificates/quanelix-test-tls-ca.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi
cp $CA/tlsca.crt $CA/tlsca.key .
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:localhost,DNS:api.vendor.example,DNS:api.mobileprint.example,DNS:api.notification-service.example,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA tlsca.crt -CAkey tlsca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt 2>/dev/null
mkdir -p /usr/share/.mono/certs/My /usr/share/.mono/certs/AuthRoot

echo "== directory (slapd on ldap://127.0.0.1:$LDAP_PORT)"
for u in alice bob carol dave; do
    mkdir -p "$RUN/jobs/$u"
    printf '%%PDF-1.4 job of %s\n' "$u" > "$RUN/jobs/$u/report.pdf"
    head -c 3000 /dev/urandom > "$RUN/jobs/$u/letter.pdf"
    head -c 1500000 /dev/urandom > "$RUN/jobs/$u/big.pdf"
done
sed -e "s#@LDAP@#$RUN/ldap#g" -e "s#@STUBS@#$STUBS#g" "$STUBS/ldap/slapd.conf" > "$RUN/ldap/slapd.conf"
sed -e "s#@JOBS@#$RUN/jobs#g" -e "s#@LORRORO_URL@#$URL#g" "$STUBS/ldap/seed.ldif" > "$RUN/ldap/seed.ldif"
slapadd -q -f "$RUN/ldap/slapd.conf" -l "$RUN/ldap/seed.ldif"
slapd -f "$RUN/ldap/slapd.conf" -h "ldap://127.0.0.1:$LDAP_PORT/"

echo "== FENTELIO stand-in (https://api.*.example on 127.0.0.1:443)"
grep -q "api.notification-service.example" /etc/hosts || \
    echo "127.0.0.1 api.vendor.example api.mobileprint.example api.notification-service.example" >> /etc/hosts
"$STUBS/server-cert.sh"
"$STUBS/fentelio.sh"

echo "== LorroRo deployed to $RUN/www/LorroRo"
APP=$RUN/www/LorroRo
mkdir -p "$APP"
cp -r "$ROOT/001_QUANELIX/src/LorroRo/bin" "$ROOT/001_QUANELIX/src/LorroRo/Global.asax" "$ROOT/001_QUANELIX/src/LorroRo/Web.config" "$ROOT/001_QUANELIX/src/LorroRo/NLog.config" "$APP/"
cp "$STUBS/AccountManagement/bin/Debug/net48/System.DirectoryServices.AccountManagement.dll" "$STUBS/WindowsAuthentication/bin/Debug/net48/WindowsAuthentication.dll" "$APP/bin/"
"$STUBS/setting.sh" LDAPUrl "ldap://127.0.0.1:$LDAP_PORT"
"$STUBS/setting.sh" LorroRoUrl "$URL"
"$STUBS/device-certs.sh" alice@dalroto.example bob@dalroto.example carol@dalroto.example dave@dalroto.example

echo "== nginx + fastcgi-mono-server4"
sed -e "s#@RUN@#$RUN#g" -e "s#@PORT@#$PORT#g" -e "s#@FCGI_PORT@#$FCGI_PORT#g" "$STUBS/host/nginx.conf" > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf"
nohup "$STUBS/host/fastcgi.sh" "$RUN" "$FCGI_PORT" > "$RUN/logs/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"

"$STUBS/host/wait.sh" || { tail -20 "$RUN/logs/fastcgi.log"; exit 1; }
echo "LorroRo: $URL/v1/   device certificates: $RUN/certs/<email>.crt/.key   logs: $RUN/logs"
