#!/bin/bash
# Builds everything and runs all tests (under Xvfb, with mono). Run from the repository root.
set -e
cd "$(dirname "$0")"
dotnet build SeltaRel.slnx
cd tests/SeltaRel.Tests/bin/Debug/net48
# the frame-buffer bench runs in a process of its own
xvfb-run -a mono xunit.console.exe SeltaRel.Tests.dll -noshadow -notrait Part=Bench
xvfb-run -a mono xunit.console.exe SeltaRel.Tests.dll -noshadow -trait Part=Bench
