#!/usr/bin/env bash
# Installs (Debian's redmine, redmine-sqlite and thin), seeds and starts the local Redmine on
# http://127.0.0.1:3000, for the library's tests and example. Safe to run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)
url=http://127.0.0.1:3000/

if [ ! -d /usr/share/redmine ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y redmine redmine-sqlite thin
fi

cd /usr/share/redmine
bin/rails runner -e production "$here/seed.rb"

if ! curl -s -o /dev/null "$url"; then
  nohup bin/rails server -e production -b 127.0.0.1 -p 3000 > /tmp/redmine-server.log 2>&1 &
  for i in $(seq 120); do
    curl -s -o /dev/null "$url" && break
    sleep 1
  done
fi
curl -sf -o /dev/null "$url" || { cat /tmp/redmine-server.log; exit 1; }
echo "Redmine is up at $url"
