#!/usr/bin/env bash
# Prepares this machine for the stand-in support server (SupportServer/): a local CA and a
# certificate for both server names, the CA trusted by the system and by Mono, and both names
# pointing at this machine in /etc/hosts. Run as root; running it again reuses the CA.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
certs="$here/certs"
mkdir -p "$certs" && cd "$certs"
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout ca.key -out ca.crt -subj "/CN=RemoteSupport2528 stand-in CA" 2>/dev/null
fi
openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=remote-support.example" 2>/dev/null
printf 'subjectAltName=DNS:remote-support.example,DNS:valsavel.example\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -days 365 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -extfile server.ext -out server.crt 2>/dev/null
openssl pkcs12 -export -inkey server.key -in server.crt -out server.pfx -passout pass:
cp ca.crt /usr/local/share/ca-certificates/remotesupport2528-standin.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
grep -q "remote-support.example" /etc/hosts || echo "127.0.0.1 remote-support.example valsavel.example" >> /etc/hosts
