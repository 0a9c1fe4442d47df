#!/usr/bin/env bash
# Starts the forum stand-in on 127.0.0.1:$PORT (5080 unless set), then the app on the stand-in phone, which reaches
# the forum through http_proxy. Commands are read from the terminal or a pipe; the forum stops when the phone ends.
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-5080}
dotnet build MopReader.sln -nologo -v q >&2
dotnet stubs/MopForum/bin/Debug/net10.0/MopForum.dll --urls "http://127.0.0.1:$PORT" >/dev/null &
FORUM=$!
trap 'kill $FORUM 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; do
    kill -0 $FORUM
    sleep 0.2
done
http_proxy="http://127.0.0.1:$PORT" dotnet stubs/PhoneHost/bin/Debug/net10.0/PhoneHost.dll
