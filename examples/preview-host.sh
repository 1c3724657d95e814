#!/usr/bin/env bash
# Does the part of Windows' screen saver dialog for /p: opens a small window of another process
# (xlogo, 152x112, the size of the dialog's preview box), starts the saver's preview inside it,
# and closes that window after a few seconds; the preview then ends by itself.
# Usage: examples/preview-host.sh <path to telveRixScreensaver.exe> [seconds]   (needs DISPLAY)
set -euo pipefail
exe=${1:?path to telveRixScreensaver.exe}
xlogo -title "preview host $$" -geometry 152x112+40+40 &
host_pid=$!
host=$(xdotool search --sync --onlyvisible --name "preview host $$" | head -n1)
echo "host window $host"
mono "$exe" /p "$host" &
preview_pid=$!
sleep "${2:-8}"
kill "$host_pid"
echo "host window closed at $(date +%T.%N)"
wait "$preview_pid" && echo "preview ended at $(date +%T.%N), exit $?"
