/*
 * Builds a single-column setup form in which every action button runs through one guarded runner.
 * That runner marks the form busy, disables the action buttons, shows a marquee bar, turns any
 * exception into a status message and finally rebuilds the view. The view is recomputed from local
 * files each time. The presence of the config file decides enrolled or not, a committed update
 * checkpoint enables restore, the managed-queue file plus per-user queues fill the printer list,
 * and pending driver sources decide whether the driver button appears. A three-second timer
 * repeats that refresh while nothing runs and the printer list is closed, and closing is refused
 * while busy.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using AlleRo.Agent;
using Fault = AlleRo.Agent.AgentFault;
using System.ServiceProcess;
namespace AlleRo.Setup;

public sealed class SetupWindow : Form
{
    /// <summary>
    /// The code is masked by default and capped at 100 characters; the Show code checkbox below
    /// toggles the masking.
    /// </summary>
    readonly TextBox enrollment = new() { PlaceholderText = "Paste your enrollment code", UseSystemPasswordChar = true, Dock = DockStyle.Fill, MaxLength = 100, AccessibleName = "Enrollment code" };
    readonly Label intro = new();
    readonly Label message = new();
    readonly Label health = new();
    readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, Visible = false, Height = 5 };
    readonly ComboBox queues = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, AccessibleName = "Managed printer" };
    /// <summary>
    /// Work disables these six buttons while an action runs; the Refresh and Remove buttons are
    /// created locally and stay clickable, though Work drops their clicks while busy.
    /// </summary>
    readonly Button install = new(), sync = new(), properties = new(), diagnostics = new(), rollback = new(), prepareDriver = new();
    readonly TableLayoutPanel fields = new() { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
    readonly System.Windows.Forms.Timer statusTimer = new() { Interval = 3000 };
    /// <summary>
    /// Set for the whole duration of Work; FormClosing and the timer read it, so the window neither
    /// closes nor refreshes mid-operation.
    /// </summary>
    bool busy;
    /// <summary>
    /// Kept as a field because LoadState runs repeatedly and must keep install, sync, the code
    /// fields and driver preparation off in uninstall mode every time.
    /// </summary>
    readonly bool uninstallMode;

    public SetupWindow(bool uninstall = false)
    {
        uninstallMode = uninstall;
        Text = "AlleRo · Windows Setup";
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.FromArgb(247, 249, 244);
        ForeColor = Color.FromArgb(41, 57, 48);
        Size = new Size(740, 740);
        MinimumSize = new Size(680, 680);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(30), AutoScroll = true }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Controls.Add(layout);
        // Every top-level control gets the same bottom gap and is appended to the single column,
        // so the order of add calls is the on-screen order.
        void add(Control control) { control.Margin = new Padding(0, 0, 0, 14); layout.Controls.Add(control); }
        add(Label("AlleRo.", 21, null)); add(Label("WINDOWS 10 / 11 X64 · OFFICE PILOT", 8, Color.FromArgb(109, 128, 105))); intro.AutoSize = true; intro.MaximumSize = new Size(630, 0); add(intro);
        fields.Controls.Add(Label("Enrollment code"));
        fields.Controls.Add(enrollment);
        var show = new CheckBox { Text = "Show code", AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
        show.CheckedChanged += (_, _) => enrollment.UseSystemPasswordChar = !show.Checked;
        fields.Controls.Add(show);
        add(fields);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button(install, "Install and connect", async () =>
        {
            // A code is demanded only when no config file exists; once enrolled, an empty code is
            // passed through and the button acts as update or repair. The thrown fault reaches
            // Work's catch, which shows the specific paste-the-code prompt.
            var code = enrollment.Text.Trim(); if (!File.Exists(Storage.ConfigPath) && !SetupEngine.ValidCode(code)) throw new Fault("ENROLLMENT_CODE_REQUIRED");
            // The callback writes each progress step into the status label; the field is cleared
            // only after a successful install.
            await SetupEngine.InstallAsync(code, value => message.Text = value); enrollment.Clear(); LoadState();
        });
        Button(sync, "Sync now", async () =>
        {
            var result = await SetupEngine.RunAsync(SetupEngine.InstalledAgent, "sync");
            // Only exit code 1 is treated as a failure, and its fault code is taken from the
            // output; every other exit code is passed to SyncMessage to phrase.
            if (result.ExitCode == 1) throw new Fault(SetupEngine.FaultCode(result.Output));
            message.Text = SetupEngine.SyncMessage(result.ExitCode, result.Output);
            LoadState();
        });
        buttons.Controls.Add(install); buttons.Controls.Add(sync); add(buttons);
        add(progress);
        message.AutoSize = true; message.MaximumSize = new Size(630, 0); message.AccessibleName = "Setup status"; add(message);
        var dashboard = new LinkLabel { Text = "Open Windows agents in your workspace ↗", AutoSize = true, LinkColor = Color.FromArgb(66, 103, 76) };
        dashboard.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo("https://portal.example/app#agents") { UseShellExecute = true });
        add(dashboard);
        add(Label("ON THIS WORKSTATION", 8, Color.FromArgb(109, 128, 105))); health.AutoSize = true; health.MaximumSize = new Size(630, 0); health.AccessibleName = "Local agent health"; add(health); add(queues);
        var more = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button(properties, "Printer properties", async () =>
        {
            // With nothing selected the action returns quietly, and Work still refreshes the view
            // afterwards.
            if (queues.SelectedItem is not ManagedQueue selected) return;
            using var caller = Process.GetCurrentProcess();
            // The verification callback depends on the queue: one with a Driver goes to
            // Manufacturer.Verify, any other gets a verify-test request whose marker is built from
            // its assignment and printer IDs. The launcher disposes the started process handle at
            // once.
            await PrinterTest.OpenAsync(selected.QueueName, caller.SessionId, Environment.GetFolderPath(Environment.SpecialFolder.Windows), () => selected.Driver is not null
                ? Manufacturer.Verify(selected) : WindowsPrinter.Execute(new { action = "verify-test", queueName = selected.QueueName, marker = WindowsPrinter.Marker(selected.AssignmentId, selected.PrinterId) }),
                start => Process.Start(start)?.Dispose());
            message.Text = "Printer properties opened. Opening controls submits no page. Click Print Test Page once in Windows when ready.";
        });
        Button(diagnostics, "Save diagnostics", () =>
        {
            SaveDiagnostics(); return Task.CompletedTask;
        });
        var refresh = new Button();
        Button(refresh, "Refresh", () => { LoadState(); return Task.CompletedTask; });
        more.Controls.Add(properties); more.Controls.Add(diagnostics); more.Controls.Add(refresh); add(more);
        var driver = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button(prepareDriver, "Prepare reviewed driver", async () =>
        {
            // Only the first pending source is prepared per click; afterwards LoadState hides the
            // button if nothing remains pending.
            var pending = PendingSources();
            if (pending.Length == 0) return;
            var source = pending[0];
            if (MessageBox.Show($"Prepare {source.Reference.DriverName} from its reviewed manufacturer package?\n\n" +
                "Windows may ask you to approve this driver publisher. Review that Windows prompt yourself. " +
                "AlleRo verifies the fixed package and does not add certificates or change Windows security policies.\n\n" +
                "Use only if your MSP has reviewed the manufacturer’s license and deployment permissions.",
                "Prepare reviewed driver", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            var result = await SetupEngine.PrepareDriverAsync(source.Id);
            // A failed preparation stops here, before any sync is attempted.
            if (result.ExitCode != 0) throw new Fault(SetupEngine.FaultCode(result.Output));
            message.Text = "Driver prepared. Applying the approved printer…";
            var syncResult = await SetupEngine.RunAsync(SetupEngine.InstalledAgent, "sync");
            // Here the sync result is phrased by SyncMessage for every exit code, including 1.
            message.Text = SetupEngine.SyncMessage(syncResult.ExitCode, syncResult.Output);
        });
        driver.Controls.Add(prepareDriver); add(driver);
        add(Label("Documents stay on the local print path. Setup preserves your existing default printer. " +
            "Paper output is confirmed separately in your workspace.", 8, Color.FromArgb(105, 118, 105)));
        var recovery = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button(rollback, "Restore previous agent", async () =>
        {
            if (MessageBox.Show("Restore the previous agent version and restart only AlleRo’s service? This preserves enrollment and installed printers. Setup stays available for a later update.",
                "Restore previous agent", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The success message is set only after RollbackAsync returns; if it throws, Work
            // shows the friendly error instead.
            await SetupEngine.RollbackAsync();
            message.Text = "Previous agent restored. Enrollment and printer queues were retained. Review the next health report in your workspace.";
        });
        recovery.Controls.Add(rollback); add(recovery);
        add(Label("Office pilot. Verify the Windows publisher is CalriZo LLC. Keep Windows and your organization's security protections enabled.",
            8, Color.FromArgb(126, 117, 86)));
        // Uninstall mode relabels and disables the install button and adds a separate Remove
        // button, which goes through the same Work guard.
        if (uninstall)
        {
            install.Text = "Remove AlleRo management"; install.Enabled = false;
            var removeButton = new Button(); Button(removeButton, "Remove management", async () =>
            {
                if (MessageBox.Show("Remove this PC’s management service and enrollment key? Existing printers stay installed. Revoke this device in your AlleRo workspace as well.",
                    "Remove AlleRo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // busy is cleared before Close because this runs inside Work with busy still true;
                // otherwise the FormClosing handler would cancel the close.
                await SetupEngine.UninstallAsync(); busy = false; Close();
            }); add(removeButton);
        }
        FormClosing += (_, e) =>
        {
            if (busy) { e.Cancel = true; message.Text = "Please wait for the current setup operation to finish."; }
        };
        // Skipped while busy because Work refreshes on its own when it ends. Also skipped while
        // the list is dropped down, since rebuilding its items would collapse the open list.
        statusTimer.Tick += (_, _) => { if (!busy && !queues.DroppedDown) LoadState(); };
        Shown += (_, _) => statusTimer.Start();
        FormClosed += (_, _) => statusTimer.Dispose();
        LoadState();
        if (uninstall) { install.Enabled = false; sync.Enabled = false; fields.Visible = false; }
    }

    /// <summary>
    /// Runs one button action at a time and shows any failure as a status message.
    /// </summary>
    async Task Work(Func<Task> action)
    {
        // A click that arrives while another action runs is dropped, not queued.
        if (busy) return;
        busy = true; progress.Visible = true; install.Enabled = sync.Enabled = properties.Enabled =
            diagnostics.Enabled = prepareDriver.Enabled = rollback.Enabled = false;
        try
        {
            await action();
        }
        catch (Exception caught)
        {
            // AgentFault codes pass through unchanged; any other exception becomes SETUP_FAILED,
            // so the label text is always derived from a code.
            var code = caught is Fault fault ? fault.Code : "SETUP_FAILED";
            message.Text = code == "ENROLLMENT_CODE_REQUIRED"
                ? "Paste the complete, fresh code beginning with qse_." : SetupEngine.Friendly(code);
        }
        finally
        {
            // Buttons are re-enabled through LoadState, which recomputes each one's state rather
            // than turning them all back on.
            busy = false; progress.Visible = false; LoadState();
        }
    }

    /// <summary>
    /// Recomputes labels, button states, the printer list and the health text from local files; it
    /// runs at startup, after each action, on Refresh and on the timer.
    /// </summary>
    void LoadState()
    {
        var enrolled = File.Exists(Storage.ConfigPath);
        // The staged state applies only before enrollment; it hides the code fields and disables
        // install.
        var staged = !enrolled && ManagedIntune.Exists;
        intro.Text = enrolled ? "This PC is enrolled. Update the agent, sync its approved plans, or open a managed printer’s controls."
            : staged ? "AlleRo is staged by Intune. Your technician will approve this PC in the workspace."
            : "Connect this Windows PC to the client and site selected by your MSP. Paste the enrollment code supplied by your MSP.";
        // Uninstall mode keeps the removal label that the constructor gave the install button.
        fields.Visible = !enrolled && !staged && !uninstallMode; if (!uninstallMode) install.Text = enrolled ? "Update / repair agent" : staged ? "Waiting for approval" : "Install and connect";
        install.Enabled = !uninstallMode && !staged; sync.Enabled = !uninstallMode && enrolled && File.Exists(SetupEngine.InstalledAgent);
        // Restore starts disabled and is enabled below only when the checkpoint is committed and
        // VerifyIdentity returns; any exception in that block leaves it disabled.
        diagnostics.Enabled = enrolled; prepareDriver.Visible = prepareDriver.Enabled = enrolled && !uninstallMode && PendingSources().Length != 0; rollback.Enabled = false;
        try
        {
            if (enrolled && !uninstallMode)
            {
                var checkpoint = SetupEngine.Updates().Read();
                if (checkpoint is { Phase: "committed" }) { SetupEngine.Updates().VerifyIdentity(checkpoint); rollback.Enabled = true; }
            }
        }
        catch { }
        try
        {
            // The selected assignment ID is remembered before the items are cleared, so the same
            // printer can be reselected.
            var selected = (queues.SelectedItem as ManagedQueue)?.AssignmentId;
            // A missing file yields an empty dictionary, and only entries with Revision above 0
            // are listed; entries with revision 0 feed PendingSources instead.
            var inventory = (Storage.Read<Dictionary<string, ManagedQueue>>(Path.Combine(Storage.Root, "managed-queues.json")) ?? [])
                .Values.Where(q => q.Revision > 0)
                .Concat(UserQueueAccess.Queues()).ToArray();
            queues.Items.Clear(); queues.DisplayMember = nameof(ManagedQueue.QueueName); queues.Items.AddRange(inventory.Cast<object>().ToArray());
            // FindIndex gives -1 when the earlier printer is gone and Math.Max turns that into 0.
            // For example, a previous pick now at index 2 stays at 2, while a removed one falls
            // back to the first item.
            if (inventory.Length > 0) queues.SelectedIndex = Math.Max(0, Array.FindIndex(inventory, q => q.AssignmentId == selected));
            properties.Enabled = enrolled && inventory.Length > 0;
            // ReadStatus can throw through CheckFile or JSON parsing; the catch below then
            // replaces the whole health text and disables properties.
            using var status = ReadStatus();
            health.Text = $"Setup version {Program.Version}  ·  Agent service: {AgentHealth.Service("AlleRoAgent")}  ·  Print Spooler: {AgentHealth.Service("Spooler")}\n" +
                (status is null ? "No sync result yet. Approve a printer plan in the workspace, then sync."
                : $"Last local sync: {Field(status, "code")}  ·  Agent {Field(status, "agentVersion")}\nObserved: {Field(status, "updatedAt")}");
            var userStatus = Path.Combine(Storage.Root, "user-status.json");
            if (File.Exists(userStatus))
            {
                using var user = JsonDocument.Parse(File.ReadAllText(userStatus));
                // Known state strings map to fixed phrases; any other value, including "Not
                // reported" for a missing field, falls to the generic line.
                health.Text += "\nGroup assignments: " + (Field(user, "state") switch
                {
                    "ready" => "Ready",
                    "no-rules" => "None at this site",
                    "entra-join-required" => "Microsoft Entra join needed",
                    "directory-mismatch" => "Review this PC’s client directory",
                    "connection-unavailable" or "cloud-or-directory-unavailable" => "Connection needs attention; installed access preserved",
                    _ => "Needs attention — review Assignments in your workspace"
                });
            }
        }
        catch
        {
            health.Text = "Local status could not be read. Check administrator access or save a diagnostic report.";
            properties.Enabled = false;
        }
    }

    /// <summary>
    /// Returns catalog driver sources whose Reference equals the Driver of any revision-0 queue in
    /// the machine file or the user journal; any read error yields an empty array, which hides the
    /// prepare button.
    /// </summary>
    static DriverSource[] PendingSources()
    {
        try
        {
            var pending = Storage.Read<Dictionary<string, ManagedQueue>>(Path.Combine(Storage.Root, "managed-queues.json")) ?? [];
            var userPending = (Storage.Read<Dictionary<string, UserQueueJournal>>(UserQueueAccess.JournalPath) ?? [])
                .Values.Select(x => x.Queue);
            // Results keep catalog order, and the prepare button always takes the first one.
            return [.. DriverPackages.Catalog.Where(source => pending.Values.Concat(userPending).Any(q => q.Revision == 0 && q.Driver == source.Reference))];
        }
        catch { return []; }
    }

    static JsonDocument? ReadStatus()
    {
        // CheckFile runs before the existence test, so it sees the path even when no status file
        // has been written yet.
        var path = Path.Combine(Storage.Root, "status.json"); Storage.CheckFile(path);
        return File.Exists(path) ? JsonDocument.Parse(File.ReadAllBytes(path)) : null;
    }

    /// <summary>
    /// JsonElement.ToString gives the plain text for string values and the JSON text for other
    /// kinds; an absent property reads as "Not reported".
    /// </summary>
    static string Field(JsonDocument document, string name) =>
        document.RootElement.TryGetProperty(name, out var value) ? value.ToString() : "Not reported";

    void SaveDiagnostics()
    {
        using var status = ReadStatus();
        var values = new Dictionary<string, string>();
        // Only this fixed set of keys is copied into the report; with no status file the
        // dictionary stays empty, and each absent key becomes "Not reported".
        foreach (var name in new[] { "agentVersion", "osBuild", "source", "agentService", "spooler", "code", "installed", "blocked", "failed", "healthReportSent", "updatedAt" })
            if (status is not null) values[name] = Field(status, name);
        // Configuration is read before the dialog opens, so a failure here surfaces through Work
        // before the user picks a file.
        var configuration = Storage.Configuration();
        using var dialog = new SaveFileDialog { FileName = "AlleRo-agent-diagnostics.json", Filter = "JSON report|*.json", AddExtension = true };
        // Cancelling the dialog writes nothing and leaves the status label unchanged.
        if (dialog.ShowDialog() != DialogResult.OK) return;
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            deviceId = configuration.DeviceId,
            setupVersion = Program.Version,
            health = values
        }, new JsonSerializerOptions { WriteIndented = true }));
        message.Text = "Diagnostic report saved. It contains health fields and device ID, without document data or enrollment credentials.";
    }
    /// <summary>
    /// A null color falls back to the form's ForeColor as it is when the label is created.
    /// </summary>
    Label Label(string text, float size = 9, Color? color = null) => new()
    { Text = text, AutoSize = true, MaximumSize = new Size(630, 0), Font = new Font("Segoe UI", size), ForeColor = color ?? ForeColor, Margin = new Padding(0, 0, 0, 14) };

    /// <summary>
    /// Wires every action button so its click awaits Work, giving all of them the shared busy
    /// guard, progress bar and error-to-message handling.
    /// </summary>
    void Button(Button button, string text, Func<Task> action)
    {
        button.Text = text; button.AutoSize = true; button.Padding = new Padding(12, 5, 12, 5);
        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(207, 218, 205);
        button.Margin = new Padding(0, 0, 9, 8); button.Click += async (_, _) => await Work(action);
    }
}
