#!/bin/sh
# Installs what the build and the runs need (as root, through apt-get), builds the Windows
# stand-in library stubs/win32.c into bin/stubs with bin/stubs/mono.config, Mono's own config with
# kernel32.dll, ole32.dll and shell32.dll mapped to that library (run with MONO_CONFIG set to it),
# and builds the projects given.
set -e
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth lua5.1 gcc"
if [ "$(id -u)" = 0 ] && ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
mkdir -p bin/stubs
gcc -shared -fPIC -O2 -o bin/stubs/libwin32.so stubs/win32.c
# Mono maps kernel32.dll to itself in a block of its own, which goes.
sed -e '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' \
    -e "s|</configuration>|$(for dll in kernel32 ole32 shell32; do printf '<dllmap dll="i:%s.dll" target="%s"/>' $dll "$(pwd)/bin/stubs/libwin32.so"; done)</configuration>|" \
    /etc/mono/config > bin/stubs/mono.config
for project in "$@"; do dotnet build "$project" -nologo -v q; done
