# Stand-in for the install engine that ships beside the installer and is not part of this
# repository: it prints what it was handed and does only the plainest install or uninstall.
param(
    [string]$ConfigDatei,
    [string]$Zweige,
    [switch]$Rueckgaengig,
    [switch]$Probelauf,
    [string]$DevPfad
)

$lokal = $env:LOCALAPPDATA
if (-not $lokal) { $lokal = [Environment]::GetFolderPath('LocalApplicationData') }
$roaming = $env:APPDATA
if (-not $roaming) { $roaming = [Environment]::GetFolderPath('ApplicationData') }

if ($Rueckgaengig) { 'Engine: Deinstallation' } else { 'Engine: Installation' }
'Engine: ConfigDatei = ' + $(if ($ConfigDatei) { $ConfigDatei } else { '(keine)' })
'Engine: Zweige = ' + $(if ($Zweige) { $Zweige } else { '(alle)' })
'Engine: Probelauf = ' + $Probelauf
'Engine: DevPfad = ' + $DevPfad

foreach ($key in ($Zweige -split '[,; ]' | Where-Object { $_ })) {
    if ($key -notin 'stable', 'ptb', 'canary') {
        "Engine: unbekannter Zweig '$key'"
        exit 1
    }
}
if ($Probelauf) { exit 0 }
if ($Rueckgaengig) {
    Remove-Item -Recurse -Force -ErrorAction SilentlyContinue (Join-Path $lokal 'Maxcord'), (Join-Path $roaming 'Maxcord')
} else {
    $ziel = New-Item -ItemType Directory -Force (Join-Path $lokal 'Maxcord')
    # The real engine installs the launcher; this copies its stand-in from beside this script.
    Copy-Item (Join-Path $PSScriptRoot 'MaxcordLauncher.exe') $ziel
}
exit 0
