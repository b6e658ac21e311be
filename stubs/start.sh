#!/usr/bin/env bash
# Starts QuaneRa on this machine with its stand-ins: builds it, brings up the stand-in feed
# (stubs/feed; a --preview reads only the bundled news and skips it, and after `feed.sh down` it
# stays down to try the launcher without it), puts the browser stand-in
# (stubs/bin/xdg-open) first on PATH and preloads the stand-in for Windows' own calls
# (stubs/win32). With no DISPLAY it runs under Xvfb, with openbox to minimize and restore the
# window as a desktop does. Arguments go to the launcher, e.g. --preview out.png news lg_polish.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$top/src" -nologo -v quiet -clp:ErrorsOnly >&2
out="$top/src/bin/Debug/net48"
[ "${1:-}" = --preview ] || [ -f "${QUANERA_FEED_STATE:-/tmp/quanera-feed}/stopped" ] || bash "$top/stubs/feed/feed.sh" up >&2
export PATH="$top/stubs/bin:$PATH"
launcher=(env LD_PRELOAD="$out/libquanera-win32.so" mono "$out/QuaneRa.exe" "$@")
if [ -n "${DISPLAY:-}" ]; then exec "${launcher[@]}"; fi
exec xvfb-run -a -s "-screen 0 1600x900x24" sh -c 'openbox >/dev/null 2>&1 & exec "$@"' sh "${launcher[@]}"
