#!/bin/bash
# (Re)starts the shared stand-in server (server.py) in the background, logging to
# /tmp/norsatra-stubs.log, and waits until HTTPS on 443 answers. Extra arguments go to server.py.
HERE="$(cd "$(dirname "$0")" && pwd)"
PIDF=/tmp/norsatra-stubs.pid
if [ -f $PIDF ] && kill -0 "$(cat $PIDF)" 2>/dev/null; then
    kill "$(cat $PIDF)"
    while kill -0 "$(cat $PIDF)" 2>/dev/null; do sleep 0.1; done
fi
nohup python3 "$HERE/server.py" "$@" >>/tmp/norsatra-stubs.log 2>&1 </dev/null &
echo $! > $PIDF
for i in $(seq 100); do
    if (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
        echo "stand-in server up (pid $(cat $PIDF), log /tmp/norsatra-stubs.log)"; exit 0
    fi
    kill -0 "$(cat $PIDF)" 2>/dev/null || break
    sleep 0.1
done
echo "stand-in server did not start; see /tmp/norsatra-stubs.log" >&2; tail -5 /tmp/norsatra-stubs.log >&2; exit 1
