# Stand-in for the Exchange management shell (snap-ins Microsoft.Exchange.Management.PowerShell.*
# and the remote endpoint http://<host>/PowerShell). Its cmdlets read and change one organization
# file, org.json, in the folder named by EXCHANGE_STANDIN_DIR: collections of objects by kind.
# A small generic core (read, find by identity, write) serves every cmdlet; each cmdlet adds only
# what it needs of its own.

function Get-OrgPath {
    if (-not $env:EXCHANGE_STANDIN_DIR) { throw 'EXCHANGE_STANDIN_DIR names no organization folder.' }
    return Join-Path $env:EXCHANGE_STANDIN_DIR 'org.json'
}

function Read-Org {
    $path = Get-OrgPath
    if (-not (Test-Path -LiteralPath $path)) { return [pscustomobject]@{} }
    return Get-Content -LiteralPath $path -Raw | ConvertFrom-Json
}

function Write-Org($org) {
    $org | ConvertTo-Json -Depth 32 | Set-Content -LiteralPath (Get-OrgPath) -Encoding utf8
}

function Get-Kind($org, [string]$kind) {
    $items = $org.PSObject.Properties[$kind]
    if ($null -eq $items) { return @() }
    return @($items.Value)
}

# The identity forms a kind accepts: any of these properties, compared without case.
$script:IdentityProperties = @('Identity', 'Name', 'Fqdn', 'DistinguishedName', 'Guid', 'LegacyExchangeDN', 'Alias', 'PrimarySmtpAddress', 'DisplayName')

function Test-Identity($item, $identity) {
    $text = [string]$identity
    foreach ($name in $script:IdentityProperties) {
        $p = $item.PSObject.Properties[$name]
        if ($null -ne $p -and $null -ne $p.Value -and [string]::Equals([string]$p.Value, $text, [StringComparison]::OrdinalIgnoreCase)) { return $true }
    }
    return $false
}

# Objects of a kind; with an identity, those it names, or a non-terminating "couldn't be found"
# error when it names none, as Exchange does.
function Find-Object($org, [string]$kind, $identity, [string]$what) {
    $items = Get-Kind $org $kind
    if ($null -eq $identity -or [string]$identity -eq '') { return $items }
    $found = @($items | Where-Object { Test-Identity $_ $identity })
    if ($found.Count -eq 0) {
        Write-Error -Message "The operation couldn't be performed because object '$identity' couldn't be found on '$env:COMPUTERNAME'." -Category ObjectNotFound -TargetObject $identity
    }
    return $found
}

function Get-ExchangeServer {
    [CmdletBinding()]
    param([Parameter(Position = 0)] $Identity, [string] $Domain, [switch] $Status)
    $org = Read-Org
    Find-Object $org 'Servers' $Identity 'server' | ForEach-Object {
        $roles = @([string]$_.ServerRole -split ',\s*' | Where-Object { $_ })
        $_ | Add-Member -NotePropertyMembers @{
            IsMailboxServer          = $roles -contains 'Mailbox'
            IsClientAccessServer     = $roles -contains 'ClientAccess'
            IsHubTransportServer     = $roles -contains 'HubTransport'
            IsUnifiedMessagingServer = $roles -contains 'UnifiedMessaging'
            IsEdgeServer             = $roles -contains 'Edge'
            IsProvisionedServer      = $roles -contains 'ProvisionedServer'
        } -Force -PassThru
    }
}

function Get-MailboxServer {
    [CmdletBinding()]
    param([Parameter(Position = 0)] $Identity, [switch] $Status)
    $org = Read-Org
    Find-Object $org 'Servers' $Identity 'server' | Where-Object { [string]$_.ServerRole -match 'Mailbox' } | ForEach-Object {
        $storage = if ($_.ClusteredStorageType) { $_.ClusteredStorageType } else { 'Disabled' }
        [pscustomobject]@{ Name = $_.Name; Identity = $_.Name; Fqdn = $_.Fqdn; ClusteredStorageType = $storage; DatabaseAvailabilityGroup = $_.DatabaseAvailabilityGroup }
    }
}

function Get-ClusteredMailboxServerStatus {
    [CmdletBinding()]
    param([Parameter(Position = 0)] $Identity)
    $org = Read-Org
    $clustered = @(Get-Kind $org 'Servers' | Where-Object { $_.ClusteredStorageType -in 'Shared', 'NonShared' })
    $found = @($clustered | Where-Object { $null -eq $Identity -or (Test-Identity $_ $Identity) })
    if ($null -ne $Identity -and $found.Count -eq 0) {
        Write-Error -Message "The operation couldn't be performed because object '$Identity' couldn't be found on '$env:COMPUTERNAME'." -Category ObjectNotFound
    }
    foreach ($s in $found) {
        $machines = [string[]]@(foreach ($n in @($s.ClusterNodes)) {
            $tags = @("Heartbeat=$($n.Heartbeat)", "PreferenceOrder=$($n.PreferenceOrder)")
            if ($n.Preferred) { $tags += 'Preferred' }
            "$($n.Name) <$($tags -join '; ')>"
        })
        [pscustomobject]@{ Identity = $s.Name; ClusteredMailboxServerName = $s.Name; State = 'Online'; OperationalMachines = $machines }
    }
}

Export-ModuleMember -Function *-* -Cmdlet * | Out-Null
