#!/usr/bin/env bash
# Start script for this machine: runs the built launcher "Obbera Clean.exe" with Mono, passing its
# arguments on (/widget starts the widget). Mono asks for the relative path
# WindowsPowerShell\v1.0\powershell.exe and starts it only when the current folder holds a file of that
# literal name beside the real path, so that link is made here at run time and never committed.
here="$(cd "$(dirname "$0")" && pwd)"
ln -sf "WindowsPowerShell/v1.0/powershell.exe" "$here/WindowsPowerShell\\v1.0\\powershell.exe"
cd "$here" || exit 1
exec mono "$here/../src/ObberaClean/bin/Debug/net48/Obbera Clean.exe" "$@"
