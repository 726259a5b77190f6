#!/usr/bin/env bash
# Sets up the MariaDB server the tests use on a clean Debian machine (run as root):
# installs mariadb-server when missing, starts it in the background, creates pos_db and pos_user,
# and writes the program's settings file (~/.config/OBRENEX/mysql_config.json) pointing at 127.0.0.1:3306.
set -euo pipefail

if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mariadb-server mariadb-client
fi

mkdir -p /run/mysqld
chown mysql:mysql /run/mysqld
if ! mariadb-admin ping >/dev/null 2>&1; then
    /usr/sbin/mariadbd --user=mysql >/tmp/mariadbd.log 2>&1 &
    echo $! > /tmp/mariadbd.pid
fi
for _ in $(seq 1 60); do
    mariadb-admin ping >/dev/null 2>&1 && break
    sleep 1
done
mariadb-admin ping

mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS pos_db;
CREATE USER IF NOT EXISTS 'pos_user'@'localhost' IDENTIFIED BY 'pos_pass';
CREATE USER IF NOT EXISTS 'pos_user'@'127.0.0.1' IDENTIFIED BY 'pos_pass';
GRANT ALL PRIVILEGES ON *.* TO 'pos_user'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'pos_user'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL

mkdir -p "$HOME/.config/OBRENEX" "$HOME/.local/share"
cat > "$HOME/.config/OBRENEX/mysql_config.json" <<'JSON'
{
  "Host": "127.0.0.1",
  "Port": "3306",
  "UseLanDiscovery": false,
  "IsLanServerMode": false,
  "LanDiscoveryPort": 40201,
  "Username": "pos_user",
  "Password": "pos_pass",
  "Database": "pos_db",
  "EnableSync": false,
  "SyncIntervalMinutes": 5
}
JSON
echo "MariaDB ready: pos_db on 127.0.0.1:3306"
