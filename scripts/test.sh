#!/usr/bin/env bash
# Builds everything, lays out the site, starts the servers and stand-ins the tests use
# (scripts/servers.sh), runs the xunit tests under Mono, and stops the servers again.
set -uo pipefail
cd "$(dirname "$0")/.."
scripts/build.sh || exit 1
# The tests' connection string (App.config) names the stand-in's default port; SQL_PORT moves it.
sed -i "s/127\.0\.0\.1,[0-9]*/127.0.0.1,${SQL_PORT:-14330}/" tests/EvnoLix.Tests/bin/Debug/EvnoLix.Tests.dll.config
if [ -d tests/site ]; then mkdir -p out/site/tests; cp -r tests/site/. out/site/tests/; fi
trap 'scripts/servers.sh stop' EXIT
scripts/servers.sh start
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=out/test-results.xml
mono "$runner" tests/EvnoLix.Tests/bin/Debug/EvnoLix.Tests.dll -noshadow -parallel none -xml "$out" "$@"
rc=$?
if [ -f "$out" ]; then
    python3 - "$out" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().findall('assembly')
n = lambda k: sum(int(x.get(k, 0)) for x in a)
print("%d passed, %d failed, %d skipped" % (n('passed'), n('failed') + n('errors'), n('skipped')))
PY
fi
exit $rc
