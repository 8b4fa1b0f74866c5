/*
 * Runs the built tray program under Mono on a real X display, with TrayHostFixture docking its
 * icon. Each test builds a Tray that copies the program and launcher scripts into a temporary
 * folder and writes a health file and an optional service state. It then starts the tray with
 * PATH, HOME and the library path pointing at the stubs folder. Tests click fixed screen positions
 * in the tray menu with xdotool and answer message boxes by window title. They then poll the
 * recovery status, the service state and the log the stubs append to until the expected contents
 * appear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tray's menu is driven on the test display, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Docks the tray's icon: one trayer at the top left of the test display.
public sealed class TrayHostFixture : IDisposable {
    /// <summary>
    /// A 100 by 24 pixel panel at the top left, so the icon sits under the point (12,12) that Click
    /// uses.
    /// </summary>
    readonly Process trayer = Process.Start("trayer", "--edge top --align left --widthtype pixel --width 100 --heighttype pixel --height 24");
    public void Dispose() { trayer.Kill(); }
}

// The built tray in a temporary install folder with a temporary data root, HOME and stand-ins,
// started the way stubs/start-tray.sh starts it.
sealed class Tray : IDisposable {
    /// <summary>
    /// A new GUID per instance keeps Tray instances from sharing files.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N"));
    public string Data { get { return Path.Combine(Dir, "data"); } }
    public string StateFile { get { return Path.Combine(Dir, "service-state"); } }
    public string Log { get { return Path.Combine(Dir, "stand-ins.log"); } }
    public string OwnerStop { get { return Path.Combine(Data, "runtime", "owner-stop.json"); } }
    Process process;

    public Tray(string serviceState, bool freshHealth = true) {
        Directory.CreateDirectory(Path.Combine(Data, "runtime"));
        Directory.CreateDirectory(Path.Combine(Dir, "install"));
        foreach (var name in new[] { "Open-DradeZaConsole.ps1", "Open-DradeZaAgentBrowser.ps1" }) File.Copy(TestPaths.Stub(name), Path.Combine(Dir, "install", name));
        File.Copy(Path.Combine(TestPaths.Bin, "ObteDor.exe"), Path.Combine(Dir, "install", "ObteDor.exe"));
        if (serviceState != null) File.WriteAllText(StateFile, serviceState);
        File.WriteAllText(Log, "");
        // A round-trip ISO 8601 time; five minutes old makes the health stale for the recovery
        // tests.
        string at = (freshHealth ? DateTime.UtcNow : DateTime.UtcNow.AddMinutes(-5)).ToString("o");
        Write("runtime/agent-health.json", "{\"at\":\"" + at + "\",\"connected\":true,\"device_id\":\"dev-1\",\"version\":\"2.4.1\"}");
    }

    public void Write(string name, string body) { File.WriteAllText(Path.Combine(Data, name), body); }

    /// <summary>
    /// A missing file or folder reads as the empty string, since both of those exceptions derive
    /// from IOException.
    /// </summary>
    public static string Read(string path) { try { return File.ReadAllText(path); } catch (IOException) { return ""; } }

    public string RecoveryResult() {
        // Gives an empty string when the file, the key or a lowercase-and-underscore value is
        // missing.
        return Regex.Match(Read(Path.Combine(Data, "runtime", "recovery-status.json")), "\"last_automatic_recovery_result\":\"([a-z_]*)\"").Groups[1].Value;
    }

    public void Start(bool serviceManager = true) {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "install", "ObteDor.exe") + "\" --data-root \"" + Data + "\"") {
            UseShellExecute = false, WorkingDirectory = TestPaths.Stub("")
        };
        var env = start.EnvironmentVariables;
        // The PowerShell stand-in is a dotnet tool restored under the real HOME.
        env["NUGET_PACKAGES"] = env["NUGET_PACKAGES"] ?? Path.Combine(env["HOME"], ".nuget", "packages");
        env["DOTNET_CLI_HOME"] = env["DOTNET_CLI_HOME"] ?? env["HOME"];
        // HOME is replaced only after the two lines above captured the real one, so the tray's
        // per-user files land under Dir, where the settings test reads .local/share.
        env["HOME"] = Dir;
        // The stubs folder comes first on PATH, so commands of the same name there shadow the
        // system ones.
        env["PATH"] = TestPaths.Stub("") + ":" + env["PATH"];
        // Without the stubs library path, the tray finds no service manager, which the
        // unknown-native-service case expects.
        env["LD_LIBRARY_PATH"] = serviceManager ? TestPaths.Stub("") : "";
        // Makes Mono map Windows-style separators and letter case onto the file system.
        env["MONO_IOMAP"] = "all";
        env["DRADEZA_SERVICE_STATE"] = StateFile;
        env["DRADEZA_STUB_LOG"] = Log;
        process = Process.Start(start);
        // A fixed 5 s pause for the tray to start before any test clicks.
        Thread.Sleep(5000);
    }

    /// <summary>
    /// Restart always starts with the service manager available.
    /// </summary>
    public void Restart() { process.Kill(); process.WaitForExit(); Start(); }

    public bool Exited { get { return process.HasExited; } }

    public static string Output(string file, string args) {
        using (var run = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return output.Trim();
        }
    }

    static string Xdotool(string args) { return Output("xdotool", args); }

    /// <summary>
    /// The order must match the tray menu, because the index becomes the row.
    /// </summary>
    static readonly string[] MenuItems = { "Open Console", "Open Agent Browser", "Show Console on Startup", "Reconnect", "Open Dashboard", "Copy Device ID", "Check for Updates", "About", "Stop", "Exit Tray" };

    // Right-clicks the docked icon and clicks a menu item at its place below the menu's top: rows
    // of 22 pixels after the status line, and a separator before About.
    public void Click(string item) {
        int row = Array.IndexOf(MenuItems, item);
        // Right-clicks, with button 3, at the centre of the docked icon.
        Xdotool("mousemove 12 12 click 3");
        Thread.Sleep(1500);
        // Stop has index 8, so y = 53 + 22 × 8 + 7 = 236; About (index 7) and the items below it
        // get 7 extra pixels for the separator.
        Xdotool("mousemove 112 " + (53 + 22 * row + (row >= 7 ? 7 : 0)) + " click 1");
    }

    // Answers the message box with the given title with a key.
    public void Answer(string key, string title = "DradeZa") {
        // Waits up to 10 s for a visible window whose name matches the title exactly; the anchors
        // rule out partial matches.
        Assert.True(Eventually(() => Xdotool("search --onlyvisible --name \"^" + title + "$\"").Length > 0, 10));
        // Focuses the first match, so the key goes to that window.
        Xdotool("windowfocus " + Xdotool("search --onlyvisible --name \"^" + title + "$\"").Split('\n')[0]);
        Xdotool("key " + key);
    }

    public static bool Eventually(Func<bool> condition, int seconds) {
        // Checks every 250 ms until time runs out, then once more, so a condition met at the
        // deadline still counts.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(250)) if (condition()) return true;
        return condition();
    }

    public void Dispose() {
        // The process is killed and awaited before the folder is deleted, because the tray runs
        // from it.
        if (process != null && !process.HasExited) { process.Kill(); process.WaitForExit(); }
        Directory.Delete(Dir, true);
    }
}

public class TrayTests : IClassFixture<TrayHostFixture> {
    [Fact]
    public void AcceptanceChecksRootedPathsBeforeAnyUi() {
        using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(TestPaths.Bin, "ObteDor.exe") + "\" --acceptance --data-root relative") { UseShellExecute = false })) {
            Assert.True(run.WaitForExit(30000));
            Assert.Equal(0, run.ExitCode);
        }
    }

    [Theory]
    [InlineData("running")]
    [InlineData(null)]
    public void FreshHealthWithRunningOrAbsentServiceNeedsNoRecovery(string serviceState) {
        using (var tray = new Tray(serviceState)) {
            tray.Start();
            // These 3 s add to the 5 s of Start, so the tray has time to act if it were going to.
            Thread.Sleep(3000);
            Assert.False(File.Exists(Path.Combine(tray.Data, "runtime", "recovery-status.json")));
            // An empty log means no stub command ran.
            Assert.Equal("", Tray.Read(tray.Log));
        }
    }

    [Fact]
    public void StaleHealthWithoutServiceRequestsRecoveryAfterGraceThenCoolsDown() {
        using (var tray = new Tray(null, false)) {
            var clock = Stopwatch.StartNew();
            tray.Start();
            Assert.True(Tray.Eventually(() => tray.RecoveryResult() == "requested", 40));
            // The request comes only after a grace period of at least 20 s from start.
            Assert.True(clock.Elapsed.TotalSeconds >= 20);
            // Exactly one task-run command was logged.
            Assert.Equal("schtasks /Run /TN DradeZaAgent\n", Tray.Read(tray.Log));
            // The status then moves on to the cooldown result.
            Assert.True(Tray.Eventually(() => tray.RecoveryResult() == "stand_down_cooldown", 10));
        }
    }

    /// <summary>
    /// Each row leaves the health stale and adds one blocking condition: an owner-stop file, a
    /// quarantined state, a pending update, a stopped service, or no service manager.
    /// </summary>
    [Theory]
    [InlineData(null, "runtime/owner-stop.json", "{}", true, "stand_down_owner")]
    [InlineData(null, "runtime/agent-health.json", "{\"device_security_state\":\"quarantined\"}", true, "stand_down_security")]
    [InlineData(null, "update-state.json", "{\"pending\":{}}", true, "stand_down_maintenance")]
    [InlineData("stopped", "unused.json", "", true, "stand_down_native_service")]
    [InlineData(null, "unused.json", "", false, "stand_down_native_service_unknown")]
    public void OfflineRecoveryStandsDown(string serviceState, string file, string body, bool serviceManager, string result) {
        using (var tray = new Tray(serviceState, false)) {
            // Writing the agent-health file replaces the one from the constructor, so that row
            // also loses the timestamp.
            tray.Write(file, body);
            tray.Start(serviceManager);
            Assert.True(Tray.Eventually(() => tray.RecoveryResult() == result, 15));
            Assert.Equal("", Tray.Read(tray.Log));
        }
    }

    [Fact]
    public void StopAndReconnectGoThroughTheServiceWhenPresent() {
        using (var tray = new Tray("running")) {
            tray.Start();
            tray.Click("Stop");
            tray.Answer("y");
            // Stop must set the service state to stopped and write the owner-stop file.
            Assert.True(Tray.Eventually(() => Tray.Read(tray.StateFile).Trim() == "stopped" && File.Exists(tray.OwnerStop), 60));
            Thread.Sleep(2000);
            tray.Click("Reconnect");
            // Reconnect must undo both changes.
            Assert.True(Tray.Eventually(() => Tray.Read(tray.StateFile).Trim() == "running" && !File.Exists(tray.OwnerStop), 60));
            Assert.Equal("", Tray.Read(tray.Log));
        }
    }

    [Fact]
    public void StopAndReconnectGoThroughTheTaskWithoutService() {
        using (var tray = new Tray(null)) {
            tray.Start();
            tray.Click("Stop");
            tray.Answer("y");
            // With no service state file, Stop ends the scheduled task instead.
            Assert.True(Tray.Eventually(() => File.Exists(tray.OwnerStop) && Tray.Read(tray.Log) == "schtasks /End /TN DradeZaAgent\n", 30));
            tray.Click("Reconnect");
            // Reconnect ends and then runs the task, after the End line that Stop logged.
            Assert.True(Tray.Eventually(() => !File.Exists(tray.OwnerStop) && Tray.Read(tray.Log).EndsWith("\nschtasks /End /TN DradeZaAgent\nschtasks /Run /TN DradeZaAgent\n"), 30));
        }
    }

    [Fact]
    public void ShowConsoleOnStartupIsKeptAcrossARestart() {
        using (var tray = new Tray("running")) {
            tray.Start();
            tray.Click("Show Console on Startup");
            // The setting is written under the temporary HOME as exact JSON.
            Assert.True(Tray.Eventually(() => Tray.Read(Path.Combine(tray.Dir, ".local/share/DradeZa/tray-settings.json")) == "{\"schema\":1,\"show_console_on_startup\":true}", 10));
            Assert.Equal("", Tray.Read(tray.Log));
            tray.Restart();
            // After a restart, the console launcher runs by itself, and the stub logs it by script
            // name.
            Assert.True(Tray.Eventually(() => Tray.Read(tray.Log) == "Open-DradeZaConsole.ps1\n", 30));
        }
    }

    [Fact]
    public void AgentBrowserLauncherRunsAndExitTrayEnds() {
        using (var tray = new Tray("running")) {
            tray.Start();
            tray.Click("Open Agent Browser");
            Assert.True(Tray.Eventually(() => Tray.Read(tray.Log) == "Open-DradeZaAgentBrowser.ps1\n", 30));
            tray.Click("Exit Tray");
            // Exit Tray ends the process within 10 s.
            Assert.True(Tray.Eventually(() => tray.Exited, 10));
        }
    }

    [Fact]
    public void MissingConsoleScriptGivesAMessage() {
        using (var tray = new Tray("running")) {
            // With the launcher gone, Open Console must show a message box; Answer fails the test
            // if none appears within 10 s.
            File.Delete(Path.Combine(tray.Dir, "install", "Open-DradeZaConsole.ps1"));
            tray.Start();
            tray.Click("Open Console");
            tray.Answer("Return");
        }
    }

    [Fact]
    public void CopyDeviceIdAndBrandedAbout() {
        using (var tray = new Tray("running")) {
            // A brand file beside the program changes the About window's title.
            File.WriteAllText(Path.Combine(tray.Dir, "install", "DradeZa.brand.json"), "{\"product_name\":\"Acme Edge\"}");
            tray.Start();
            tray.Click("Copy Device ID");
            // The device_id from the health file must reach the clipboard.
            Assert.True(Tray.Eventually(() => Tray.Output("xclip", "-o -selection clipboard") == "dev-1", 5));
            tray.Click("About");
            tray.Answer("Return", "About Acme Edge");
        }
    }
}
