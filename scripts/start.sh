#!/usr/bin/env bash
# Builds, lays out the site and serves it at http://127.0.0.1:${SITE_PORT:-8080}/
# together with the stand-ins from stubs/. Stop it with: scripts/servers.sh stop
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/build.sh
scripts/servers.sh start
