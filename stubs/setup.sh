#!/bin/bash
# Stand-in setup (run as root, safe to run again): points every fixed host name of the launcher
# and its built-in config at 127.0.0.1, makes a local certificate authority and a server
# certificate for those names in /var/lib/norsatra-stubs, and installs the authority so Mono
# trusts it (update-ca-certificates; Debian's ca-certificates-mono hook syncs Mono's store).
# It also creates the Run key that every Windows has (HKCU\Software\Microsoft\Windows\CurrentVersion\Run)
# in Mono's registry of the user who runs the launcher (sudo's caller, else root), where
# "Start with Windows" writes its value.
set -e
HOSTS="play.realm-portal.example wow.portal.example wow.norsatra.example wow.norsatra.online
wow.launcher.example wow.server.example wow.game-portal.example downloads.example"
PKI=/var/lib/norsatra-stubs
dpkg -s openssl ca-certificates-mono >/dev/null 2>&1 \
    || { apt-get update -qq && apt-get install -y -qq openssl ca-certificates ca-certificates-mono; }

for h in $HOSTS; do
    grep -qE "^127\.0\.0\.1[[:space:]]+$h([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

mkdir -p $PKI && cd $PKI
if [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt \
        -subj "/CN=NorsaTra stand-in CA" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
SAN="DNS:localhost,IP:127.0.0.1$(printf ',DNS:%s' $HOSTS)"
if [ ! -f server.crt ] || [ "$(cat server.san 2>/dev/null)" != "$SAN" ]; then
    openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
    printf "subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n" "$SAN" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
        -extfile server.ext -out server.crt 2>/dev/null
    echo "$SAN" > server.san
fi
chmod 644 server.key

if ! cmp -s ca.crt /usr/local/share/ca-certificates/norsatra-stubs.crt; then
    cp ca.crt /usr/local/share/ca-certificates/norsatra-stubs.crt
    update-ca-certificates >/dev/null
fi
USER_NAME=${SUDO_USER:-$(id -un)}
RUN_KEY=$(getent passwd "$USER_NAME" | cut -d: -f6)/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
mkdir -p "$RUN_KEY"
chown -R "$USER_NAME:" "${RUN_KEY%/registry/*}"
echo "stand-in setup done: hosts -> 127.0.0.1, CA $PKI/ca.crt trusted, Run key in $RUN_KEY"
