#!/usr/bin/env bash
# The test command: installs what is missing, starts the stand-ins over a fresh POS database and an empty
# web stand-in data folder, builds the client and its tests, and runs them under Xvfb with Mono.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
bash "$top/stubs/install.sh"
export SQL_PORT=${SQL_PORT:-14330} WEB_PORT=${WEB_PORT:-18080}
export WEISHOP_DATA=$(mktemp -d)
trap 'kill $(cat "$top"/stubs/.run/*.pid) 2>/dev/null || true' EXIT
bash "$top/stubs/start.sh" --fresh
dotnet build -v q -nologo "$top/tests/WeiShopClient.Tests.csproj"
out=$top/tests/bin/Debug/net48
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* "$out/"
cd "$out"
status=0
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono xunit.console.exe WeiShopClient.Tests.dll -noappdomain -noshadow -xml results.xml "$@" || status=$?
sed -n 's/.*<assembly [^>]*passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' results.xml
exit $status
