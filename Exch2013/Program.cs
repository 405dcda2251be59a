/*
 * Exports mailbox audit-log entries to text files by loading the Exchange management snap-in into
 * an in-process PowerShell runspace and running an embedded script inside it. The script looks up
 * the Exchange server that matches this machine's DNS host name, reads the successful audit
 * entries for each mailbox on that server, and writes one text file per entry into a folder under
 * the Windows directory. A zero-length marker file in that same folder switches the mode: without
 * it the script reads all of each mailbox's audit history, and with it the script reads a window
 * starting two days back. Main runs these steps in a fixed order: load the snap-in, open the
 * runspace, choose the mode, invoke the script, then write the marker. A failure while loading or
 * running prints the exception to standard error and exits with code 1. In that case the marker is
 * not written, so the next run starts over in full mode.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Exch2013
{
    /// <summary>
    /// Holds only the entry point; the folder path and mode are local to Main and reach the script
    /// only as named parameters.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The command-line arguments are never read. Every input comes from the windir environment
        /// variable and from whether the marker file exists. A normal return gives exit code 0, and
        /// each failure path calls Environment.Exit(1), so a scheduler or installer can tell the
        /// two apart by exit code.
        /// </summary>
        static void Main(string[] args)
        {
            //
            // Create the initial session state
            //
            RunspaceConfiguration rspcfg = RunspaceConfiguration.Create();

            //
            // Load Exchange PowerShell snapin
            //
            PSSnapInException snapInException = null;
            // The snap-in is added to the configuration before any runspace exists. The runspace
            // built from rspcfg below therefore starts with the Exchange cmdlets that the script
            // calls, such as get-exchangeserver, Get-Mailbox and Search-MailboxAuditLog.
            try
            {
                // snapInException only carries warnings: the snap-in is loaded all the same. A
                // failure is thrown, and stops the program, as the script can't run without the
                // Exchange cmdlets.
                rspcfg.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out snapInException);
            }
            catch (Exception snapInFailException)
            {
                // ToString on the exception writes its type, message and stack trace. Nothing is
                // written to standard output, so a caller has to read standard error to learn why
                // loading failed.
                Console.Error.WriteLine(snapInFailException.ToString());
                // Exiting here means no runspace has been made and no marker has been written. A
                // later run therefore still begins in full mode.
                Environment.Exit(1);
            }

            //
            // Create a runspace to invoke some PowerShell commands in process
            //
            Runspace rspace = RunspaceFactory.CreateRunspace(rspcfg);
            // Open runs synchronously and loads the configured snap-in into the new runspace.
            // Invoke, further down, needs the runspace to be open. A failure to open is not
            // caught, so it ends the program with an unhandled exception instead of the exit code
            // 1 path.
            rspace.Open();

            // The script reads only audit entries whose OperationResult is 'Succeeded', and only
            // for mailboxes on the Exchange server whose Fqdn equals this machine's DNS host name.
            // In any mode other than "Full" it searches again from the start of the day two days
            // back; taking .Date trims the time, so the window opens at midnight. Each file
            // is named from the LastAccessed file time plus the mailbox ExchangeGuid, and an
            // existing file is never rewritten. That keeps repeated runs from duplicating records,
            // but two entries for one mailbox with the same LastAccessed tick produce only one
            // file. An IPv6 client address is swapped for an IPv4 one through a reverse and then
            // forward DNS lookup, with the last IPv4 address found winning. A non-null
            // ClientMachineName replaces either address. Operations not named in the branches
            // write no file.
            String cmdText = @"PARAM
(
	[PARAMETER(Mandatory=$TRUE)]
	$LogPathName,
    [PARAMETER(Mandatory=$TRUE)]
	$ColType
)

PROCESS
{
    $ExchServers = get-exchangeserver
    $server = """"
    $name = [System.Net.Dns]::GetHostByName(($env:computerName))
    $FQDN = $name.HostName
    foreach($srv in $ExchServers)
    {
        if($srv.Fqdn -eq $FQDN)
        {
            $server = $srv.name
            break
        }
    }
    
    
   
    $AllMailboxes = Get-Mailbox -ResultSize Unlimited | where { $_.ServerName -eq ""$server"" }
    foreach ($Mailbox in $AllMailboxes) 
    {
     
     $User = $Mailbox.Identity
     

	$SearchResults = @(Search-MailboxAuditLog -Identity ""$User"" -ShowDetails | where { $_.OperationResult -eq 'Succeeded'})
     if($ColType -ne ""Full"")
     {
        $SearchDate = (Get-Date).AddDays(-2)
        $SearchDate = $SearchDate.Date
        $SearchResults = @(Search-MailboxAuditLog -Identity ""$User"" -Startdate $SearchDate -ShowDetails | where { $_.OperationResult -eq 'Succeeded'})
     }

	if ($SearchResults.Count -gt 0)
	{
		$DirectoryExists = (Test-Path $LogPathName)

		if (!$DirectoryExists)
		{
			ni $LogPathName -type directory | out-null
		}

		foreach ($Result in $SearchResults)
		{
            $MailboxGuid = $Mailbox.ExchangeGuid
			$AuditLogFileName = $Result.LastAccessed.ToFileTime().ToString()
            $LastAccessed = Get-Date $Result.LastAccessed
            $LastAccessed = $LastAccessed.ToString()
            $AuditLogFileName = $AuditLogFileName + ""(_IXDELOR_SEP_)""+ $MailboxGuid.ToString()
			$CheckFile = ""$LogPathName\$AuditLogFileName.txt""
			$FileExists = (Test-Path $CheckFile)
            $ipT = [string]$Result.ClientIPAddress
            if (($ipT -as [ipaddress]).AddressFamily -eq ""InterNetworkV6"")
            {
                try
                {
                    $hst = [System.Net.Dns]::GetHostEntry($ipT)
                    $Ips = [System.Net.Dns]::GetHostAddresses($hst.HostName)
                    foreach ($IPA in $Ips)
                    {
                        if ($IPA.AddressFamily -eq ""InterNetwork"")
                        {
                            $ipT = $IPA.ToString()
                        }
                    }
                }
                catch
                {
                    $ipT = $Result.ClientIPAddress.ToString()
                }
            }

            if($Result.ClientMachineName -ne $null)
            {
                $ipT = $Result.ClientMachineName
            }
           
			if (($Result.Operation -eq 'Copy') -and (!$FileExists))
			{
                $subject = $Result.ItemSubject
                if($Result.ItemSubject -eq $null)
                {
                    $subject = $Result.SourceItemSubjectsList
                }

                if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Copy"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Copied : "" + $subject + ""`r`nFolder(s) Copied : "" + $Result.SourceFolderPathNamesList + ""`r`nIn Folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -eq """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Copy"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Copied : "" + $Result.SourceFolderPathNamesList + ""`r`nIn Folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if($Result.SourceFolderPathNamesList -eq """")
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Copy"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Copied : "" + $subject + ""`r`nIn Folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}

			elseif (($Result.Operation -eq 'Create') -and (!$FileExists))
			{
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Create"" + ""`r`nSubject : "" + $Result.ItemSubject + ""`r`nIn Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}

			elseif (($Result.Operation -eq 'FolderBind') -and (!$FileExists))
			{
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : FolderBind"" + ""`r`nFolder Name : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}

			elseif (($Result.Operation -eq 'HardDelete') -and (!$FileExists))
			{
                $subject = $Result.ItemSubject
                if($Result.ItemSubject -eq $null)
                {
                    $subject = $Result.SourceItemSubjectsList
                }
                
                if(($subject -eq """") -and ($Result.SourceFolderPathNamesList -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : HardDelete"" + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if(($subject -ne """") -and ($Result.SourceFolderPathNamesList -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : HardDelete"" + ""`r`nSubject(s) Deleted : "" + $subject + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if($Result.SourceFolderPathNamesList -eq """")
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : HardDelete"" + ""`r`nSubject(s) Deleted: "" + $subject + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}

			elseif (($Result.Operation -eq 'MessageBind') -and (!$FileExists))
			{
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MessageBind"" + ""`r`nSubject : "" + $Result.ItemSubject + ""`r`nIn Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}
            elseif (($Result.Operation -eq 'SoftDelete') -and (!$FileExists))
			{
                $subject = $Result.ItemSubject
                if($Result.ItemSubject -eq $null)
                {
                    $subject = $Result.SourceItemSubjectsList
                }
                
                if(($subject -eq """") -and ($Result.SourceFolderPathNamesList -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SoftDelete"" +  ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList  + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if(($subject -ne """") -and ($Result.SourceFolderPathNamesList -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SoftDelete"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Deleted : "" + $subject + ""`r`nFolder(s) Deleted : "" + $Result.SourceFolderPathNamesList  + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if($Result.SourceFolderPathNamesList -eq """")
                {
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SoftDelete"" + ""`r`nSubject(s) Deleted : "" + $subject + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}
			elseif (($Result.Operation -eq 'Move') -and (!$FileExists))
			{
                $subject = $Result.ItemSubject
                if($Result.ItemSubject -eq $null)
                {
                    $subject = $Result.SourceItemSubjectsList
                }
                if(($subject -eq """") -and ($Result.SourceFolderPathNamesList -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Move"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Moved : "" + $Result.SourceFolderPathNamesList + ""`r`nTo folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if(($subject -ne """") -and ($Result.SourceFolderPathNamesList -ne """"))
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Move"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFolder(s) Moved : "" + $Result.SourceFolderPathNamesList + ""`r`nTo folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if($Result.SourceFolderPathNamesList -eq """")
                {
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Move"" + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nTo folder : "" + $Result.DestFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}	

			elseif (($Result.Operation -eq 'MoveToDeletedItems')-and (!$FileExists))
			{
                $subject = $Result.ItemSubject
                
                if($Result.ItemSubject -eq $null)
                {
                    $subject = $Result.SourceItemSubjectsList
                }
                if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -eq """"))
                {
                    $SourceFolderPathName = $Result.SourceFolderPathNamesList
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MoveToDeletedItems"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nFolder(s) Moved : "" + $SourceFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if(($Result.SourceFolderPathNamesList -ne """") -and ($subject -ne """"))
                {
                    $SourceFolderPathName = $Result.SourceFolderPathNamesList
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MoveToDeletedItems"" + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFolder(s) Deleted : "" + $SourceFolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
                if($Result.SourceFolderPathNamesList -eq """")
                {
                    $Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : MoveToDeletedItems"" + ""`r`nSubject(s) Moved : "" + $subject + ""`r`nFrom Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed
                }
ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}
			elseif (($Result.Operation -eq 'SendAs') -and (!$FileExists))
			{
                $subject = $Result.ItemSubject
                if($Result.ItemSubject -eq $null)
                {
                    $subject = $Result.SourceItemSubjectsList
                }
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SendAs"" + ""`r`nSubject of e-mail : "" + $subject + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}

			elseif (($Result.Operation -eq 'SendOnBehalf') -and (!$FileExists))
			{
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : SendOnBehalf"" + ""`r`nSubject of e-mail : "" + $Result.ItemSubject + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}
			elseif(($Result.Operation -eq 'Update') -and (!$FileExists))
			{
$Message = ""Action Performed by : "" + $Result.LogonUserDisplayName + ""`r`nAction Performed on : "" + $Result.MailboxResolvedOwnerName + ""`r`nAction : Update"" + ""`r`nSubject : "" + $Result.ItemSubject + ""`r`nIn Folder : "" + $Result.FolderPathName + ""`r`nLogon Type : "" + $Result.LogonType + ""`r`nTool used : "" + $Result.ClientProcessName + ""`r`nClient Tool Information : "" + $Result.ClientInfoString + ""`r`nVersion : "" + $Result.ClientVersion + ""`r`nExternal Access : "" + $Result.ExternalAccess + ""`r`nExchange Server Name : "" + $FQDN + ""`r`nClient IP Address : "" + $ipT + ""`r`nTime of action : "" + $LastAccessed

ni $LogPathName\$AuditLogFileName.txt -type file -value $Message | out-null
			}
		}
	}	
}
}";

            // The second argument, true, makes PowerShell compile cmdText as a script instead of
            // looking it up as a command name. The script's PARAM block then binds the parameters
            // added below by name. Because no pipeline input is supplied, its PROCESS block runs
            // once. In the verbatim C# string every doubled quote becomes one quote character. So
            // the four quotes written in the comparisons reach PowerShell as an empty string, and
            // two quotes around a variable reach it as an ordinary double-quoted string.
            Command command = new Command(cmdText, true);

            // GetEnvironmentVariable returns null when windir is not set. C# string concatenation
            // treats that null as empty, so the path becomes the bare suffix below, which is
            // rooted at the current drive.
            string LogPathName = System.Environment.GetEnvironmentVariable("windir");
            // For example, with windir set to C:\Windows, both the output folder and the marker's
            // folder become C:\Windows\LA_Exch_NON_OWN_AG\NonownerLogs. The script receives this
            // string unchanged as $LogPathName and builds each audit file name by appending a
            // backslash, a name and .txt to it.
            LogPathName += @"\LA_Exch_NON_OWN_AG\NonownerLogs";

            // The marker lives in the same folder as the audit files. Its .dat extension keeps it
            // apart from the script's .txt files, because the script's Test-Path checks only ever
            // look at names ending in .txt.
            string LogPath = LogPathName;
            // The result is the full path of the marker, for example
            // C:\Windows\LA_Exch_NON_OWN_AG\NonownerLogs\Col.dat. The existence check below reads
            // this path, and the last line of Main creates the file at this same path.
            LogPath += @"\Col.dat";

            // The script compares this value only with "Full". Any other value, including the
            // empty string it starts with here, gives the two-day window.
            String ColType = "";
            // File.Exists returns false for a missing file, and also for an invalid path or one
            // the process is not allowed to read. Any of these cases leads to a full collection.
            // An existing file whose content is empty still counts as present.
            if(File.Exists(LogPath))          /*manual*/
            {
                // With the marker present, only entries from midnight two days back onward are
                // read. Entries that were already exported are skipped because their file name
                // already exists.
                ColType = "Current";
            }
            else                              /*install*/
            {
                // With no marker, every audit entry that Search-MailboxAuditLog returns for each
                // mailbox is exported. This is also the mode after any earlier run that failed
                // before it wrote the marker.
                ColType = "Full";
            }

            // The name must match the script's PARAM variable. PowerShell matches parameter names
            // without regard to case, but a misspelt name leaves the Mandatory parameter unbound.
            command.Parameters.Add(new CommandParameter("LogPathName", LogPathName));
            // Both parameters are declared Mandatory in the script, and both are always supplied
            // here. The script's value check is an exact comparison with "Full".
            command.Parameters.Add(new CommandParameter("ColType", ColType));

            // The pipeline runs in the runspace opened above, in this process, so it shares the
            // loaded snap-in. It carries only this one script command.
            Pipeline pipeline = rspace.CreatePipeline();
            // The command is added together with its two parameters. Adding it before Invoke is
            // what makes the script the pipeline's only stage.
            pipeline.Commands.Add(command);

            // An error thrown by the script is shown and stops the program before the marker is
            // written, so a failed first collection is done in full again on the next run.
            try
            {
                // Invoke runs synchronously until the script ends, and the output collection it
                // returns is discarded. Invoke throws only on terminating errors. Non-terminating
                // errors, such as a failed search for a single mailbox, are collected on the
                // pipeline's error stream, which is never read here. A run with such errors
                // therefore still counts as a success, and the marker is written afterwards.
                pipeline.Invoke();
            }
            catch (Exception ex)
            {
                // ToString writes the full exception, which for a script failure includes the
                // PowerShell error text, to standard error for whoever runs the program.
                Console.Error.WriteLine(ex.ToString());
                // The process exits here without disposing the pipeline or closing the runspace,
                // so the lines below are skipped.
                Environment.Exit(1);
            }
            // The pipeline is disposed before its runspace is closed, because the pipeline belongs
            // to that runspace.
            pipeline.Dispose();
            // Closing the runspace releases the PowerShell session and the snap-in state loaded
            // into it. This happens before the marker is written, so the marker follows only a
            // completed and closed session.
            rspace.Close();

            // The marker is written after every invocation that did not throw. From then on the
            // mode is "Current" until the file is removed. File.Create also truncates an existing
            // marker, so its content carries no meaning. The script makes the log folder only
            // when it finds results, so the marker's folder is made here when missing.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            // File.Create returns an open FileStream. Disposing it right away releases the handle
            // and leaves a zero-length file. Without the Dispose call the file would stay open
            // until the process exits.
            File.Create(LogPath).Dispose();  /*creation of the file to mention first collection, later collection will only have update information*/
        }
    }
}
