#!/usr/bin/env bash
# Starts the stand-ins the program talks to on this machine (see README): the test certificates in
# Mono's store, CUPS with one queue per stand-in printer, and stubs/Servidor (central API, hub and
# printers on 127.0.0.1:5080; the tax authority's services on 127.0.0.1:443, whose host names are
# pointed at 127.0.0.1 in /etc/hosts). It also puts the test certificate's name into the built program's
# settings. Used by the README's start and test commands; a running server is kept.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
dados="$HOME/.printserver-stubs"
bash "$stubs/certificados.sh"
grep -q " mdfe.svrs.rs.gov.br" /etc/hosts || echo "127.0.0.1 mdfe-homologacao.svrs.rs.gov.br mdfe.svrs.rs.gov.br" >> /etc/hosts
for config in "$stubs"/../src/CertServer/bin/*/net48/PrintServer.exe.config; do
    [ -f "$config" ] && sed -i 's|key="NomeCertificado" value="[^"]*"|key="NomeCertificado" value="EMPRESA TESTE:12345678000190"|' "$config"
done

if ! (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; then
    dotnet build --disable-build-servers "$stubs/Servidor" -o "$dados/servidor" >/dev/null 2>&1
    (cd "$dados" && setsid nohup dotnet servidor/Servidor.dll > servidor.log 2>&1 &)
    for i in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 1; done
fi

lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for i in $(seq 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 1; done
python3 -c "import sqlite3,sys; [print(n, p) for n, p in sqlite3.connect(sys.argv[1]).execute('SELECT nome, porta FROM impressoras')]" "$dados/servidor.db" |
while read -r nome porta; do
    lpadmin -p "$nome" -E -v "socket://127.0.0.1:$porta"
    lpadmin -d "$nome"
done
