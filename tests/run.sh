#!/usr/bin/env bash
# Builds TokenValidator and runs it as a user would, against stubs/api_server.py.
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q >/dev/null || { echo "build failed"; exit 1; }

TMP=$(mktemp -d)
PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
STUB_TOKENS=good-token python3 stubs/api_server.py "$PORT" 2>/dev/null &
STUB=$!
trap 'kill $STUB 2>/dev/null; rm -rf "$TMP"' EXIT
for _ in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done

PASSED=0; FAILED=0
check() { # name, condition
    if eval "$2"; then echo "ok   $1"; PASSED=$((PASSED+1)); else echo "FAIL $1"; FAILED=$((FAILED+1)); fi
}
run() { # program arguments
    OUT=$(DNS_AGENT_API_URL=$API PROGRAMDATA=$TMP/data dotnet src/bin/Debug/net10.0/TokenValidator.dll "$@" 2>&1); CODE=$?
}
API=http://127.0.0.1:$PORT/api
SAVED=$TMP/data/ralderex-agent/token.tmp

run bad-token "$TMP/refused.txt"
check "refused token: exit 1, output 0, no token saved" \
    '[ $CODE = 1 ] && [ "$(cat "$TMP/refused.txt")" = 0 ] && [ ! -e "$SAVED" ]'

run good-token "$TMP/accepted.txt"
check "accepted token: exit 0, output 1, token saved" \
    '[ $CODE = 0 ] && [ "$(cat "$TMP/accepted.txt")" = 1 ] && [ "$(cat "$SAVED")" = good-token ]'

run only-one-arg
check "fewer than two arguments: usage, exit 1" '[ $CODE = 1 ] && [[ $OUT == *"Usage: TokenValidator"* ]]'

kill $STUB; wait $STUB 2>/dev/null
run good-token "$TMP/unreachable.txt"
check "API unreachable: Error:, exit 1, no output file" \
    '[ $CODE = 1 ] && [[ $OUT == *"Error:"* ]] && [ ! -e "$TMP/unreachable.txt" ]'

echo "$PASSED passed, $FAILED failed"
[ "$FAILED" = 0 ]
