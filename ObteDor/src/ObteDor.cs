/*
 * Runs a Windows tray icon that reports whether a background agent is connected, using the health
 * JSON file the agent writes together with the Service Control Manager's view of the native
 * service. A 5-second timer drives RefreshStatus, which merges both sources and updates the menu,
 * tooltip and balloon. While the agent is offline, RefreshStatus calls
 * MaybeRequestAutomaticRecovery, which either stands down for one of several reasons or runs the
 * legacy scheduled task, limited by a sliding window of attempts and a cooldown. The Reconnect and
 * Stop menu actions use an elevated PowerShell script when the service is installed, and schtasks
 * plus an owner-stop marker file when the SCM confirms it is absent. All mutable state is static
 * and shared by the timer and the menu handlers, which all run on the UI thread.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ObteDor {
    /// <summary>
    /// Upper bound on the encoded recovery-status body. If a body would be larger,
    /// WriteRecoveryStatus writes nothing at all rather than a partial file.
    /// </summary>
    const int RecoveryStatusMaxBytes = 2048;
    /// <summary>
    /// Number of automatic task runs allowed inside RecoveryWindow. It also clamps the attempt
    /// count that is written to the status file.
    /// </summary>
    const int RecoveryAttemptLimit = 3;
    const string NativeAgentServiceName = "DradeZa.Agent";
    /// <summary>
    /// These are the standard Win32 values: SC_MANAGER_CONNECT, SERVICE_QUERY_STATUS, info level
    /// SC_STATUS_PROCESS_INFO, SERVICE_STOPPED, SERVICE_RUNNING and ERROR_SERVICE_DOES_NOT_EXIST.
    /// </summary>
    const uint ScManagerConnect = 0x0001;
    const uint ServiceQueryStatus = 0x0004;
    const int ServiceStatusProcessInfo = 0;
    const uint ServiceStopped = 0x00000001;
    const uint ServiceRunning = 0x00000004;
    const int ErrorServiceDoesNotExist = 1060;
    /// <summary>
    /// Absent means the SCM confirmed that no such service exists. Present means the service is
    /// installed but in a pending state, neither running nor stopped. Unknown means the SCM could
    /// not be queried.
    /// </summary>
    enum NativeServiceState {
        Absent,
        Running,
        Stopped,
        Present,
        Unknown
    }
    /// <summary>
    /// Cancelled is returned only when the UAC prompt is declined. Timeouts, non-zero exit codes
    /// and launch failures all collapse into Unknown.
    /// </summary>
    enum NativeActionResult {
        Completed,
        Cancelled,
        Unknown
    }
    /// <summary>
    /// Mirrors SERVICE_STATUS_PROCESS. Field order and the 32-bit widths must match the native
    /// layout, because QueryServiceStatusEx fills the buffer byte for byte and Marshal.SizeOf of
    /// this struct is passed as the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct ServiceStatusProcess {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, IntPtr buffer, int bufferSize, out int bytesNeeded);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool CloseServiceHandle(IntPtr handle);
    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the paths that
    /// combine it. If it were moved below them, Path.Combine would receive null.
    /// </summary>
    static readonly string ProgramDataRoot = ResolveDataRoot();
    static readonly string RuntimeRoot = Path.Combine(ProgramDataRoot, "runtime");
    static readonly string HealthPath = Path.Combine(RuntimeRoot, "agent-health.json");
    static readonly string RecoveryStatusPath = Path.Combine(RuntimeRoot, "recovery-status.json");
    static readonly string OwnerStopPath = Path.Combine(RuntimeRoot, "owner-stop.json");
    static readonly string UpdateStatePath = Path.Combine(ProgramDataRoot, "update-state.json");
    /// <summary>
    /// The executable's folder. Scripts, icons, branding and the expected host executable are all
    /// resolved against it.
    /// </summary>
    static readonly string InstallRoot = AppDomain.CurrentDomain.BaseDirectory;
    static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(5);
    static readonly TimeSpan UnexpectedOfflineDelay = TimeSpan.FromSeconds(20);
    static readonly TimeSpan RecoveryCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Per-user preferences live under local application data, apart from the machine-wide data
    /// root.
    /// </summary>
    static readonly string UserSettingsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeZa");
    static readonly string TraySettingsPath = Path.Combine(UserSettingsRoot, "tray-settings.json");
    static readonly string BrandingPath = Path.Combine(InstallRoot, "DradeZa.brand.json");
    /// <summary>
    /// These three values are defaults that LoadBranding may replace before the menu and icon are
    /// built.
    /// </summary>
    static string productName = "DradeZa";
    static string dashboardUrl = "https://portal.example/account";
    static string trayIconPath = Path.Combine(InstallRoot, "DradeZa.ico");
    static readonly string agentBrowserIconPath = Path.Combine(InstallRoot, "DradeZaAgentBrowser.ico");
    static Bitmap agentBrowserMenuIcon;
    static NotifyIcon icon;
    static ToolStripMenuItem statusItem;
    static ToolStripMenuItem showConsoleItem;
    /// <summary>
    /// Overwritten from the health file on every RefreshStatus. It is empty when the file or the
    /// key is missing.
    /// </summary>
    static string deviceId = "";
    /// <summary>
    /// The previous computed state. RefreshStatus compares against it so a balloon appears only on
    /// a transition.
    /// </summary>
    static bool connected = false;
    static bool showConsoleOnStartup = false;
    /// <summary>
    /// Timestamps of automatic task runs, oldest first. Entries older than RecoveryWindow are
    /// pruned before counting, and Reconnect clears the whole queue.
    /// </summary>
    static readonly Queue<DateTime> automaticRecoveryAttempts = new Queue<DateTime>();
    /// <summary>
    /// Set on the first offline tick and cleared when connected. Reconnect resets it to now, so the
    /// 20 s delay starts over.
    /// </summary>
    static DateTime? unexpectedOfflineSinceUtc;
    /// <summary>
    /// MinValue means the very first automatic attempt is never blocked by the cooldown.
    /// </summary>
    static DateTime lastAutomaticRecoveryUtc = DateTime.MinValue;
    /// <summary>
    /// Replaces the plain "Status: Offline" menu text while offline. Null or blank falls back to
    /// the plain text.
    /// </summary>
    static string automaticRecoveryStatus;

    /// <summary>
    /// Reads the assembly's informational version attribute. It is used only by the About dialog.
    /// </summary>
    static string ProductVersion {
        get {
            var attribute = (AssemblyInformationalVersionAttribute)typeof(ObteDor).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0];
            return attribute.InformationalVersion;
        }
    }

    /// <summary>
    /// Index 0 holds the program path, so scanning starts at 1. The loop stops one short of the end
    /// so a matched flag always has a following value. A trailing "--data-root" with no value falls
    /// back to the common application data folder. Example: "--data-root .\d" yields the full path
    /// of .\d resolved against the current directory.
    /// </summary>
    static string ResolveDataRoot() {
        var args = Environment.GetCommandLineArgs();
        for (int i = 1; i < args.Length - 1; i++) {
            if (string.Equals(args[i], "--data-root", StringComparison.OrdinalIgnoreCase)) {
                return Path.GetFullPath(args[i + 1]);
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DradeZa");
    }

    [STAThread]
    static int Main(string[] args) {
        // The acceptance run returns before any UI or branding is touched, so its exit code
        // depends only on the path fields.
        if (Array.Exists(args, x => string.Equals(x, "--acceptance", StringComparison.OrdinalIgnoreCase))) return Acceptance();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Branding must load before the icon and menu are built, because productName and
        // trayIconPath are read while building them.
        LoadBranding();
        showConsoleOnStartup = LoadShowConsoleOnStartup();
        // The Agent Browser image is optional. Any load failure leaves it null, and the menu item
        // then shows without an image.
        if (File.Exists(agentBrowserIconPath)) {
            try { using (var source = new Icon(agentBrowserIconPath)) agentBrowserMenuIcon = source.ToBitmap(); }
            catch (ArgumentException) { agentBrowserMenuIcon = null; }
            catch (ExternalException) { agentBrowserMenuIcon = null; }
            catch (IOException) { agentBrowserMenuIcon = null; }
            catch (UnauthorizedAccessException) { agentBrowserMenuIcon = null; }
        }

        icon = new NotifyIcon();
        // Falls back to the generic application icon when the tray icon file is missing.
        icon.Icon = File.Exists(trayIconPath) ? new Icon(trayIconPath) : SystemIcons.Application;
        icon.Visible = true;
        icon.Text = productName;

        var menu = new ContextMenuStrip();
        // A disabled item acts as a label. RefreshStatus overwrites its text on every tick.
        statusItem = new ToolStripMenuItem("Status: Checking…") { Enabled = false };
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Console", null, delegate { OpenConsole(); });
        menu.Items.Add("Open Agent Browser", agentBrowserMenuIcon, delegate { OpenAgentBrowser(); });
        // CheckOnClick flips the check mark itself. The handler then persists every toggle
        // immediately.
        showConsoleItem = new ToolStripMenuItem("Show Console on Startup") { Checked = showConsoleOnStartup, CheckOnClick = true };
        showConsoleItem.CheckedChanged += delegate {
            showConsoleOnStartup = showConsoleItem.Checked;
            SaveShowConsoleOnStartup(showConsoleOnStartup);
        };
        menu.Items.Add(showConsoleItem);
        menu.Items.Add("Reconnect", null, delegate { Reconnect(); });
        menu.Items.Add("Open Dashboard", null, delegate { OpenUrl(dashboardUrl); });
        menu.Items.Add("Copy Device ID", null, delegate { CopyDeviceId(); });
        menu.Items.Add("Check for Updates", null, delegate { CheckForUpdates(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("About " + productName, null, delegate { About(); });
        menu.Items.Add("Stop " + productName, null, delegate { StopAgent(); });
        menu.Items.Add("Exit Tray", null, delegate { ExitTray(); });
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += delegate { OpenUrl(dashboardUrl); };

        // This is a WinForms timer, so Tick runs on the UI thread along with the menu handlers
        // that touch the same static fields.
        var timer = new Timer { Interval = 5000 };
        timer.Tick += delegate { RefreshStatus(); };
        timer.Start();
        // Refreshes immediately so the status does not read "Checking…" for the first 5 s.
        RefreshStatus();
        if (showConsoleOnStartup) {
            // One-shot timer: on its first tick it stops and disposes itself, then opens the
            // console about 1.2 s after startup.
            var startupConsoleTimer = new Timer { Interval = 1200 };
            startupConsoleTimer.Tick += delegate {
                startupConsoleTimer.Stop();
                startupConsoleTimer.Dispose();
                OpenConsole();
            };
            startupConsoleTimer.Start();
        }

        // Hides the icon on exit so it does not linger in the notification area.
        Application.ApplicationExit += delegate { if (icon != null) icon.Visible = false; };
        // Runs the message loop with no form. It returns only after Application.Exit, which
        // ExitTray calls.
        Application.Run();
        return 0;
    }

    /// <summary>
    /// Returns a distinct non-zero code for the first derived path that is not rooted, and 0 when
    /// all are rooted.
    /// </summary>
    static int Acceptance() {
        if (!Path.IsPathRooted(ProgramDataRoot)) return 2;
        if (!Path.IsPathRooted(InstallRoot)) return 3;
        if (!Path.IsPathRooted(TraySettingsPath)) return 4;
        if (!Path.IsPathRooted(BrandingPath)) return 5;
        return 0;
    }

    /// <summary>
    /// Sharing ReadWrite and Delete lets the file be read while another process holds it open for
    /// writing or replaces it. Any failure, including a missing file, returns "", which the parsers
    /// below treat as absent keys.
    /// </summary>
    static string ReadSharedText(string path) {
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        } catch { return ""; }
    }

    /// <summary>
    /// Uses a regex match, not a JSON parser. It takes the first "key": "value" pair anywhere in
    /// the text, nested objects included, and the value runs up to the next quote character. It
    /// then unescapes \\, \/ and \". A missing key returns "". Example: {"device_id":"a\/b"} yields
    /// a/b.
    /// </summary>
    static string JsonString(string text, string key) {
        var match = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.CultureInvariant);
        if (!match.Success) return "";
        return match.Groups[1].Value.Replace("\\\\", "\\").Replace("\\/", "/").Replace("\\\"", "\"");
    }

    /// <summary>
    /// Each branding field is validated on its own. A missing or rejected field keeps its default
    /// while the others may still apply.
    /// </summary>
    static void LoadBranding() {
        var raw = ReadSharedText(BrandingPath);
        if (string.IsNullOrWhiteSpace(raw)) return;
        var name = JsonString(raw, "product_name").Trim();
        // The trimmed name must start with a letter or digit and be 1 to 48 characters long, using
        // letters, digits, spaces and . _ + -. Example: "Field Agent 2" passes, while a
        // 49-character name or one starting with "-" is rejected.
        if (Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9 ._+-]{0,47}$", RegexOptions.CultureInvariant)) productName = name;
        var url = JsonString(raw, "dashboard_url").Trim();
        Uri parsed;
        // Only absolute https URLs are accepted, stored in their normalized AbsoluteUri form.
        if (Uri.TryCreate(url, UriKind.Absolute, out parsed) && string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) dashboardUrl = parsed.AbsoluteUri;
        var iconPath = JsonString(raw, "icon_path").Trim();
        // The icon must be a rooted path to an existing .ico file. Relative paths are rejected.
        if (Path.IsPathRooted(iconPath) && string.Equals(Path.GetExtension(iconPath), ".ico", StringComparison.OrdinalIgnoreCase) && File.Exists(iconPath)) trayIconPath = iconPath;
    }

    /// <summary>
    /// Matches an unquoted true or false, ignoring case. A missing key, a quoted "true" or any
    /// other value yields false.
    /// </summary>
    static bool JsonBool(string text, string key) {
        var match = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success && string.Equals(match.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unreadable settings file yields false.
    /// </summary>
    static bool LoadShowConsoleOnStartup() {
        var raw = ReadSharedText(TraySettingsPath);
        return JsonBool(raw, "show_console_on_startup");
    }

    /// <summary>
    /// Rewrites the whole settings file as UTF-8 without a BOM. On failure a warning is shown, but
    /// the in-memory flag and the check mark keep the new value.
    /// </summary>
    static void SaveShowConsoleOnStartup(bool enabled) {
        try {
            Directory.CreateDirectory(UserSettingsRoot);
            var body = "{\"schema\":1,\"show_console_on_startup\":" + (enabled ? "true" : "false") + "}";
            File.WriteAllText(TraySettingsPath, body, new System.Text.UTF8Encoding(false));
        } catch (Exception error) {
            MessageBox.Show(
                productName + " could not save the tray preference.\r\n\r\n" + error.Message,
                productName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The state counts as connected only if health says connected, its "at" timestamp parses and
    /// is at most 45 s old, and the service is Absent or Running. Example: "connected": true with
    /// an "at" 60 s old shows Offline.
    /// </summary>
    static void RefreshStatus() {
        string raw = ReadSharedText(HealthPath);
        var nativeState = GetNativeServiceState();
        string at = JsonString(raw, "at");
        deviceId = JsonString(raw, "device_id");
        bool value = JsonBool(raw, "connected");
        DateTime time;
        // RoundtripKind keeps a Z or offset, and ToUniversalTime normalizes before subtracting. A
        // missing "at" fails TryParse and forces offline. A future timestamp gives a negative age
        // and counts as fresh.
        if (!DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out time) || DateTime.UtcNow - time.ToUniversalTime() > TimeSpan.FromSeconds(45)) value = false;
        if (!CanUseConnectedHealth(nativeState)) value = false;
        // Computed before the assignment so the balloon fires once per transition.
        bool changed = connected != value;
        connected = value;
        string version = JsonString(raw, "version");
        if (connected) {
            // Coming online clears the outage start and the recovery text, so the next outage
            // waits the full delay again.
            unexpectedOfflineSinceUtc = null;
            automaticRecoveryStatus = null;
        } else {
            // Set only on the first offline tick, so the delay is measured from the start of the
            // outage.
            if (!unexpectedOfflineSinceUtc.HasValue)
                unexpectedOfflineSinceUtc = DateTime.UtcNow;
            MaybeRequestAutomaticRecovery(raw, nativeState);
        }
        statusItem.Text = connected ? "Status: Connected"
            : (string.IsNullOrWhiteSpace(automaticRecoveryStatus) ? "Status: Offline" : automaticRecoveryStatus);
        icon.Text = connected ? productName + " — Connected" : productName + " — Offline";
        if (changed && icon.Visible) icon.BalloonTipTitle = productName;
        if (changed && icon.Visible) icon.BalloonTipText = connected ? "This computer is connected." : "This computer is offline.";
        if (changed && icon.Visible) icon.ShowBalloonTip(2500);
        // The tooltip keeps the last non-empty version. It is not cleared when the health file
        // lacks a version.
        if (!string.IsNullOrWhiteSpace(version)) statusItem.ToolTipText = "Agent " + version;
    }

    /// <summary>
    /// Launches PowerShell by its System32 path, with the profile skipped and execution policy
    /// bypassed for this process only, to run the console script from the install folder in a
    /// visible window.
    /// </summary>
    static void OpenConsole() {
        string path = Path.Combine(InstallRoot, "Open-DradeZaConsole.ps1");
        if (!File.Exists(path)) {
            MessageBox.Show("Console script is missing.", productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + path + "\"") {
            UseShellExecute = true,
            WorkingDirectory = InstallRoot
        };
        Process.Start(startInfo);
    }

    /// <summary>
    /// Same launch as OpenConsole, but with a hidden PowerShell window.
    /// </summary>
    static void OpenAgentBrowser() {
        string path = Path.Combine(InstallRoot, "Open-DradeZaAgentBrowser.ps1");
        if (!File.Exists(path)) {
            MessageBox.Show("Agent Browser launcher is missing.", productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoLogo -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + path + "\"") {
            UseShellExecute = true,
            WorkingDirectory = InstallRoot
        };
        Process.Start(startInfo);
    }

    /// <summary>
    /// Runs schtasks with no window and returns its exit code. It returns -1 if no process starts
    /// or it has not exited within 8 s; the process is then left running. Callers treat 0 as
    /// accepted.
    /// </summary>
    static int RunTaskCommand(string args) {
        var startInfo = new ProcessStartInfo("schtasks.exe", args) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        using (var process = Process.Start(startInfo)) {
            if (process == null) return -1;
            if (!process.WaitForExit(8000)) return -1;
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Opens the SCM with connect rights and the service with query-status rights only. It reads
    /// SERVICE_STATUS_PROCESS into an unmanaged buffer sized to the struct. Running and Stopped map
    /// directly, and every pending state maps to Present.
    /// </summary>
    static NativeServiceState GetNativeServiceState() {
        IntPtr manager = IntPtr.Zero, service = IntPtr.Zero, buffer = IntPtr.Zero;
        try {
            manager = OpenSCManager(null, null, ScManagerConnect);
            if (manager == IntPtr.Zero) return NativeServiceState.Unknown;
            service = OpenService(manager, NativeAgentServiceName, ServiceQueryStatus);
            if (service == IntPtr.Zero)
                return Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist
                    ? NativeServiceState.Absent : NativeServiceState.Unknown;
            int needed;
            int length = Marshal.SizeOf(typeof(ServiceStatusProcess));
            buffer = Marshal.AllocHGlobal(length);
            if (!QueryServiceStatusEx(service, ServiceStatusProcessInfo, buffer, length, out needed))
                return NativeServiceState.Unknown;
            var status = (ServiceStatusProcess)Marshal.PtrToStructure(buffer, typeof(ServiceStatusProcess));
            if (status.CurrentState == ServiceRunning) return NativeServiceState.Running;
            if (status.CurrentState == ServiceStopped) return NativeServiceState.Stopped;
            return NativeServiceState.Present;
        }
        catch { }
        finally {
            // Releases the buffer, then the service handle, then the manager handle, on every
            // return path.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (manager != IntPtr.Zero) CloseServiceHandle(manager);
        }
        return NativeServiceState.Unknown;
    }

    /// <summary>
    /// Absent and Unknown both return false, so callers must test for Unknown separately before
    /// treating the service as missing.
    /// </summary>
    static bool IsNativeServicePresent(NativeServiceState state) {
        return state == NativeServiceState.Running || state == NativeServiceState.Stopped ||
            state == NativeServiceState.Present;
    }

    /// <summary>
    /// Only a confirmed Absent allows the legacy task. Unknown never does.
    /// </summary>
    static bool ShouldUseLegacyTask(NativeServiceState state) {
        return state == NativeServiceState.Absent;
    }

    /// <summary>
    /// Absent counts because the legacy task then reports health directly.
    /// </summary>
    static bool CanUseConnectedHealth(NativeServiceState state) {
        // Health is trustworthy only in unmanaged compatibility mode or when
        // the native service is running. Any other state suppresses the
        // connected indication.
        return state == NativeServiceState.Absent || state == NativeServiceState.Running;
    }

    /// <summary>
    /// Restart runs the marker-path validation first, stops the service if needed, starts it, waits
    /// up to 15 s for each state, and clears the owner-stop marker last. With ErrorActionPreference
    /// Stop, a failure before the last step leaves the marker in place. Stop writes the marker
    /// before stopping, so the intent is recorded even if the stop fails. Any other action returns
    /// null.
    /// </summary>
    static string NativeServiceCommand(string action) {
        if (string.Equals(action, "restart", StringComparison.OrdinalIgnoreCase))
            return "$ErrorActionPreference='Stop';" +
                NativeOwnerIntentCommand("check", OwnerStopPath) +
                "$s=Get-Service -Name 'DradeZa.Agent';" +
                "if($s.Status -ne 'Stopped'){Stop-Service -Name 'DradeZa.Agent' -ErrorAction Stop;" +
                "$s.WaitForStatus('Stopped',[TimeSpan]::FromSeconds(15))};" +
                "Start-Service -Name 'DradeZa.Agent' -ErrorAction Stop;" +
                "$s.WaitForStatus('Running',[TimeSpan]::FromSeconds(15));" +
                NativeOwnerIntentCommand("restart", OwnerStopPath);
        if (string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
            return "$ErrorActionPreference='Stop';$s=Get-Service -Name 'DradeZa.Agent';" +
                NativeOwnerIntentCommand("stop", OwnerStopPath) +
                "if($s.Status -ne 'Stopped'){Stop-Service -Name 'DradeZa.Agent' -ErrorAction Stop;" +
                "$s.WaitForStatus('Stopped',[TimeSpan]::FromSeconds(15))}";
        return null;
    }

    /// <summary>
    /// Builds PowerShell fragments around the owner-stop marker. The validation refuses a reparse
    /// point on the marker, its directory or that directory's parent. It also requires the
    /// directory to exist and the marker not to be a directory. "check" returns only this
    /// validation, "stop" adds a write of the explicit_stop record, and "restart" adds a delete and
    /// checks that the file is gone.
    /// </summary>
    static string NativeOwnerIntentCommand(string action, string ownerStopPath) {
        if (action != "stop" && action != "restart" && action != "check") return null;
        // Single quotes are doubled for a PowerShell single-quoted literal; for example, O'x
        // becomes O''x.
        string safePath = ownerStopPath.Replace("'", "''");
        string validation = "$marker='" + safePath + "';" +
            "$dir=[IO.Path]::GetDirectoryName($marker);" +
            "foreach($p in @([IO.Path]::GetDirectoryName($dir),$dir,$marker)){" +
            "if(Test-Path -LiteralPath $p){$i=Get-Item -LiteralPath $p -Force -ErrorAction Stop;" +
            "if(($i.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0){throw 'Linked owner intent path refused'}}};" +
            "if(!(Test-Path -LiteralPath $dir -PathType Container) -or (Test-Path -LiteralPath $marker -PathType Container)){throw 'Invalid owner intent path'};";
        if (action == "check") return validation;
        if (action == "stop")
            return validation + "$intent='{\"schema\":1,\"intent\":\"explicit_stop\",\"at\":\"'+[DateTime]::UtcNow.ToString('o')+'\"}';" +
                "[IO.File]::WriteAllText($marker,$intent,[Text.UTF8Encoding]::new($false));";
        return validation + "if([IO.File]::Exists($marker)){[IO.File]::Delete($marker)};if([IO.File]::Exists($marker)){throw 'Owner intent was not cleared'};";
    }

    /// <summary>
    /// Base64 of UTF-16LE text is the form -EncodedCommand expects. The runas verb requires
    /// UseShellExecute, which is why output is not captured and only the exit code is used. The 45
    /// s wait covers both 15 s service waits in the restart script with margin.
    /// </summary>
    static NativeActionResult RequestNativeServiceAction(string action) {
        string command = NativeServiceCommand(action);
        if (string.IsNullOrWhiteSpace(command)) return NativeActionResult.Unknown;
        try {
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
            var startInfo = new ProcessStartInfo(powershell, "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded) {
                UseShellExecute = true,
                // UAC, if required, gives the user a real elevation boundary.
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = InstallRoot
            };
            using (var process = Process.Start(startInfo)) {
                if (process == null) return NativeActionResult.Unknown;
                // Cancellation is valid. Never start the legacy task after a
                // timeout because the elevated SCM request may still complete.
                if (!process.WaitForExit(45000)) return NativeActionResult.Unknown;
                return process.ExitCode == 0 ? NativeActionResult.Completed : NativeActionResult.Unknown;
            }
        }
        catch (System.ComponentModel.Win32Exception error) {
            // User cancellation is expected and must stand down without being
            // reported as a service failure.
            return error.NativeErrorCode == 1223 ? NativeActionResult.Cancelled : NativeActionResult.Unknown;
        }
        catch { return NativeActionResult.Unknown; }
    }

    /// <summary>
    /// Compares the full main-module path of every process with the host's name against the
    /// expected install path. A process whose module cannot be read is skipped, each process object
    /// is disposed, and any outer failure returns false.
    /// </summary>
    static bool IsAgentTaskRunning() {
        try {
            string expected = Path.GetFullPath(Path.Combine(InstallRoot, "DradeZaAgentHost.exe"));
            foreach (var process in Process.GetProcessesByName("DradeZaAgentHost")) {
                try {
                    string path = process.MainModule == null ? "" : process.MainModule.FileName;
                    // Only a DradeZaAgentHost.exe from this install folder counts, so a
                    // same-named process elsewhere does not suppress recovery.
                    if (!string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                        return true;
                } catch { }
                finally { process.Dispose(); }
            }
        } catch { }
        return false;
    }

    /// <summary>
    /// True if update-state.json contains a "pending" key whose value is an object, or if any
    /// process with one of the listed names exists. Any msiexec process counts, whatever it is
    /// installing. Process handles are disposed on both branches.
    /// </summary>
    static bool IsMaintenanceActive() {
        string raw = ReadSharedText(UpdateStatePath);
        if (Regex.IsMatch(raw, "\"pending\"\\s*:\\s*\\{", RegexOptions.CultureInvariant))
            return true;
        foreach (var name in new[] { "DradeZaUpdater", "DradeZaSetup", "msiexec" }) {
            try {
                var processes = Process.GetProcessesByName(name);
                if (processes.Length > 0) {
                    foreach (var process in processes) process.Dispose();
                    return true;
                }
                foreach (var process in processes) process.Dispose();
            } catch { }
        }
        return false;
    }

    /// <summary>
    /// Only "quarantined" or "revoked", in any case, restrict actions. An empty or missing state
    /// does not.
    /// </summary>
    static bool IsSecurityRestricted(string health) {
        string state = JsonString(health, "device_security_state");
        return string.Equals(state, "quarantined", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used only for the legacy task path. Exceptions propagate so StopAgent can abort before
    /// ending the task.
    /// </summary>
    static void WriteOwnerStopIntent() {
        Directory.CreateDirectory(RuntimeRoot);
        string body = "{\"schema\":1,\"intent\":\"explicit_stop\",\"at\":\"" +
            DateTime.UtcNow.ToString("o") + "\"}";
        File.WriteAllText(OwnerStopPath, body, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Failures are swallowed, so Reconnect still proceeds. A marker that remains will make later
    /// automatic recovery stand down as "Stopped by owner".
    /// </summary>
    static void ClearOwnerStopIntent() {
        try { if (File.Exists(OwnerStopPath)) File.Delete(OwnerStopPath); }
        catch { }
    }

    /// <summary>
    /// Attempts are clamped to 0..3, and action and result are cut to 48 characters. Callers pass
    /// fixed identifiers containing no quotes. The body goes to a temporary file first and is then
    /// swapped in with File.Replace or File.Move, so readers see either the old or the new complete
    /// file. Errors are swallowed, and finally removes any leftover temporary file.
    /// </summary>
    static void WriteRecoveryStatus(string action, string result, int attemptCount, bool standDown, bool exhausted) {
        string temporaryPath = null;
        try {
            Directory.CreateDirectory(RuntimeRoot);
            int boundedAttempts = Math.Max(0, Math.Min(RecoveryAttemptLimit, attemptCount));
            string safeAction = string.IsNullOrWhiteSpace(action) ? "unknown" : action.Substring(0, Math.Min(48, action.Length));
            string safeResult = string.IsNullOrWhiteSpace(result) ? "unknown" : result.Substring(0, Math.Min(48, result.Length));
            string body = "{\"schema\":1"
                + ",\"last_automatic_recovery_action\":\"" + safeAction + "\""
                + ",\"last_automatic_recovery_result\":\"" + safeResult + "\""
                + ",\"last_automatic_recovery_at\":\"" + DateTime.UtcNow.ToString("o") + "\""
                + ",\"automatic_recovery_attempt_count\":" + boundedAttempts
                + ",\"automatic_recovery_stand_down\":" + (standDown ? "true" : "false")
                + ",\"automatic_recovery_exhausted\":" + (exhausted ? "true" : "false")
                + "}";
            byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(body);
            if (bytes.Length > RecoveryStatusMaxBytes) return;
            // The process id in the name keeps writers in different processes off the same
            // temporary file.
            temporaryPath = RecoveryStatusPath + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllBytes(temporaryPath, bytes);
            if (File.Exists(RecoveryStatusPath))
                File.Replace(temporaryPath, RecoveryStatusPath, null);
            else
                File.Move(temporaryPath, RecoveryStatusPath);
            // Null marks success, so finally finds nothing to delete.
            temporaryPath = null;
        }
        catch {
            // Recovery continues even if status is temporarily unwritable.
        } finally {
            try { if (!string.IsNullOrWhiteSpace(temporaryPath) && File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }
    }

    /// <summary>
    /// The checks run in a fixed order: owner stop, security, maintenance, installed service,
    /// unknown service state, host already running, then timing. Each stand-down sets the menu text
    /// and writes a status record on every tick. Only the final branch runs the task. Example with
    /// ticks every 5 s and an outage starting at t=0: runs at about 20 s, 50 s and 80 s. After that
    /// it is exhausted until the 20 s entry is more than 5 minutes old, or until Reconnect clears
    /// the queue.
    /// </summary>
    static void MaybeRequestAutomaticRecovery(string health, NativeServiceState nativeState) {
        if (File.Exists(OwnerStopPath)) {
            automaticRecoveryStatus = "Status: Stopped by owner";
            WriteRecoveryStatus("automatic_recovery", "stand_down_owner", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        if (IsSecurityRestricted(health)) {
            automaticRecoveryStatus = "Status: Security restricted";
            WriteRecoveryStatus("automatic_recovery", "stand_down_security", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        if (IsMaintenanceActive()) {
            automaticRecoveryStatus = "Status: Update or installer active";
            WriteRecoveryStatus("automatic_recovery", "stand_down_maintenance", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        // In service mode, SCM convergence is the only recovery owner.
        if (IsNativeServicePresent(nativeState)) {
            automaticRecoveryStatus = nativeState == NativeServiceState.Stopped
                ? "Status: Stopped — choose Reconnect"
                : (nativeState == NativeServiceState.Running
                    ? "Status: Offline — waiting for connection"
                    : "Status: Starting or stopping");
            WriteRecoveryStatus("automatic_recovery", "stand_down_native_service", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        // Never combine stale Absent health with an unavailable SCM view and
        // resume the legacy task as if the service were unnecessary.
        if (nativeState == NativeServiceState.Unknown) {
            automaticRecoveryStatus = "Status: Offline — service state unavailable";
            WriteRecoveryStatus("automatic_recovery", "stand_down_native_service_unknown", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        // A host from this install folder counts as running even while health is offline, so no
        // task is run. Clearing the text shows plain Offline.
        if (IsAgentTaskRunning()) {
            automaticRecoveryStatus = null;
            WriteRecoveryStatus("automatic_recovery", "agent_already_running", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        DateTime now = DateTime.UtcNow;
        // Nothing runs until the outage has lasted 20 s without interruption.
        if (!unexpectedOfflineSinceUtc.HasValue || now - unexpectedOfflineSinceUtc.Value < UnexpectedOfflineDelay)
            return;
        // Drops attempts older than 5 minutes from the front, so the limit counts only recent
        // runs.
        while (automaticRecoveryAttempts.Count > 0 && now - automaticRecoveryAttempts.Peek() > RecoveryWindow)
            automaticRecoveryAttempts.Dequeue();
        // Three attempts inside the window exhausts automatic recovery until a manual Reconnect
        // clears the queue.
        if (automaticRecoveryAttempts.Count >= RecoveryAttemptLimit) {
            automaticRecoveryStatus = "Status: Offline — manual Reconnect required";
            WriteRecoveryStatus("automatic_recovery", "exhausted", automaticRecoveryAttempts.Count, true, true);
            return;
        }
        // The cooldown is measured from the last run, independently of the window.
        if (now - lastAutomaticRecoveryUtc < RecoveryCooldown) {
            automaticRecoveryStatus = "Status: Automatic recovery pending";
            WriteRecoveryStatus("automatic_recovery", "stand_down_cooldown", automaticRecoveryAttempts.Count, true, false);
            return;
        }
        // Recorded before running, so a failed schtasks call still uses up an attempt.
        automaticRecoveryAttempts.Enqueue(now);
        lastAutomaticRecoveryUtc = now;
        // An exit code of 0 only means schtasks accepted the run request, not that the agent
        // connected.
        int result = RunTaskCommand("/Run /TN DradeZaAgent");
        automaticRecoveryStatus = result == 0
            ? "Status: Automatic recovery requested (" + automaticRecoveryAttempts.Count + "/" + RecoveryAttemptLimit + ")"
            : "Status: Automatic recovery request failed (" + automaticRecoveryAttempts.Count + "/" + RecoveryAttemptLimit + ")";
        WriteRecoveryStatus("automatic_recovery", result == 0 ? "requested" : "request_failed", automaticRecoveryAttempts.Count, false, false);
    }

    /// <summary>
    /// Security and maintenance block Reconnect. An installed service is restarted through the
    /// elevated script, a confirmed Absent service is restarted through the task, and an Unknown
    /// state is refused. Any exception is reported in an error dialog.
    /// </summary>
    static void Reconnect() {
        try {
            string health = ReadSharedText(HealthPath);
            if (IsSecurityRestricted(health)) {
                MessageBox.Show("Reconnect is unavailable while device security is restricted.", productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (IsMaintenanceActive()) {
                MessageBox.Show("Reconnect is unavailable while an update or installer is active.", productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var nativeState = GetNativeServiceState();
            if (IsNativeServicePresent(nativeState)) {
                switch (RequestNativeServiceAction("restart")) {
                case NativeActionResult.Cancelled:
                    MessageBox.Show("Reconnect was cancelled at the Windows approval prompt; the prior owner-stop intent is unchanged.",
                        productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                case NativeActionResult.Completed:
                    // The SCM is queried again, because exit code 0 alone is not taken as proof
                    // that the service is running.
                    if (GetNativeServiceState() != NativeServiceState.Running) {
                        MessageBox.Show("Reconnect completed, but the native service did not report Running. Inspect status before another action.",
                            productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        RefreshStatus();
                        return;
                    }
                    break;
                default:
                    MessageBox.Show("Reconnect outcome is unknown. Inspect service and tray status before another action.",
                        productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            } else if (nativeState == NativeServiceState.Absent) {
                // The marker is cleared first so a later automatic recovery does not stand down as
                // "Stopped by owner". The end and run exit codes are ignored, and the 500 ms pause
                // separates the end from the run.
                ClearOwnerStopIntent();
                RunTaskCommand("/End /TN DradeZaAgent");
                System.Threading.Thread.Sleep(500);
                RunTaskCommand("/Run /TN DradeZaAgent");
            } else {
                MessageBox.Show("Reconnect was not requested because the native service state could not be verified.", productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reached only on the success paths. The offline clock restarts now, so automatic
            // recovery waits another 20 s before any task run.
            automaticRecoveryAttempts.Clear();
            automaticRecoveryStatus = null;
            unexpectedOfflineSinceUtc = DateTime.UtcNow;
            RefreshStatus();
        } catch (Exception error) { MessageBox.Show("Reconnect could not be requested.\r\n\r\n" + error.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Shows the notice and opens the dashboard. It performs no update action itself.
    /// </summary>
    static void CheckForUpdates() {
        MessageBox.Show(
            productName + " updates are approved from your dashboard.\r\n\r\n" +
            "The privileged updater is intentionally not controllable by the limited tray process.",
            productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        OpenUrl(dashboardUrl);
    }

    /// <summary>
    /// Refreshes first so the copied ID comes from the current health file.
    /// </summary>
    static void CopyDeviceId() {
        RefreshStatus();
        if (string.IsNullOrWhiteSpace(deviceId)) {
            MessageBox.Show("No enrolled device ID is available yet.", productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Clipboard.SetText(deviceId);
    }

    /// <summary>
    /// Button2 makes No the default. Maintenance, security and an Unknown service state each block
    /// the stop. For an installed service, the elevated script records the marker before stopping.
    /// </summary>
    static void StopAgent() {
        var answer = MessageBox.Show(
            "Stop " + productName + " on this computer?\r\n\r\n" +
            "This disconnects the background agent until you choose Reconnect or restart Windows.",
            productName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        if (IsMaintenanceActive()) {
            MessageBox.Show("Stop is unavailable while an update or installer is active.", productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (IsSecurityRestricted(ReadSharedText(HealthPath))) {
            MessageBox.Show("Stop is unavailable while device security is restricted.", productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var nativeState = GetNativeServiceState();
        if (nativeState == NativeServiceState.Unknown) {
            MessageBox.Show("Stop was not requested because the native service state could not be verified.", productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (IsNativeServicePresent(nativeState)) {
            switch (RequestNativeServiceAction("stop")) {
            case NativeActionResult.Cancelled:
                MessageBox.Show("Stop was cancelled at the Windows approval prompt; the prior owner-stop intent is unchanged.",
                    productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            case NativeActionResult.Completed:
                break;
            default:
                MessageBox.Show("Stop outcome is unknown. Inspect service and tray status before another action.",
                    productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Uses the state read before the action, then queries the SCM again to confirm Stopped.
        if (IsNativeServicePresent(nativeState) &&
            GetNativeServiceState() != NativeServiceState.Stopped) {
            MessageBox.Show("Stop completed, but the native service did not report Stopped; the owner-stop intent remains recorded.",
                productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshStatus();
            return;
        }
        // Only a confirmed Absent state reaches this block. The marker must be written before the
        // task is ended, and if writing fails the agent is left running.
        if (ShouldUseLegacyTask(nativeState)) {
            try { WriteOwnerStopIntent(); }
            catch (Exception error) {
                MessageBox.Show("Stop intent could not be recorded; the agent was not stopped.\r\n\r\n" + error.Message,
                    productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Service mode already requested an SCM stop above. The task
            // command is used only for a confirmed unmanaged endpoint.
            RunTaskCommand("/End /TN DradeZaAgent");
        }
        RefreshStatus();
    }

    /// <summary>
    /// When the name is still the default (ignoring case), the title shows the name and version. A
    /// rebranded name shows the engine version on a second line instead.
    /// </summary>
    static void About() {
        string title = string.Equals(productName, "DradeZa", StringComparison.OrdinalIgnoreCase)
            ? productName + " " + ProductVersion
            : productName + " endpoint\r\nEngine " + ProductVersion;
        MessageBox.Show(
            title + "\r\n\r\n" +
            productName + " runs silently in the background by default.\r\n" +
            "The diagnostic console can be opened from the tray at any time.\r\n" +
            "Closing the tray or console does not disconnect " + productName + ".",
            "About " + productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Shell execution opens the URL with the default handler. The tray's double-click uses this
    /// too.
    /// </summary>
    static void OpenUrl(string url) {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Hides the icon and disposes the menu bitmap. Application.Exit then ends the message loop,
    /// and Main returns 0.
    /// </summary>
    static void ExitTray() {
        icon.Visible = false;
        if (agentBrowserMenuIcon != null) agentBrowserMenuIcon.Dispose();
        Application.Exit();
    }
}
