#!/usr/bin/env bash
# Starts the TService (010) on this machine under Mono's mono-service (MONO_IOMAP=all) with what it needs:
#  - the SQL Server stand-in (stubs/SqlServerStandIn) on 127.0.0.1:14330, unless something listens there already;
#  - the native terminal stand-ins (stubs/Terminals, via LD_LIBRARY_PATH; terminal folders in $TERMINALS_STATE_DIR).
# Runs in the foreground; Ctrl-C or `kill -TERM $(cat 010_RENBETIXTService/bin/run/tservice.lock)` stops it (OnStop runs),
# and the stand-in started here ends with it. Service log: bin/Debug/net48/log/LOGTS/TService.log and the Log table.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd); ROOT=$(dirname "$HERE")
BIN=$HERE/bin/Debug/net48; RUN=$HERE/bin/run; SQLPORT=14330
mkdir -p "$RUN"
export MONO_IOMAP=all
[ -f "$BIN/TService.exe" ] || dotnet build "$HERE/RENBETIX.TService.csproj" -nologo -v q
make -s -C "$ROOT/stubs/Terminals" >/dev/null
export LD_LIBRARY_PATH="$ROOT/stubs/Terminals${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export TERMINALS_STATE_DIR=${TERMINALS_STATE_DIR:-$RUN/terminals}
mkdir -p "$TERMINALS_STATE_DIR"
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! port_open $SQLPORT; then
  SQL=$ROOT/stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll
  [ -f "$SQL" ] || dotnet build "$ROOT/stubs/SqlServerStandIn/SqlServerStandIn.csproj" -nologo -v q
  dotnet "$SQL" --Port $SQLPORT --Database "$RUN/TService.db" --InitScript "$HERE/sql/TServiceSchema.sql" >"$RUN/sqlstandin.log" 2>&1 &
  SQLPID=$!
  trap 'kill $SQLPID 2>/dev/null || true' EXIT
  for _ in $(seq 100); do port_open $SQLPORT && break; sleep 0.2; done
fi
cd "$BIN"
rm -f "$RUN/tservice.lock"
echo "TService: app requests on 127.0.0.1:$(grep -A1 'name="servicePort"' TService.exe.config | grep -o '[0-9]\+'), log in $BIN/log/LOGTS"
mono-service --no-daemon -l:"$RUN/tservice.lock" -d:"$BIN" -m:TService TService.exe
