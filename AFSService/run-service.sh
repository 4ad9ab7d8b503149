#!/usr/bin/env bash
# Runs the synchronization service AFSService/bin/AFSService.exe under mono-service.
#   run-service.sh start DIR   DIR is windir (its aamsettings.ini gives [AFS] AFSPath) and the working folder
#   run-service.sh stop DIR    SIGTERM to the pid in DIR/AFSService.lock: the service's OnStop runs
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=$(cd "$2" && pwd)
lock=$dir/AFSService.lock
if [ "$1" = stop ]; then
  pid=$(cat "$lock" 2>/dev/null) || exit 0
  kill "$pid" 2>/dev/null || exit 0
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
  exit 0
fi
MONO_IOMAP=all windir=$dir mono-service -l:"$lock" -d:"$dir" "$here/bin/AFSService.exe"
