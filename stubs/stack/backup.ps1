# Stand-in for Libredoo's backup script: stops the services, writes an archive of the database,
# .env and config into backups/ under a timestamped name, then starts the services again.
# Exits non-zero when a step fails.
Set-Location $PSScriptRoot

'Stopping Libredoo...'
docker compose stop
if ($LASTEXITCODE -ne 0) { '[FAIL] docker compose stop failed.'; exit 1 }

New-Item -ItemType Directory -Force backups | Out-Null
$archive = "backups/libredoo-$(Get-Date -Format yyyyMMdd-HHmmss).tar.gz"
tar -czf $archive (@('data', '.env', 'config') | Where-Object { Test-Path $_ })
$failed = $LASTEXITCODE -ne 0
if ($failed) { '[FAIL] The archive could not be written.' } else { "[OK] Wrote $archive" }

'Starting Libredoo again...'
docker compose up -d
if ($LASTEXITCODE -ne 0) { '[FAIL] docker compose up failed.'; exit 1 }
if ($failed) { exit 1 }
'[OK] Backup finished.'
