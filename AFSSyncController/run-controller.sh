#!/usr/bin/env bash
# Starts the tray program AFSSyncController.exe under Xvfb with trayer, from its folder (which holds Icos/).
#   windir=DIR bash AFSSyncController/run-controller.sh [DISPLAY]    (default display :55)
# DIR holds aamsettings.ini with [AFS] AFSPath=<the AFS publication folder>. Build first with
# dotnet build AFSSyncController/AFSSyncController.csproj. Xvfb and trayer end with the program.
here=$(cd "$(dirname "$0")" && pwd)
export DISPLAY=${1:-:55} MONO_IOMAP=all windir=${windir:?set windir to the folder that holds aamsettings.ini}
Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 & xvfb=$!
sleep 1
trayer --edge top --align right --widthtype request --height 24 --SetDockType true >/dev/null 2>&1 & tray=$!
trap 'kill $tray $xvfb 2>/dev/null' EXIT
cd "$here/bin" && mono AFSSyncController.exe
