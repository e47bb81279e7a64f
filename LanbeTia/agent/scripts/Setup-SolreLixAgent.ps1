# Installs the AI assistant's one-time download into its agent folder: llama.cpp's llama-server
# (the Windows release build, with its DLLs) and the assistant's model, Qwen3-4B Q4_K_M (about 2 GB).
# The folder is SOLRELIX_AGENT_DIR when set, else %LOCALAPPDATA%\SolreLix\agent, as SolreLix reads it.
#
#   powershell -ExecutionPolicy Bypass -File agent\scripts\Setup-SolreLixAgent.ps1
#
# Run it from the SolreLix folder. What is already installed is kept; a failed download stops the
# script with exit code 1 and leaves no half-written file behind.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

$root = if ("$env:SOLRELIX_AGENT_DIR".Trim()) { $env:SOLRELIX_AGENT_DIR } else { Join-Path $env:LOCALAPPDATA 'SolreLix\agent' }
$llama = Join-Path $root 'llama'
$model = Join-Path $root 'models\solrelix-assistant.gguf'
$releases = 'https://api.github.com/repos/ggml-org/llama.cpp/releases/latest'
$modelUrl = 'https://huggingface.co/Qwen/Qwen3-4B-GGUF/resolve/main/Qwen3-4B-Q4_K_M.gguf'

function Stop-Setup([string]$what, $err) {
    Write-Host "Setup failed: $what could not be downloaded ($($err.Exception.Message))."
    Write-Host 'Check the internet connection and run the script again.'
    exit 1
}

Write-Host "Installing the SolreLix assistant into $root"
New-Item -ItemType Directory -Force -Path $llama, (Split-Path $model) | Out-Null

if (Test-Path (Join-Path $llama 'llama-server.exe')) {
    Write-Host 'llama-server is already installed.'
} else {
    Write-Host "Downloading llama.cpp's llama-server (Windows, Vulkan build)..."
    $zip = Join-Path ([IO.Path]::GetTempPath()) 'solrelix-llama.zip'
    try {
        $release = Invoke-RestMethod -Uri $releases -Headers @{ 'User-Agent' = 'SolreLix-setup' }
        $asset = $release.assets | Where-Object name -like '*-bin-win-vulkan-x64.zip' | Select-Object -First 1
        if (-not $asset) { throw "release $($release.tag_name) has no Windows Vulkan x64 build" }
        Invoke-WebRequest -Uri $asset.browser_download_url -OutFile $zip
    } catch { Stop-Setup 'llama-server' $_ }
    Expand-Archive -Path $zip -DestinationPath $llama -Force
    Remove-Item $zip
    if (-not (Test-Path (Join-Path $llama 'llama-server.exe'))) {
        Write-Host 'Setup failed: the llama.cpp archive holds no llama-server.exe.'
        exit 1
    }
}

if (Test-Path $model) {
    Write-Host 'The model is already installed.'
} else {
    Write-Host 'Downloading the model, Qwen3-4B Q4_K_M (about 2 GB)...'
    # Downloaded under another name first: SolreLix takes the assistant as installed once this file exists.
    try { Invoke-WebRequest -Uri $modelUrl -OutFile "$model.part" }
    catch { Remove-Item "$model.part" -ErrorAction SilentlyContinue; Stop-Setup 'the model' $_ }
    Move-Item "$model.part" $model
}

Write-Host 'The assistant is installed: open it from SolreLix with "AI assistant...".'
