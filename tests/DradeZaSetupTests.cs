/*
 * Calls RunInstaller directly, without a window: once against a script that replays example
 * installer output and once against a path that does not exist. It then inspects the activity
 * snapshot and the log file.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class DradeZaSetupTests {
    [Fact]
    public void StandInInstallerRunEndsCompletedWithHistoryAndSafeLog() {
        var activity = new InstallerActivity();
        DradeZaSetup.RunInstaller(new[] { TestPaths.Stub("installer.sh"), TestPaths.Stub("installer-example.txt"), "0" }, activity, Stopwatch.StartNew());
        var snap = activity.Snapshot(0);
        Assert.Equal("Setup completed", snap.Action);
        Assert.True(snap.Success);
        Assert.Contains("Received 524288 of 1048576 bytes.", snap.History);
        Assert.Contains("The installer reported a problem; safe technical details were recorded.", snap.History);
        Assert.Contains("The installer reported success; waiting for process completion.", snap.History);
        // Only the two sanitized lines reach the log, in output order; status and progress lines
        // do not.
        Assert.Equal(new[] {
            "error_type=System.IO.IOException hresult=-2147024864 source=Install-DradeZa.ps1 line=42",
            "result status=installed phase=complete reasons=none" }, File.ReadAllLines(snap.LogPath));
    }

    [Fact]
    public void InstallerThatCannotStartEndsUnknown() {
        var activity = new InstallerActivity();
        // Starting the missing file throws, so the catch path records bootstrap_failure and
        // finishes unknown.
        DradeZaSetup.RunInstaller(new[] { "/nonexistent/installer" }, activity, Stopwatch.StartNew());
        var snap = activity.Snapshot(0);
        Assert.True(snap.Finished);
        Assert.Equal("Completion unconfirmed", snap.Action);
        Assert.Contains("Setup could not finish the current step.", snap.History);
        Assert.StartsWith("Setup could not confirm the child process outcome.", snap.Detail);
    }
}
