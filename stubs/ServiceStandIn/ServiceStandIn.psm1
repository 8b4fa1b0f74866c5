# Stand-in for Windows' service cmdlets, which PowerShell lacks off Windows. The DradeZa.Agent state
# lives in the file named by $env:DRADEZA_SERVICE_STATE, as for the advapi32 stand-in.
function Get-ServiceStateWord {
    if (!(Test-Path -LiteralPath $env:DRADEZA_SERVICE_STATE)) { throw "Cannot find any service with service name 'DradeZa.Agent'." }
    (Get-Content -LiteralPath $env:DRADEZA_SERVICE_STATE -TotalCount 1).Trim()
}

function Get-Service([string]$Name) {
    $null = Get-ServiceStateWord
    $service = [pscustomobject]@{ Name = $Name }
    $service | Add-Member ScriptProperty Status { switch (Get-ServiceStateWord) { 'running' { 'Running' } 'stopped' { 'Stopped' } default { 'StartPending' } } }
    $service | Add-Member ScriptMethod WaitForStatus { param($status, $timeout) }
    $service
}

function Stop-Service([string]$Name) { $null = Get-ServiceStateWord; Set-Content -LiteralPath $env:DRADEZA_SERVICE_STATE 'stopped' }

function Start-Service([string]$Name) { $null = Get-ServiceStateWord; Set-Content -LiteralPath $env:DRADEZA_SERVICE_STATE 'running' }

Export-ModuleMember -Function Get-Service, Stop-Service, Start-Service
