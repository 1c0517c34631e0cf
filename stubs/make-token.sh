#!/usr/bin/env bash
# Token script of the project: makes a SoftHSM2 token that stands in for the smart card.
# Usage: make-token.sh <folder> [--expired]
# Writes <folder>/softhsm2.conf, initialises a token (label, PINs below), makes an RSA-2048 key
# pair and a certificate for it issued by the MideVia stand-in's test CA (MideViaStandIn/pki),
# and stores the private key and the certificate on the token under CKA_ID 01.
# --expired makes a certificate whose validity has already ended.
# Use the token with SOFTHSM2_CONF=<folder>/softhsm2.conf.
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd)
expired=${2:-}
here=$(cd "$(dirname "$0")" && pwd)
label="DorlaRex Test"; pin=123456; so_pin=12345678
lib=$(ls /usr/lib/softhsm/libsofthsm2.so /usr/lib/*/softhsm/libsofthsm2.so 2>/dev/null | head -1)

mkdir -p "$dir/tokens" "$dir/ca"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
softhsm2-util --init-token --free --label "$label" --pin "$pin" --so-pin "$so_pin" >/dev/null

cd "$dir/ca"
openssl genrsa -out key.pem 2048 2>/dev/null
openssl req -new -key key.pem -out req.pem -subj "/C=TR/O=DorlaRex Test/CN=Token User $(date +%s)"
: > index.txt
openssl rand -hex 8 > serial
cat > ca.cnf <<CNF
[ca]
default_ca = test
[test]
database = index.txt
serial = serial
new_certs_dir = .
default_md = sha256
policy = any
unique_subject = no
copy_extensions = none
x509_extensions = user
[any]
countryName = optional
organizationName = optional
commonName = supplied
[user]
basicConstraints = CA:FALSE
keyUsage = critical, digitalSignature, nonRepudiation
CNF
if [ "$expired" = "--expired" ]; then
  dates=(-startdate 20200101000000Z -enddate 20210101000000Z)
else
  dates=(-days 1825)
fi
openssl ca -batch -notext -config ca.cnf -cert "$here/MideViaStandIn/pki/ca.pem" \
  -keyfile "$here/MideViaStandIn/pki/ca-key.pem" "${dates[@]}" -in req.pem -out cert.pem 2>/dev/null
openssl x509 -in cert.pem -outform DER -out cert.der
openssl pkcs8 -topk8 -nocrypt -in key.pem -outform DER -out key.der

p11() { pkcs11-tool --module "$lib" --token-label "$label" --login --pin "$pin" "$@" >/dev/null 2>&1; }
p11 --write-object key.der --type privkey --id 01 --label "Test Key" --usage-sign
p11 --write-object cert.der --type cert --id 01 --label "Test Certificate"
rm -f key.pem key.der

echo "token: $label  user PIN: $pin  SO PIN: $so_pin"
echo "SOFTHSM2_CONF=$dir/softhsm2.conf"
echo "certificate: $dir/ca/cert.pem ($(openssl x509 -in cert.pem -noout -enddate))"
