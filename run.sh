#!/usr/bin/env bash
# TelveNex를 Mono와 Xvfb에서: 없는 패키지 설치, 빌드, 그다음
#   bash run.sh test             테스트
#   bash run.sh start [--tray]   중계 서버 대체 구현(stubs/relay)과 함께 실행
set -e
cd "$(dirname "$0")"
need="mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth fonts-nanum"
dpkg -s $need >/dev/null 2>&1 || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; }
dotnet build -nologo -v q tests >/dev/null
dotnet build -nologo -v q stubs/relay >/dev/null
mkdir -p bin
for lib in kernel32 user32; do gcc -shared -fPIC stubs/win32.c -o bin/lib$lib.so; done
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/bin" MONO_IOMAP=all RELAY="$PWD/stubs/relay/bin/Debug/net10.0/relay.dll"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
  Xvfb :71 -screen 0 1280x1024x24 -nolisten tcp 2>/dev/null &
  export DISPLAY=:71
  sleep 1
fi
case $1 in
  test)
    xunit=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    export HOME=$(mktemp -d) && export XDG_DATA_HOME=$HOME/.local/share
    mono "$xunit" tests/bin/Debug/net48/TelveNex.Tests.dll -noappdomain ;;
  start)
    shift
    if ! (exec 3<>/dev/tcp/127.0.0.1/8787) 2>/dev/null; then dotnet "$RELAY" & fi
    mono src/bin/Debug/net48/TelveNex.exe "$@" ;;
  *) echo "bash run.sh test | start [--tray]"; exit 2 ;;
esac
