#!/usr/bin/env bash
# Starts the Hub replacement: a private MariaDB server with the settings of DataHub/conf/my.cnf,
# its own data folder (HUB_DIR, default /tmp/hub-$HUB_PORT) and port (HUB_PORT), then loads hub.sql.
set -e
here=$(cd "$(dirname "$0")" && pwd)
: "${HUB_PORT:?set HUB_PORT to the port of the Hub server}"
dir=${HUB_DIR:-/tmp/hub-$HUB_PORT}
if [ ! -d "$dir/data" ]; then
  mkdir -p "$dir"
  mariadb-install-db --no-defaults --datadir="$dir/data" --user=root --auth-root-authentication-method=normal > "$dir/install.log"
fi
mariadbd --defaults-file="$here/conf/my.cnf" --datadir="$dir/data" --socket="$dir/sock" --port="$HUB_PORT" --user=root > "$dir/server.log" 2>&1 &
for i in $(seq 60); do
  mariadb --socket="$dir/sock" -uroot -e 'SELECT 1' > /dev/null 2>&1 && break
  sleep 1
done
mariadb --socket="$dir/sock" -uroot < "$here/hub.sql"
echo "Hub server on port $HUB_PORT, folder $dir"
