#!/usr/bin/env bash
# Azurite, the Azure Storage emulator, on 127.0.0.1 (blob 10000, queue 10001, table 10002) for local runs and tests.
#   ./azurite.sh start | stop | run COMMAND...   (run: starts it, runs the command, stops it again)
# It is installed from npm into .azurite/ (ignored by git) and keeps its data in .azurite/data.
set -e
cd "$(dirname "$0")"
dir=.azurite

install() {
    [ -x $dir/node_modules/.bin/azurite ] && return
    npm install --prefix $dir --no-audit --no-fund --loglevel=error azurite@3.37.0 >&2
    # Azurite requires a start time in a table access policy, which Azure does not;
    # StorageItemManager.CreateSAS sets only an expiry, so that field is made optional here.
    sed -i '/^exports.AccessPolicy = {/,/serializedName: "Start"/ s/required: true/required: false/' \
        $dir/node_modules/azurite/dist/src/table/generated/artifacts/mappers.js
}

start() {
    install
    mkdir -p $dir/data
    # Azure answers 204 with "Content-Length: 0"; Azurite sends no length, and Mono's HttpWebRequest then
    # fails now and then with "Operation aborted" although the request was carried out (a retry then conflicts).
    cat > $dir/content-length.js <<'JS'
const http = require('http');
const writeHead = http.ServerResponse.prototype.writeHead;
http.ServerResponse.prototype.writeHead = function (statusCode, ...rest) {
    if (statusCode === 204) this.setHeader('content-length', '0');
    return writeHead.call(this, statusCode, ...rest);
};
JS
    NODE_OPTIONS="--require ./$dir/content-length.js" setsid $dir/node_modules/.bin/azurite --silent --disableTelemetry --location $dir/data \
        --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 > $dir/azurite.log 2>&1 &
    echo $! > $dir/pid
    for port in 10000 10001 10002; do
        for i in $(seq 60); do
            (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
            sleep 1
        done
    done
}

stop() {
    [ -f $dir/pid ] || return 0
    local pid=$(cat $dir/pid)
    rm -f $dir/pid
    kill $pid 2>/dev/null || return 0
    for i in $(seq 20); do
        kill -0 $pid 2>/dev/null || return 0
        sleep 0.5
    done
}

case "$1" in
    start) start ;;
    stop) stop ;;
    run)
        shift
        start
        trap stop EXIT
        "$@"
        ;;
    *) echo "usage: $0 start | stop | run COMMAND..." >&2; exit 2 ;;
esac
