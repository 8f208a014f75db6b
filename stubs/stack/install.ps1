# Stand-in for Libredoo's installer: the steps whose lines the launcher follows, in order, run on
# the stand-ins from stubs/ (docker on PATH). Ends with the installer's "Press ENTER" pause.
Set-Location $PSScriptRoot

function Setting([string]$name, [string]$default) {
    $value = ''
    foreach ($line in Get-Content .env -ErrorAction SilentlyContinue) {
        if ($line -match "^\s*$name\s*=\s*(.*)$" -and $Matches[1].Trim()) { $value = $Matches[1].Trim() }
    }
    if ([Environment]::GetEnvironmentVariable($name)) { [Environment]::GetEnvironmentVariable($name) }
    elseif ($value) { $value }
    else { $default }
}

function Fail([string]$message) {
    "[FAIL] $message"
    exit 1
}

docker info *> $null
if ($LASTEXITCODE -ne 0) { Fail 'Docker is not running. Start Docker Desktop, then try again.' }
'[OK] Docker is running.'

if (Test-Path .env) {
    '[OK] .env already present, its secrets are kept.'
} else {
    $secret = { [Security.Cryptography.RandomNumberGenerator]::GetHexString(32, $true) }
    "POSTGRES_PASSWORD=$(& $secret)`nODOO_ADMIN_PASSWORD=$(& $secret)" | Set-Content .env
    '[OK] Generated fresh secrets in .env'
}

New-Item -ItemType Directory -Force config | Out-Null
"[options]`nadmin_passwd = $(Setting ODOO_ADMIN_PASSWORD '')`ndb_host = db" | Set-Content config/odoo.conf
'[OK] Wrote config/odoo.conf'

'Pulling images (this can take several minutes)...'
docker compose pull
if ($LASTEXITCODE -ne 0) { Fail 'docker compose pull failed.' }

'Starting the Libredoo stack...'
docker compose up -d
if ($LASTEXITCODE -ne 0) { Fail 'docker compose up failed.' }
'[OK] Containers are up.'

'Waiting for the setup wizard...'
$wizard = 'http://localhost:' + (Setting WIZARD_HOST_PORT '8080') + '/'
$until = (Get-Date).AddSeconds(120)
while ($true) {
    try { Invoke-WebRequest $wizard -TimeoutSec 5 | Out-Null; break } catch { }
    if ((Get-Date) -gt $until) { Fail "The setup wizard did not answer at $wizard." }
    Start-Sleep -Milliseconds 500
}
"[OK] Libredoo is ONLINE. Finish the setup at $wizard"

'Press ENTER to close this window.'
[void][Console]::In.ReadLine()
