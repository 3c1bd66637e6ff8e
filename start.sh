#!/bin/sh
# Builds AlnoTor.exe and starts it under Mono, under Xvfb when no display is set. Arguments
# (--classic, --self-test, ...) pass on.
set -e
here=$(cd "$(dirname "$0")" && pwd)
sh "$here/build.sh" AlnoTor.csproj
export MONO_CONFIG="$here/bin/stubs/mono.config"
[ -n "$DISPLAY" ] || exec xvfb-run -a mono "$here/bin/Debug/net48/AlnoTor.exe" "$@"
exec mono "$here/bin/Debug/net48/AlnoTor.exe" "$@"
