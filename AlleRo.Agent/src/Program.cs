/*
 * Command-line entry point that either runs the hosted background service or performs one
 * administrative action, then turns failures into short codes and exit values. Install enrolls the
 * PC once by creating a machine CNG key, sending its public key with an enrollment code and saving
 * the returned identifiers, then registers the service; later runs reuse the saved configuration.
 * Sync, status and uninstall share the files under Storage.Root, and uninstall holds sync.lock
 * without sharing while it recovers defaults and removes queues. All sc.exe work goes through
 * Command, which runs the tool from System32 and returns its exit code.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Frozen;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
namespace AlleRo.Agent;
public static class Program
{
    public const string Version="0.1.0-pilot.21";
    // The control-plane origin that install and Intune enrollment use when none is given.
    public const string DefaultServer="https://www.allero.example/";
    public static async Task<int> Main(string[] args)
    {
        // Computed before the try so the finally pauses only for an interactive run with no
        // arguments; non-interactive launches skip the Enter prompt.
        bool interactive=args.Length==0&&Environment.UserInteractive;
        try{
            // Without arguments an interactive session defaults to install and a non-interactive
            // one to service.
            string command=args.FirstOrDefault()??(Environment.UserInteractive?"install":"service");
            if(command is "--version" or "version"){Console.WriteLine(Version);return 0;}
            // version and probe return before the Windows and administrator checks, so they need
            // neither; probe prints the Ipp.Probe result as JSON.
            if(command=="probe"){if(args.Length!=2)throw new AgentFault("USE_PROBE_WITH_PRINTER_URI");Console.WriteLine(JsonSerializer.Serialize(await Ipp.Probe(new Uri(args[1])),Wire.Json));return 0;}
            WindowsPlatform.Demand();
            if(!Storage.Administrator)throw new AgentFault("RUN_AS_ADMINISTRATOR");
            switch(command){
                case "install":await Install(args);break;
                // Only SYSTEM with no extra arguments may register the service here, and only
                // after staged Intune state exists and passes its scope check; no enrollment
                // happens on this path.
                case "install-managed-intune-service":if(args.Length!=1||!Storage.LocalSystem)throw new AgentFault("INTUNE_SYSTEM_REQUIRED");var staged=ManagedIntune.Read()??throw new AgentFault("INTUNE_NOT_STAGED");ManagedIntune.CheckScope(staged,staged.DeploymentId);await InstallService();break;
                // Takes deployment id, nonce, directory id and directory device id; the three ids
                // must be hyphenated GUIDs in "D" form, and the nonce is passed on as given.
                case "intune-receipt":if(args.Length!=5||!Guid.TryParseExact(args[1],"D",out var receiptDeployment)||!Guid.TryParseExact(args[3],"D",out var receiptDirectory)||!Guid.TryParseExact(args[4],"D",out var receiptDevice))throw new AgentFault("INTUNE_STATE_INVALID");Console.WriteLine(ManagedIntune.TechnicianReceipt(receiptDeployment,args[2],receiptDirectory,receiptDevice));break;
                case "service":
                    var host=Host.CreateApplicationBuilder(args);
                    host.Services.AddWindowsService(o => o.ServiceName="AlleRoAgent");
                    host.Services.AddHostedService<AgentWorker>();
                    await host.Build().RunAsync();
                    break;
                case "sync":
                    // Returns the sync outcome's own exit code instead of the shared 0 below.
                    var outcome=await new Runner().Sync(default,"manual");Console.WriteLine(outcome.Message);return outcome.ExitCode;
                case "compatibility":
                    await WindowsPrinter.Execute(new{action="diagnose"});
                    Console.WriteLine(JsonSerializer.Serialize(WindowsPlatform.Inventory(),Wire.Json));
                    break;
                case "status":
                    // A staged Intune deployment without a config file is reported as waiting
                    // instead of reading device details.
                    if(!File.Exists(Storage.ConfigPath)&&ManagedIntune.Exists)Console.WriteLine("AlleRo is staged and waiting for Intune approval.");
                    else{var config=Storage.Configuration();Console.WriteLine("Device: "+config.DeviceId);Console.WriteLine("Control plane: "+config.Server);}
                    Console.WriteLine("Version: "+Version);await Command("sc.exe","query","AlleRoAgent");break;
                case "directory-context":Console.WriteLine(JsonSerializer.Serialize(UserQueueAccess.Context(),Wire.Json));break;
                // Counts opened user profiles and those with a named default, and reports whether
                // a recovery file is pending; the finally disposes every opened entry even if a
                // read throws.
                case "defaults-check":var defaults=new WindowsPrinterDefaults().OpenUsers();try{Console.WriteLine(JsonSerializer.Serialize(new{profilesObserved=defaults.Count,defaultsObserved=defaults.Count(x=>x.Read().Name!=null),recoveryPending=File.Exists(FileDefaultRecoveryStore.PathName)},Wire.Json));}finally{foreach(var item in defaults)item.Dispose();}break;
                case "test-page":await TestPage();break;
                case "driver-inspect":if(args.Length!=2)throw new AgentFault("DRIVER_NAME_REQUIRED");await Manufacturer.Inspect(args[1]);break;
                // Accepted forms are <id> --license-reviewed and <id> --license-reviewed
                // --allow-windows-approval; the second turns on desktop approval, so it also needs
                // an interactive, non-zero session. The id must match exactly one catalog entry,
                // and the driver is inspected after preparation.
                case "driver-prepare":if(args.Length!=3&&(args.Length!=4||args[2]!="--license-reviewed"||args[3] != "--allow-windows-approval")||args[2]!="--license-reviewed")throw new AgentFault("DRIVER_LICENSE_REVIEW_REQUIRED");bool desktopApproval=args.Length==4;if(desktopApproval&&(!Environment.UserInteractive||Process.GetCurrentProcess().SessionId==0))throw new AgentFault("DRIVER_APPROVAL_REQUIRES_DESKTOP");var sourcePackage=DriverPackages.Catalog.SingleOrDefault(s=>s.Id==args[1])??throw new AgentFault("POLICY_INVALID");await DriverPackages.EnsureAsync(sourcePackage.Id,sourcePackage.Reference,default,message=>Console.Error.WriteLine(message),desktopApproval);await Manufacturer.Inspect(sourcePackage.Reference.DriverName);break;
                case "driver-stage":if(args.Length!=2)throw new AgentFault("DRIVER_PACKAGE_INVALID");await Manufacturer.Stage(args[1]);break;
                case "uninstall":await Uninstall(args.Contains("--remove-printers"));break;
                // Unknown commands print usage and exit 2, apart from the 1 used for failures.
                default:Console.WriteLine("Commands: install, sync, compatibility, status, defaults-check, test-page, uninstall [--remove-printers], probe <ipp-uri>, driver-inspect <driver-name>, driver-stage <manifest.json>, driver-prepare <reviewed-source-id> --license-reviewed, intune-receipt <deployment-id> <nonce> <directory-id> <directory-device-id>, version");return 2;
            }
            return 0;
        }catch(AgentFault f){Console.Error.WriteLine("AlleRo: "+f.Code+(f.WindowsCode is null?"":$" (Windows code {f.WindowsCode})"));if(f.Code=="TEST_PAGE_REQUIRES_DESKTOP")Console.Error.WriteLine("Run test-page in an administrator PowerShell window on the signed-in Windows desktop. Background SYSTEM/RMM commands cannot display the printer controls.");return 1;}
        catch(Exception){Console.Error.WriteLine("AlleRo: OPERATION_FAILED. Check connectivity, administrator access, and Windows Event Viewer. No document contents are collected.");return 1;}
        finally{if(interactive){Console.WriteLine("Press Enter to close.");Console.ReadLine();}}
    }
    /// <summary>
    /// Order matters: an Intune-managed machine must already be enrolled, the server URL is
    /// validated before any directory or key work, and an existing config file skips enrollment, so
    /// a rerun only refreshes the service.
    /// </summary>
    static async Task Install(string[] args)
    {
        Console.WriteLine("AlleRo Windows Agent · INTERNAL PILOT · "+Version);
        Console.WriteLine("Use only on an authorized pilot PC. Verify the Windows publisher is CalriZo LLC.");
        Console.WriteLine("Installs a local Windows service. Documents stay local. Existing signed-in user defaults are protected when queues are added.");
        bool alreadyEnrolled=File.Exists(Storage.ConfigPath);
        var managed=ManagedIntune.Read();if(managed!=null){if(!alreadyEnrolled)throw new AgentFault("INTUNE_APPROVAL_REQUIRED");ManagedIntune.CheckScope(managed,managed.DeploymentId);}
        // A trailing --server with no value falls back to the default origin, which still passes
        // through Wire.Server.
        int at=Array.IndexOf(args,"--server");Uri server=Wire.Server(at>=0&&at+1<args.Length?args[at+1]:DefaultServer);
        Storage.SecureDirectory(Storage.Root);
        await WindowsPrinter.Execute(new{action="diagnose"});
        if(!alreadyEnrolled){
            string? code=EnrollmentPrompt.Read(Console.In,Console.Out);
            if(code==null){Console.WriteLine("Setup canceled. No device was enrolled.");return;}
            // The key name is saved to a pending file before the network call, so an interrupted
            // enrollment reopens the same machine key next time instead of creating another.
            string pendingPath=Storage.PendingKeyPath;string? keyName=Storage.Read<string>(pendingPath);CngKey opened;
            if(keyName==null){keyName="AlleRo-"+Guid.NewGuid().ToString("N");opened=Storage.NewKey(keyName);Storage.Save(pendingPath,keyName);}
            else opened=CngKey.Open(keyName,CngProvider.MicrosoftSoftwareKeyStorageProvider,CngKeyOpenOptions.MachineKey);
            using var key=opened;
            using var ecdsa=new ECDsaCng(key);using var http=DeviceApi.Client();
            var api=new DeviceApi(http,server,ecdsa);
            var enrollment=await api.Send<Enrollment>("/api/agent/v1/enroll",new{token=code,publicKey=ecdsa.ExportSubjectPublicKeyInfoPem(),name=Environment.MachineName,agentVersion=Version,osBuild=Environment.OSVersion.Version.ToString()});
            // All four returned identifiers must parse as GUIDs before anything is saved.
            foreach(string v in new[]{enrollment.DeviceId,enrollment.TenantId,enrollment.ClientId,enrollment.SiteId})if(!Guid.TryParse(v,out _))throw new AgentFault("POLICY_INVALID");
            Storage.Save(Storage.ConfigPath,new Configuration(server.ToString(),keyName,enrollment.DeviceId,enrollment.TenantId,enrollment.ClientId,enrollment.SiteId));
            // Runs only after the config is saved; if a crash leaves both files, the config's
            // presence skips enrollment on the next run.
            File.Delete(pendingPath);
        }
        await InstallService();
        Console.WriteLine("Enrolled. Return to AlleRo → Windows agents and approve a plan for this device.");
        Console.WriteLine("Then run AlleRo.Agent.exe sync to apply immediately, or allow up to six minutes.");
        Console.WriteLine("On the signed-in desktop, run AlleRo.Agent.exe test-page to open printer properties. Click Print Test Page once when ready.");
    }
    /// <summary>
    /// Stops the service, copies this executable into Program Files when it differs, then creates
    /// or reconfigures the service as delayed-auto LocalSystem running "&lt;path&gt; service".
    /// Running from the installed path itself skips the copy.
    /// </summary>
    static async Task InstallService()
    {
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AlleRo","Agent");
        Storage.SecureInstallDirectory(dir);
        string current=Environment.ProcessPath??throw new AgentFault("INSTALL_FAILED");
        string installed=Path.Combine(dir,"AlleRo.Agent.exe");
        // Only the expected executable name is accepted, because the installed copy always takes
        // that name.
        if(Path.GetFileName(current)!="AlleRo.Agent.exe")throw new AgentFault("USE_PUBLISHED_PILOT_BUILD");
        StopService();
        if(!string.Equals(current,installed,StringComparison.OrdinalIgnoreCase)){
            Storage.CheckFile(installed);
            // Copied when the target is missing or its UpdateRecovery.HashFile result differs, so
            // an identical binary is not rewritten.
            if(!File.Exists(installed)||UpdateRecovery.HashFile(current)!=UpdateRecovery.HashFile(installed))File.Copy(current,installed,true);
        }
        string extraction=Path.Combine(Storage.Root,"Runtime");Storage.SecureDirectory(extraction);
        // A nonzero sc query means the service is absent, so it is created; otherwise its binary
        // path, start type and account are updated in place.
        if(await Command("sc.exe","query","AlleRoAgent")!=0){if(await Command("sc.exe","create","AlleRoAgent","binPath=","\""+installed+"\" service","start=","delayed-auto","obj=","LocalSystem","DisplayName=","AlleRo Printer Agent")!=0)throw new AgentFault("SERVICE_INSTALL_FAILED");}
        else if(await Command("sc.exe","config","AlleRoAgent","binPath=","\""+installed+"\" service","start=","delayed-auto","obj=","LocalSystem")!=0)throw new AgentFault("SERVICE_INSTALL_FAILED");
        // Rewrites the service's Environment multi-string, keeping other variables but replacing
        // any DOTNET_BUNDLE_EXTRACT_BASE_DIR entry with one pointing at Runtime, so the
        // single-file bundle extracts there.
        using(var service=Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\AlleRoAgent")){List<string>environment=(service.GetValue("Environment") as string[]??Array.Empty<string>()).Where(e=>!e.StartsWith("DOTNET_BUNDLE_EXTRACT_BASE_DIR=",StringComparison.OrdinalIgnoreCase)).ToList();environment.Add("DOTNET_BUNDLE_EXTRACT_BASE_DIR="+extraction);service.SetValue("Environment",environment.ToArray(),RegistryValueKind.MultiString);}
        await Command("sc.exe","description","AlleRoAgent","AlleRo local printer configuration agent. Documents stay on the local print path.");
        // Restarts after 30 s, 60 s and 300 s, and resets the failure count after 86400 s; the
        // exit codes of description and failure are ignored.
        await Command("sc.exe","failure","AlleRoAgent","reset=","86400","actions=","restart/30000/restart/60000/restart/300000");
        if(await Command("sc.exe","start","AlleRoAgent")!=0)throw new AgentFault("SERVICE_START_FAILED");
    }
    /// <summary>
    /// Merges system queues with positive revisions and the per-user queues from UserQueueAccess;
    /// this order is the numbering TestPage shows.
    /// </summary>
    static ManagedQueue[] Queues()
    {
        string path=Path.Combine(Storage.Root,"managed-queues.json");
        var system=(Storage.Read<Dictionary<string,ManagedQueue>>(path)??new())
            .Values.Where(x=>x.Revision>0).ToArray();
        return system.Concat(UserQueueAccess.Queues()).ToArray();
    }
    static async Task TestPage()
    {
        // Session 0 is the non-interactive services session, where the printer properties window
        // cannot appear.
        using var caller=Process.GetCurrentProcess();if(caller.SessionId==0)throw new AgentFault("TEST_PAGE_REQUIRES_DESKTOP");
        var queues=Queues();if(queues.Length==0)throw new AgentFault("NO_INSTALLED_MANAGED_QUEUE");
        for(int i=0;i<queues.Length;i++)Console.WriteLine($"{i+1}. {queues[i].QueueName}");
        Console.Write("Select the queue to open Windows printer properties (Enter cancels): ");
        // Empty, non-numeric or out-of-range input cancels silently; entering 2 with three queues
        // selects queues[1].
        if(!int.TryParse(Console.ReadLine(),out int n)||n<1||n>queues.Length)return;
        var queue=queues[n-1];
        // Verification uses the built-in verify-test action with the ownership marker for queues
        // without a manufacturer driver, and Manufacturer.Verify otherwise; the launcher disposes
        // the started process handle at once without waiting.
        await PrinterTest.OpenAsync(queue.QueueName,caller.SessionId,Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            () => queue.Driver==null?WindowsPrinter.Execute(new{action="verify-test",queueName=queue.QueueName,marker=WindowsPrinter.Marker(queue.AssignmentId,queue.PrinterId)}):Manufacturer.Verify(queue),
            start => { using var p=Process.Start(start) ?? throw new AgentFault("TEST_PAGE_UI_FAILED"); });
        Console.WriteLine("Requested Windows printer properties. Click Print Test Page ONCE in that window when ready, then inspect the physical page before confirming it in AlleRo. Opening these controls does not submit a print job.");
    }
    /// <summary>
    /// Notes whether the service was running so a failure can restart it. Config is read unless
    /// Intune state exists without a config file, and then the key name comes from the Intune
    /// state.
    /// </summary>
    static async Task Uninstall(bool remove)
    {
        var managed=ManagedIntune.Read();if(managed!=null)ManagedIntune.CheckScope(managed,managed.DeploymentId);
        var config=managed==null||File.Exists(Storage.ConfigPath)?Storage.Configuration():null;bool restart=AgentHealth.Service("AlleRoAgent")=="running";
        try{
        StopService();
        // FileShare.None keeps any other opener of sync.lock out for the whole cleanup.
        using(new FileStream(Path.Combine(Storage.Root,"sync.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            // Protected default printers are restored before any queue is removed.
            DefaultPrinterGuard.Windows().Recover();
            // With --remove-printers, system queues and the queues in the per-user journal are
            // both removed, each matched by its assignment and printer marker.
            if(remove)foreach(var q in (Storage.Read<Dictionary<string,ManagedQueue>>(Path.Combine(Storage.Root,"managed-queues.json"))??new())
                .Values.Concat((Storage.Read<Dictionary<string,UserQueueJournal>>(UserQueueAccess.JournalPath)??new()).Values.Select(x=>x.Queue)))
                await WindowsPrinter.Execute(new{action="remove",queueName=q.QueueName,marker=WindowsPrinter.Marker(q.AssignmentId,q.PrinterId)});
            // Without Intune, deletion is always attempted; with Intune, only when the service is
            // registered. A nonzero sc delete exit aborts before the key is touched.
            bool registered=managed==null||ServiceController.GetServices().Any(service=>service.ServiceName=="AlleRoAgent");
            if(registered&&await Command("sc.exe","delete","AlleRoAgent")!=0)throw new AgentFault("SERVICE_REMOVE_FAILED");
            string keyName=config?.KeyName??managed!.KeyName;CngProvider provider=CngProvider.MicrosoftSoftwareKeyStorageProvider;
            // Outside Intune the key must exist; under Intune a missing key is tolerated. The
            // config file is deleted in both cases.
            if(managed==null||CngKey.Exists(keyName,provider,CngKeyOpenOptions.MachineKey))using(CngKey key=CngKey.Open(keyName,provider,CngKeyOpenOptions.MachineKey))key.Delete();File.Delete(Storage.ConfigPath);
            if(managed!=null)ManagedIntune.RemoveState();
            Console.WriteLine("Service and device key removed. Revoke the device in AlleRo too. Existing queues were "+
                (remove?"removed when their ownership marker matched.":"preserved. Use --remove-printers during uninstall to remove managed queues."));
            Console.WriteLine("After this program closes, the AlleRo Agent folders can be removed by an administrator.");
        }}
        catch
        {
            // Restarts only if the service was running and config or Intune state remains; errors
            // here are swallowed so the original exception is rethrown.
            if(restart&&(File.Exists(Storage.ConfigPath)||ManagedIntune.Exists)){try{using var service=new ServiceController("AlleRoAgent");if(service.Status==ServiceControllerStatus.Stopped)service.Start();}catch{}}
            throw;
        }
    }
    /// <summary>
    /// Stops only a present, non-stopped service and waits up to 30 seconds; WaitForStatus throws
    /// if it has not stopped by then.
    /// </summary>
    static void StopService()
    {
        using var service=ServiceController.GetServices().FirstOrDefault(s=>s.ServiceName=="AlleRoAgent");
        if(service is not null&&service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
    }
    /// <summary>
    /// Runs the tool from System32 by absolute path, adding each argument separately so each is
    /// quoted on its own. Both streams are read concurrently so a full pipe cannot block the tool;
    /// output is echoed and errors discarded. If the 30-second wait expires, it throws
    /// OperationCanceledException instead of returning a code.
    /// </summary>
    static async Task<int> Command(string name,params string[] args)
    {
        var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32",name)){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
        foreach(string a in args)start.ArgumentList.Add(a);
        using var process=Process.Start(start) ?? throw new AgentFault("SERVICE_INSTALL_FAILED");
        var output=process.StandardOutput.ReadToEndAsync();var errors=process.StandardError.ReadToEndAsync();
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await process.WaitForExitAsync(timeout.Token);Console.Write(await output);await errors;
        return process.ExitCode;
    }
}
