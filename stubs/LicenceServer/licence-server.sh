#!/bin/sh
# Starts or stops the licence server stand-in (always refuses) on 127.0.0.1 beside CoveredTrader.
#   sh stubs/LicenceServer/licence-server.sh start [port]   builds it, starts it in the background
#   sh stubs/LicenceServer/licence-server.sh stop           ends the process it started
# The port is the one of AuthorizationIP in App.config (11020 when none is given).
dir=$(cd "$(dirname "$0")" && pwd)
pidfile="$dir/bin/licence-server.pid"
case "$1" in
start)
    dotnet build "$dir/LicenceServer.csproj" -nologo -v q -o "$dir/bin/out" >/dev/null || exit 1
    mono "$dir/bin/out/LicenceServer.exe" ${2:-11020} >"$dir/bin/licence-server.log" 2>&1 &
    echo $! >"$pidfile"
    ;;
stop)
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null
    rm -f "$pidfile"
    ;;
*)
    echo "usage: $0 start [port] | stop" >&2
    exit 2
    ;;
esac
