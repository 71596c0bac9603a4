# Brings the MimeNex client in this folder up to date from the patch server's manifest (the same
# manifest and address setting as the MimeNex patcher: MIMENEX_MANIFEST_URL). Prints a line per
# file; exit code 0 when every file is current, 1 with the reason otherwise.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$manifestUrl = if ($env:MIMENEX_MANIFEST_URL) { $env:MIMENEX_MANIFEST_URL } else { 'https://game-server.example/patcher/manifest.json' }
$root = [IO.Path]::GetFullPath($PSScriptRoot).TrimEnd([IO.Path]::DirectorySeparatorChar) + [IO.Path]::DirectorySeparatorChar

function Test-Entry([string]$file, $entry) {
    (Test-Path -LiteralPath $file) -and (Get-Item -LiteralPath $file).Length -eq $entry.size -and
        (Get-FileHash -LiteralPath $file -Algorithm SHA256).Hash -eq $entry.sha256
}

try {
    Write-Output "Manifest: $manifestUrl"
    $manifest = Invoke-RestMethod -Uri $manifestUrl
    foreach ($entry in @($manifest.files) + @($manifest.extras | Where-Object { $_ })) {
        $target = [IO.Path]::GetFullPath([IO.Path]::Combine($root, $entry.path))
        if (-not $target.StartsWith($root, [StringComparison]::OrdinalIgnoreCase)) { throw "Plik poza folderem klienta: $($entry.path)" }
        if (Test-Entry $target $entry) { Write-Output "Aktualny: $($entry.path)"; continue }
        Write-Output "Pobieranie: $($entry.path)"
        $temp = "$target.pobieranie"
        New-Item -ItemType Directory -Force -Path ([IO.Path]::GetDirectoryName($target)) | Out-Null
        Invoke-WebRequest -Uri ([Uri]::new([Uri]$manifestUrl, $entry.url)) -OutFile $temp
        if (-not (Test-Entry $temp $entry)) { throw "Pobrany plik jest uszkodzony: $($entry.path)" }
        Move-Item -LiteralPath $temp -Destination $target -Force
        Write-Output "Zaktualizowano: $($entry.path)"
    }
    Write-Output 'Wszystkie pliki sa aktualne.'
    exit 0
}
catch {
    if ($temp) { Remove-Item -LiteralPath $temp -Force -ErrorAction SilentlyContinue }
    Write-Output "Blad: $($_.Exception.Message)"
    exit 1
}
