#!/bin/sh
# Stand-in for the key's personalisation: makes the folder that the USB key stand-in (key.h) reads
# as one inserted key, and installs its certificates in the current user's store (Mono's certmgr),
# as the key's middleware does. Point GX_UKEY_DIR at the folder; remove the folder to pull the key.
# usage: make-key.sh DIR [rsa|sm2] [PIN]
set -e
dir=$1 alg=${2:-rsa} pin=${3:-12345678}
[ -n "$dir" ] || { echo "usage: $0 DIR [rsa|sm2] [PIN]" >&2; exit 2; }
mkdir -p "$dir/files"
cd "$dir"
newkey() {
    if [ "$alg" = sm2 ]; then openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:SM2 -out "$1"
    else openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1" 2>/dev/null; fi
}
md=-sha256
[ "$alg" = sm2 ] && md=-sm3
newkey ca.key
openssl req -x509 -new -key ca.key $md -utf8 -subj "/CN=GX Test CA ($alg)" -days 3650 -out ca.pem
openssl x509 -in ca.pem -outform DER -out ca.der
for role in sign enc; do
    newkey $role.key
    openssl req -new -key $role.key $md -utf8 -subj "/CN=测试用户 $role/O=测试单位" -out $role.csr
    openssl x509 -req -in $role.csr -CA ca.pem -CAkey ca.key $md -days 3650 -set_serial "0x$(openssl rand -hex 8)" -out $role.pem 2>/dev/null
    openssl x509 -in $role.pem -outform DER -out $role.der
    rm $role.csr
done
serial=$(openssl rand -hex 8 | tr a-f A-F)
printf '%s\n' "$pin" > pin
echo 10 > retries
echo "$serial" > serial
# the user's registration, as the issuer writes it (RegisterInformationV2.FromXml reads it);
# the products it lists grant nothing: the key answers no product.
cat > files/UserInfo <<XML
<?xml version="1.0" encoding="utf-8"?>
<register><products><product name="pdf"/></products><ukey><serialNumber>$serial</serialNumber></ukey>
<user><id>0001</id><name>测试用户</name><company>测试单位</company><position>职员</position><direction>测试</direction><extra>stand-in key</extra></user></register>
XML
# the seal picture: a red ring on white
python3 - <<'PY'
import struct, zlib
n = 200
rows = b''.join(b'\0' + b''.join(b'\xff\x00\x00' if 80 <= ((x - 100) ** 2 + (y - 100) ** 2) ** .5 <= 95 else b'\xff\xff\xff'
                                 for x in range(n)) for y in range(n))
chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
open('seal.png', 'wb').write(b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', n, n, 8, 2, 0, 0, 0))
                             + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))
PY
if command -v certmgr >/dev/null; then
    for role in sign enc; do cp $role.der $role.cer
        certmgr -add -c My $role.cer >/dev/null 2>&1 || echo "certmgr: $role certificate not installed (Mono's store takes no SM2 certificate)" >&2
    done
fi
echo "$dir: $alg key, serial $serial"
