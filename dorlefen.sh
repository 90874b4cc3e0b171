#!/usr/bin/env bash
# Builds Dorlefen with its stand-ins, runs the tests, or starts a program on the current X display.
#   bash dorlefen.sh test    build everything (the stand-ins too) and run all the tests under Xvfb
#   bash dorlefen.sh app     start the resident program (tray, Ctrl+PrtSc)
#   bash dorlefen.sh setup   start the setup wizard
#   bash dorlefen.sh build   build only
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
export LD_LIBRARY_PATH="$root/out/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs:$PATH"   # the Explorer stand-in, stubs/explorer.exe
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# Mono maps kernel32.dll into its own process, so that stand-in is preloaded into it.
mono() { LD_PRELOAD="$root/out/native/libkernel32.so" command mono "$@"; }

build() {
  mkdir -p out/native
  # The Win32 stand-in, under each DLL name that the code imports.
  for lib in user32 kernel32 dwmapi; do
    gcc -shared -fPIC -O2 -Wall -o "out/native/lib$lib.so" stubs/native/win32.c -lX11 -lXtst -lpthread -ldl
  done
  for p in setup/DorlefenSetup.csproj stubs/TranslateServer/TranslateServer.csproj tests/Dorlefen.Tests.csproj; do
    dotnet build -c Release -nologo -v q "$p"
  done
}

# The translation stand-in on this machine, and the setting that points the program at it.
translate_standin() {
  local url="http://127.0.0.1:${TRANSLATE_PORT:-8765}"
  # Started as mono itself, not through the function's subshell, so that the EXIT trap's kill ends it.
  command mono stubs/TranslateServer/bin/Release/TranslateServer.exe "$url/" &
  local settings="${XDG_CONFIG_HOME:-$HOME/.config}/Dorlefen/settings.txt"
  mkdir -p "$(dirname "$settings")"
  touch "$settings"
  sed -i '/^TranslateUrl=/d' "$settings"
  echo "TranslateUrl=$url" >> "$settings"
}

case "${1:-test}" in
  build) build ;;
  test)
    build
    runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -n 1)
    export HOME="$root/out/home"   # settings, registry and pictures start empty
    rm -rf "$HOME"; mkdir -p "$HOME"
    xvfb-run -a -s "-screen 0 1280x800x24 +extension RECORD" env LD_PRELOAD="$root/out/native/libkernel32.so" mono "$runner" tests/bin/Release/Dorlefen.Tests.dll -parallel none -noshadow
    ;;
  app)
    [ -f out/native/libuser32.so ] || build
    translate_standin
    trap 'kill %1 2>/dev/null' EXIT
    mono app/bin/Release/Dorlefen.exe
    ;;
  setup)
    [ -f out/native/libuser32.so ] || build
    mono setup/bin/Release/DorlefenSetup.exe
    ;;
  *) echo "usage: bash dorlefen.sh [test|app|setup|build]" >&2; exit 2 ;;
esac
