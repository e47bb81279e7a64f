#!/usr/bin/env bash
# Starts LanbeTia.exe under Wine on Linux: publishes it self-contained, places Microsoft's
# d3dcompiler_47.dll beside it (Wine's own cannot compile cs_5_0 HLSL) and runs it in a virtual
# X display with the given arguments. The exit code is LanbeTia.exe's.
#
#   tools/run-wine.sh [ARGS]            e.g. tools/run-wine.sh --selftest
#
# Environment:
#   LANBETIA_OUT=DIR        publish folder (default: artifacts/win-x64, or win-arm64 on Arm)
#   LANBETIA_NO_PUBLISH=1   skip the publish when DIR already holds LanbeTia.exe
#   WINEPREFIX=DIR          Wine prefix (default: DIR/wineprefix; made on first use)
# Needs: dotnet SDK 10, and apt packages wine wine64 xvfb xauth libgl1-mesa-dri mesa-utils.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"

case "$(uname -m)" in
  aarch64|arm64) rid=win-arm64; arch=arm64 ;;
  *) rid=win-x64; arch=x64 ;;
esac
out="${LANBETIA_OUT:-$root/artifacts/$rid}"
mkdir -p "$out"
out="$(cd "$out" && pwd)"

for tool in wine xvfb-run; do
  command -v "$tool" >/dev/null || { echo "run-wine: '$tool' not found; install: sudo apt-get install wine wine64 xvfb xauth libgl1-mesa-dri mesa-utils" >&2; exit 127; }
done

if [[ "${LANBETIA_NO_PUBLISH:-}" != 1 || ! -f "$out/LanbeTia.exe" ]]; then
  # Publish logs go to stderr so stdout carries only the program's own output.
  dotnet publish "$root/LanbeTia/LanbeTia.csproj" -c Release -r "$rid" --self-contained \
    -o "$out" --artifacts-path "$out/build" -nologo -v quiet -clp:ErrorsOnly >&2
fi

# The restore of LanbeTia.csproj fetched the SDK package through its PackageDownload item.
pkgs="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
dll="$pkgs/microsoft.windows.sdk.cpp/10.0.26100.9169/c/Redist/D3D/$arch/d3dcompiler_47.dll"
[[ -f "$dll" ]] || { echo "run-wine: $dll missing (restore LanbeTia/LanbeTia.csproj first)" >&2; exit 1; }
cp -f "$dll" "$out/"

export WINEPREFIX="${WINEPREFIX:-$out/wineprefix}"
export WINEDEBUG=-all
export WINEDLLOVERRIDES="d3dcompiler_47=n,b"
# .NET's W^X double mapping of JIT code breaks under Wine: freeing dynamic methods (JSON, compiled
# regexes) ends in "Internal CLR error" at the first GC that finalizes them.
export DOTNET_EnableWriteXorExecute=0
# xvfb-run and wine both hand back the program's exit code. Waiting for the wineserver to end
# before the virtual display goes keeps Wine's helper processes from losing their X connection.
set +e
xvfb-run -a sh -c 'wine "$0" "$@"; rc=$?; wineserver -w; exit $rc' "$out/LanbeTia.exe" "$@"
rc=$?
set -e
exit "$rc"
