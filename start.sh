#!/bin/bash
# Builds MirageFlickr and starts it under Mono, inside Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -nologo -v q
cd src/bin/Release/net48
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a -s "-screen 0 1280x1024x24" mono MirageFlickr.exe "$@"
fi
exec mono MirageFlickr.exe "$@"
