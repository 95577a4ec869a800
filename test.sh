#!/usr/bin/env bash
# Builds everything (solution and native stand-ins) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build TimeAttendance.slnx
# one test project at a time: several of them start the DataHub service and the stand-ins on their ports
dotnet test TimeAttendance.slnx --no-build -m:1
