#!/usr/bin/env bash
# Stand-in for the cloud service (README "Cloud stand-in"): makes a local CA and a server certificate for the host
# names the print service calls over HTTPS, and installs the CA into the machine's trust store (as root), which
# .NET's HttpWebRequest uses on Linux. Usage: make-cert.sh [extra host name ...]; the files go to $CLOUD_CERT_DIR
# (default: cert/ beside this script). The CA is kept when it exists; the server certificate is made anew.
set -euo pipefail
dir=${CLOUD_CERT_DIR:-$(cd "$(dirname "$0")" && pwd)/cert}
hosts="api.torrario.net auth.torrario.net auth.torrario.example torrario.s3-eu-west-1.amazonaws.com assets.vendor.example localhost $*"
mkdir -p "$dir"
cd "$dir"
if [ ! -f ca.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Cloud stand-in CA" -keyout ca.key -out ca.crt \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
fi
san=$(printf 'DNS:%s,' $hosts)IP:127.0.0.1
openssl req -newkey rsa:2048 -nodes -subj "/CN=api.torrario.net" -keyout server.key -out server.csr
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 -out server.crt \
    -extfile <(printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san")
rm -f server.csr
echo "certificate for: $hosts -> $dir/server.crt, server.key"
if [ "$(id -u)" = 0 ]; then
    cp ca.crt /usr/local/share/ca-certificates/cloud-standin-ca.crt
    update-ca-certificates
else
    echo "as root, trust the CA:  cp $dir/ca.crt /usr/local/share/ca-certificates/cloud-standin-ca.crt && update-ca-certificates"
fi
