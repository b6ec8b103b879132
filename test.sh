#!/bin/bash
# Restores, builds the solution and runs the tests under Mono and Xvfb.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build quarovo.slnx -c Release -nologo -v q
export MONO_IOMAP=all
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Release/net48/quarovo.Tests.dll -noshadow "$@"
