#!/bin/bash
# Builds MirageFlickr and starts it under Mono, inside Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -nologo -v q
cd src/bin/Release/net48
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
  # a window manager, where one is installed, lets the window maximise over the whole screen
  exec xvfb-run -a -s "-screen 0 1280x1024x24" sh -c '(openbox >/dev/null 2>&1 &); exec mono MirageFlickr.exe "$@"' sh "$@"
fi
exec mono MirageFlickr.exe "$@"
