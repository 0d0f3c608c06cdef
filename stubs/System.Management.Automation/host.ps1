# Stand-in for a Windows PowerShell runspace: the child process side of the hosting API stand-in.
# Dot-sourced from the global scope, it reads one JSON request a line from stdin and answers each
# with one line on stdout that starts with the marker below, so text that scripts write to the
# host cannot be taken for an answer. Requests:
#   {"op":"import","path":...}            imports a module into the global scope
#   {"op":"script","text":...}            runs script text in the global scope
#   {"op":"pipeline","commands":[...]}    runs commands as one pipeline, parameters bound by name
# Values travel tagged with their type (see __SmaEncode / __SmaDecode).
$global:__SmaMarker = [char]1 + 'SMA:'
$global:__SmaHome = $PSScriptRoot

function global:__SmaEncode($value, [int]$depth = 0) {
    if ($null -eq $value) { return @{ t = 'null' } }
    if ($value -is [System.Management.Automation.PSObject] -and $value.psobject.BaseObject -isnot [System.Management.Automation.PSCustomObject]) {
        $value = $value.psobject.BaseObject
    }
    if ($value -is [string] -or $value -is [char]) { return @{ t = 'string'; v = [string]$value } }
    if ($value -is [bool]) { return @{ t = 'bool'; v = $value } }
    if ($value -is [System.Management.Automation.SwitchParameter]) { return @{ t = 'bool'; v = $value.IsPresent } }
    if ($value -is [int]) { return @{ t = 'int'; v = $value } }
    if ($value -is [long]) { return @{ t = 'long'; v = $value } }
    if ($value -is [double] -or $value -is [decimal] -or $value -is [single]) { return @{ t = 'double'; v = [double]$value } }
    if ($value -is [datetime]) { return @{ t = 'datetime'; v = $value.ToString('o') } }
    if ($value -is [guid]) { return @{ t = 'guid'; v = $value.ToString() } }
    if ($value -is [System.Collections.IList]) {
        $items = @(foreach ($item in $value) { __SmaEncode $item ($depth + 1) })
        $kinds = @($items | ForEach-Object { $_.t } | Select-Object -Unique)
        $elem = if ($kinds.Count -eq 1 -and $kinds[0] -in 'string', 'bool', 'int', 'long', 'double') { $kinds[0] } else { 'object' }
        return @{ t = 'array'; e = $elem; v = $items }
    }
    $text = [System.Management.Automation.LanguagePrimitives]::ConvertTo($value, [string])
    $props = @()
    if ($depth -lt 4) {
        $source = if ($value -is [System.Collections.IDictionary]) { $value.GetEnumerator() | ForEach-Object { [pscustomobject]@{ Name = [string]$_.Key; Value = $_.Value } } } else { $value.psobject.Properties }
        foreach ($p in $source) {
            $v = $null
            try { $v = $p.Value } catch { }
            $props += @{ n = $p.Name; v = (__SmaEncode $v ($depth + 1)) }
        }
    }
    return @{ t = 'object'; text = $text; props = $props }
}

function global:__SmaDecode($e) {
    switch ($e.t) {
        'null' { return $null }
        'string' { return [string]$e.v }
        'bool' { return [bool]$e.v }
        'int' { return [int]$e.v }
        'long' { return [long]$e.v }
        'double' { return [double]$e.v }
        'datetime' { return [datetime]::Parse($e.v, $null, 'RoundtripKind') }
        'switch' { return [switch]$true }
        'credential' {
            $secure = ConvertTo-SecureString -String ([string]$e.password) -AsPlainText -Force
            return New-Object System.Management.Automation.PSCredential ([string]$e.user, $secure)
        }
        'securestring' { return ConvertTo-SecureString -String ([string]$e.v) -AsPlainText -Force }
        'array' {
            $items = @(foreach ($item in $e.v) { __SmaDecode $item })
            switch ($e.e) {
                'string' { return , [string[]]$items }
                'int' { return , [int[]]$items }
                'long' { return , [long[]]$items }
                'bool' { return , [bool[]]$items }
                default { return , [object[]]$items }
            }
        }
        'object' {
            $o = [ordered]@{}
            foreach ($p in $e.props) { $o[$p.n] = __SmaDecode $p.v }
            $r = [pscustomobject]$o
            $text = [string]$e.text
            $r | Add-Member -MemberType ScriptMethod -Name ToString -Value { $text }.GetNewClosure() -Force
            return $r
        }
    }
}

# Execution policy does not exist on this platform: setting it for the process changes nothing.
function global:Set-ExecutionPolicy {
    [CmdletBinding(SupportsShouldProcess)]
    param($ExecutionPolicy, $Scope, [switch] $Force)
}

# Exchange's remote endpoint (http://<host>/PowerShell, configuration Microsoft.Exchange): a
# session to it, imported, brings in the Exchange shell stand-in. Other endpoints don't answer.
function global:New-PSSession {
    [CmdletBinding()]
    param($ConfigurationName, $ConnectionUri, $Authentication, $Credential)
    if ($ConfigurationName -ne 'Microsoft.Exchange' -or ([string]$ConnectionUri).TrimEnd('/') -notmatch '/PowerShell$') {
        throw "Connecting to remote server $ConnectionUri failed: no such endpoint."
    }
    [pscustomobject]@{ Name = 'Session' + [guid]::NewGuid().ToString('N'); ConfigurationName = $ConfigurationName; ComputerName = ([uri][string]$ConnectionUri).Host; State = 'Opened' }
}

function global:Import-PSSession {
    [CmdletBinding()]
    param($Session, [switch] $AllowClobber)
    if ($Session.ConfigurationName -ne 'Microsoft.Exchange') { throw 'The session is not open.' }
    Import-Module (Join-Path $global:__SmaHome '../Exchange/ExchangeStandIn.psm1') -Global -DisableNameChecking -ArgumentList $true, $null
}

function global:Remove-PSSession {
    [CmdletBinding(SupportsShouldProcess)]
    param($Session)
}

function global:__SmaAnswer($answer) {
    [Console]::Out.WriteLine($global:__SmaMarker + ($answer | ConvertTo-Json -Compress -Depth 64))
    [Console]::Out.Flush()
}

while ($null -ne ($global:__SmaLine = [Console]::In.ReadLine())) {
    $global:__SmaRequest = $global:__SmaLine | ConvertFrom-Json
    $global:__SmaErrorCount = $global:Error.Count
    try {
        switch ($global:__SmaRequest.op) {
            'import' {
                $global:__SmaModuleArgs = @(foreach ($a in @($global:__SmaRequest.args)) { __SmaDecode $a })
                Import-Module -Name $global:__SmaRequest.path -Global -DisableNameChecking -ErrorAction Stop -ArgumentList $global:__SmaModuleArgs
                $global:__SmaOut = @()
            }
            'script' { $global:__SmaOut = @(. ([scriptblock]::Create($global:__SmaRequest.text)) 2>$null) }
            'pipeline' {
                # Each command's parameters are splatted from a global variable, so values are
                # bound as data and never pasted into script text.
                $global:__SmaStages = @()
                $i = 0
                foreach ($c in $global:__SmaRequest.commands) {
                    $splat = @{}
                    foreach ($p in $c.params) { $splat[$p.name] = __SmaDecode $p.value }
                    Set-Variable -Scope Global -Name "__SmaSplat$i" -Value $splat
                    Set-Variable -Scope Global -Name "__SmaCommand$i" -Value $(if ($c.isScript) { [scriptblock]::Create($c.name) } else { [string]$c.name })
                    $global:__SmaStages += "& `$global:__SmaCommand$i @__SmaSplat$i"
                    $i++
                }
                $global:__SmaOut = @(. ([scriptblock]::Create($global:__SmaStages -join ' | ')) 2>$null)
            }
        }
        $errors = @()
        for ($i = $global:Error.Count - $global:__SmaErrorCount - 1; $i -ge 0; $i--) { $errors += [string]$global:Error[$i] }
        __SmaAnswer @{ ok = $true; objects = @(foreach ($o in $global:__SmaOut) { __SmaEncode $o }); errors = $errors }
    } catch {
        __SmaAnswer @{ ok = $false; error = $_.Exception.Message }
    }
}
