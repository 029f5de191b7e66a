#!/bin/bash
# Installs the Debian packages that are missing, builds everything and runs the tests.
set -eo pipefail
cd "$(dirname "$0")"
PACKAGES="mono-complete libgdiplus gcc xvfb fonts-wqy-microhei p7zip-full socat"
MISSING=$(for p in $PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$MISSING" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $MISSING
fi
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
    Xvfb :97 -screen 0 1280x1024x24 >/dev/null 2>&1 &
    XVFB=$!
    trap 'kill $XVFB' EXIT
    export DISPLAY=:97
fi
dotnet build NortaRix.slnx
# The tally-light tests open a pseudo-terminal as a serial port, which Mono needs this for.
# Each light's send loop holds a pool thread, and Mono's pool starts with one running thread a
# core (SetMinThreads does not raise that), so the run allows more from the start.
MONO_THREADS_PER_CPU=8 LD_PRELOAD="$PWD/stubs/FirmataDevice/libptyioctl.so" dotnet test NortaRix.slnx --no-build 2>&1 | tee /tmp/nortarix-test.log
grep -E "^(Passed|Failed)!" /tmp/nortarix-test.log | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
