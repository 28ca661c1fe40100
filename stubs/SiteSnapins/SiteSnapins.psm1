# Stand-in for the site's admin snap-ins of the Obrotro product (broker, farm, desktop and cloud
# SDK cmdlets) and for the registry keys of its remote PowerShell SDK. It answers from the JSON
# site file named by $env:SCOUTPLUS_SITE (see site.example.json). Without that file only
# Get-PSSnapin (which then lists nothing) and Add-PSSnapin exist, and HKLM: holds no keys.

enum SessionSupport { Unknown; SingleSession; MultiSession }

$script:Site = $null
if ($env:SCOUTPLUS_SITE -and (Test-Path -LiteralPath $env:SCOUTPLUS_SITE -PathType Leaf))
{
    $script:Site = Get-Content -LiteralPath $env:SCOUTPLUS_SITE -Raw | ConvertFrom-Json
}
$script:Added = @()

# HKLM: is a folder drive; every key the site lists is a folder in it.
# It lives while this process does; folders left by ended processes (or by an earlier process
# of the same id) are removed here.
$script:Hklm = Join-Path ([IO.Path]::GetTempPath()) ('scoutplus-hklm-' + $PID)
Get-ChildItem -LiteralPath ([IO.Path]::GetTempPath()) -Filter 'scoutplus-hklm-*' -Directory |
    Where-Object { $_.Name -eq "scoutplus-hklm-$PID" -or -not (Get-Process -Id ($_.Name -replace '\D') -ErrorAction Ignore) } |
    Remove-Item -Recurse -Force -ErrorAction Ignore
$null = New-Item -ItemType Directory -Path $script:Hklm -Force
function SiteList([string]$Name)
{
    if ($script:Site -and $null -ne $script:Site.$Name) { $script:Site.$Name }
}
foreach ($key in SiteList 'registryKeys')
{
    $null = New-Item -ItemType Directory -Path (Join-Path $script:Hklm ($key -replace '\\', '/')) -Force
}
$null = New-PSDrive -Name HKLM -PSProvider FileSystem -Root $script:Hklm -Scope Global
$ExecutionContext.SessionState.Module.OnRemove = {
    Remove-PSDrive -Name HKLM -Scope Global -ErrorAction Ignore
    Remove-Item -LiteralPath $script:Hklm -Recurse -Force -ErrorAction Ignore
}

function Get-PSSnapin
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name = '*', [switch]$Registered)
    foreach ($s in SiteList 'snapins')
    {
        if (($Registered -or $script:Added -contains $s.Name) -and ($Name | Where-Object { $s.Name -like $_ }))
        {
            [pscustomobject]@{ Name = $s.Name; Version = [version]$s.Version }
        }
    }
}

function Add-PSSnapin
{
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name)
    foreach ($n in $Name)
    {
        if (SiteList 'snapins' | Where-Object { $_.Name -eq $n }) { $script:Added += $n }
        else { Write-Error "The Windows PowerShell snap-in '$n' is not installed on this computer." }
    }
}

function Get-BrokerSite { SiteList 'brokerSite' }
function Get-BrokerController { SiteList 'brokerControllers' }

function Get-BrokerDesktop
{
    param([int]$MaxRecordCount = 250)
    SiteList 'brokerDesktops' | Select-Object -First $MaxRecordCount | ForEach-Object {
        [pscustomobject]@{ DNSName = $_.DNSName; OSVersion = $_.OSVersion; LastConnectionUser = $_.LastConnectionUser
            AgentVersion = $_.AgentVersion; CatalogUid = [int]$_.CatalogUid }
    }
}

function Get-BrokerCatalog
{
    SiteList 'brokerCatalogs' | ForEach-Object {
        [pscustomobject]@{ Uid = [int]$_.Uid; SessionSupport = [SessionSupport]$_.SessionSupport }
    }
}

function Get-XAFarm { SiteList 'farm' }

function Get-XAZone
{
    SiteList 'xaServers' | ForEach-Object { $_.ZoneName } | Sort-Object -Unique |
        ForEach-Object { [pscustomobject]@{ ZoneName = $_ } }
}

function Get-XAServer
{
    [CmdletBinding()]
    param([Parameter(ValueFromPipelineByPropertyName)][string]$ZoneName)
    process
    {
        SiteList 'xaServers' | Where-Object { -not $ZoneName -or $_.ZoneName -eq $ZoneName }
    }
}

function Get-XdController { SiteList 'xdControllers' }
function Get-XdVirtualDesktop { SiteList 'xdVirtualDesktops' }

function Get-CwcAuthentication
{
    $account = SiteList 'cwcAccount'
    if (-not $account) { throw 'No authenticated cloud account: run Set-CwcAuthentication first.' }
    $account
}

if ($script:Site) { Export-ModuleMember -Function *-* }
else { Export-ModuleMember -Function Get-PSSnapin, Add-PSSnapin }
