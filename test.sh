#!/bin/bash
# Builds the three parts and the stand-ins, starts them (stubs/start.sh), runs every test project,
# then stops what it started. Exits non-zero when anything fails.
set -u
ROOT=$(cd "$(dirname "$0")" && pwd)
"$ROOT/stubs/start.sh" || { "$ROOT/stubs/stop.sh"; exit 1; }
rc=0
for p in 001_QUANELIX/tests/LorroRo.Tests.csproj 002_QUANELIX/tests/DorvaVik.Tests.csproj 003_QUANELIX/tests/FENTELIOUserSync.Tests.csproj; do
    dotnet test "$ROOT/$p" || rc=1
done
"$ROOT/stubs/stop.sh"
exit $rc
