#!/bin/sh
# Builds everything and runs all tests under Mono, with Xvfb for the windows. As root, the tests
# run as nobody, since Mono counts root as a Windows administrator and the code refuses some jobs
# to administrators; they run from a copy that the user nobody can read.
set -e
cd "$(dirname "$0")"
sh build.sh tests/Tests.csproj
run=$(mktemp -d)
chmod 755 "$run"
mkdir -m 777 "$run/tmp"
cp -r tests/bin/Debug/net48 "$run/bin"
cp bin/stubs/libwin32.so "$run/bin/"
sed "s|$(pwd)/bin/stubs/|$run/bin/|g" bin/stubs/mono.config > "$run/bin/mono.config"
Xvfb -displayfd 1 -nolisten tcp > "$run/display" 2>/dev/null &
xvfb=$!
while [ ! -s "$run/display" ]; do sleep 0.2; done
trap 'kill $xvfb; rm -rf "$run"' EXIT
user=""
[ "$(id -u)" = 0 ] && user="setpriv --reuid=65534 --regid=65534 --clear-groups"
status=0
cd "$run/bin"
DISPLAY=":$(cat "$run/display")" HOME="$run/tmp" TMPDIR="$run/tmp" MONO_CONFIG="$run/bin/mono.config" $user \
  mono "$run/bin/xunit.console.exe" "$run/bin/Tests.dll" -parallel none "$@" > "$run/out.txt" 2>&1 || status=$?
cat "$run/out.txt"
awk '/Total:/ { gsub(",", ""); print $3 - $5 - $7 - $9 " passed, " $5 + $7 " failed, " $9 " skipped" }' "$run/out.txt"
exit $status
