#!/bin/bash
# Builds the site, makes its SQLite database and serves site/ (and the partner stand-in in stubs/)
# with Apache and mod_mono on http://127.0.0.1:8086/.  "bash start.sh stop" stops it.
set -e
cd "$(dirname "$0")"
export PDO_SITE=$PWD/site PDO_STUBS=$PWD/stubs PDO_RUN=${PDO_RUN:-/tmp/pdo-site}
if [ "$1" = stop ]; then
  apache2 -f "$PWD/apache.conf" -k stop || true
  pkill -f "mod-mono-server4.exe --filename $PDO_RUN/" || true
  exit
fi
dotnet build NetCMS.csproj -nologo -v q
[ -f site/App_Data/netcms.db ] || sqlite3 site/App_Data/netcms.db < site/App_Data/schema.sql
mkdir -p "$PDO_RUN"
# www-data serves the tree: let it through the folders above it where it can't pass
d=$PWD
until runuser -u www-data -- test -r "$PWD/site/web.config" || [ "$d" = / ]; do chmod o+x "$d"; d=$(dirname "$d"); done
chown www-data:www-data "$PDO_RUN" site/App_Data site/App_Data/netcms.db site/api
apache2 -f "$PWD/apache.conf" -k start
