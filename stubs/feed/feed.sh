#!/usr/bin/env bash
# Stand-in for the publisher's patch and news server at https://telredor.example/, which cannot be
# had here: a local HTTPS server (server.py) for that name, with a stand-in CA that Mono trusts,
# serving what publish.py lays out. Certificates, the served folder and the pid file live in the
# state folder ($QUANERA_FEED_STATE, /tmp/quanera-feed unless set), never in the repository.
#   feed.sh up                   hosts line, certificates, trust, base content if none, server (idempotent)
#   feed.sh down                 stops the server; the start command leaves it down until the next up
#   feed.sh publish game         the stand-in game (stubs/game) 1.0.0 with generated data, and the news
#   feed.sh publish next         the next game release: a file changed, one dropped, one added
#   feed.sh publish launcher [V] the launcher built as version V (0.7.2 unless given)
#   feed.sh publish bad-signature | older
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/../.." && pwd)
state=${QUANERA_FEED_STATE:-/tmp/quanera-feed}
www="$state/www"

running() { [ -f "$state/server.pid" ] && kill -0 "$(cat "$state/server.pid")" 2>/dev/null; }

# The CA is made once and kept, so the trust that cert-sync gave it stays good across restarts.
certificates() {
  [ -f "$state/server.crt" ] && return
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=QuaneRa stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=telredor.example" \
    -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 365 -out "$state/server.crt" 2>/dev/null \
    -extfile <(printf 'subjectAltName=DNS:telredor.example\nextendedKeyUsage=serverAuth\n')
}

publish() {
  local key="$here/release-key.private.pem"
  case "${1:-}" in
    game)
      mkdir -p "$state/build"
      mcs -nologo -out:"$state/build/Telredor.exe" "$top/stubs/game/Game.cs"
      python3 "$here/publish.py" "$www" "$key" game "$state/build/Telredor.exe" "$here/news" ;;
    launcher)
      rm -rf "$state/build/launcher"
      dotnet build "$top/src" -c Release -p:Version="${2:-0.7.2}" -o "$state/build/launcher" -nologo -v quiet -clp:ErrorsOnly >&2
      python3 "$here/publish.py" "$www" "$key" launcher "$state/build/launcher" "${2:-0.7.2}" ;;
    next | bad-signature | older)
      python3 "$here/publish.py" "$www" "$key" "$1" ;;
    *) echo "usage: feed.sh publish game|next|launcher [version]|bad-signature|older" >&2; exit 2 ;;
  esac
}

case "${1:-}" in
  up)
    grep -q '[[:space:]]telredor\.example\b' /etc/hosts || echo '127.0.0.1 telredor.example' >>/etc/hosts
    mkdir -p "$state"
    rm -f "$state/stopped"
    certificates
    cert-sync --quiet --user "$state/ca.crt" >/dev/null
    [ -f "$www/patcher/game/manifest.json" ] || publish game
    if ! running; then
      setsid python3 "$here/server.py" "$www" "$state/server.crt" "$state/server.key" 443 "$state/server.pid" \
        >>"$state/server.log" 2>&1 </dev/null &
    fi
    for _ in $(seq 50); do
      python3 - "$state/ca.crt" 2>/dev/null <<'EOF' && exit 0
import ssl, sys, urllib.request
urllib.request.urlopen("https://telredor.example/patcher/game/manifest.json", context=ssl.create_default_context(cafile=sys.argv[1]), timeout=2)
EOF
      sleep 0.2
    done
    echo "feed.sh: the stand-in feed does not answer; see $state/server.log" >&2
    exit 1 ;;
  down)
    if running; then kill "$(cat "$state/server.pid")"; fi
    rm -f "$state/server.pid"
    mkdir -p "$state" && touch "$state/stopped" ;;
  publish) shift; publish "$@" ;;
  *) sed -n '2,12p' "$0" >&2; exit 2 ;;
esac
