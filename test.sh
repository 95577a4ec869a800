#!/usr/bin/env bash
# Builds everything (solution and native stand-ins) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build TimeAttendance.slnx
dotnet test TimeAttendance.slnx --no-build
