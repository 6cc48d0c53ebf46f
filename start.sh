#!/usr/bin/env bash
# Starts the server from this checkout. The four encryption keys are made once, at random, into
# run/keys.env (git ignores run/), so that a restart can read what the last run encrypted.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run
if [ ! -f run/keys.env ]; then
  rand() { head -c 200 /dev/urandom | tr -dc 'A-Za-z0-9' | head -c "$1"; }
  {
    echo "export Server_TripleDesKey=$(rand 24)"
    echo "export Server_TripleDesIv=$(rand 8)"
    echo "export Server_XmlEncryptionKey=$(head -c 32 /dev/urandom | base64)"
    echo "export Server_XmlEncryptionIv=$(head -c 16 /dev/urandom | base64)"
  } > run/keys.env
fi
. run/keys.env
exec dotnet run --project src -- --DataDir="$PWD/run/data" --LogsDir="$PWD/run/logs" "$@"
