/*
 * Installs, updates, rolls back and uninstalls the agent by running agent executables as child
 * processes and checking their exit codes and output, and turns the agent's fault codes into
 * plain-language messages. InstallAsync and UninstallAsync first hold the setup lease from
 * AcquireLease. Both finish any update left in the "prepared" phase before doing other work, so a
 * half-applied update is never built upon. Updates go through UpdateRecovery: Prepare before the
 * agent installer runs, Commit only after every later step succeeds, and RestoreUpdateAsync on any
 * failure. Uninstall ends by launching a copy of Setup with --cleanup, which waits for this
 * process to exit and then deletes the installed binaries.
 */
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using AlleRo.Agent;
using System.Text.RegularExpressions;

namespace AlleRo.Setup;
public static class SetupEngine { public const string RegistryPath=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlleRoAgent";
 public static string InstallDirectory=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AlleRo","Agent"); public static string InstalledAgent=>System.IO.Path.Combine(InstallDirectory,"AlleRo.Agent.exe"); public static string InstalledSetup=>System.IO.Path.Combine(InstallDirectory,"AlleRo.Setup.exe");
 /// <summary>
 /// Trims the code, then requires "qse_" plus exactly 43 letters, digits, "_" or "-", which is 47
 /// characters in all. The \A and \z anchors reject any extra text on either side.
 /// </summary>
 public static bool ValidCode(string code)=>Regex.IsMatch(code.Trim(),@"\Aqse_[A-Za-z0-9_-]{43}\z");
 /// <summary>
 /// Takes the first "AlleRo: CODE" token in the output, where the code is an upper-case letter
 /// followed by upper-case letters, digits or underscores. Output with no such token yields
 /// SETUP_FAILED.
 /// </summary>
 public static string FaultCode(string output){var m=Regex.Match(output,@"AlleRo: ([A-Z][A-Z0-9_]+)");return m.Success?m.Groups[1].Value:"SETUP_FAILED";}
 /// <summary>
 /// On exit code 0, the message depends only on whether the output contains the no-plans sentence.
 /// Otherwise it keeps only lines of the form "&lt;36 hex-or-dash id&gt;: CODE", drops the two
 /// *_VERIFIED statuses, removes duplicates and shows at most three Friendly messages, one per
 /// line. The \r? lets CRLF lines match, because multiline $ stops before \n only.
 /// </summary>
 public static string SyncMessage(int exitCode,string output){if(exitCode==0)return output.Contains("No printer plans are approved",StringComparison.Ordinal)?"This PC is connected, but no printers are approved yet. Choose a printer and this PC in your workspace.":"Approved printers are installed. Check their paper output when ready."; var faults=Regex.Matches(output,@"(?m)^[a-fA-F0-9-]{36}: ([A-Z][A-Z0-9_]{1,63})\r?$").Select(m=>m.Groups[1].Value).Where(x=>x is not "IPP_VERIFIED" and not "MANUFACTURER_VERIFIED").Distinct().Take(3).ToArray();return faults.Length>0?string.Join("\n",faults.Select(Friendly)):"Sync needs attention. Review the plan result in your workspace.";}
 /// <summary>
 /// Any code not listed falls to the last arm, which shows the raw code in parentheses. Adding a
 /// new agent fault therefore needs no change here unless it needs its own wording.
 /// </summary>
 public static string Friendly(string code)=>code switch{"DEVICE_UNAUTHORIZED"=>"The enrollment code is invalid or expired. Create a fresh code for this client and site.","SYNC_BUSY"=>"The background service is applying a plan. Wait a moment, then refresh or sync again.","CLOUD_UNAVAILABLE"=>"AlleRo could not be reached. Check the connection, then try again. Existing local queues remain available.","CLOUD_REQUEST_REJECTED_409"=>"This code was used by another device. Create a new enrollment code.","RUN_AS_ADMINISTRATOR"=>"Administrator permission is required. Close Setup and open it as administrator.","INTUNE_APPROVAL_REQUIRED"=>"AlleRo is staged by Intune. Your technician needs to approve this workstation in AlleRo.","INTUNE_SCOPE_MISMATCH"=>"This PC already belongs to a different AlleRo deployment. Ask your technician to review it before continuing.","DRIVER_PUBLISHER_APPROVAL_REQUIRED"=>"Windows needs approval for this driver publisher. Click Prepare reviewed driver below, then review Windows’ own approval prompt.","DRIVER_NOT_STAGED"=>"This PC needs the reviewed manufacturer driver. Select automatic preparation in the printer’s connection settings when available.","DRIVER_LOCAL_REVIEW_REQUIRED"=>"Windows already has this driver, but its package cannot be verified. Your MSP must review it locally.","DRIVER_VERSION_MISMATCH"=>"The installed driver differs from the reviewed version. Your MSP must review it before continuing.","DRIVER_DOWNLOAD_FAILED"=>"The manufacturer download could not be reached. Check this PC’s internet access, then retry Sync.","DRIVER_DOWNLOAD_MISMATCH"=>"The manufacturer download has changed. Your MSP must review the new package before installation.","DRIVER_STAGE_FAILED" or "DRIVER_SIGNATURE_INVALID" or "DRIVER_PACKAGE_INVALID"=>"Windows could not verify or prepare the reviewed driver. Your MSP must review the package; existing printers remain available.","PROTECTED_PRINT_MODE"=>"Windows protected print mode blocks this manufacturer driver. Choose a compatible driverless printer path or contact your MSP.","IPP_UNSUPPORTED"=>"The printer did not provide supported IPP capabilities. Check its connection settings or select a reviewed manufacturer driver.","TLS_FAILED"=>"The printer’s TLS certificate could not be verified. Your MSP must configure a trusted printer certificate or review another print path.","NETWORK_UNREACHABLE"=>"This PC cannot reach the printer’s printing port. Check its address and local network access.","QUEUE_CONFLICT"=>"An existing queue needs local review. See the plan result in your workspace.","DEFAULT_PRESERVATION_UNAVAILABLE"=>"Signed-in users' printer defaults could not be read safely. Let the background service sync, then review Agent health.","DEFAULT_RESTORE_PENDING"=>"A signed-out user's printer default is waiting to be restored. Sign that user back in and let the service sync.","DEFAULT_RESTORE_FAILED"=>"The previous default printer needs local review. Existing queues remain available. Contact your MSP before deploying more printers.","UNSUPPORTED_OS"=>"Windows needs PrintManagement, the Add-Printer IPP API and a running Print Spooler for this printer path.","WINDOWS_11_REQUIRED" or "WINDOWS_X64_REQUIRED"=>"Use Windows 11 x64 or the Windows 10 22H2 x64 compatibility track (build 19045). Older Windows, Windows Server and ARM64 are not supported.","NO_ROLLBACK_AVAILABLE"=>"No previous agent is available on this PC. A backup is retained when a different agent version is installed.","UPDATE_BACKUP_INVALID" or "UPDATE_BINARY_CHANGED" or "UPDATE_RECOVERY_INVALID"=>"Update recovery needs local review. Keep the current enrollment and printers; contact your MSP before replacing files.","UPDATE_RESTORE_FAILED"=>"The previous agent could not be restored. Existing printer queues are retained. Contact your MSP to repair the management service.","UPDATE_REQUIRES_BASELINE"=>"Update this PC to signed pilot 7 before using this release, so the previous agent can recover existing printer defaults.",_=>"Setup could not complete ("+code+"). Your enrollment is kept for a retry. Review Agent health or contact your MSP."};
 /// <summary>
 /// Rejects ids missing from DriverPackages.Catalog before any process starts. Both output streams
 /// are read before waiting so a full pipe cannot stall the child. After 10 minutes the whole
 /// process tree is killed and SETUP_TIMEOUT is thrown. Unlike RunAsync, output here is neither
 /// redacted nor truncated.
 /// </summary>
 public static async Task<CommandResult> PrepareDriverAsync(string id)
 {if(!DriverPackages.Catalog.Any(x=>x.Id==id))throw new AgentFault("POLICY_INVALID");Storage.CheckFile(InstalledAgent);var start=new ProcessStartInfo(InstalledAgent){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(var a in new[]{"driver-prepare",id,"--license-reviewed","--allow-windows-approval"})start.ArgumentList.Add(a);start.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"]=System.IO.Path.Combine(Storage.Root,"Runtime");using var process=Process.Start(start)??throw new AgentFault("SETUP_FAILED");var output=process.StandardOutput.ReadToEndAsync();var errors=process.StandardError.ReadToEndAsync();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10));try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){process.Kill(true);throw new AgentFault("SETUP_TIMEOUT");}var code=process.ExitCode;var result=await output+await errors;return new(code,result);}
 /// <summary>
 /// Passes a single command argument and returns the exit code with the combined output. A nonzero
 /// exit does not throw here, so every caller must check ExitCode itself.
 /// </summary>
 public static async Task<CommandResult> RunAsync(string executable,string command,string? input=null)
 {
  Storage.CheckFile(executable);
  var start=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true}; start.ArgumentList.Add(command);
  // Points .NET single-file bundle extraction at Storage.Root\Runtime rather than the default
  // per-user location.
  start.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"]=System.IO.Path.Combine(Storage.Root,"Runtime");
  using var process=Process.Start(start)??throw new AgentFault("SETUP_FAILED");
  // Both reads start before stdin is written or the wait begins, so a child that writes heavily
  // cannot block on a full pipe.
  var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
  // Stdin is closed even when there is no input, so a child reading stdin sees end-of-input
  // instead of waiting.
  if(input is not null)await process.StandardInput.WriteLineAsync(input);process.StandardInput.Close();
  // "sync" gets 10 minutes and every other command 3. Hitting the limit kills the process tree and
  // throws SETUP_TIMEOUT.
  using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(command=="sync"?10:3));
  try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){process.Kill(true);throw new AgentFault("SETUP_TIMEOUT");}
  var result=await output+await error;
  // Any echo of the stdin text, such as an enrollment code, is replaced before the output reaches
  // callers or messages.
  if(input?.Length>0)result=result.Replace(input,"[redacted]",StringComparison.Ordinal);
  // Output is capped at 32768 characters. Longer text keeps only its beginning, so fault tokens
  // near the end can be lost.
  return new CommandResult(process.ExitCode,result.Length<=32768?result:result[..32768]);
 }
 public static FileStream AcquireLease()=>Storage.AcquireSetupLease(true);
 /// <summary>
 /// Each call writes the embedded payload into a new stage-&lt;guid&gt; folder. FileMode.CreateNew
 /// fails rather than overwriting a file. The file stream is closed before the payload is run with
 /// "version". The payload is rejected with SETUP_PAYLOAD_INVALID unless it exits 0 and prints
 /// exactly Program.Version.
 /// </summary>
 public static async Task<string> ExtractAsync(){Storage.SecureDirectory(Storage.Root);Storage.SecureDirectory(System.IO.Path.Combine(Storage.Root,"Runtime"));var setup=System.IO.Path.Combine(Storage.Root,"Setup");Storage.SecureDirectory(setup);var directory=System.IO.Path.Combine(setup,"stage-"+Guid.NewGuid().ToString("N"));Storage.SecureDirectory(directory);var path=System.IO.Path.Combine(directory,"AlleRo.Agent.exe");var payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AlleRo.Agent.Payload")??throw new AgentFault("SETUP_PAYLOAD_MISSING");await using(payload){await using var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);await payload.CopyToAsync(file);}var result=await RunAsync(path,"version");if(result.ExitCode!=0||result.Output.Trim()!=Program.Version)throw new AgentFault("SETUP_PAYLOAD_INVALID");return path;}
 /// <summary>
 /// A missing service key passes. An existing key must have ImagePath equal to the quoted
 /// InstalledAgent followed by " service", compared case-insensitively. Anything else throws
 /// SERVICE_PATH_CONFLICT, so no service pointing elsewhere is stopped or replaced.
 /// </summary>
 public static void VerifyServicePath(){using var key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\AlleRoAgent");if(key is null)return;if(!string.Equals(key.GetValue("ImagePath") as string,"\""+InstalledAgent+"\" service",StringComparison.OrdinalIgnoreCase))throw new AgentFault("SERVICE_PATH_CONFLICT");}
 public static string UpdateRoot=>System.IO.Path.Combine(Storage.Root,"Updates");
 /// <summary>
 /// Builds a new UpdateRecovery on every call, bound to UpdateRoot, the installed agent and the
 /// config path. No instance is shared between steps.
 /// </summary>
 public static UpdateRecovery Updates()=>new(UpdateRoot,InstalledAgent,Storage.ConfigPath);
 /// <summary>
 /// Manual rollback needs administrator rights and the setup lease, and passes
 /// explicitRollback=true to UpdateRecovery.Restore.
 /// </summary>
 public static async Task RollbackAsync(){if(!Storage.Administrator)throw new AgentFault("RUN_AS_ADMINISTRATOR");using var lease=AcquireLease();Storage.SecureDirectory(UpdateRoot);await RestoreUpdateAsync(true);}
 static async Task RestoreUpdateAsync(bool explicitRollback)
 {
  // Both the recorded state and the backup are verified before the service is touched, so these
  // failures leave the service running.
  VerifyServicePath();var updates=Updates();var state=updates.Read()??throw new AgentFault("NO_ROLLBACK_AVAILABLE");updates.VerifiedBackup(state);
  using var service=new ServiceController("AlleRoAgent");
  if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
  // sync.lock is opened with FileShare.None, so the restore waits on no other handle to it and
  // blocks others from opening it while it runs. A pending default-recovery file stops the restore
  // with DEFAULT_RESTORE_PENDING. The finally block restarts a stopped service even when the
  // restore throws.
  try{var sync=System.IO.Path.Combine(Storage.Root,"sync.lock");Storage.CheckFile(sync);using var syncLock=new FileStream(sync,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);Storage.CheckFile(FileDefaultRecoveryStore.PathName);if(System.IO.File.Exists(FileDefaultRecoveryStore.PathName))throw new AgentFault("DEFAULT_RESTORE_PENDING");updates.Restore(explicitRollback);}finally{service.Refresh();if(service.Status==ServiceControllerStatus.Stopped){service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}}
  // The restore counts as successful only if the restored agent exits 0 and reports the
  // PreviousVersion recorded in the state.
  var result=await RunAsync(InstalledAgent,"version");if(result.ExitCode!=0||result.Output.Trim()!=state.PreviousVersion)throw new AgentFault("UPDATE_RESTORE_FAILED");
  // DisplayVersion is updated only when the uninstall key exists; otherwise nothing is written.
  using var registry=Registry.LocalMachine.OpenSubKey(RegistryPath,true);registry?.SetValue("DisplayVersion",state.PreviousVersion);
 }
 public static async Task InstallAsync(string code,Action<string> progress,Guid? managedDeployment=null)
 {
  // A managed deployment must run as LocalSystem. The enrolled flag is read after the lease is
  // taken, so it cannot change under a concurrent Setup.
  if(!Storage.Administrator)throw new AgentFault("RUN_AS_ADMINISTRATOR");WindowsPlatform.Demand();if(managedDeployment!=null&&!Storage.LocalSystem)throw new AgentFault("INTUNE_SYSTEM_REQUIRED");using var lease=AcquireLease();var managed=ManagedIntune.Read();var enrolled=System.IO.File.Exists(Storage.ConfigPath);
  if(managedDeployment is Guid deploymentId)
  {
   // With no managed record, an existing enrollment or pending key means this PC belongs to
   // another deployment, so staging is refused.
   if(managed is not null)ManagedIntune.CheckScope(managed,deploymentId);
   else if(enrolled||System.IO.File.Exists(Storage.PendingKeyPath))throw new AgentFault("INTUNE_SCOPE_MISMATCH");
  }
  else if(managed is not null)
  {
   // On a managed PC, an ordinary run may only continue an existing enrollment and must still pass
   // the scope check.
   if(!enrolled)throw new AgentFault("INTUNE_APPROVAL_REQUIRED");
   // A second unmanaged download must continue a legitimate technician enrollment, not supersede Intune.
   ManagedIntune.CheckScope(managed,managed.DeploymentId);
  }
  // A "prepared" phase means an earlier update never committed. It is restored before anything new
  // is extracted or staged.
  VerifyServicePath();Storage.SecureDirectory(UpdateRoot);var interrupted=Updates().Read();if(interrupted?.Phase=="prepared"){progress("Recovering an interrupted agent update…");await RestoreUpdateAsync(false);}
  // A code is required only for a fresh unmanaged enrollment; enrolled PCs keep their existing
  // config.
  if(managedDeployment is null&&!enrolled&&!ValidCode(code??""))throw new AgentFault("ENROLLMENT_CODE_REQUIRED");
  progress("Checking the bundled agent…");var staged=await ExtractAsync();
  var configHash=enrolled?SHA256.HashData(await System.IO.File.ReadAllBytesAsync(Storage.ConfigPath)):null;
  var updating=false;
  if(System.IO.File.Exists(InstalledAgent))
  {Storage.CheckFile(InstalledAgent);var old=await RunAsync(InstalledAgent,"version");if(old.ExitCode!=0)throw new AgentFault("INSTALLED_VERSION_UNKNOWN");var oldVersion=old.Output.Trim();
   if(ParseVersion(oldVersion)>ParseVersion(Program.Version))throw new AgentFault("NEWER_AGENT_INSTALLED");
   if(enrolled&&ParseVersion(oldVersion)<ParseVersion("0.1.0-pilot.7"))throw new AgentFault("UPDATE_REQUIRES_BASELINE");
   // Reinstalling the identical package must not consume/delete the only rollback checkpoint. Same parent is
   // still valid for a signed hotfix or for rerunning an update interrupted before the installer began.
   if(enrolled&&(oldVersion!=Program.Version||UpdateRecovery.HashFile(InstalledAgent)!=UpdateRecovery.HashFile(staged))){Updates().Prepare(staged,oldVersion,Program.Version);updating=true;}}
  // From here on, any failure while updating triggers RestoreUpdateAsync(false) and then rethrows
  // the original fault. If the restore itself fails, UPDATE_RESTORE_FAILED replaces it.
  try{
  if(managedDeployment is Guid stagedDeployment){ManagedIntune.Stage(stagedDeployment);progress("Staging AlleRo for technician approval…");}
  else progress(enrolled?"Updating this enrolled PC…":"Enrolling this PC and installing its service…");
  // Managed installs use the managed-service command. The trimmed code goes over stdin only for a
  // fresh unmanaged enrollment, and RunAsync redacts it from the output.
  var install=await RunAsync(staged,managedDeployment is not null?"install-managed-intune-service":"install",enrolled||managedDeployment is not null?null:code!.Trim());
  if(install.ExitCode!=0)throw new AgentFault(FaultCode(install.Output));
  if(managedDeployment is null&&!System.IO.File.Exists(Storage.ConfigPath))throw new AgentFault("ENROLLMENT_NOT_SAVED");
  if(configHash is not null&&!SHA256.HashData(await System.IO.File.ReadAllBytesAsync(Storage.ConfigPath)).AsSpan().SequenceEqual(configHash))throw new AgentFault("ENROLLMENT_CHANGED");
  // WaitForStatus throws if the service is not Running within 15 seconds, which sends control to
  // the restore path.
  using(var service=new ServiceController("AlleRoAgent"))service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15));
  progress("Adding Windows setup and support controls…");
  // Setup copies itself into the install folder, overwriting any copy there, unless it is already
  // running from that path.
  Storage.CheckFile(InstalledSetup);var self=Environment.ProcessPath??throw new AgentFault("SETUP_FAILED");if(!string.Equals(self,InstalledSetup,StringComparison.OrdinalIgnoreCase))File.Copy(self,InstalledSetup,true);
  Shortcut();
  using var key=Registry.LocalMachine.CreateSubKey(RegistryPath);
  key.SetValue("DisplayName","AlleRo Windows Agent");key.SetValue("DisplayVersion",Program.Version);key.SetValue("Publisher","CalriZo LLC");
  key.SetValue("InstallLocation",InstallDirectory);key.SetValue("DisplayIcon",InstalledSetup);
  // The uninstall entry launches the installed Setup with --uninstall. NoModify and NoRepair hide
  // those options.
  key.SetValue("UninstallString","\""+InstalledSetup+"\" --uninstall");key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);
  // Commit happens only after the service, Setup copy, shortcut and registry steps have all
  // succeeded.
  if(updating)Updates().Commit();
  progress(managedDeployment is not null&&!enrolled?"AlleRo is staged. Your technician can approve it in the workspace.":"Connected. Approved printers are prepared automatically by the background service. Review their status below.");
  }
  catch{if(updating){progress("Restoring the previous agent…");try{await RestoreUpdateAsync(false);}catch{throw new AgentFault("UPDATE_RESTORE_FAILED");}}throw;}
 }
 public static string ShortcutPath=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"AlleRo.lnk");
 /// <summary>
 /// Uses the WScript.Shell COM object. CreateShortcut returns a link object whether or not the file
 /// exists. Both COM objects are released in the finally block.
 /// </summary>
 public static void Shortcut(bool remove=false)
 {Storage.CheckFile(ShortcutPath);var type=Type.GetTypeFromProgID("WScript.Shell")??throw new AgentFault("SHORTCUT_UNAVAILABLE");var shell=Activator.CreateInstance(type)??throw new AgentFault("SHORTCUT_UNAVAILABLE");dynamic dynamicShell=shell;dynamic? link=null;try{link=dynamicShell.CreateShortcut(ShortcutPath);
  // An existing shortcut that points elsewhere is left untouched on removal and throws
  // SHORTCUT_CONFLICT on install.
  if(System.IO.File.Exists(ShortcutPath)){string? target=link.TargetPath;if(!string.Equals(target,InstalledSetup,StringComparison.OrdinalIgnoreCase)){if(remove)return;throw new AgentFault("SHORTCUT_CONFLICT");}}
  if(remove){File.Delete(ShortcutPath);return;}
  link.TargetPath=InstalledSetup;link.WorkingDirectory=InstallDirectory;link.Description="AlleRo agent setup and health";link.Save();
 }finally{if(link is not null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}}
 /// <summary>
 /// "-pilot." becomes ".", so "0.1.0-pilot.21" parses as 0.1.0.21. Any string that does not parse
 /// throws INSTALLED_VERSION_UNKNOWN.
 /// </summary>
 public static Version ParseVersion(string value)=>Version.TryParse(value.Replace("-pilot.",".",StringComparison.Ordinal),out var version)?version:throw new AgentFault("INSTALLED_VERSION_UNKNOWN");
 public static async Task UninstallAsync(Guid? managedDeployment=null)
 {if(managedDeployment!=null&&!Storage.LocalSystem)throw new AgentFault("INTUNE_SYSTEM_REQUIRED");using var lease=AcquireLease();
  // A managed uninstall with neither a managed record nor a config has nothing to remove and
  // returns. A config without a record is treated as a scope mismatch.
  if(managedDeployment is Guid deploymentId){var managed=ManagedIntune.Read();if(managed is null){if(System.IO.File.Exists(Storage.ConfigPath))throw new AgentFault("INTUNE_SCOPE_MISMATCH");return;}ManagedIntune.CheckScope(managed,deploymentId);}
  // An uncommitted update is restored first so the uninstall runs against a consistent agent.
  Storage.SecureDirectory(UpdateRoot);var prepared=Updates().Read();if(prepared?.Phase=="prepared")await RestoreUpdateAsync(false);VerifyServicePath();
  // Intune's uninstall must remove its approval/config artefacts with the same SYSTEM authority as installation.
  string? cleanupAgent=managedDeployment is null||System.IO.File.Exists(InstalledAgent)?null:await ExtractAsync();
  // If the installed agent is missing during a managed uninstall, a freshly extracted bundled
  // agent runs "uninstall" instead.
  var result=await RunAsync(cleanupAgent??InstalledAgent,"uninstall");if(result.ExitCode!=0)throw new AgentFault(FaultCode(result.Output));
  // Passing false means a missing key does not throw. The shortcut is removed only if it points to
  // this Setup.
  Registry.LocalMachine.DeleteSubKeyTree(RegistryPath,false);Shortcut(true);Directory.Delete(UpdateRoot,true);
  // The Setup copy sits inside a stage folder and gets --cleanup and this process ID. It can then
  // delete the installed agent and Setup once this process has exited.
  cleanupAgent??=await ExtractAsync();var copy=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(cleanupAgent)!,"AlleRo.Setup.exe");File.Copy(Environment.ProcessPath!,copy);var start=new ProcessStartInfo(copy){UseShellExecute=false,CreateNoWindow=true,ArgumentList={"--cleanup"}};start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));Process.Start(start)?.Dispose();}
 /// <summary>
 /// Cleanup runs only from a copy under Storage.Root\Setup and only when no config, managed record
 /// or AlleRoAgent service exists. Otherwise it throws CLEANUP_NOT_ALLOWED.
 /// </summary>
 public static async Task CleanupAsync(int parent)
 {var current=System.IO.Path.GetFullPath(Environment.ProcessPath!);if(!current.StartsWith(System.IO.Path.GetFullPath(System.IO.Path.Combine(Storage.Root,"Setup"))+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||System.IO.File.Exists(Storage.ConfigPath)||ManagedIntune.Exists||ServiceController.GetServices().Any(x=>x.ServiceName=="AlleRoAgent"))throw new AgentFault("CLEANUP_NOT_ALLOWED");
  // Waits up to 30 seconds for the uninstalling parent to exit.
  try{using var process=Process.GetProcessById(parent);using var ct=new CancellationTokenSource(TimeSpan.FromSeconds(30));await process.WaitForExitAsync(ct.Token);}catch(ArgumentException){} // already exited; exact-path checks below still apply
  // The same conditions are checked again under the lease, because an install may have started
  // during the wait. In that case cleanup returns without deleting anything.
  using var lease=AcquireLease();if(System.IO.File.Exists(Storage.ConfigPath)||ManagedIntune.Exists||ServiceController.GetServices().Any(x=>x.ServiceName=="AlleRoAgent"))return;Storage.SecureDirectory(InstallDirectory);foreach(var path in new[]{InstalledAgent,InstalledSetup}){Storage.CheckFile(path);File.Delete(path);}
 }
}
