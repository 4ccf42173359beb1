#!/usr/bin/env bash
# Builds both programs and runs all tests. Run from anywhere; needs the packages .ci/run installs.
set -euo pipefail
cd "$(dirname "$0")/.."

# --- Outliner (net48, Mono, Xvfb) ---

# --- Configurator (net10.0, Avalonia headless) ---
dotnet build src/Cortex.csproj
dotnet test tests/Configurator.Tests

