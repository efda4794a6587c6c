/*
 * Keeps each user's default printer across a queue replacement or rename, and fetches, verifies,
 * unpacks and stages one catalog driver package. DefaultPrinterGuard reads every user's default
 * and saves a recovery record before the change. It restores from that record when the returned
 * operation is disposed, or on the next Recover call after an interruption. DriverPackages returns
 * early when the driver is already staged. Otherwise it streams the download under size limits,
 * checks size and SHA-256, extracts only entries under the catalog prefix into a per-run folder,
 * stages the INF and deletes the folder.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleRo.Agent;

public sealed class DefaultPrinterGuard
{
    /// <summary>
    /// The renamed and commitRename hooks are optional, but Restore fails with
    /// DEFAULT_RESTORE_FAILED when a record with Rename meets a missing hook.
    /// </summary>
    IPrinterDefaultPlatform platform; IDefaultRecoveryStore store; Func<DefaultRecovery,bool>? renamed; Action<DefaultRecovery>? commitRename;
    public DefaultPrinterGuard(IPrinterDefaultPlatform platform, IDefaultRecoveryStore store, Func<DefaultRecovery,bool>? renamed = null, Action<DefaultRecovery>? commitRename = null) { this.platform = platform; this.store = store; this.renamed = renamed; this.commitRename = commitRename; }
    public static DefaultPrinterGuard Windows() => new(new WindowsPrinterDefaults(), new FileDefaultRecoveryStore(), QueueRename.IsRenamed, QueueRename.CommitJournal);
    /// <summary>
    /// Accepts only SIDs starting S-1-5-21 or S-1-12-1 followed by exactly four numeric parts. \A
    /// and \z anchor the whole string, so a trailing newline is rejected.
    /// </summary>
    public static bool UserSid(string sid) => System.Text.RegularExpressions.Regex.IsMatch(sid,@"\AS-1-(?:5-21|12-1)(?:-\d+){4}\z");
    /// <summary>
    /// Applied both to records read back from the store and to records built in BeginOperation, so
    /// Restore can rely on every field being present and in range.
    /// </summary>
    private static void Validate(DefaultRecovery recovery)
    {
        // Null checks come first so that the member accesses in the longer test below cannot
        // throw.
        if (recovery.Marker==null||recovery.QueueName==null||recovery.Users==null||recovery.Users.Any(x=>x==null||x.Value==null)) throw new AgentFault("DEFAULT_RESTORE_FAILED");
        var parts=recovery.Marker.Split(':');var rename=recovery.Rename;
        // Schema 1 must carry no Rename and schema 2 must carry one. The marker must be AlleRo
        // followed by two GUIDs, separated by colons. At most 64 users with distinct SIDs are
        // allowed, names must be 1 to 1024 non-control characters, and AutomaticMode must be null,
        // 0 or 1.
        if (!(recovery.SchemaVersion==1&&recovery.Rename==null||recovery.SchemaVersion==2&&recovery.Rename!=null)||recovery.Users==null||recovery.Users.Length>64||!QueueNames.Valid(recovery.QueueName)||parts.Length!=3||parts[0]!="AlleRo"||!Guid.TryParse(parts[1],out _)||!Guid.TryParse(parts[2],out _)||recovery.Users.Select(x=>x.Sid).Distinct(StringComparer.Ordinal).Count()!=recovery.Users.Length||recovery.Users.Any(x=>!UserSid(x.Sid)||x.Value==null||x.Value.Name==null||x.Value.Name.Length<=0||x.Value.Name.Length>1024||x.Value.Name.Any(char.IsControl)||x.Value.AutomaticMode is not(null or 0 or 1))) throw new AgentFault("DEFAULT_RESTORE_FAILED");
        // The rename source must differ from the target queue ignoring case, because Restore maps
        // the source name onto the target.
        if (rename!=null&&(!QueueNames.Valid(rename.QueueName)||string.Equals(rename.QueueName,recovery.QueueName,StringComparison.OrdinalIgnoreCase)||new[]{rename.DriverName,rename.PortName}.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>1024||x.Any(char.IsControl))||rename.Duplex is not("OneSided"or"TwoSidedLongEdge"or"TwoSidedShortEdge"))) throw new AgentFault("DEFAULT_RESTORE_FAILED");
    }
    public void Recover()
    {
        // No stored record means no operation was interrupted. User handles are disposed even when
        // Restore throws.
        var recovery=store.Read();if(recovery==null)return;Validate(recovery);var users=platform.OpenUsers();try{Restore(recovery,users);}finally{foreach(var user in users)user.Dispose();}
    }
    public IDisposable Begin(string queueName,string marker) => BeginOperation(queueName,marker,null);
    public IDisposable BeginRename(string queueName,string marker,RenameSource source) => BeginOperation(queueName,marker,source);
    private IDisposable BeginOperation(string queueName,string marker,RenameSource? source)
    {
        // Recover runs first so that a record left by a crashed operation is restored and cleared
        // before Save overwrites it. Its failure becomes DEFAULT_PRESERVATION_UNAVAILABLE in the
        // catch below.
        Recover(); IReadOnlyList<IUserPrinterDefaults>? users=null;
        try
        {
            users=platform.OpenUsers();
            if(users.Count>64)throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
            // Users whose default has no name are dropped, so they are never restored.
            var snapshots=users.Select(user=>new DefaultSnapshot(user.Sid,user.Read())).Where(x=>x.Value.Name!=null).ToArray();
            var recovery=new DefaultRecovery(source==null?1:2,queueName,marker,snapshots,source);Validate(recovery);
            // A record is saved only when a user needs restoring or a rename must be committed.
            // The open handles pass to Operation, which then owns them.
            if(snapshots.Length>0||source!=null)store.Save(recovery);return new Operation(this,recovery,users);
        }
        catch
        {
            // No Operation took ownership on this path, so the handles are closed here and every
            // error becomes the same fault.
            if(users!=null)foreach(var user in users)user.Dispose();
            throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
        }
    }
    private void Restore(DefaultRecovery recovery,IReadOnlyList<IUserPrinterDefaults> users)
    {
        // For a rename record, the hook reports whether the queue rename already took effect.
        bool renamed=recovery.Rename!=null&&(this.renamed?.Invoke(recovery)??throw new AgentFault("DEFAULT_RESTORE_FAILED"));bool pending=false,failed=false;
        foreach(var snapshot in recovery.Users)
        {
            // A snapshot SID with no open user leaves the record pending, so it is kept and a
            // later Recover retries it.
            var user=users.SingleOrDefault(x=>x.Sid==snapshot.Sid);if(user==null){pending=true;continue;}
            try
            {
                // A user whose automatic mode changed since the snapshot is left alone.
                var current=user.Read();if(current.AutomaticMode!=snapshot.Value.AutomaticMode)continue;
                // Example: with rename source "Front" and target queue "Front2", a snapshot of
                // "Front" restores to "Front2". Without a rename, the snapshot name is restored
                // unchanged.
                var original=renamed&&snapshot.Value.Name==recovery.Rename!.QueueName?recovery.QueueName:snapshot.Value.Name;
                var interrupted=renamed&&snapshot.Value.Name==recovery.Rename!.QueueName&&current.Name==recovery.Rename.QueueName;
                // Users now pointing at another printer chose it themselves and are skipped,
                // unless they still point at the not-yet-renamed source.
                if(current.Name!=recovery.QueueName&&!interrupted)continue;
                if(current.Name==original)continue;
                // Each restore is confirmed by reading the default back. A mismatch or exception
                // marks the run failed, but the remaining users are still processed.
                user.Restore(original);if(user.Read()!=new UserPrinterDefault(original,snapshot.Value.AutomaticMode))failed=true;
            }
            catch{failed=true;}
        }
        // Failure outranks pending. The rename journal is committed only after all users are
        // restored, and the record is cleared last, so a crash before this point repeats the
        // restore on the next Recover.
        if(failed)throw new AgentFault("DEFAULT_RESTORE_FAILED");if(pending)throw new AgentFault("DEFAULT_RESTORE_PENDING");if(renamed){if(commitRename==null)throw new AgentFault("DEFAULT_RESTORE_FAILED");commitRename(recovery);}store.Clear();
    }
    private sealed class Operation(DefaultPrinterGuard owner,DefaultRecovery recovery,IReadOnlyList<IUserPrinterDefaults> users):IDisposable
    {
        private bool disposed;
        /// <summary>
        /// The disposed flag makes a second Dispose do nothing. A restore fault surfaces from
        /// Dispose after the handles are closed.
        /// </summary>
        public void Dispose(){if(disposed)return;disposed=true;try{owner.Restore(recovery,users);}finally{foreach(var user in users)user.Dispose();}}
    }
}
public static class DriverPackages
 {
  /// <summary>
  /// Loaded once at type initialization from the embedded DriverSources.json. A null result throws.
  /// </summary>
  public static readonly DriverSource[] Catalog=JsonSerializer.Deserialize<DriverSource[]>(WindowsPrinter.Resource("DriverSources.json"),Wire.Json)??throw new InvalidOperationException();
  public static DriverSource Source(string id,DriverReference reference)
  {
   var source=Catalog.SingleOrDefault(s=>s.Id==id);
   // Fails unless the id exists and the catalog entry matches the requested reference. A
   // duplicated id makes SingleOrDefault throw.
   if(source==null||source.Reference!=reference)throw new AgentFault("POLICY_INVALID");
   return source;
  }
  public static async Task EnsureAsync(string id,DriverReference reference,CancellationToken ct=default,Action<string>? progress=null,bool allowWindowsApproval=false)
  {
   progress?.Invoke("Checking the installed driver");var source=Source(id,reference);
   if(!Storage.Administrator)throw new AgentFault("RUN_AS_ADMINISTRATOR");
   var current=await WindowsPrinter.Call(Manufacturer.Script,new{action="driver-check",driver=reference},ct,90);
   var code=current.GetProperty("code").GetString();
   if(code=="DRIVER_STAGED")return;
   // DRIVER_STAGED ends the call. Any reply other than DRIVER_ABSENT is treated as an invalid
   // package.
   if(code!="DRIVER_ABSENT")throw new AgentFault("DRIVER_PACKAGE_INVALID");
   Storage.SecureDirectory(Storage.Root);var containerRoot=Path.Combine(Storage.Root,"DriverPackages");Storage.SecureDirectory(containerRoot);
   // Each run extracts into its own random folder, which the finally removes, ignoring IO and
   // access errors.
   string root=Path.Combine(containerRoot,Guid.NewGuid().ToString("N"));Storage.SecureDirectory(root);
   try
   {
    progress?.Invoke("Downloading the reviewed manufacturer package");
    string file=Path.Combine(root,"reviewed-package.bin");
    // With redirects off, only the catalog URL itself can answer. A redirect reply is not a
    // success and fails below.
    using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(180)})
    {
      // The linked token adds a 180-second download limit. It lets the filter below tell a timeout
      // apart from caller cancellation, which propagates unchanged.
      using var download=CancellationTokenSource.CreateLinkedTokenSource(ct);download.CancelAfter(TimeSpan.FromSeconds(180));var dt=download.Token;
      try
      {
       using var response=await client.GetAsync(source.Url,HttpCompletionOption.ResponseHeadersRead,dt);
       // A Content-Length that differs from the catalog size fails before the body is read. A
       // missing header is allowed, because the counting loop still enforces the size.
       if(!response.IsSuccessStatusCode||response.Content.Headers.ContentLength is {} advertised&&advertised!=source.Bytes)throw new AgentFault("DRIVER_DOWNLOAD_FAILED");
       await using var input=await response.Content.ReadAsStreamAsync(dt);await using var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None);
       var buffer=new byte[65536];long total=0;int read;
       // Stops as soon as the received bytes pass the expected size, so an oversized body is never
       // fully written.
       while((read=await input.ReadAsync(buffer,dt))>0){total+=read;if(total>source.Bytes)throw new AgentFault("DRIVER_DOWNLOAD_MISMATCH");await output.WriteAsync(buffer.AsMemory(0,read),dt);}
       if(total!=source.Bytes)throw new AgentFault("DRIVER_DOWNLOAD_MISMATCH");
      }
      catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw new AgentFault("DRIVER_DOWNLOAD_FAILED");}
      catch(HttpRequestException){throw new AgentFault("DRIVER_DOWNLOAD_FAILED");}
    }
    progress?.Invoke("Verifying and extracting the reviewed driver files");
    string inf=Extract(source,await File.ReadAllBytesAsync(file,ct),root);
    if(!allowWindowsApproval)DriverTrust.DemandUnattended(inf);
    progress?.Invoke("Staging the verified Windows driver");
    await WindowsPrinter.Call(Manufacturer.Script,new{action="driver-stage",infPath=inf,driver=reference},ct,300);
   }
   finally{try{Directory.Delete(root,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
  }
  public static string Extract(DriverSource source,byte[] bytes,string root)
  {
   // The whole download is hashed before any zip parsing.
   if(bytes.Length!=source.Bytes||Convert.ToHexStringLower(SHA256.HashData(bytes))!=source.Sha256) throw new AgentFault("DRIVER_DOWNLOAD_MISMATCH");
   // The zip lies at ZipOffset for ZipLength bytes inside the package. The long sum keeps, for
   // example, 2,000,000,000 plus 500,000,000 from overflowing int and passing the bound check.
   if(source.ZipOffset<0||source.ZipLength<=0||(long)source.ZipOffset+source.ZipLength>bytes.Length) throw new AgentFault("DRIVER_PACKAGE_INVALID");
   using var zipStream=new MemoryStream(bytes,source.ZipOffset,source.ZipLength,false);using var zip=new ZipArchive(zipStream,ZipArchiveMode.Read);
   var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;int files=0;
   string rootFull=Path.GetFullPath(Path.Combine(root,"driver"))+Path.DirectorySeparatorChar;
   var entries=new List<(ZipArchiveEntry Entry,string Destination)>();
   foreach(var entry in zip.Entries)
   {
    // Entries outside the prefix are ignored, and so is the prefix folder entry itself, whose
    // relative name is empty.
    if(!entry.FullName.StartsWith(source.Prefix,StringComparison.Ordinal))continue;
    var relative=entry.FullName[source.Prefix.Length..];if(relative.Length==0)continue;
    // Limits are 200 entries, 32 MiB each and 128 MiB in total, by declared length. It rejects
    // backslash, colon and NUL, "." and ".." segments, segments ending in a space or dot,
    // case-insensitive duplicates, symbolic links and reparse points.
    if(++files>200||entry.Length<0||entry.Length>32L*1024*1024||(total+=entry.Length)>128L*1024*1024||relative.IndexOfAny(new[]{'\\',':','\0'})>=0||relative.Split('/').Any(p=>p is ".." or "."||p.EndsWith(' ')||p.EndsWith('.'))||!names.Add(relative)||((entry.ExternalAttributes>>16)&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0)throw new AgentFault("DRIVER_PACKAGE_INVALID");
    // The trailing separator on rootFull stops a sibling such as "driver2" from passing the prefix
    // test.
    string destination=Path.GetFullPath(Path.Combine(rootFull,relative));if(!destination.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase))throw new AgentFault("DRIVER_PACKAGE_INVALID");
    entries.Add((entry,destination));
   }
   // Every entry is checked before any file is written.
   if(entries.Count==0)throw new AgentFault("DRIVER_PACKAGE_INVALID");
   foreach(var (entry,destination) in entries)
   {
    if(entry.FullName.EndsWith('/')){Directory.CreateDirectory(destination);continue;}
    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);using var output=entry.Open();using var file=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);
    // Actual decompressed bytes must equal the declared length in both directions, so the limits
    // checked above hold for what lands on disk.
    var buffer=new byte[65536];long written=0;int count;while((count=output.Read(buffer))>0){written+=count;if(written>entry.Length)throw new AgentFault("DRIVER_PACKAGE_INVALID");file.Write(buffer,0,count);}
    if(written!=entry.Length)throw new AgentFault("DRIVER_PACKAGE_INVALID");
   }
   string inf=Path.Combine(rootFull,source.Inf);
   // The INF must exist and its hash must match the reference before it is returned for staging.
   if(!File.Exists(inf)||Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(inf)))!=source.Reference.InfSha256)throw new AgentFault("DRIVER_PACKAGE_INVALID");
   return inf;
  }
 }
/// <summary>
/// Bytes and Sha256 describe the whole download, and ZipOffset and ZipLength locate the zip inside
/// it. Prefix selects the extracted subtree, and Inf is a path relative to that subtree.
/// </summary>
public sealed record DriverSource(string Id,string Name,string Url,string LicenseUrl,long Bytes,string Sha256,int ZipOffset,int ZipLength,string Prefix,string Inf,DriverReference Reference,int MinimumPilot=14);
