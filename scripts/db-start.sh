#!/usr/bin/env bash
# Starts the product database: PostgreSQL (Debian package) with the databases ks_object, ks_inbox
# and ks_epak built from database/, and the SQL Server stand-in (stubs/TdsServer) that the code
# reaches through its connection strings (127.0.0.1,1433). Idempotent: a database is rebuilt only
# when its files under database/ changed (its data is then lost); a running stand-in is restarted
# only when it was rebuilt or a database was.
# Settings (environment): TDS_PORT (1433), PGPORT (5432), KS_PG_USER / KS_PG_PASSWORD (ks / ks).
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
TDS_PORT=${TDS_PORT:-1433}
PGPORT=${PGPORT:-5432}
PG_USER=${KS_PG_USER:-ks}
PG_PASSWORD=${KS_PG_PASSWORD:-ks}
RUN_DIR=${KS_RUN_DIR:-/tmp/ks-db}
mkdir -p "$RUN_DIR"

# 1. PostgreSQL
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
PG_VERSION=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$PG_VERSION main"; then
  pg_createcluster "$PG_VERSION" main -p "$PGPORT"
fi
if ! pg_lsclusters -h | awk -v v="$PG_VERSION" '$1==v && $2=="main" {print $4}' | grep -q online; then
  pg_ctlcluster "$PG_VERSION" main start
fi
psql_admin() { PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -p "$PGPORT" -X -q -v ON_ERROR_STOP=1 "$@"; }
for i in $(seq 1 30); do psql_admin -c "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
psql_admin <<SQL
DO \$\$BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$PG_USER') THEN
    CREATE ROLE "$PG_USER" LOGIN PASSWORD '$PG_PASSWORD';
  END IF;
END\$\$;
SQL

# 2. The databases, rebuilt when their files changed (the files' hash is the database's comment)
REBUILT=0
for db in ks_object ks_inbox ks_epak; do
  files=("database/common.sql" $(ls database/$db/*.sql | sort))
  # ks_epak's tables take ks_object's columns when it is built (ks_epak/30_epak.sql): rebuilt with it.
  hash=$(cat "${files[@]}" $([ "$db" = ks_epak ] && ls database/ks_object/*.sql | sort) | sha256sum | cut -c1-16)
  current=$(psql_admin -At -c "SELECT shobj_description(oid, 'pg_database') FROM pg_database WHERE datname = '$db'")
  if [ "$current" != "schema $hash" ]; then
    echo "db-start: building database $db"
    psql_admin -c "DROP DATABASE IF EXISTS $db WITH (FORCE)"
    psql_admin -c "CREATE DATABASE $db OWNER \"$PG_USER\" ENCODING 'UTF8' TEMPLATE template0"
    # postgres_fdw (PostgreSQL's contrib): the event-pak procedures reach one database from the other.
    psql_admin -d "$db" -c "CREATE EXTENSION postgres_fdw" -c "GRANT USAGE ON FOREIGN DATA WRAPPER postgres_fdw TO \"$PG_USER\""
    for f in "${files[@]}"; do
      PGPASSWORD=$PG_PASSWORD psql -h 127.0.0.1 -p "$PGPORT" -U "$PG_USER" -d "$db" -X -q -v ON_ERROR_STOP=1 \
        -v pgport="$PGPORT" -v pgpassword="$PG_PASSWORD" -f "$f"
    done
    psql_admin -c "COMMENT ON DATABASE $db IS 'schema $hash'"
    REBUILT=1
  fi
done
# The sample client database (database/client_sample.sql), rebuilt when that file changed.
sample="sample $(sha256sum database/client_sample.sql | cut -c1-16)"; [ "$(psql_admin -At -c "SELECT shobj_description(oid, 'pg_database') FROM pg_database WHERE datname = 'ks_client'")" = "$sample" ] || { echo "db-start: building database ks_client"; psql_admin -c "DROP DATABASE IF EXISTS ks_client WITH (FORCE)" -c "CREATE DATABASE ks_client OWNER \"$PG_USER\" ENCODING 'UTF8' TEMPLATE template0"; PGPASSWORD=$PG_PASSWORD psql -h 127.0.0.1 -p "$PGPORT" -U "$PG_USER" -d ks_client -X -q -v ON_ERROR_STOP=1 -f database/client_sample.sql; psql_admin -c "COMMENT ON DATABASE ks_client IS '$sample'"; }

# 3. The SQL Server stand-in
OUT="$ROOT/stubs/TdsServer/bin/Release/net10.0/TdsServer.dll"
before=$(stat -c %Y "$OUT" 2>/dev/null || echo 0)
dotnet build "$ROOT/stubs/TdsServer/TdsServer.csproj" -c Release -nologo -v q >"$RUN_DIR/build.log" 2>&1 \
  || { cat "$RUN_DIR/build.log"; exit 1; }
after=$(stat -c %Y "$OUT")
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$TDS_PORT") 2>/dev/null; }
PID_FILE="$RUN_DIR/tdsserver.pid"
if [ -f "$PID_FILE" ] && kill -0 "$(cat "$PID_FILE")" 2>/dev/null; then
  if [ "$before" != "$after" ] || [ "$REBUILT" = 1 ]; then
    kill "$(cat "$PID_FILE")"
    for i in $(seq 1 50); do listening || break; sleep 0.1; done
  fi
fi
if ! listening; then
  setsid nohup dotnet "$OUT" --port "$TDS_PORT" \
    --pg "Host=127.0.0.1;Port=$PGPORT;Username=$PG_USER;Password=$PG_PASSWORD" \
    >"$RUN_DIR/tdsserver.log" 2>&1 </dev/null &
  echo $! >"$PID_FILE"
  for i in $(seq 1 100); do listening && break; sleep 0.2; done
  listening || { cat "$RUN_DIR/tdsserver.log"; echo "db-start: the stand-in did not start" >&2; exit 1; }
fi
echo "db-start: PostgreSQL $PG_VERSION on $PGPORT, SQL Server stand-in on 127.0.0.1:$TDS_PORT (log $RUN_DIR/tdsserver.log)"
