#!/usr/bin/env bash
# Stand-in for the client's certificate (ICP-Brasil e-CNPJ): makes with openssl a test CA, its CRL and
# a client certificate whose subject is "NAME:CNPJ", and puts them into Mono's certificate store; also
# the server certificate of the tax authority's stand-in (stubs/Servidor) for its two host names.
# The files go to ~/.printserver-stubs (outside the checkout, never committed); an existing set is kept,
# so that a new clone on the same machine meets the same certificates in Mono's store.
set -euo pipefail
dados="$HOME/.printserver-stubs"
mkdir -p "$dados"
cd "$dados"
[ -f servidor.crt ] && exit 0

rm -rf ca && mkdir -p ca && touch ca/index.txt && echo 1000 > ca/crlnumber
cat > ca.cnf <<'CNF'
[ ca ]
default_ca = teste
[ teste ]
dir = ca
database = ca/index.txt
crlnumber = ca/crlnumber
default_md = sha256
default_crl_days = 3650
crl_extensions = crl_ext
[ crl_ext ]
authorityKeyIdentifier = keyid:always
[ v3_ca ]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ cliente ]
basicConstraints = CA:false
keyUsage = critical, digitalSignature, keyEncipherment, nonRepudiation
extendedKeyUsage = clientAuth, emailProtection
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ servidor ]
basicConstraints = CA:false
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:mdfe-homologacao.svrs.rs.gov.br, DNS:mdfe.svrs.rs.gov.br
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
CNF
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AC Teste PrintServer" \
    -keyout ca.key -out ca.crt -config ca.cnf -extensions v3_ca 2>/dev/null
openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.crt -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out ca.crl
openssl req -newkey rsa:2048 -nodes -subj "/CN=EMPRESA TESTE:12345678000190/O=Empresa Teste" \
    -keyout cliente.key -out cliente.csr 2>/dev/null
openssl x509 -req -in cliente.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile ca.cnf -extensions cliente -out cliente.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=mdfe-homologacao.svrs.rs.gov.br" \
    -keyout servidor.key -out servidor.csr 2>/dev/null
openssl x509 -req -in servidor.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile ca.cnf -extensions servidor -out servidor.crt 2>/dev/null
openssl pkcs12 -export -inkey cliente.key -in cliente.crt -passout pass:teste \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out cliente.pfx

certmgr -add -c Trust ca.crt >/dev/null
cert-sync --user ca.crt
certmgr -add -crl Trust ca.crl >/dev/null
certmgr -add -c -p teste My cliente.pfx >/dev/null
echo "certificado de teste: EMPRESA TESTE:12345678000190"
