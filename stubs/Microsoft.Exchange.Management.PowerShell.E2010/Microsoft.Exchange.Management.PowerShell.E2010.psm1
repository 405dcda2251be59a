# Stand-in for the Exchange Management Shell snap-in Microsoft.Exchange.Management.PowerShell.E2010,
# which only an Exchange server has. It serves the commands that the two programs' scripts call,
# with only what they read, from the JSON file named by $env:EXCHANGE_DATA:
# {"Servers": [...], "Mailboxes": [...]}, each mailbox holding its entries in "AuditLog".
# It also gives MailboxInfo's script what its Windows host had: Add-PSSnapin and drive C:.

function Read-ExchangeData
{
    Get-Content -Raw $env:EXCHANGE_DATA | ConvertFrom-Json
}

function Get-ExchangeServer
{
    foreach ($server in (Read-ExchangeData).Servers)
    {
        $fqdn = $server.Fqdn
        if ($fqdn -eq $null)
        {
            # A server without Fqdn is this machine, under the name that the scripts compare with
            $fqdn = [System.Net.Dns]::GetHostByName($env:computerName).HostName
        }
        [pscustomobject]@{ Name = $server.Name; Fqdn = $fqdn; Guid = $server.Guid }
    }
}

# Like Exchange's, it returns only the first 1000 mailboxes unless -ResultSize is Unlimited.
function Get-Mailbox
{
    param([string]$Identity, [string]$ResultSize = '1000')

    $mailboxes = (Read-ExchangeData).Mailboxes | Where-Object { !$Identity -or $_.Identity -eq $Identity }
    if ($ResultSize -ne 'Unlimited')
    {
        $mailboxes = $mailboxes | Select-Object -First ([int]$ResultSize)
    }
    $mailboxes | Select-Object Name, Identity, ExchangeGuid, ServerName, AuditAdmin, AuditDelegate, AuditOwner
}

function Search-MailboxAuditLog
{
    param([string]$Identity, [switch]$ShowDetails, [datetime]$StartDate)

    $mailbox = (Read-ExchangeData).Mailboxes | Where-Object { $_.Identity -eq $Identity }
    foreach ($entry in $mailbox.AuditLog)
    {
        $lastAccessed = [datetime]$entry.LastAccessed
        if (!$PSBoundParameters.ContainsKey('StartDate') -or $lastAccessed -ge $StartDate)
        {
            $entry | Select-Object @{ Name = 'LastAccessed'; Expression = { $lastAccessed } },
                Operation, OperationResult, ClientIPAddress, ClientMachineName, ItemSubject,
                SourceItemSubjectsList, SourceFolderPathNamesList, FolderPathName, DestFolderPathName,
                LogonUserDisplayName, MailboxResolvedOwnerName, LogonType, ClientProcessName,
                ClientInfoString, ClientVersion, ExternalAccess
        }
    }
}

# PowerShell 7 has no snap-ins: the snap-in's name is loaded as the module of that name.
function Add-PSSnapin
{
    param([string]$Name)

    Import-Module $Name -Global
}

# The scripts write under C:\, which this machine lacks: it stands for the folder in $env:SystemDrive.
if (!(Get-PSDrive C -ErrorAction SilentlyContinue))
{
    New-PSDrive -Name C -PSProvider FileSystem -Root $env:SystemDrive -Scope Global | Out-Null
}

Export-ModuleMember -Function Get-ExchangeServer, Get-Mailbox, Search-MailboxAuditLog, Add-PSSnapin
