#!/usr/bin/env bash
# Starts the stand-ins the program talks to on this machine (see README): the test certificates in
# Mono's store. Used by the README's start and test commands.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
bash "$stubs/certificados.sh"
