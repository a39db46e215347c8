#!/usr/bin/env bash
# Starts Debian's mumble-server (murmurd) on loopback as the voice server of the tests and the
# example: a test CA and a server certificate made with openssl, a murmurd ini, and the channels
# that the client's seating logic looks for. The run folder .voice-run/PORT is git-ignored.
#   stubs/voice-server.sh [start|stop] [PORT]     (PORT defaults to $VOICE_PORT, else 64738)
# The server password is $VOICE_PASSWORD (default rentatra), the welcome text $VOICE_WELCOME.
set -euo pipefail

cmd=${1:-start}
port=${2:-${VOICE_PORT:-64738}}
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.voice-run/$port

if [ "$cmd" = stop ]; then
    if [ -f "$run/murmurd.pid" ]; then
        pid=$(cat "$run/murmurd.pid")
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        rm -f "$run/murmurd.pid"
    fi
    exit 0
fi
[ "$cmd" = start ] || { echo "usage: $0 [start|stop] [PORT]" >&2; exit 2; }

if [ -f "$run/murmurd.pid" ] && kill -0 "$(cat "$run/murmurd.pid")" 2>/dev/null; then
    echo "voice server already running on 127.0.0.1:$port ($run)"
    exit 0
fi
rm -rf "$run"
mkdir -p "$run"

# Test CA and a server certificate it signs; keys are made here and never committed.
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Rentatra Test CA" \
    -keyout "$run/ca.key" -out "$run/rentatra-ca.crt" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
    -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$run/san.ext"
openssl x509 -req -in "$run/server.csr" -CA "$run/rentatra-ca.crt" -CAkey "$run/ca.key" \
    -CAcreateserial -days 30 -extfile "$run/san.ext" -out "$run/server.crt" 2>/dev/null

cat > "$run/murmurd.ini" <<INI
host=127.0.0.1
port=$port
serverpassword=${VOICE_PASSWORD:-rentatra}
welcometext=${VOICE_WELCOME:-欢迎使用 Rentatra 语音}
sslCert=$run/server.crt
sslKey=$run/server.key
database=$run/murmurd.sqlite
pidfile=$run/murmurd.pid
bonjour=false
; Every client here comes from 127.0.0.1: no ban for many logins in a row.
autobanAttempts=0
INI

# murmurd started as root switches to the mumble-server user, which must write here; where that
# user can't reach the folder (a checkout under /root), it stays root.
if [ "$(id -u)" = 0 ] && id mumble-server >/dev/null 2>&1; then
    chown -R mumble-server "$run"
    runuser -u mumble-server -- test -w "$run" || echo "uname=root" >> "$run/murmurd.ini"
fi

# -supw creates the database tables and exits; murmurd has no setting for channels, so they are
# added to its channels table before it starts.
if ! murmurd -ini "$run/murmurd.ini" -supw "${VOICE_PASSWORD:-rentatra}" >"$run/murmurd.log" 2>&1; then
    echo "murmurd could not create its database; see $run/murmurd.log" >&2
    exit 1
fi
python3 - "$run/murmurd.sqlite" <<'PY'
import sqlite3, sys
db = sqlite3.connect(sys.argv[1])
for cid, name in enumerate(["大厅", "ZUUU_TWR 118.700", "ZUUU_APP 119.950"], start=1):
    db.execute("INSERT INTO channels (server_id, channel_id, parent_id, name, inheritacl) "
               "VALUES (?, ?, ?, ?, ?)", (1, cid, 0, name, 1))
db.commit()
PY

murmurd -ini "$run/murmurd.ini" -fg >"$run/murmurd.log" 2>&1 &
echo $! > "$run/murmurd.pid"
for _ in $(seq 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "voice server on 127.0.0.1:$port, CA $run/rentatra-ca.crt"
        exit 0
    fi
    kill -0 "$(cat "$run/murmurd.pid")" 2>/dev/null || break
    sleep 0.1
done
echo "voice server did not start; see $run/murmurd.log" >&2
exit 1
