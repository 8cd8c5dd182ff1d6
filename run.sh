#!/usr/bin/env bash
# Builds FartMac and its stand-ins, then runs the tests (./run.sh test) or starts the program here
# under Mono (./run.sh start [ARGS]). Without a display it brings up Xvfb, with trayer for the tray.
set -euo pipefail
cd "$(dirname "$0")"
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

# serveur [OPTIONS]: the vendor's server stand-in on a free local port, with FARTMAC_SITE pointing at it.
serveur() {
    local port
    port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
    python3 stubs/server.py "$port" "$@" & pids+=($!)
    export FARTMAC_SITE="http://127.0.0.1:$port"
    for _ in $(seq 50); do curl -sf "$FARTMAC_SITE/api/v1/version" >/dev/null && return; sleep 0.1; done
    echo "the server stand-in did not start" >&2; exit 1
}

# ecran [tray]: a virtual display (and a tray on it) when there is none.
ecran() {
    [ -z "${DISPLAY:-}" ] || return 0
    local f; f=$(mktemp)
    Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp 3>"$f" 2>/dev/null & pids+=($!)
    for _ in $(seq 100); do [ -s "$f" ] && break; sleep 0.1; done
    export DISPLAY=":$(cat "$f")"
    echo "display $DISPLAY (screenshot: DISPLAY=$DISPLAY import -window root shot.png)"
    if [ "${1:-}" = tray ]; then
        trayer --edge top --align right --widthtype pixel --width 160 --height 32 --transparent false --tint 0x808080 & pids+=($!)
        sleep 1
    fi
}

case "${1:-}" in
test)
    dotnet build tests/FartMac.Tests.csproj
    tmp=$(mktemp -d)
    serveur --version 9.9.9 > "$tmp/server.log"
    export FARTMAC_SERVER_LOG="$tmp/server.log"
    unset DISPLAY
    ecran
    # The tests install, register and uninstall: a home of their own keeps that off the user's.
    HOME="$tmp" dotnet test tests/FartMac.Tests.csproj --no-build
    ;;
start)
    shift
    dotnet build src/FartMac.csproj
    [ -n "${FARTMAC_SITE:-}" ] || serveur
    ecran tray
    mono src/bin/Debug/net48/FartMac.exe "$@"
    # The first start installs a copy and starts that one: stay while a copy runs, so that the
    # display and the server stand-in stay up for it.
    sleep 2
    while pgrep -f 'FartMac\.exe' >/dev/null; do sleep 1; done
    ;;
*)
    echo "usage: ./run.sh test | ./run.sh start [ARGS]" >&2; exit 2
    ;;
esac
