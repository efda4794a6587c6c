/*
 * Validates printer assignments, checks that each printer can be reached, installs the printer
 * queue and reports the outcome. Reconcile.Apply is the entry point. Assignments that name a
 * driver are validated and probed over raw TCP, and the installer then passes them to
 * Manufacturer.Apply. Other assignments go through the IPP probe delegate and the WindowsPrinter
 * script. Every install step becomes one Windows PowerShell run of embedded scripts: the input
 * goes in as JSON on stdin, and the result comes back as one JSON object on stdout. PrinterTest
 * separately opens the printer dialog for a queue once that queue has been checked.
 */
using System.Security.Cryptography;

namespace AlleRo.Agent;

public static class Manufacturer
{
  /// <summary>
  /// The three embedded scripts are read once, when the type is first used, and joined with
  /// newlines into the single -Command text that Call runs.
  /// </summary>
  public static readonly string Script =
    WindowsPrinter.Resource("DriverReference.ps1") + "\n" +
    WindowsPrinter.Resource("UserQueueAccess.ps1") + "\n" +
    WindowsPrinter.Resource("Manufacturer.ps1");
  /// <summary>
  /// Guid.Parse throws FormatException on a non-GUID id. ToString("D") normalizes the id, so braced
  /// or uppercase spellings of one id give the same port name.
  /// </summary>
  public static string Port(string assignmentId) => "AlleRo-" + Guid.Parse(assignmentId).ToString("D");
  /// <summary>
  /// Returns nothing and throws AgentFault("POLICY_INVALID") on the first rule broken. Probe,
  /// Apply, Stage and Reconcile each call it again, so every entry point enforces the same rules.
  /// </summary>
  public static void Validate(Assignment p)
  {
    // The result is discarded. The call only lets any rejection from Sddl surface before the other
    // checks run.
    if (p.AllowedSids is not null) _ = UserQueueAccess.Sddl(p.AllowedSids);
    // A null driver is rejected here, so every later use of p.Driver in this class can assume it
    // is present.
    var d = p.Driver ?? throw new AgentFault("POLICY_INVALID");
    if (p.DriverSourceId is not null) DriverPackages.Source(p.DriverSourceId, d);
    if (!Guid.TryParseExact(p.Id, "D", out _) || !Guid.TryParseExact(p.PrinterId, "D", out _) || p.Revision < 1 || !p.PreserveDefault
      || p.OutputMode != "direct" || !QueueNames.Valid(p.QueueName) || !QueueNames.ValidRename(p) || !System.Net.IPAddress.TryParse(p.PrinterAddress, out var printer) || !Wire.PrivateAddress(printer)
      || printer.ToString() != p.PrinterAddress || p.IppUri != $"tcp://{p.PrinterAddress}:9100")
      throw new AgentFault("POLICY_INVALID");
    // Names must be 1–160 characters with no control characters. The version needs exactly four
    // dot-separated groups of 1–5 digits, so "10.0.22621.1" passes and "10.0.1" fails. Each hash
    // must be 64 lowercase hex digits, so uppercase is rejected. \z also rejects a trailing
    // newline.
    if (d.SchemaVersion != 1 || !d.Signed || d.Environment != "Windows x64" || d.DriverName == "Microsoft IPP Class Driver"
      || new[] { d.DriverName, d.Manufacturer }.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 160 || x.Any(char.IsControl))
      || string.IsNullOrWhiteSpace(d.CatalogPublisher) || d.CatalogPublisher.Length > 1024 || d.CatalogPublisher.Any(char.IsControl)
      || !System.Text.RegularExpressions.Regex.IsMatch(d.DriverVersion, @"\A[0-9]{1,5}(?:\.[0-9]{1,5}){3}\z")
      || new[] { d.InfSha256, d.CatalogSha256 }.Any(x => !System.Text.RegularExpressions.Regex.IsMatch(x, @"\A[a-f0-9]{64}\z")))
      throw new AgentFault("POLICY_INVALID");
  }
  public static async Task Probe(Assignment p, CancellationToken ct)
  {
    Validate(p);
    // No IPP attributes are read and no print data is sent here.
    // A bounded raw TCP connection only proves reachability.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // Five seconds in total, and the caller's token can still cancel earlier.
    timeout.CancelAfter(TimeSpan.FromSeconds(5));
    // The connection is closed as soon as it opens. Socket errors and this method's own timeout
    // become NETWORK_UNREACHABLE, but if the caller cancels, the OperationCanceledException passes
    // through unchanged.
    try { using var client = new System.Net.Sockets.TcpClient(); await client.ConnectAsync(System.Net.IPAddress.Parse(p.PrinterAddress), 9100, timeout.Token); }
    catch (Exception e) when ((e is System.Net.Sockets.SocketException or OperationCanceledException) && !ct.IsCancellationRequested) { throw new AgentFault("NETWORK_UNREACHABLE"); }
  }
  public static async Task Apply(Assignment p, CancellationToken ct)
  {
    Validate(p);
    // The driver package is ensured before anything touches the queue.
    if (p.DriverSourceId is not null) await DriverPackages.EnsureAsync(p.DriverSourceId, p.Driver!, ct);
    // The default-printer guard is started only when the queue does not exist yet. It is disposed
    // when Apply ends, whether the script succeeds or throws.
    using var defaults = WindowsPrinterDefaults.QueueExists(p.QueueName) ? null : DefaultPrinterGuard.Windows().Begin(p.QueueName, WindowsPrinter.Marker(p.Id, p.PrinterId));
    // Monochrome inverts into color. A null permissionSddl leaves queue permissions to the script.
    await WindowsPrinter.Call(Script, new {
      action = "apply", queueName = p.QueueName, marker = WindowsPrinter.Marker(p.Id, p.PrinterId), portName = Port(p.Id), address = p.PrinterAddress,
      driver = p.Driver, duplex = p.Duplex ? "TwoSidedLongEdge" : "OneSided", color = !p.Monochrome, permissionSddl = p.AllowedSids is null ? null : UserQueueAccess.Sddl(p.AllowedSids)
    }, ct);
  }
  /// <summary>
  /// The address is taken back from the host of the stored IppUri. No cancellation token is passed,
  /// so only Call's 90-second limit bounds this run.
  /// </summary>
  public static async Task Verify(ManagedQueue q) => await WindowsPrinter.Call(Script, new { action = "verify-test", queueName = q.QueueName, marker = WindowsPrinter.Marker(q.AssignmentId, q.PrinterId), portName = Port(q.AssignmentId), address = new Uri(q.IppUri).Host, driver = q.Driver });
  public static async Task Inspect(string name)
  {
    var raw = await WindowsPrinter.Call(Script, new { action = "driver-inspect", driverName = name });
    // GetProperty throws if the script's result has no "reference" property.
    Console.WriteLine(raw.GetProperty("reference").GetRawText());
  }
  public static async Task Stage(string path)
  {
    if (!Storage.Administrator) throw new AgentFault("RUN_AS_ADMINISTRATOR");
    Storage.CheckFile(path);
    // The size is checked before reading and again on the bytes actually read, because the file
    // can change between the two steps.
    if (new FileInfo(path).Length > 8192) throw new AgentFault("DRIVER_PACKAGE_INVALID");
    var bytes = await File.ReadAllBytesAsync(path);
    if (bytes.Length > 8192) throw new AgentFault("DRIVER_PACKAGE_INVALID");
    var request = System.Text.Json.JsonSerializer.Deserialize<StageRequest>(bytes, Wire.Json) ?? throw new AgentFault("DRIVER_PACKAGE_INVALID");
    // This assignment exists only to run request.Driver through Validate, so staging applies the
    // same driver rules as installing.
    var plan = new Assignment(Guid.NewGuid().ToString(), 1, Guid.NewGuid().ToString(), "AlleRo - Driver review - Driver", "192.168.1.1", "tcp://192.168.1.1:9100", false, true, true, "direct", request.Driver);
    Manufacturer.Validate(plan);
    DriverTrust.DemandUnattended(request.InfPath);
    // Staging gets 300 seconds instead of the default 90.
    var raw = await WindowsPrinter.Call(Script, new { action = "driver-stage", infPath = request.InfPath, driver = request.Driver }, timeoutSeconds: 300);
    Console.WriteLine(raw.GetRawText());
  }
  private sealed record StageRequest(string InfPath, DriverReference Driver);
}

public sealed class WindowsPrinter : IPrinterInstaller
{
  public static string Script { get; } = ReadScript();
  public static string Resource(string name)
  {
    // A missing resource throws here. When this runs from a static initializer, the error surfaces
    // as TypeInitializationException the first time the type is used.
    using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AlleRo.Agent." + name) ?? throw new InvalidOperationException();
    using var reader = new StreamReader(stream); return reader.ReadToEnd();
  }
  private static string ReadScript() => Resource("UserQueueAccess.ps1") + "\n" + Resource("Printer.ps1");
  /// <summary>
  /// For example, ids "a" and "b" give "AlleRo:a:b".
  /// </summary>
  public static string Marker(string assignmentId, string printerId) => "AlleRo:" + assignmentId + ":" + printerId;
  public static async Task Execute(object input, CancellationToken ct = default) => await Call(Script, input, ct);
  public static async Task<System.Text.Json.JsonElement> Call(string script, object input, CancellationToken ct = default, int timeoutSeconds = 90)
  {
    // Windows PowerShell is started from an absolute path under the Windows directory, not found
    // through a PATH lookup.
    var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
      { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // ArgumentList passes the whole script as one -Command argument, with no manual quoting.
    foreach (var a in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script }) start.ArgumentList.Add(a);
    // Module lookup is limited to the system modules folder.
    start.Environment["PSModulePath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "Modules");
    using var process = System.Diagnostics.Process.Start(start) ?? throw new AgentFault("INSTALL_FAILED");
    // Reading stdout and stderr starts before stdin is written or the exit is awaited, so a full
    // pipe cannot block the child.
    var output = process.StandardOutput.ReadToEndAsync(ct); var errors = process.StandardError.ReadToEndAsync(ct);
    await process.StandardInput.WriteAsync(System.Text.Json.JsonSerializer.Serialize(input, Wire.Json));
    // Closing stdin marks the end of the JSON input for the script.
    process.StandardInput.Close(); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
    // A timeout or caller cancellation kills the whole process tree and is reported as
    // INSTALL_FAILED, not as a cancellation.
    try { await process.WaitForExitAsync(timeout.Token); } catch { process.Kill(true); throw new AgentFault("INSTALL_FAILED"); }
    // Stderr is drained so the pipe keeps flowing, and its text is discarded.
    var raw = await output; await errors;
    try
    {
      // After trimming, stdout must hold exactly one JSON document. Malformed output becomes
      // INSTALL_FAILED.
      using var doc = System.Text.Json.JsonDocument.Parse(raw.Trim());
      var result = doc.RootElement;
      // Success needs both "ok": true and exit code 0. For example,
      // {"ok":false,"code":"QUEUE_CONFLICT"} throws AgentFault("QUEUE_CONFLICT"). Without a code,
      // INSTALL_FAILED is used, and a numeric nativeCode is carried along.
      if (!result.GetProperty("ok").GetBoolean() || process.ExitCode != 0)
        throw new AgentFault(result.TryGetProperty("code", out var code) ? code.GetString() ?? "INSTALL_FAILED" : "INSTALL_FAILED", result.TryGetProperty("nativeCode", out var native) && native.ValueKind == System.Text.Json.JsonValueKind.Number ? native.GetUInt32() : null);
      // The element is cloned because the document it belongs to is disposed when this block
      // exits.
      return result.Clone();
    }
    catch (System.Text.Json.JsonException) { throw new AgentFault("INSTALL_FAILED"); }
  }

  public async Task Apply(Assignment plan, IppCapabilities capabilities, CancellationToken ct)
  {
    // Assignments with a driver skip the IPP checks below entirely.
    if (plan.Driver is not null) { await Manufacturer.Apply(plan, ct); return; }
    WindowsPlatform.Demand();
    // Duplex that was requested but not reported by the printer blocks the install instead of
    // silently printing one-sided.
    if (plan.Duplex && !capabilities.Duplex) throw new AgentFault("IPP_UNSUPPORTED");
    using var defaults = WindowsPrinterDefaults.QueueExists(plan.QueueName) ? null : DefaultPrinterGuard.Windows().Begin(plan.QueueName, Marker(plan.Id, plan.PrinterId));
    // Color is enabled only when the assignment allows it and the printer reports support for it.
    await Execute(new { action = "apply", queueName = plan.QueueName, ippUri = plan.IppUri, printerUuid = capabilities.PrinterUuid, printerModel = capabilities.Model,
      marker = Marker(plan.Id, plan.PrinterId), duplex = plan.Duplex ? "TwoSidedLongEdge" : "OneSided",
      color = !plan.Monochrome && capabilities.Color, permissionSddl = plan.AllowedSids is null ? null : UserQueueAccess.Sddl(plan.AllowedSids) }, ct);
  }
  private sealed record PrinterResult(bool Ok, string Code, uint? NativeCode = null);
}

public sealed class JournalPrinter(IPrinterInstaller inner, Action recordIntent) : IPrinterInstaller
{
  /// <summary>
  /// recordIntent runs synchronously before the inner install starts, so intent is recorded even
  /// when the install fails. If recordIntent throws, the inner installer is never called.
  /// </summary>
  public Task Apply(Assignment plan, IppCapabilities capabilities, CancellationToken ct) { recordIntent(); return inner.Apply(plan, capabilities, ct); }
}

/// Applies one assignment, after probing its printer, and converts the
/// outcome into a report.
public static class Reconcile
{
  public static async Task<Report> Apply(Assignment plan, IPrinterInstaller installer, Func<Uri, CancellationToken, Task<IppCapabilities>> probe, CancellationToken ct = default, Func<Assignment, CancellationToken, Task>? manufacturerProbe = null)
  {
    try
    {
      if (plan.Driver is not null)
      {
        Manufacturer.Validate(plan);
        // The manufacturerProbe parameter replaces the TCP reachability probe when supplied.
        await (manufacturerProbe ?? Manufacturer.Probe)(plan, ct);
        // No IPP query happens on this path, so the capabilities are built from the assignment
        // itself, with the driver name as the model.
        await installer.Apply(plan, new IppCapabilities(plan.Driver.DriverName, plan.Duplex, !plan.Monochrome, true, ""), ct);
        // The report detail is the driver name cut to at most 140 characters.
        return new(plan.Id, plan.Revision, "installed", "MANUFACTURER_VERIFIED", plan.Driver.DriverName[..Math.Min(140, plan.Driver.DriverName.Length)]);
      }
      // SDDL is checked before probing, so a bad access list fails without any network traffic.
      if (plan.AllowedSids is not null) _ = UserQueueAccess.Sddl(plan.AllowedSids);
      var uri = Wire.Printer(plan);
      var capabilities = await probe(uri, ct);
      await installer.Apply(plan, capabilities, ct);
      return new(plan.Id, plan.Revision, "installed", "IPP_VERIFIED", capabilities.Model);
    }
    catch (AgentFault fault)
    {
      // Only these codes count as "failed". Every other AgentFault, such as POLICY_INVALID or
      // NETWORK_UNREACHABLE, is "blocked". Any other exception becomes failed with INSTALL_FAILED,
      // while cancellation propagates to the caller.
      var failed = fault.Code is "RENAME_FAILED" or "INSTALL_FAILED" or "CONFIG_FAILED" or "DEFAULT_RESTORE_FAILED" or "DEFAULT_RESTORE_PENDING";
      return new(plan.Id, plan.Revision, failed ? "failed" : "blocked", fault.Code, "");
    }
    catch (Exception e) when (e is not OperationCanceledException) { return new(plan.Id, plan.Revision, "failed", "INSTALL_FAILED", ""); }
  }
}

public static class PrinterTest
{
  public static async Task OpenAsync(string queueName, int sessionId, string windowsDirectory,
    Func<Task> verifyQueue, Action<System.Diagnostics.ProcessStartInfo> launch)
  {
    // Session 0 has no interactive desktop, so the dialog could not be shown there.
    if (sessionId == 0) throw new AgentFault("TEST_PAGE_REQUIRES_DESKTOP");
    if (!QueueNames.Valid(queueName)) throw new AgentFault("QUEUE_CONFLICT");
    // The queue must pass the caller's check before any dialog is launched.
    await verifyQueue();
    // printui.dll opens the queue's standard Windows printer dialog,
    // from which the driver's test page can be printed.
    var process = new System.Diagnostics.ProcessStartInfo(Path.Combine(windowsDirectory, "System32", "rundll32.exe"))
      { UseShellExecute = false, CreateNoWindow = false };
    // ArgumentList keeps the queue name as one argument after /n, even if it contains spaces.
    foreach (var argument in new[] { "printui.dll,PrintUIEntry", "/p", "/n", queueName }) process.ArgumentList.Add(argument);
    // The launch delegate starts the process. Start failures it raises as Win32Exception or
    // InvalidOperationException become TEST_PAGE_UI_FAILED.
    try { launch(process); }
    catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
    { throw new AgentFault("TEST_PAGE_UI_FAILED"); }
  }
}
