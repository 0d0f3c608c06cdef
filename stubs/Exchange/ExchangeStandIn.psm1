# Stand-in for the Exchange management shell (snap-ins Microsoft.Exchange.Management.PowerShell.*
# and the remote endpoint http://<host>/PowerShell). Its cmdlets read and change one organization
# file, org.json, in the folder named by EXCHANGE_STANDIN_DIR: collections of objects by kind.
# A small generic core (read, find by identity, write) serves every cmdlet; each cmdlet adds only
# what it needs of its own.

# Imported for a remote session ($Remote), objects come back as remoting deserializes them; a
# session opened with a credential is refused unless it names a user of the organization as
# DOMAIN\user, with that user's password when org.json holds one.
param([bool] $Remote = $false, [pscredential] $Credential = $null)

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
$script:IdentityProperties = @('Identity', 'Name', 'Fqdn', 'DistinguishedName', 'Guid', 'LegacyExchangeDN', 'Alias', 'PrimarySmtpAddress', 'DisplayName', 'SamAccountName', 'UserPrincipalName')

# A kind may add identity forms of its own (server\storage group\database, ...) as a script
# block that gives them for $_.
function Test-Identity($item, $identity, [scriptblock]$forms) {
    $text = [string]$identity
    $values = @(foreach ($name in $script:IdentityProperties) { $p = $item.PSObject.Properties[$name]; if ($null -ne $p) { $p.Value } })
    if ($forms) { $values += @($item | ForEach-Object $forms) }
    $wild = $text.Contains('*')
    foreach ($v in $values) {
        if ($null -eq $v) { continue }
        if ($wild) { if ([System.Management.Automation.WildcardPattern]::new($text, 'IgnoreCase').IsMatch([string]$v)) { return $true } }
        elseif ([string]::Equals([string]$v, $text, [StringComparison]::OrdinalIgnoreCase)) { return $true }
    }
    return $false
}

# Objects of a kind; with an identity, those it names, or a non-terminating "couldn't be found"
# error when it names none, as Exchange does.
function Find-Object {
    [CmdletBinding()]
    param($org, [string]$kind, $identity, [scriptblock]$forms)
    $items = Get-Kind $org $kind
    if ($null -eq $identity -or [string]$identity -eq '') { return $items }
    $found = @($items | Where-Object { Test-Identity $_ $identity $forms })
    if ($found.Count -eq 0) {
        Write-Error -Message "The operation couldn't be performed because object '$identity' couldn't be found on '$env:COMPUTERNAME'." -Category ObjectNotFound -TargetObject $identity
    }
    return $found
}

# The first object an identity names, for a cmdlet that acts on it: none is a terminating error.
function Find-Required($org, [string]$kind, $identity, [string]$what) {
    $found = @(Find-Object $org $kind $identity -ErrorAction SilentlyContinue)
    if ($found.Count -eq 0) { Stop-Request "The $what '$identity' couldn't be found." }
    return $found[0]
}

# Exchange's own error for an identity that names nothing, non-terminating.
function Write-NotFound($identity) {
    Write-Error -Message "The operation couldn't be performed because object '$identity' couldn't be found on '$env:COMPUTERNAME'." -Category ObjectNotFound -TargetObject $identity
}

# Stops the cmdlet with a terminating error, as Exchange does for a bad request.
function Stop-Request([string]$message) {
    throw $message
}

# An object whose text is its name, as Exchange's objects print.
function Add-Text($object, [string]$text) {
    $object | Add-Member -MemberType ScriptMethod -Name ToString -Value { $text }.GetNewClosure() -Force -PassThru
}

# A reference to another object (a server, a database ...): its Name, and its name as its text.
function New-IdObject([string]$name, [hashtable]$more) {
    $o = [ordered]@{ Name = $name }
    if ($more) { foreach ($k in $more.Keys) { $o[$k] = $more[$k] } }
    $r = [pscustomobject]$o
    $r | Add-Member -MemberType ScriptMethod -Name ToString -Value { $this.Name } -Force
    return $r
}

# Adds an object to a kind, or replaces the properties given, and saves the organization.
function Add-OrgObject($org, [string]$kind, $item) {
    $list = @(Get-Kind $org $kind) + @([pscustomobject]$item)
    $org | Add-Member -NotePropertyName $kind -NotePropertyValue $list -Force
    Write-Org $org
}

function Remove-OrgObject($org, [string]$kind, $items) {
    $list = @(Get-Kind $org $kind | Where-Object { $items -notcontains $_ })
    $org | Add-Member -NotePropertyName $kind -NotePropertyValue $list -Force
    Write-Org $org
}

function Set-OrgProperty($item, [string]$name, $value) {
    $item | Add-Member -NotePropertyName $name -NotePropertyValue $value -Force
}

# Exchange's filter syntax (OPATH), as a script block or a string: property names become
# properties of the object tested, the rest stays PowerShell's own comparison syntax.
function ConvertTo-FilterScript($filter) {
    $errors = $null
    $tokens = [System.Management.Automation.PSParser]::Tokenize([string]$filter, [ref]$errors)
    $text = ''
    $expectValue = $false
    foreach ($t in $tokens) {
        switch ($t.Type) {
            { $_ -in 'Command', 'CommandArgument', 'Member' } {
                if ($expectValue) {
                    $text += " '" + ($t.Content -replace "'", "''") + "'"
                    $expectValue = $false
                } else {
                    $text += " `$_.'" + ($t.Content -replace "'", "''") + "'"
                }
            }
            { $_ -in 'CommandParameter', 'Operator' } {
                $text += ' ' + $t.Content
                $expectValue = $t.Content -notin '-and', '-or', '-not', '!'
            }
            'String' { $text += " '" + ($t.Content -replace "'", "''") + "'"; $expectValue = $false }
            'Number' { $text += ' ' + $t.Content; $expectValue = $false }
            'Variable' { $text += ' $' + $t.Content; $expectValue = $false }
            'GroupStart' { $text += ' ('; }
            'GroupEnd' { $text += ' )'; }
        }
    }
    return [scriptblock]::Create($text)
}

function Select-Filtered($items, $filter, $resultSize) {
    if ($null -ne $filter -and [string]$filter -ne '') {
        $script = ConvertTo-FilterScript $filter
        $items = @($items | Where-Object $script)
    }
    if ($null -ne $resultSize -and [string]$resultSize -ne 'unlimited') { $items = @($items | Select-Object -First ([int][string]$resultSize)) }
    return $items
}

if ($Credential) {
    $parts = $Credential.UserName -split '\\'
    $user = if ($parts.Count -eq 2 -and $parts[0] -and $parts[1]) { @(Get-Kind (Read-Org) 'Users' | Where-Object { $_.SamAccountName -eq $parts[1] -or $_.Name -eq $parts[1] })[0] }
    if (-not $user -or ($user.Password -and $user.Password -ne $Credential.GetNetworkCredential().Password)) {
        throw "Connecting to remote server failed with the following error message: Access is denied."
    }
}

# ---- servers ----
function Get-ExchangeServer {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, [string] $Domain, [switch] $Status)
    $org = Read-Org
    Find-Object $org 'Servers' $Identity | ForEach-Object {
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
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, [switch] $Status)
    $org = Read-Org
    Find-Object $org 'Servers' $Identity | Where-Object { [string]$_.ServerRole -match 'Mailbox' } | ForEach-Object {
        $storage = if ($_.ClusteredStorageType) { $_.ClusteredStorageType } else { 'Disabled' }
        [pscustomobject]@{ Name = $_.Name; Identity = $_.Name; Fqdn = $_.Fqdn; ClusteredStorageType = $storage }
    }
}

function Get-ClusteredMailboxServerStatus {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    $clustered = @(Get-Kind $org 'Servers' | Where-Object { $_.ClusteredStorageType -in 'Shared', 'NonShared' })
    $found = @($clustered | Where-Object { $null -eq $Identity -or (Test-Identity $_ $Identity) })
    if ($null -ne $Identity -and $found.Count -eq 0) { Write-NotFound $Identity }
    foreach ($s in $found) {
        $machines = [string[]]@(foreach ($n in @($s.ClusterNodes)) {
            $tags = @("Heartbeat=$($n.Heartbeat)", "PreferenceOrder=$($n.PreferenceOrder)")
            if ($n.Preferred) { $tags += 'Preferred' }
            "$($n.Name) <$($tags -join '; ')>"
        })
        [pscustomobject]@{ Identity = $s.Name; ClusteredMailboxServerName = $s.Name; State = 'Online'; OperationalMachines = $machines }
    }
}

function Get-ClientAccessServer {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Find-Object $org 'Servers' $Identity | Where-Object { [string]$_.ServerRole -match 'ClientAccess' } | ForEach-Object {
        [pscustomobject]@{ Name = $_.Name; Identity = $_.Name; Fqdn = $_.Fqdn }
    }
}

function Get-TransportServerOutput($Identity) {
    $org = Read-Org
    Find-Object $org 'Servers' $Identity | Where-Object { [string]$_.ServerRole -match 'HubTransport|Edge' -or $_.PickupDirectoryPath } | ForEach-Object {
        [pscustomobject]@{ Name = $_.Name; Identity = $_.Name; PickupDirectoryPath = $_.PickupDirectoryPath; ReplayDirectoryPath = $_.ReplayDirectoryPath }
    }
}

function Get-WebServicesVirtualDirectory {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server)
    $org = Read-Org
    Get-Kind $org 'Servers' | Where-Object { [string]$_.ServerRole -match 'ClientAccess' -and ($null -eq $Server -or (Test-Identity $_ $Server)) } | ForEach-Object {
        $url = if ($_.EwsInternalUrl) { $_.EwsInternalUrl } else { "https://$($_.Fqdn)/EWS/Exchange.asmx" }
        [pscustomobject]@{ Name = 'EWS (Default Web Site)'; Identity = "$($_.Name)\EWS (Default Web Site)"; Server = New-IdObject $_.Name; InternalUrl = $url; ExternalUrl = $null }
    } | Where-Object { $null -eq $Identity -or $_.Identity -eq [string]$Identity }
}

function Get-TransportServer { [CmdletBinding()] param([Parameter(Position = 0)] [ValidateNotNull()] $Identity) Get-TransportServerOutput $Identity }
function Get-TransportService { [CmdletBinding()] param([Parameter(Position = 0)] [ValidateNotNull()] $Identity) Get-TransportServerOutput $Identity }

# ---- storage groups and databases ----
function Get-StorageGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server)
    $org = Read-Org
    Find-Object $org 'StorageGroups' $Identity { "$($_.Server)\$($_.Name)" } |
        Where-Object { $null -eq $Server -or $_.Server -eq [string]$Server } | ForEach-Object {
            [pscustomobject]@{ Name = $_.Name; Identity = "$($_.Server)\$($_.Name)"; Server = New-IdObject $_.Server; RecoveryOnly = [bool]$_.RecoveryOnly; LogFolderPath = $_.LogFolderPath }
        }
}

function ConvertTo-DatabaseOutput($db, [bool]$status) {
    $sg = $db.StorageGroup
    Add-Text ([pscustomobject][ordered]@{
        Name                  = $db.Name
        Identity              = $(if ($sg) { "$($db.Server)\$sg\$($db.Name)" } else { $db.Name })
        Guid                  = $db.Guid
        Server                = New-IdObject $db.Server
        ServerName            = $db.Server
        StorageGroup          = $(if ($sg) { New-IdObject "$($db.Server)\$sg" } else { $null })
        StorageGroupName      = $sg
        EdbFilePath           = $db.EdbFilePath
        StmFilePath           = $db.StmFilePath
        LogFolderPath         = $db.LogFolderPath
        Recovery              = [bool]$db.Recovery
        RpcClientAccessServer = $db.RpcClientAccessServer
        Mounted               = $(if ($status) { [bool]$db.Mounted } else { $null })
    }) $db.Name
}

function Find-Database([string]$kind, $Identity, $Server, $StorageGroup) {
    $org = Read-Org
    Find-Object $org $kind $Identity { "$($_.Server)\$($_.StorageGroup)\$($_.Name)" } |
        Where-Object { ($null -eq $Server -or $_.Server -eq [string]$Server) -and ($null -eq $StorageGroup -or "$($_.Server)\$($_.StorageGroup)" -eq [string]$StorageGroup) }
}

function Get-MailboxDatabase {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server, $StorageGroup, [switch] $Status, [switch] $IncludePreExchange2013)
    Find-Database 'MailboxDatabases' $Identity $Server $StorageGroup | ForEach-Object { ConvertTo-DatabaseOutput $_ $Status }
}

function Get-PublicFolderDatabase {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server, $StorageGroup, [switch] $Status)
    Find-Database 'PublicFolderDatabases' $Identity $Server $StorageGroup | ForEach-Object { ConvertTo-DatabaseOutput $_ $Status }
}

function Get-MailboxDatabaseCopyStatus {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server)
    $org = Read-Org
    $found = @(Get-Kind $org 'MailboxDatabases' | Where-Object { Test-Identity $_ $Identity { "$($_.Name)\$($_.Server)" } })
    if ($found.Count -eq 0) { Write-NotFound $Identity }
    foreach ($db in $found) {
        $state = if ($db.CopyStatus) { $db.CopyStatus } elseif ($db.Mounted) { 'Mounted' } else { 'Dismounted' }
        [pscustomobject]@{ Name = "$($db.Name)\$($db.Server)"; DatabaseName = $db.Name; MailboxServer = $db.Server; Status = $state }
    }
}

function New-MailboxDatabase {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] [string] $Name, $Server, $StorageGroup, [string] $EdbFilePath, [string] $LogFolderPath)
    $org = Read-Org
    if (@(Get-Kind $org 'MailboxDatabases' | Where-Object { $_.Name -eq $Name }).Count -gt 0) {
        Write-Error -Message "Database '$Name' already exists." -Category ResourceExists
        return
    }
    $db = [ordered]@{ Name = $Name; Server = [string]$Server; Guid = [guid]::NewGuid().ToString(); Mounted = $false; EdbFilePath = $EdbFilePath; LogFolderPath = $LogFolderPath }
    if ($StorageGroup) { $db.StorageGroup = ([string]$StorageGroup -split '\\')[-1] }
    Add-OrgObject $org 'MailboxDatabases' $db
    ConvertTo-DatabaseOutput ([pscustomobject]$db) $false
}

function Mount-Database {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Set-OrgProperty (Find-Required $org 'MailboxDatabases' $Identity 'database') 'Mounted' $true
    Write-Org $org
}

# ---- queues ----
function Get-Queue {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server, $Filter)
    $org = Read-Org
    $items = Find-Object $org 'Queues' $Identity | Where-Object { $null -eq $Server -or $_.Server -eq [string]$Server } | ForEach-Object {
        [pscustomobject]@{ Identity = $_.Identity; Server = $_.Server; NextHopDomain = $_.NextHopDomain; MessageCount = [int]$_.MessageCount; Status = 'Active' }
    }
    Select-Filtered @($items) $Filter $null
}

# ---- recipients ----
function ConvertTo-MailboxOutput($org, $m) {
    $db = @(Get-Kind $org 'MailboxDatabases' | Where-Object { $_.Name -eq $m.Database })[0]
    $o = [ordered]@{}
    foreach ($p in $m.PSObject.Properties) { $o[$p.Name] = $p.Value }
    if (-not $o.Contains('Identity')) { $o.Identity = $m.Name }
    if (-not $o.Contains('RecipientType')) { $o.RecipientType = 'UserMailbox' }
    if (-not $o.Contains('RecipientTypeDetails')) { $o.RecipientTypeDetails = 'UserMailbox' }
    $o.Database = New-IdObject $m.Database
    $o.ServerName = $(if ($db) { $db.Server } else { $null })
    return Add-Text ([pscustomobject]$o) $m.Name
}

function Get-Mailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Database, $Server, $Filter, $ResultSize, [string] $Anr, [switch] $PublicFolder, [switch] $Arbitration, [switch] $Archive, $OrganizationalUnit)
    $org = Read-Org
    $items = @(Find-Object $org 'Mailboxes' $Identity | Where-Object { Test-Anr $_ $Anr } |
        Where-Object { [bool]$_.PublicFolder -eq [bool]$PublicFolder } |
        Where-Object { $null -eq $Database -or $_.Database -eq [string]$Database } |
        ForEach-Object { ConvertTo-MailboxOutput $org $_ } |
        Where-Object { $null -eq $Server -or $_.ServerName -eq [string]$Server })
    Select-Filtered $items $Filter $ResultSize
}

function Get-DistributionGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Filter, $ResultSize, [string] $Anr)
    $org = Read-Org
    $items = @(Find-Object $org 'DistributionGroups' $Identity | Where-Object { Test-Anr $_ $Anr } | ForEach-Object {
        $o = [ordered]@{ Identity = $_.Name; RecipientType = 'MailUniversalDistributionGroup'; RecipientTypeDetails = 'MailUniversalDistributionGroup' }
        foreach ($p in $_.PSObject.Properties) { $o[$p.Name] = $p.Value }
        [pscustomobject]$o
    })
    Select-Filtered $items $Filter $ResultSize
}

function Get-Recipient {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Filter, $ResultSize, $RecipientType)
    $org = Read-Org
    $all = @(Get-Kind $org 'Mailboxes' | ForEach-Object { ConvertTo-MailboxOutput $org $_ }) + @(Get-DistributionGroup)
    if ($null -ne $Identity) {
        $all = @($all | Where-Object { Test-Identity $_ $Identity })
        if ($all.Count -eq 0) { Write-NotFound $Identity }
    }
    if ($RecipientType) { $all = @($all | Where-Object { @($RecipientType) -contains $_.RecipientType }) }
    Select-Filtered $all $Filter $ResultSize
}

function Get-DistributionGroupMember {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, $ResultSize)
    $group = @(Get-DistributionGroup -Identity $Identity)
    foreach ($g in $group) {
        $members = @(foreach ($m in @($g.Members)) { Get-Recipient -Identity $m -ErrorAction SilentlyContinue | Select-Object -First 1 })
        Select-Filtered $members $null $ResultSize
    }
}

function Get-User {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Filter, $ResultSize)
    $org = Read-Org
    Select-Filtered @(Find-Object $org 'Users' $Identity) $Filter $ResultSize
}

function Get-AcceptedDomain {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Find-Object $org 'AcceptedDomains' $Identity { $_.DomainName }
}

function Get-ExchangeAdministrator {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Find-Object $org 'ExchangeAdministrators' $Identity
}

# Ambiguous name resolution: a name, display name, alias or address that starts with the text.
function Test-Anr($item, [string]$anr) {
    if (-not $anr) { return $true }
    foreach ($name in 'Name', 'DisplayName', 'Alias', 'PrimarySmtpAddress', 'SamAccountName') {
        $v = $item.PSObject.Properties[$name]
        if ($v -and ([string]$v.Value).StartsWith($anr, [StringComparison]::OrdinalIgnoreCase)) { return $true }
    }
    return $false
}

function Get-DefaultSmtpDomain($org) {
    $d = @(Get-Kind $org 'AcceptedDomains' | Where-Object { $_.DomainType -eq 'Authoritative' })[0]
    if ($d) { return $d.DomainName } else { return 'localhost' }
}

function New-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] [string] $Name, $Database, [string] $UserPrincipalName, $OrganizationalUnit, [switch] $Room, $Password, [string] $Alias, [string] $DisplayName)
    $org = Read-Org
    if (@(Get-Kind $org 'Users' | Where-Object { $_.Name -eq $Name }).Count -gt 0) { Stop-Request "The user '$Name' already exists." }
    if (@(Find-Object $org 'MailboxDatabases' $Database -ErrorAction SilentlyContinue).Count -eq 0) { Stop-Request "Database '$Database' couldn't be found." }
    $ou = if ($OrganizationalUnit) { [string]$OrganizationalUnit } else { 'Users' }
    $upn = if ($UserPrincipalName) { $UserPrincipalName } else { "$Name@$(Get-DefaultSmtpDomain $org)" }
    Add-OrgObject $org 'Users' @{ Name = $Name; SamAccountName = $Name; UserPrincipalName = $upn; OrganizationalUnit = $ou }
    New-MailboxFor (Read-Org) $Name $upn ([string]$Database) $(if ($Room) { 'RoomMailbox' } else { 'UserMailbox' })
}

function New-MailboxFor($org, [string]$name, [string]$address, [string]$database, [string]$details) {
    $m = [ordered]@{
        Name = $name; DisplayName = $name; Alias = $name; PrimarySmtpAddress = $address; Database = $database
        Guid = [guid]::NewGuid().ToString(); RecipientTypeDetails = $details
        LegacyExchangeDN = "/o=Organization/ou=Exchange Administrative Group/cn=Recipients/cn=$name"
        DistinguishedName = "CN=$name,CN=Users,DC=$((($address -split '@')[-1]) -replace '\.', ',DC=')"
    }
    Add-OrgObject $org 'Mailboxes' $m
    ConvertTo-MailboxOutput $org ([pscustomobject]$m)
}

function Enable-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, $Database)
    $org = Read-Org
    $user = Find-Required $org 'Users' $Identity 'user'
    if (@(Find-Object $org 'Mailboxes' $user.Name -ErrorAction SilentlyContinue).Count -gt 0) { Stop-Request "The user '$Identity' already has a mailbox." }
    $address = if ($user.UserPrincipalName) { $user.UserPrincipalName } else { "$($user.Name)@$(Get-DefaultSmtpDomain $org)" }
    New-MailboxFor $org $user.Name $address ([string]$Database) 'UserMailbox'
}

function Remove-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, [bool] $Permanent)
    $org = Read-Org
    $m = Find-Required $org 'Mailboxes' $Identity 'mailbox'
    Remove-OrgObject $org 'Mailboxes' @($m)
    $org = Read-Org
    Remove-OrgObject $org 'MailboxPermissions' @(Get-Kind $org 'MailboxPermissions' | Where-Object { $_.Identity -eq $m.Name })
    $org = Read-Org
    Remove-OrgObject $org 'Users' @(Get-Kind $org 'Users' | Where-Object { $_.Name -eq $m.Name })
}

function Test-MapiConnectivity {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Server)
    $org = Read-Org
    $m = Find-Required $org 'Mailboxes' $Identity 'mailbox'
    $db = @(Get-Kind $org 'MailboxDatabases' | Where-Object { $_.Name -eq $m.Database })[0]
    [pscustomobject]@{ Mailbox = $m.Name; Database = $m.Database; Result = $(if ($db -and $db.Mounted) { 'Success' } else { 'Failure' }) }
}

# ---- permissions and roles ----
# Exchange's MailboxRights values. In a local shell AccessRights is an array of them; over a
# remote session it arrives as its text.
$script:MailboxRights = [ordered]@{ FullAccess = 1; SendAs = 2; ExternalAccount = 4; DeleteItem = 65536; ReadPermission = 131072; ChangePermission = 262144; ChangeOwner = 524288 }

function ConvertTo-MailboxRights([string[]]$rights) {
    if ($Remote) { return New-IdObject ($rights -join ', ') }
    return , [int[]]@(foreach ($r in $rights) { $script:MailboxRights[$r] })
}

function Get-MailboxPermission {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $User)
    $org = Read-Org
    $m = @(Find-Object $org 'Mailboxes' $Identity)[0]
    if (-not $m) { return }
    Get-Kind $org 'MailboxPermissions' | Where-Object { $_.Identity -eq $m.Name -and ($null -eq $User -or $_.User -eq [string]$User) } | ForEach-Object {
        [pscustomobject]@{ Identity = $_.Identity; User = $_.User; AccessRights = (ConvertTo-MailboxRights @($_.AccessRights)); InheritanceType = $_.InheritanceType; IsInherited = $false; Deny = $false }
    }
}

function Add-MailboxPermission {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, [Parameter(Mandatory)] $User, [string[]] $AccessRights, [string] $InheritanceType = 'All', [switch] $AutoMapping)
    $org = Read-Org
    $m = Find-Required $org 'Mailboxes' $Identity 'mailbox'
    Add-OrgObject $org 'MailboxPermissions' @{ Identity = $m.Name; User = [string]$User; AccessRights = $AccessRights; InheritanceType = $InheritanceType }
    Get-MailboxPermission -Identity $m.Name -User $User
}

function Remove-MailboxPermission {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, [Parameter(Mandatory)] $User, [string[]] $AccessRights, [string] $InheritanceType)
    $org = Read-Org
    $m = Find-Required $org 'Mailboxes' $Identity 'mailbox'
    $gone = @(Get-Kind $org 'MailboxPermissions' | Where-Object { $_.Identity -eq $m.Name -and $_.User -eq [string]$User -and (@($_.AccessRights) | Where-Object { $AccessRights -contains $_ }) })
    if ($gone.Count -eq 0) { Stop-Request "Can't remove the access control entry on the object '$Identity' for account '$User' because the ACE doesn't exist on the object." }
    Remove-OrgObject $org 'MailboxPermissions' $gone
}

function Get-ManagementRoleAssignment {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, $Role, $RoleAssignee, [switch] $GetEffectiveUsers, $Delegating)
    $org = Read-Org
    $items = @(Find-Object $org 'ManagementRoleAssignments' $Identity |
        Where-Object { ($null -eq $Role -or $_.Role -eq [string]$Role) -and ($null -eq $RoleAssignee -or $_.RoleAssignee -eq [string]$RoleAssignee) -and ($null -eq $Delegating -or [bool]$_.Delegating -eq [bool]$Delegating) })
    foreach ($a in $items) {
        $base = [ordered]@{ Name = $a.Name; Identity = $a.Name; Role = $a.Role; RoleAssigneeName = $a.RoleAssignee; Delegating = [bool]$a.Delegating
            RoleAssignmentDelegationType = $(if ($a.Delegating) { 'DelegatingOrgWide' } else { 'Regular' }) }
        if ($GetEffectiveUsers) {
            $users = @($a.EffectiveUsers | Where-Object { $_ })
            $group = @(Get-Kind $org 'SecurityGroups' | Where-Object { $_.Name -eq $a.RoleAssignee })[0]
            if ($group) { $users += @($group.Members) }
            if (-not $group -and $users.Count -eq 0) { $users = @($a.RoleAssignee) }
            foreach ($u in ($users | Where-Object { $_ } | Select-Object -Unique)) { $o = [ordered]@{} + $base; $o.EffectiveUserName = $u; [pscustomobject]$o }
        } else { [pscustomobject]$base }
    }
}

function New-ManagementRoleAssignment {
    [CmdletBinding(SupportsShouldProcess)]
    param([string] $Name, [Parameter(Mandatory)] $Role, $SecurityGroup, $User)
    $org = Read-Org
    $assignee = if ($SecurityGroup) { [string]$SecurityGroup } else { [string]$User }
    if (-not $Name) { $Name = "$Role-$assignee" }
    if (@(Get-Kind $org 'ManagementRoleAssignments' | Where-Object { $_.Name -eq $Name }).Count -gt 0) { Stop-Request "The role assignment '$Name' already exists." }
    Add-OrgObject $org 'ManagementRoleAssignments' @{ Name = $Name; Role = [string]$Role; RoleAssignee = $assignee; Delegating = $false }
    Get-ManagementRoleAssignment -Identity $Name
}

function Remove-ManagementRoleAssignment {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Remove-OrgObject $org 'ManagementRoleAssignments' @(Find-Required $org 'ManagementRoleAssignments' $Identity 'role assignment')
}

function Get-RpcClientAccess {
    [CmdletBinding()]
    param($Server)
    $org = Read-Org
    Get-Kind $org 'Servers' | Where-Object { [string]$_.ServerRole -match 'ClientAccess' -and ($null -eq $Server -or (Test-Identity $_ $Server)) } | ForEach-Object {
        $name = $_.Name
        $setting = @(Get-Kind $org 'RpcClientAccess' | Where-Object { $_.Server -eq $name })[0]
        [pscustomobject]@{ Server = $name; Identity = $name; EncryptionRequired = $(if ($setting) { [bool]$setting.EncryptionRequired } else { $true }) }
    }
}

function Set-RpcClientAccess {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] $Server, [bool] $EncryptionRequired)
    $org = Read-Org
    $srv = Find-Required $org 'Servers' $Server 'server'
    $old = @(Get-Kind $org 'RpcClientAccess' | Where-Object { $_.Server -eq $srv.Name })
    if ($old.Count) { Remove-OrgObject $org 'RpcClientAccess' $old; $org = Read-Org }
    Add-OrgObject $org 'RpcClientAccess' @{ Server = $srv.Name; EncryptionRequired = $EncryptionRequired }
}

function Get-RoleGroupMember {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, $ResultSize)
    $org = Read-Org
    $group = @(Find-Object $org 'RoleGroups' $Identity)[0]
    if (-not $group) { return }
    $members = @(foreach ($m in @($group.Members)) { Get-Recipient -Identity $m -ErrorAction SilentlyContinue | Select-Object -First 1 })
    Select-Filtered $members $null $ResultSize
}

function Get-ThrottlingPolicy {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Find-Object $org 'ThrottlingPolicies' $Identity
}

# ---- mailbox searches ----
# A message of the store as a search sees it: its headers, its text (subject and decoded text
# parts), its size and item class.
function Read-StoreMessage([string]$file) {
    $raw = [IO.File]::ReadAllText($file)
    $split = $raw.IndexOf("`r`n`r`n"); if ($split -lt 0) { $split = $raw.IndexOf("`n`n") }
    $head = if ($split -ge 0) { $raw.Substring(0, $split) } else { $raw }
    $headers = @{}
    foreach ($line in ($head -replace "`r?`n[ `t]+", ' ') -split "`r?`n") {
        $colon = $line.IndexOf(':')
        if ($colon -gt 0) { $name = $line.Substring(0, $colon).Trim(); if (-not $headers.ContainsKey($name)) { $headers[$name] = (ConvertFrom-EncodedWord $line.Substring($colon + 1).Trim()) } }
    }
    $text = [string]$headers['Subject'] + "`n" + $raw
    foreach ($m in [regex]::Matches($raw, '(?s)Content-Transfer-Encoding:\s*base64\s*\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)')) {
        try { $text += "`n" + [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String(($m.Groups[1].Value -replace '\s', ''))) } catch { }
    }
    $propsFile = [IO.Path]::ChangeExtension($file, '.props')
    $class = 'IPM.Note'
    if (Test-Path -LiteralPath $propsFile) { $p = Get-Content -LiteralPath $propsFile -Raw | ConvertFrom-Json; if ($p.ItemClass) { $class = $p.ItemClass } }
    $date = [datetime]::MinValue
    if ($headers['Date']) { [void][datetime]::TryParse($headers['Date'], [ref]$date) }
    [pscustomobject]@{ From = [string]$headers['From']; To = "$($headers['To']), $($headers['Cc'])"; Date = $date; Text = $text; Size = (Get-Item -LiteralPath $file).Length; ItemClass = $class }
}

function ConvertFrom-EncodedWord([string]$value) {
    [regex]::Replace($value, '=\?([^?]+)\?[Bb]\?([^?]*)\?=', { param($m) [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($m.Groups[2].Value)) })
}

# The message types of New-MailboxSearch, by item class.
$script:MessageTypes = @{ Email = 'IPM.Note'; Meetings = 'IPM.Schedule|IPM.Appointment'; Tasks = 'IPM.Task'; Notes = 'IPM.StickyNote'; Docs = 'IPM.Document'; Journals = 'IPM.Activity'; Contacts = 'IPM.Contact'; IM = 'IPM.Note.Microsoft.Conversation' }

function Test-SearchMatch($message, $search) {
    if ($search.SearchQuery) {
        $terms = @([regex]::Matches($search.SearchQuery, '"([^"]+)"|(\S+)') | ForEach-Object { if ($_.Groups[1].Success) { $_.Groups[1].Value } else { $_.Groups[2].Value } } | Where-Object { $_ -notin 'AND', 'OR' })
        $hits = @($terms | Where-Object { $message.Text.IndexOf($_, [StringComparison]::OrdinalIgnoreCase) -ge 0 })
        if ($search.SearchQuery -match '\sOR\s') { if ($hits.Count -eq 0) { return $false } } elseif ($hits.Count -ne $terms.Count) { return $false }
    }
    $senders = @($search.Senders | Where-Object { $_ }); $recipients = @($search.Recipients | Where-Object { $_ }); $types = @($search.MessageTypes | Where-Object { $_ })
    if ($senders.Count -and -not @($senders | Where-Object { $message.From.IndexOf($_, [StringComparison]::OrdinalIgnoreCase) -ge 0 }).Count) { return $false }
    if ($recipients.Count -and -not @($recipients | Where-Object { $message.To.IndexOf($_, [StringComparison]::OrdinalIgnoreCase) -ge 0 }).Count) { return $false }
    if ($search.StartDate -and $message.Date -lt [datetime]$search.StartDate) { return $false }
    if ($search.EndDate -and $message.Date -gt [datetime]$search.EndDate) { return $false }
    if ($types.Count -and -not @($types | Where-Object { $message.ItemClass -match "^($($script:MessageTypes[$_]))" }).Count) { return $false }
    return $true
}

function Get-StoreRoot([string]$address) { Join-Path (Join-Path $env:EXCHANGE_STANDIN_DIR 'mailboxes') $address.ToLowerInvariant() }

# Runs a search on the mail store: counts and sizes the matches and, unless it is estimate only,
# copies them into the target mailbox under a folder named for the search, one subfolder per
# source mailbox, keeping their folder paths.
function Invoke-StoredSearch($org, $search) {
    $sources = if (@($search.SourceMailboxes | Where-Object { $_ }).Count) { @($search.SourceMailboxes | Where-Object { $_ }) } else { @(Get-Kind $org 'Mailboxes' | Where-Object { $_.RecipientTypeDetails -ne 'DiscoveryMailbox' } | ForEach-Object { $_.PrimarySmtpAddress }) }
    $target = @(Find-Object $org 'Mailboxes' $search.TargetMailbox -ErrorAction SilentlyContinue)[0]
    $count = 0; $size = 0; $errors = @()
    $stamp = (Get-Date).ToString('yyyyMMddHHmmss')
    # A search run again replaces its earlier results.
    if ($target) { Remove-Item -LiteralPath ([IO.Path]::Combine((Get-StoreRoot $target.PrimarySmtpAddress), 'primary', 'Top of Information Store', $search.Name)) -Recurse -Force -ErrorAction SilentlyContinue }
    foreach ($source in $sources) {
        $mbx = @(Find-Object $org 'Mailboxes' $source -ErrorAction SilentlyContinue)[0]
        if (-not $mbx) { $errors += "The mailbox '$source' couldn't be found."; continue }
        $root = Get-StoreRoot $mbx.PrimarySmtpAddress
        foreach ($kind in @(@('primary', 'Primary Mailbox'), @('archive', 'Archive Mailbox'))) {
            $base = Join-Path $root $kind[0]
            if (-not (Test-Path -LiteralPath $base)) { continue }
            foreach ($file in Get-ChildItem -LiteralPath $base -Recurse -File -Filter '*.eml') {
                $message = Read-StoreMessage $file.FullName
                if (-not (Test-SearchMatch $message $search)) { continue }
                $count++; $size += $message.Size
                if ($search.EstimateOnly -or -not $target) { continue }
                $relative = [IO.Path]::GetRelativePath($base, $file.DirectoryName) -replace '^Top of Information Store[\\/]?', ''
                $dest = [IO.Path]::Combine((Get-StoreRoot $target.PrimarySmtpAddress), 'primary', 'Top of Information Store', $search.Name, "$($mbx.DisplayName)-$stamp", $kind[1], $relative)
                [void](New-Item -ItemType Directory -Force -Path $dest)
                Copy-Item -LiteralPath $file.FullName -Destination $dest
                $props = [IO.Path]::ChangeExtension($file.FullName, '.props')
                if (Test-Path -LiteralPath $props) { Copy-Item -LiteralPath $props -Destination $dest }
            }
        }
    }
    Set-OrgProperty $search 'Status' $(if ($errors.Count) { if ($count) { 'PartiallySucceeded' } else { 'Failed' } } else { 'Succeeded' })
    Set-OrgProperty $search 'Errors' ($errors -join '; ')
    foreach ($n in 'ResultNumber', 'ResultNumberEstimate') { Set-OrgProperty $search $n $count }
    foreach ($n in 'ResultSize', 'ResultSizeEstimate') { Set-OrgProperty $search $n "$size B ($size bytes)" }
}

function New-MailboxSearch {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] [string] $Name, $TargetMailbox, [bool] $ExcludeDuplicateMessages, [string] $SearchQuery, [string[]] $MessageTypes,
        [string[]] $Senders, [string[]] $Recipients, $StartDate, $EndDate, [string[]] $SourceMailboxes, [switch] $EstimateOnly, [string] $LogLevel,
        [Parameter(ValueFromPipeline)] $InputObject)
    begin { $piped = @() }
    process { if ($InputObject) { $piped += [string]$InputObject.PrimarySmtpAddress } }
    end {
        $org = Read-Org
        if (@(Get-Kind $org 'MailboxSearches' | Where-Object { $_.Name -eq $Name }).Count) { Stop-Request "The mailbox search '$Name' already exists." }
        if (-not $EstimateOnly -and @(Find-Object $org 'Mailboxes' $TargetMailbox -ErrorAction SilentlyContinue).Count -eq 0) { Stop-Request "The target mailbox '$TargetMailbox' couldn't be found." }
        $search = [pscustomobject]@{ Name = $Name; Identity = $Name; TargetMailbox = [string]$TargetMailbox; SearchQuery = $SearchQuery; MessageTypes = $MessageTypes
            Senders = $Senders; Recipients = $Recipients; StartDate = [string]$StartDate; EndDate = [string]$EndDate
            SourceMailboxes = $(if ($SourceMailboxes) { $SourceMailboxes } else { $piped }); EstimateOnly = [bool]$EstimateOnly; LogLevel = $LogLevel }
        # As in Exchange 2010, a new search starts at once.
        Invoke-StoredSearch $org $search
        Add-OrgObject $org 'MailboxSearches' $search
        Get-MailboxSearch -Identity $Name
    }
}

function Get-MailboxSearch {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    Find-Object (Read-Org) 'MailboxSearches' $Identity
}

function Start-MailboxSearch {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'Medium')]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Invoke-StoredSearch $org (Find-Required $org 'MailboxSearches' $Identity 'mailbox search')
    Write-Org $org
}

function Stop-MailboxSearch {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    $search = Find-Required $org 'MailboxSearches' $Identity 'mailbox search'
    if ($search.Status -eq 'InProgress') { Set-OrgProperty $search 'Status' 'Stopped' }
    Write-Org $org
}

function Remove-MailboxSearch {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Remove-OrgObject $org 'MailboxSearches' @(Find-Required $org 'MailboxSearches' $Identity 'mailbox search')
}

# ---- export requests ----
function New-MailboxExportRequest {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] $Mailbox, [string] $Name, [Parameter(Mandatory)] [string] $FilePath, [string[]] $IncludeFolders)
    $org = Read-Org
    $mbx = Find-Required $org 'Mailboxes' $Mailbox 'mailbox'
    if (-not $Name) { $Name = 'MailboxExport' }
    if (@(Get-Kind $org 'MailboxExportRequests' | Where-Object { $_.Name -eq $Name -and $_.Mailbox -eq $mbx.Name }).Count) { Stop-Request "The export request '$Name' already exists." }
    # The export goes to a folder named for the request, beside the file named.
    $dest = Join-Path ([IO.Path]::GetDirectoryName(($FilePath -replace '\\', '/'))) $Name
    $top = Join-Path (Join-Path (Get-StoreRoot $mbx.PrimarySmtpAddress) 'primary') 'Top of Information Store'
    foreach ($folder in @(if ($IncludeFolders) { $IncludeFolders } else { '*' })) {
        $path = ($folder -replace '^#Inbox#', 'Inbox' -replace '^#SentItems#', 'Sent Items') -replace '[\\/]\*$', '' -replace '^\*$', ''
        $source = if ($path) { Join-Path $top $path } else { $top }
        if (-not (Test-Path -LiteralPath $source)) { continue }
        foreach ($file in Get-ChildItem -LiteralPath $source -Recurse -File -Filter '*.eml') {
            $target = Join-Path $dest ([IO.Path]::GetRelativePath($top, $file.DirectoryName))
            [void](New-Item -ItemType Directory -Force -Path $target)
            Copy-Item -LiteralPath $file.FullName -Destination $target
        }
    }
    Add-OrgObject $org 'MailboxExportRequests' @{ Name = $Name; Identity = "$($mbx.Name)\$Name"; Mailbox = $mbx.Name; FilePath = $FilePath; Status = 'Completed' }
    Get-MailboxExportRequest -Name $Name
}

function Get-MailboxExportRequest {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity, [string] $Name, $Mailbox)
    $org = Read-Org
    Find-Object $org 'MailboxExportRequests' $Identity | Where-Object { (-not $Name -or $_.Name -eq $Name) -and ($null -eq $Mailbox -or $_.Mailbox -eq [string]$Mailbox) }
}

function Remove-MailboxExportRequest {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Remove-OrgObject $org 'MailboxExportRequests' @(Find-Required $org 'MailboxExportRequests' $Identity 'export request')
}

# ---- transport agents ----
function Get-TransportAgent {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Find-Object $org 'TransportAgents' $Identity
}

function Install-TransportAgent {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] [string] $Name, [Parameter(Mandatory)] [string] $TransportAgentFactory, [Parameter(Mandatory)] [string] $AssemblyPath)
    $org = Read-Org
    $agents = @(Get-Kind $org 'TransportAgents')
    if (@($agents | Where-Object { $_.Identity -eq $Name }).Count) { Stop-Request "Transport agent '$Name' already exists." }
    Add-OrgObject $org 'TransportAgents' @{ Identity = $Name; TransportAgentFactory = $TransportAgentFactory; AssemblyPath = $AssemblyPath; Enabled = $false; Priority = $agents.Count + 1 }
    Get-TransportAgent -Identity $Name
}

function Uninstall-TransportAgent {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity)
    $org = Read-Org
    Remove-OrgObject $org 'TransportAgents' @(Find-Required $org 'TransportAgents' $Identity 'transport agent')
}

function Set-TransportAgentState($Identity, [bool]$enabled) {
    $org = Read-Org
    Set-OrgProperty (Find-Required $org 'TransportAgents' $Identity 'transport agent') 'Enabled' $enabled
    Write-Org $org
}

function Enable-TransportAgent { [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity) Set-TransportAgentState $Identity $true }
function Disable-TransportAgent { [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity) Set-TransportAgentState $Identity $false }

function Set-TransportAgent {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)] [ValidateNotNull()] $Identity, [int] $Priority)
    $org = Read-Org
    Set-OrgProperty (Find-Required $org 'TransportAgents' $Identity 'transport agent') 'Priority' $Priority
    Write-Org $org
}

Export-ModuleMember -Function Get-*, Set-*, New-*, Remove-*, Enable-*, Disable-*, Install-*, Uninstall-*, Add-*, Mount-*, Test-*, Start-*, Stop-* | Out-Null
