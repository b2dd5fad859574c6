#!/usr/bin/env bash
# Starts the stand-ins the program talks to on this machine (see README): the test certificates in
# Mono's store, CUPS with one queue per stand-in printer, and stubs/Servidor (central API, hub and
# printers) on 127.0.0.1:5080. Used by the README's start and test commands; a running server is kept.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
dados="$HOME/.printserver-stubs"
bash "$stubs/certificados.sh"

if ! (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; then
    dotnet build "$stubs/Servidor" -o "$dados/servidor" >/dev/null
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
