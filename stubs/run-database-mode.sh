#!/usr/bin/env bash
# Database mode against the SQL Server stand-in: builds, lays out the run folder db-run/ with its
# own zabota.db made from stubs/zabota.sql, starts the stand-in on 127.0.0.1:$PORT (14330 unless
# set) and runs RenlaZo there until it is stopped (Ctrl+C), as its looper does.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${PORT:-14330}"
run="$root/db-run"
dotnet build "$root/RenlaZo.slnx"
rm -rf "$run"
mkdir -p "$run"
cp -r "$root/src/bin/Debug/net48/"{RenlaZo.exe,ZabotaSDK.dll,DotNetZip.dll,z20.ini,data.zbf,mis.db,Modules} "$run/"
sqlite3 "$run/zabota.db" < "$root/stubs/zabota.sql"
sed -i "s/^DirectWriteToZabotaDatabase=.*/DirectWriteToZabotaDatabase=true/; s/^Hostname=.*/Hostname=127.0.0.1,$port/" "$run/z20.ini"
mono "$root/stubs/TdsServer/bin/Debug/net48/TdsServer.exe" "$port" "$run/zabota.db" &
trap 'kill $!' EXIT
sleep 1
cd "$run"
MONO_IOMAP=all mono RenlaZo.exe
