#!/usr/bin/env bash
# Builds both programs and runs all tests. Run from anywhere; needs the packages .ci/run installs.
set -euo pipefail
cd "$(dirname "$0")/.."

# --- Outliner (net48, Mono, Xvfb) ---
dotnet build outliner/Cortex.csproj
dotnet build tests/Outliner.Tests/Outliner.Tests.csproj
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The program keeps its brains in the documents folder (HOME under Mono): a scratch one here.
home="$(mktemp -d)"
HOME="$home" MONO_IOMAP=all xvfb-run -a timeout 600 mono "$runner" tests/Outliner.Tests/bin/Debug/net48/Outliner.Tests.dll -parallel none -noshadow
rm -rf "$home"

# --- Configurator (net10.0, Avalonia headless) ---
dotnet build src/Cortex.csproj
dotnet test tests/Configurator.Tests

