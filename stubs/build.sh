#!/bin/sh
# Builds the Windows stand-in library (stubs/win32.c) into bin/stubs and writes bin/stubs/mono.config:
# Mono's own config with its kernel32.dll block dropped and kernel32.dll, ole32.dll and shell32.dll mapped to that library. Run
# programs with MONO_CONFIG pointing at it.
set -e
out="$(cd "$(dirname "$0")/.." && pwd)/bin/stubs"
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libwin32.so" "$(dirname "$0")/win32.c"
sed -e '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' \
    -e "s|</configuration>|$(for dll in kernel32 ole32 shell32; do printf '<dllmap dll="i:%s.dll" target="%s"/>' $dll "$out/libwin32.so"; done)</configuration>|" \
    /etc/mono/config > "$out/mono.config"
