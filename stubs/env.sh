# Environment in which the control panel and its tests run on Linux (source it from bash):
# the Windows API's stand-in of stubs/win32, and the stand-in programs of stubs/bin on PATH.
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export LD_PRELOAD="$stubs_dir/win32/build/libwin32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$stubs_dir/win32/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs_dir/bin:$PATH"
export PCOIP_CONTROL_PANEL_EXE="$stubs_dir/../src/bin/Debug/net48/PCoIPControlPanel.exe"

# Starts Xvfb on a free display, with trayer as its system tray, and exports DISPLAY; the two
# process ids are left in display_pids.
start_display() {
    local n=90
    while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    export DISPLAY=:$n
    Xvfb $DISPLAY -screen 0 1024x768x24 -nolisten tcp > /dev/null 2>&1 &
    display_pids=$!
    for i in $(seq 100); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
    trayer > /dev/null 2>&1 &
    display_pids="$display_pids $!"
}
