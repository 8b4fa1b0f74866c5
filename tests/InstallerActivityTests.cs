/*
 * Drives InstallerActivity directly with explicit second values and reads back snapshots. The
 * tests cover duplicate and invalid records, download counters, delay reporting, the finish
 * outcome table and verification codes.
 */
using Xunit;

public class InstallerActivityTests {
    [Fact]
    public void ExactRepeatIsIgnoredAndFinishFreezesTheOutcome() {
        var activity = new InstallerActivity();
        Assert.True(activity.RecordPhase("preflight", "started", 0, 1));
        int revision = activity.Snapshot(1).Revision;
        // An identical repeat returns false and leaves Revision unchanged.
        Assert.False(activity.RecordPhase("preflight", "started", 0, 2));
        Assert.Equal(revision, activity.Snapshot(2).Revision);
        // reboot is not a known phase name.
        Assert.False(activity.RecordPhase("reboot", "started", 0, 2));
        activity.Finish(5, false, 3);
        // After Finish, later records are refused and the outcome stays fixed.
        Assert.False(activity.RecordPhase("cleanup", "started", 0, 4));
        Assert.Equal("Setup failed", activity.Snapshot(4).Action);
    }

    [Fact]
    public void DownloadProgressMustGrowAgainstAFixedTotal() {
        var activity = new InstallerActivity();
        Assert.True(activity.RecordDownload(10, 100, 1));
        // Once 10 of 100 is recorded, a repeated count, a changed total or a count above the total
        // is refused; only a larger count against the same total passes.
        Assert.False(activity.RecordDownload(10, 100, 2));
        Assert.False(activity.RecordDownload(20, 200, 2));
        Assert.False(activity.RecordDownload(200, 100, 2));
        Assert.True(activity.RecordDownload(20, 100, 2));
        Assert.StartsWith("Received 20 of 100 bytes. ", activity.Snapshot(2).Detail);
        // A phase event clears the counters, so a new download may start lower again.
        activity.RecordPhase("download", "passed", 0, 3);
        // After the reset, a total of -1 switches to the total-not-provided wording.
        Assert.True(activity.RecordDownload(5, -1, 4));
        Assert.StartsWith("Received 5 bytes (total not provided). ", activity.Snapshot(4).Detail);
    }

    [Fact]
    public void DelayAfterThirtySecondsIsReportedAndTimeNeverGoesBack() {
        var activity = new InstallerActivity();
        activity.RecordPhase("preflight", "started", 0, 10);
        // Last progress at 10 s and a snapshot at 45 s give 35 s without progress, which is past
        // the 30 s threshold.
        Assert.Contains("No new installer progress for 0m 35s", activity.Snapshot(45).Detail);
        activity.RecordPhase("preflight", "passed", 0, 45);
        Assert.Contains("[0m 45s] New installer progress received after a delay.", activity.Snapshot(45).History);
        // Time 20 is earlier than the last event at 45, so the record is stamped 45 instead.
        activity.RecordPhase("cleanup", "started", 120, 20);
        // A NaN current time gives a step elapsed of 0 rather than a negative or NaN value.
        var snap = activity.Snapshot(double.NaN);
        Assert.Contains("[0m 45s] Cleaning up temporary installation files: started.", snap.History);
        Assert.Equal(0, snap.StepElapsed);
        // A timeout of 120 s is shown as 2m 00s.
        Assert.EndsWith("This step's reported wait limit is 2m 00s.", snap.Detail);
    }

    /// <summary>
    /// Exit codes 1223 and 1602 mean cancelled; exit 0 counts as completed only with a passed
    /// complete phase; a nonzero code after reported success fails; FinishUnknown ends unconfirmed
    /// even for exit 0.
    /// </summary>
    [Theory]
    [InlineData(0, true, false, "Setup completed", "The installer reported successful completion.")]
    [InlineData(0, false, false, "Completion unconfirmed", "The process exited without confirmed completion.")]
    [InlineData(1223, true, false, "Setup cancelled", "Installation was cancelled.")]
    [InlineData(1602, true, false, "Setup cancelled", "Installation was cancelled.")]
    [InlineData(3, true, false, "Setup failed", "The process failed after reporting success.")]
    [InlineData(0, true, true, "Completion unconfirmed", "Setup could not confirm the child process outcome.")]
    public void FinishOutcomes(int code, bool completePassed, bool unknown, string action, string detail) {
        var activity = new InstallerActivity();
        activity.RecordResult("The installer reported success; waiting for process completion.", 1);
        activity.RecordPhase("complete", completePassed ? "passed" : "failed", 0, 2);
        if (unknown) activity.FinishUnknown(code, 3); else activity.Finish(code, completePassed, 3);
        var snap = activity.Snapshot(99);
        Assert.Equal(action, snap.Action);
        Assert.StartsWith(detail, snap.Detail);
        Assert.Equal(action == "Setup completed", snap.Success);
        // The step ran from the phase at 2 to the finish at 3, and that 1 s stays frozen at any
        // later snapshot time.
        Assert.Equal(1, activity.Snapshot(50).StepElapsed);
    }

    [Fact]
    public void FailedExitShowsTheLatestHintWithoutAResult() {
        var activity = new InstallerActivity();
        activity.RecordNotice("bootstrap_io", 1);
        activity.Finish(2, false, 2);
        // Without a result, the latest notice's hint becomes the detail.
        Assert.StartsWith("Setup could not read or write a required file.", activity.Snapshot(2).Detail);
        var bare = new InstallerActivity();
        bare.Finish(2, false, 2);
        // With no notice at all, a generic sentence is used.
        Assert.StartsWith("The current step did not finish.", bare.Snapshot(2).Detail);
    }

    [Fact]
    public void RecordVerificationCodeShowsOnlyWellFormedCodes() {
        var activity = new InstallerActivity();
        // A code containing 1, O and 0 is refused; ABC234 is accepted once and refused as a
        // repeat.
        Assert.False(activity.RecordVerificationCode("ABC1O0", 1));
        Assert.True(activity.RecordVerificationCode("ABC234", 1));
        Assert.False(activity.RecordVerificationCode("ABC234", 2));
        var snap = activity.Snapshot(2);
        Assert.Equal("Waiting for device enrollment approval", snap.Action);
        Assert.Contains("verification code ABC234", snap.Detail);
    }
}
