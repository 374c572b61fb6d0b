#!/usr/bin/env bash
# Installs the 32-bit runtime where it is missing, builds, then runs under the i386 Mono either
# every test (bash build.sh test) or the example (bash build.sh example IN OUT [FILTER]).
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
rt=$root/.i386
export DEBIAN_FRONTEND=noninteractive

pkgs="mono-runtime mono-devel libmono-system-drawing4.0-cil libc6:i386 zlib1g:i386
  libgssapi-krb5-2:i386 libcairo2:i386 libexif12:i386 libfontconfig1:i386 libgif7:i386
  libglib2.0-0:i386 libharfbuzz0b:i386 libjpeg62-turbo:i386 libpango-1.0-0:i386
  libpangocairo-1.0-0:i386 libpng16-16:i386 libtiff6:i386 libx11-6:i386"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
    dpkg --add-architecture i386
    apt-get update -q
    apt-get install -y -q $pkgs
fi

# The i386 Mono and libgdiplus cannot be installed beside the native Mono, so they are unpacked
# into .i386 and given a Mono config whose library folder points there.
if [ ! -f "$rt/config" ]; then
    rm -rf "$rt" && mkdir -p "$rt/deb"
    (cd "$rt/deb" && apt-get download mono-runtime-sgen:i386 mono-runtime-common:i386 libgdiplus:i386)
    for deb in "$rt"/deb/*.deb; do dpkg-deb -x "$deb" "$rt"; done
    sed "s|\$mono_libdir|$rt/usr/lib|g" "$rt/etc/mono/config" > "$rt/config"
fi
export LD_LIBRARY_PATH=$rt/usr/lib MONO_CONFIG=$rt/config

case "${1:-}" in
test)
    dotnet build tests/SRT.Tests.csproj -nologo -v q
    runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    "$rt/usr/bin/mono-sgen" "$runner" tests/bin/Debug/net48/SRT.Tests.dll
    ;;
example)
    dotnet build example/SRT.Example.csproj -nologo -v q
    shift
    "$rt/usr/bin/mono-sgen" example/bin/Debug/net48/SRT.Example.exe "$@"
    ;;
*)
    echo "usage: bash build.sh test | bash build.sh example IN OUT [FILTER]" >&2
    exit 2
    ;;
esac
