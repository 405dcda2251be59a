/*
 * Runs an embedded PowerShell script in an in-process runspace. For the Exchange server whose FQDN
 * matches this machine, the script writes a log file with the server's identity, one file per
 * mailbox hosted there, and a combined data file of mailbox details and audit settings. Main
 * builds the script text, wraps it as a script command, opens a runspace and invokes one pipeline.
 * Results exist only as files on disk. Any exception is written to standard error and sets the
 * process exit code to 1.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.Win32;
using System.Security.Principal;


namespace MailboxInfo
{
    class Program
    {
        /// <summary>
        /// The arguments are ignored. The exit code stays at its default of 0 unless the catch
        /// below runs.
        /// </summary>
        static void Main(string[] args)
        {
            // Only exceptions thrown while creating, opening or invoking reach the catch. Script
            // errors that PowerShell treats as non-terminating go to the pipeline's error stream,
            // which is never read here.
            try
            {
                // The script empties the output folder before writing, so each run leaves only the
                // current server's .log file, this run's .mif files and Mailboxes.dat. The .mif
                // existence check therefore only skips a mailbox whose ExchangeGuid already
                // produced a file earlier in the same run. If no Exchange server's Fqdn equals
                // this machine's resolved host name, $server stays empty, and only mailboxes whose
                // ServerName equals the empty string are written. Each Mailboxes.dat record begins
                // with a <SYSAZO_NEW_RECORD> marker line. Its AuditAdmin, AuditDelegate and
                // AuditOwner values are each followed by " ; ", and a label with no values is left
                // empty.
                string cmdText = "Add-PSSnapin Microsoft.Exchange.Management.Powershell.E2010\r\n                           \r\n                           $DirectoryExists = (Test-Path C:\\SysazoExchangeAudit\\Mailbox)\r\n                           if (!$DirectoryExists)\r\n\t\t                   {\r\n\t\t\t                    ni C:\\SysazoExchangeAudit\\Mailbox -type directory | out-null\r\n\t\t                   }\r\n                           Remove-Item C:\\SysazoExchangeAudit\\Mailbox\\* -recurse\r\n                           $ExchServers = get-exchangeserver\r\n                           $server = \"\"\r\n                           \r\n                           $name = [System.Net.Dns]::GetHostByName(($env:computerName))\r\n                           $FQDN = $name.HostName\r\n                           foreach($srv in $ExchServers)\r\n                           {\r\n                               if($srv.Fqdn -eq $FQDN)\r\n                               {\r\n                                  $server = $srv.name\r\n                                  $guid = $srv.guid\r\n                                  $Message = \"Server Name : \" + $srv.Name + \"`r`nServer GUID : \" + $srv.guid + \"`r`nServer FQDN : \" + $srv.fqdn\r\n                                  ni C:\\SysazoExchangeAudit\\Mailbox\\$guid.log -type file -value $Message | out-null\r\n                               }\r\n                           }\r\n\r\n                           $search = Get-Mailbox -ResultSize Unlimited\r\n                           $Msg = \"\"\r\n                           foreach($val in $search)\r\n                           {\r\n                               if($val.ServerName -eq $server)\r\n                               {\r\n                                   $Path = \"C:\\SysazoExchangeAudit\\Mailbox\"\r\n                                   $FileName = $val.ExchangeGuid\r\n                                   $FileExists = (Test-Path $Path\\$FileName.mif)\r\n                                   if (!$FileExists)\r\n                                   {\r\n                                        $Message = \"Mailbox Name : \" + $val.Name + \"`r`nIdentity : \" + $val.Identity + \"`r`nMailbox GUID : \" + $val.ExchangeGuid + \"`r`nServer Name : \" + $val.ServerName\r\n                                        $Msg = $Msg + \"<SYSAZO_NEW_RECORD>`r`nMailbox Name : \" + $val.Name + \"`r`nIdentity : \" + $val.Identity + \"`r`nMailbox GUID : \" + $val.ExchangeGuid + \"`r`nServer Name : \" + $val.ServerName\r\n                                        $Msg = $Msg + \"`r`nAuditAdmin : \"\r\n                                        $idn = $val.Identity\r\n                                        if($val.AuditAdmin -ne $null)\r\n                                        {\r\n                                             $Expnd = get-mailbox -identity \"$idn\" | select -ExpandProperty AuditAdmin\r\n                                             foreach($aud in $Expnd)\r\n                                             {\r\n                                                $Msg = $Msg + $aud + \" ; \" \r\n                                             }\r\n                                        }\r\n                                        $Msg = $Msg + \"`r`nAuditDelegate : \"\r\n                                        if($val.AuditDelegate -ne $null)\r\n                                        {\r\n                                            $Expnd = get-mailbox -identity \"$idn\" | select -ExpandProperty AuditDelegate\r\n                                            foreach($aud in $Expnd)\r\n                                             {\r\n                                                $Msg = $Msg + $aud + \" ; \" \r\n                                             } \r\n                                        }\r\n                                        $Msg = $Msg + \"`r`nAuditOwner : \"\r\n                                        if($val.AuditOwner -ne $null)\r\n                                        {\r\n                                            $Expnd = get-mailbox -identity \"$idn\" | select -ExpandProperty AuditOwner\r\n                                            foreach($aud in $Expnd)\r\n                                             {\r\n                                                $Msg = $Msg + $aud + \" ; \" \r\n                                             } \r\n                                        }\r\n                                        $Msg = $Msg + \"`r`n\"\r\n                                        ni $Path\\$FileName.mif -type file -value $Message | out-null\r\n                                    }\r\n                                }\r\n                            }\r\n                             ni C:\\SysazoExchangeAudit\\Mailbox\\Mailboxes.dat -type file -value $Msg | out-null\r\n                        ";

                // The true argument marks the text as a script. Without it, PowerShell would try
                // to resolve the whole multi-line text as a single command name.
                Command command = new Command(cmdText, true);

                // The runspace is created with default settings and has no Exchange cmdlets yet.
                // They become available only when the script's first line loads the snap-in, which
                // must be registered on this machine.
                Runspace r = RunspaceFactory.CreateRunspace();
                // Open must finish before CreatePipeline and Invoke are called, because a pipeline
                // cannot run in a runspace that is not open.
                r.Open();

                // The pipeline is bound to this runspace, so the snap-in and variables loaded by
                // the script stay within it.
                Pipeline pipeline = r.CreatePipeline();
                // The pipeline holds exactly one command: the whole script is sent as one unit.
                pipeline.Commands.Add(command);
                // Invoke runs the script synchronously and returns its output objects, which are
                // discarded. The script pipes each file creation to Out-Null, so the collection is
                // normally empty anyway.
                pipeline.Invoke();
            }
            catch (Exception ex)
            {
                // The error is shown and the exit code tells that the run failed.
                Console.Error.WriteLine(ex.ToString());
                // Setting ExitCode instead of calling Environment.Exit lets Main return normally.
                // The process then ends with code 1.
                Environment.ExitCode = 1;
            }
        }
    }
}
