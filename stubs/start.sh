#!/usr/bin/env bash
# Starts the stand-ins in the background (a running one is kept): the MongoDB server stand-in,
# the ODBC driver stand-in (built and registered with unixODBC) and the REST source stand-in.
# Installs the Debian packages a fresh machine lacks. Run from anywhere; logs go to stubs/logs/.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mongo_port=27017  # Settings.MongodbPort
rest_port=5080    # config.json: Settings.Parameters.uri
mkdir -p "$here/logs"

packages="unixodbc unixodbc-dev odbcinst libsqlite3-dev libmongoc-dev pkg-config gcc"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

driver="$here/odbc/libmongosqlodbc.so"
if [ ! -f "$driver" ] || [ "$here/odbc/driver.c" -nt "$driver" ]; then
    gcc -shared -fPIC -O2 -Wl,-Bsymbolic-functions -o "$driver" "$here/odbc/driver.c" \
        $(pkg-config --cflags --libs libmongoc-1.0) -lsqlite3
fi
if ! odbcinst -q -d -n MongoSqlOdbc 2>/dev/null | grep -q "Driver=$driver"; then
    printf '[MongoSqlOdbc]\nDescription=SQL over MongoDB stand-in\nDriver=%s\n' "$driver" > "$here/logs/odbcinst.ini"
    odbcinst -i -d -f "$here/logs/odbcinst.ini" >/dev/null
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start() { # name port command...
    local name=$1 port=$2; shift 2
    if listening "$port"; then return; fi
    nohup "$@" > "$here/logs/$name.log" 2>&1 &
    for _ in $(seq 1 100); do listening "$port" && return; sleep 0.2; done
    echo "$name did not start; see $here/logs/$name.log" >&2
    exit 1
}

dotnet build "$here/mongod/mongod.csproj" -nologo -v q -o "$here/logs/mongod" >/dev/null
start mongod "$mongo_port" dotnet "$here/logs/mongod/mongod.dll" "$mongo_port"
if [ -d "$here/rest-source" ]; then
    dotnet build "$here/rest-source/rest-source.csproj" -nologo -v q -o "$here/logs/rest-source" >/dev/null
    start rest-source "$rest_port" dotnet "$here/logs/rest-source/rest-source.dll" "$rest_port"
fi
