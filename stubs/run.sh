#!/usr/bin/env bash
# Runs COMMAND... with the sign-in stand-in (stubs/SignIn) up on https://127.0.0.1:$port/ and the
# EXCHANGE_* settings pointed at it, then stops the stand-in and returns the command's exit code.
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
port=44380
tmp=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null || exit 1
dotnet build "$stubs/SignIn" -o "$tmp/signin" -nologo -v q || exit 1
dotnet "$tmp/signin/SignIn.dll" "$port" "$tmp/cert.pem" "$tmp/key.pem" >"$tmp/signin.log" 2>&1 &
pid=$!
for i in $(seq 100); do
    curl -s -o /dev/null --cacert "$tmp/cert.pem" -X POST "https://127.0.0.1:$port/t/oauth2/v2.0/token" && break
    sleep 0.2
done
export SSL_CERT_FILE="$tmp/cert.pem"
export EXCHANGE_AUTHORITY_HOST="https://127.0.0.1:$port/"
export EXCHANGE_TENANT_ID=00000000-0000-0000-0000-000000000001
export EXCHANGE_CLIENT_ID=00000000-0000-0000-0000-000000000002
export EXCHANGE_CLIENT_SECRET=stand-in-secret
"$@"
rc=$?
kill "$pid"
rm -rf "$tmp"
exit $rc
