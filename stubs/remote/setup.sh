#!/usr/bin/env bash
# Setup for the remote stand-in: makes a local CA and a certificate for localhost,
# selmenex-remote.test and 127.0.0.1, adds the CA to the machine's trust store and to Mono's, and
# builds the password-protected test package (data/packages/test.zip, password "secret") from
# package/, and maps selmenex-remote.test to 127.0.0.1 in /etc/hosts (for runs behind a proxy, which
# passes loopback addresses by). Needs root, openssl, zip and mono (cert-sync).
set -eu
cd "$(dirname "$0")"
mkdir -p data/packages
if [ ! -f data/server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SelmeNex stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout data/ca.key -out data/ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout data/server.key -out data/server.csr 2>/dev/null
    # 127.0.0.1 stands as a DNS name too: Mono matches an address only against DNS names.
    printf 'subjectAltName=DNS:localhost,DNS:selmenex-remote.test,IP:127.0.0.1,DNS:127.0.0.1\nextendedKeyUsage=serverAuth\n' > data/server.ext
    openssl x509 -req -in data/server.csr -CA data/ca.crt -CAkey data/ca.key -CAcreateserial -days 825 -sha256 \
        -extfile data/server.ext -out data/server.crt 2>/dev/null
fi
cp data/ca.crt /usr/local/share/ca-certificates/selmenex-stand-in-ca.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
grep -q selmenex-remote.test /etc/hosts || echo "127.0.0.1 selmenex-remote.test" >> /etc/hosts
rm -f data/packages/test.zip
(cd package && zip -q -r -P secret ../data/packages/test.zip .)
