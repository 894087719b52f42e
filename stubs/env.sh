# Environment in which the control panel and its tests run on Linux (source it from bash):
# the Windows API's stand-in of stubs/win32, and the stand-in programs of stubs/bin on PATH.
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export LD_PRELOAD="$stubs_dir/win32/build/libwin32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$stubs_dir/win32/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs_dir/bin:$PATH"
export PCOIP_CONTROL_PANEL_EXE="$stubs_dir/../src/bin/Debug/net48/PCoIPControlPanel.exe"
