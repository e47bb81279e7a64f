#!/usr/bin/env bash
# Places the llama-server STAND-IN (this folder; it runs no model) in an agent folder, as
# LlamaServerHost expects it under SOLRELIX_AGENT_DIR:
#   AGENT_DIR/llama/llama-server.exe and an empty AGENT_DIR/models/solrelix-assistant.gguf.
# Usage: place.sh AGENT_DIR [RID]
#   no RID:  a native build; on Linux the apphost is renamed llama-server.exe (it needs the
#            shared .NET runtime that the SDK here brings).
#   win-x64: a self-contained Windows build, to run under Wine next to LanbeTia.exe.
set -euo pipefail
dir="${1:?usage: place.sh AGENT_DIR [RID]}"
rid="${2:-}"
here="$(cd "$(dirname "$0")" && pwd)"
# Own build folder, so this never disturbs the solution's build of the same project.
art="$(mktemp -d)"
trap 'rm -rf "$art"' EXIT
mkdir -p "$dir/llama" "$dir/models"
if [ -n "$rid" ]; then
  dotnet publish "$here/llama-server.csproj" -c Release -r "$rid" --self-contained \
    --artifacts-path "$art" -o "$dir/llama" -nologo -v q
else
  dotnet publish "$here/llama-server.csproj" -c Release --artifacts-path "$art" -o "$dir/llama" -nologo -v q
  [ -f "$dir/llama/llama-server" ] && mv -f "$dir/llama/llama-server" "$dir/llama/llama-server.exe"
fi
: > "$dir/models/solrelix-assistant.gguf"
echo "placed: $dir/llama/llama-server.exe"
