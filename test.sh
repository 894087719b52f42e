#!/bin/bash
# Installs what is missing, builds the solution and the Windows API's stand-in (stubs/win32), and
# runs all tests on an X display of its own (Xvfb, with trayer as its system tray).
set -e
cd "$(dirname "$0")"

missing=""
for package in mono-complete xvfb trayer gcc libx11-dev xdotool; do
    dpkg -s $package > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build PCoIPControlPanel.slnx
mkdir -p stubs/win32/build
gcc -shared -fPIC -O2 -Wall -o stubs/win32/build/libwin32.so stubs/win32/win32.c -lX11 -lpthread
for name in user32 advapi32 Advapi32 userenv wintrust Wintrust; do
    ln -sf libwin32.so stubs/win32/build/lib$name.so
done

. stubs/env.sh
# The tests keep their registry apart from the machine's.
export MONO_REGISTRY_PATH=$(mktemp -d)
trap 'kill $display_pids 2> /dev/null; rm -rf "$MONO_REGISTRY_PATH"' EXIT
start_display

dotnet test PCoIPControlPanel.slnx --no-build
