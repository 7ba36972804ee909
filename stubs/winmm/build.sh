#!/bin/sh
# Stand-in for the Windows multimedia library (winmm.dll): builds the Linux library that the .NET
# runtime loads for [DllImport("winmm.dll")]. Usage: sh stubs/winmm/build.sh [OUTPUT_DIR]
# The soname lets a copy loaded once by full path (NativeLibrary.Load) serve every later
# DllImport("winmm.dll") in the process, so the host and the plug-in share one microphone.
set -e
here=$(dirname "$0")
out=${1:-$here}
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -Wl,-soname,winmm.dll.so -o "$out/winmm.dll.so" "$here/winmm.c" -lpthread -lm
