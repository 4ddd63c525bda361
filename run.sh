#!/bin/bash
# Starts a built program under Mono: ./run.sh build/Setup.exe [ARGUMENTS]
# MoveFileEx comes from the stand-in in build/mono.config, the launcher's Python is linked to the
# machine's python3, and with no DISPLAY set the program gets a display of its own from xvfb-run.
export MONO_CONFIG="$(cd "$(dirname "$0")" && pwd)/build/mono.config"
python="$HOME/.cache/codex-runtimes/codex-primary-runtime/dependencies/python/python.exe"
mkdir -p "$(dirname "$python")" && ln -sf /usr/bin/python3 "$python"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$@"; fi
exec mono "$@"
