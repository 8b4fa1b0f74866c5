/*
 * Holds the setup window's user-facing progress state, fed by already-validated installer events
 * and read back as snapshots. Each Record call and FinishCore takes the gate lock, checks its
 * input against fixed sets, and updates the phase, state and timers. Each accepted change appends
 * a timestamped line to a bounded history and bumps revision. Time comes from the caller in
 * seconds and is kept from going backwards by ObserveTime. Once finished, the object ignores
 * further Record calls and Snapshot reports times as of the finish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// User-visible lifecycle state for the integrated setup interface. It contains
// only whitelisted installer phases and never receipt or installer text.
public sealed class InstallerActivity {
    /// <summary>
    /// Once the history exceeds this count, the oldest line is dropped.
    /// </summary>
    public const int HistoryLimit = 200;
    /// <summary>
    /// A gap of at least this many seconds between events counts as delayed, both in history and in
    /// Snapshot.
    /// </summary>
    public const int SlowSeconds = 30;
    private readonly object gate = new object();
    private readonly List<string> history = new List<string>();
    private string phase = "preparing";
    private string state = "started";
    private string action = "Preparing installer";
    private string hint = "";
    private string resultHint = "";
    private string verificationCode = "";
    private string logPath = "";
    /// <summary>
    /// A value of -1 in both download counters means no download figures are known; phase events
    /// reset them to -1.
    /// </summary>
    private long downloadBytes = -1;
    private long downloadTotal = -1;
    /// <summary>
    /// These times are in seconds on the caller's clock, after ObserveTime: the start of the
    /// current step, the last accepted event, the latest observed time and the finish.
    /// </summary>
    private double stepStarted;
    private double lastProgress;
    private double lastObserved;
    private double finishedAt;
    private bool finished, success, completionReported, unknownTermination, cancelled;
    /// <summary>
    /// revision rises with every history line and every log path change, so a different Revision
    /// between snapshots means the state changed.
    /// </summary>
    private int exitCode, timeoutSeconds, revision;

    /// <summary>
    /// The first history line is stamped 0m 00s and sets revision to 1.
    /// </summary>
    public InstallerActivity() { AddHistory(0, "Preparing installer."); }
    public static bool IsPhase(string value) { switch (value) { case "preparing": case "preflight": case "detection": case "release_verify": case "prepare_files": case "enrollment": case "standard_installer": case "owner_approval": case "system_promotion": case "installation": case "health_attestation": case "account_activation": case "rollback": case "cleanup": case "complete": case "download": return true; default: return false; } }
    public static bool IsState(string value) { return value == "started" || value == "passed" || value == "failed" || value == "waiting_user" || value == "waiting_external" || value == "warning"; }

    private static string Label(string value) {
        switch (value) {
            case "preflight": return "Checking installer prerequisites";
            case "detection": return "Checking existing DradeZa installation";
            case "release_verify": return "Verifying release components";
            case "prepare_files": return "Preparing verified installation files";
            case "enrollment": return "Enrolling this device";
            case "standard_installer": return "Installing the Standard runtime";
            case "owner_approval": return "Waiting for owner approval";
            case "system_promotion": return "Applying approved Pro promotion";
            case "installation": return "Installing the selected runtime";
            case "health_attestation": return "Checking the installed runtime";
            case "account_activation": return "Confirming account activation";
            case "rollback": return "Recovering the previous installation";
            case "cleanup": return "Cleaning up temporary installation files";
            case "download": return "Downloading installation files";
            case "complete": return "Installer reported its final result";
            default: return "Preparing installer";
        }
    }
    /// <summary>
    /// Ignores NaN, infinities and backward steps and returns the latest accepted time: inputs 10,
    /// 8 and 12 return 10, 10 and 12.
    /// </summary>
    private double ObserveTime(double seconds) {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < lastObserved) return lastObserved;
        lastObserved = Math.Max(0, seconds);
        return lastObserved;
    }
    /// <summary>
    /// At 125.7 seconds the line starts "[2m 05s]".
    /// </summary>
    private void AddHistory(double seconds, string text) {
        history.Add("[" + Duration(seconds) + "] " + text);
        if (history.Count > HistoryLimit) history.RemoveAt(0);
        revision++;
    }
    public bool RecordPhase(string nextPhase, string nextState, int timeout, double seconds) {
        if (!IsPhase(nextPhase) || !IsState(nextState) || timeout < 0 || timeout > 3600) return false;
        lock (gate) {
            if (finished) return false;
            double now = ObserveTime(seconds);
            // A repeat of the current phase and state changes nothing here, though the observed
            // time above has already advanced.
            if (phase == nextPhase && state == nextState) return false;
            // This is measured before lastProgress is overwritten, so it reflects the gap since
            // the previous event.
            bool delayed = now - lastProgress >= SlowSeconds;
            // The step timer restarts on a new phase or when the same phase goes from another
            // state to started; passed then warning in the same phase keeps it running.
            if (phase != nextPhase || (state != "started" && nextState == "started")) stepStarted = now;
            phase = nextPhase; state = nextState; timeoutSeconds = timeout;
            action = Label(phase); lastProgress = now; verificationCode = "";
            downloadBytes = -1; downloadTotal = -1; hint = "";
            // completionReported follows the latest complete event: complete/passed sets it, and a
            // later complete/warning clears it.
            if (phase == "complete") completionReported = state == "passed";
            if (delayed) AddHistory(now, "New installer progress received after a delay.");
            AddHistory(now, action + ": " + StateText(state) + ".");
            return true;
        }
    }
    public bool RecordDownload(long bytes, long total, double seconds) {
        if (bytes < 0 || total < -1 || (total >= 0 && bytes > total)) return false;
        lock (gate) {
            // Within the download phase, bytes must rise strictly and a known total must not
            // change. After 100 of 1000, both 100 of 1000 and 200 of 2000 are refused, while 200
            // of 1000 is accepted.
            if (finished || (phase == "download" && (bytes <= downloadBytes || (downloadTotal >= 0 && total != downloadTotal)))) return false;
            double now = ObserveTime(seconds);
            if (phase != "download") stepStarted = now;
            bool delayed = now - lastProgress >= SlowSeconds;
            phase = "download"; state = "started"; action = Label(phase); timeoutSeconds = 0; verificationCode = ""; hint = "";
            downloadBytes = bytes; downloadTotal = total; lastProgress = now;
            if (delayed) AddHistory(now, "New installer progress received after a delay.");
            AddHistory(now, DownloadText() + ".");
            return true;
        }
    }
    public bool RecordVerificationCode(string code, double seconds) {
        if (code == null || code.Length != 6 || !System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z2-9]{6}$")) return false;
        // Sets the enrollment phase to waiting_user with a 900-second limit. A code equal to the
        // current one is ignored, but once phase, download or finish events clear it, the same
        // code is accepted again.
        lock (gate) { if (finished || verificationCode == code) return false; double now = ObserveTime(seconds); if (phase != "enrollment") stepStarted = now; phase = "enrollment"; state = "waiting_user"; timeoutSeconds = 900; action = "Waiting for device enrollment approval"; verificationCode = code; lastProgress = now; AddHistory(now, "Device enrollment requires owner approval in the browser."); return true; }
    }
    public void RecordNotice(string code, double seconds) {
        string text;
        // Only these codes have text; any other code returns without touching state, so caller
        // text never reaches history.
        switch (code) {
            case "diagnostic": text = "The installer reported a problem; safe technical details were recorded."; break;
            case "cleanup_failed": text = "Temporary-file cleanup could not finish. Retained files require inspection."; break;
            case "bootstrap_io": text = "Setup could not read or write a required file. Check free space, file locks and the technical log."; break;
            case "bootstrap_access": text = "Windows denied access to a required setup resource. Inspect its permissions and the technical log."; break;
            case "bootstrap_verify": text = "A setup file failed validation. Use a fresh approved installer and inspect the technical log."; break;
            case "bootstrap_failure": text = "Setup could not finish the current step. Inspect the technical log before retrying."; break;
            default: return;
        }
        lock (gate) {
            if (finished) return;
            double now = ObserveTime(seconds);
            // A repeated notice is ignored, but the observed time has already advanced.
            if (hint == text) return;
            hint = text; lastProgress = now; AddHistory(now, text);
        }
    }
    public void RecordResult(string safeExplanation, double seconds) {
        if (!IsResultExplanation(safeExplanation)) return;
        lock (gate) {
            // resultHint is never cleared, so the same explanation is recorded only once for the
            // object's lifetime.
            if (finished || resultHint == safeExplanation) return;
            double now = ObserveTime(seconds);
            resultHint = safeExplanation; lastProgress = now; AddHistory(now, safeExplanation);
        }
    }
    public static bool IsResultExplanation(string value) {
        return value == "The installer reported success; waiting for process completion." || value == "The previous installation was recovered." || value == "Installation failed; the previous runtime was restored." || value == "Recovery is required. Keep the retained installation evidence and inspect the technical log before retrying." || value == "Setup was blocked by a prerequisite or a changed installation. Inspect the technical log before retrying." || value == "This installation operation is unsupported by the selected setup." || value == "The installer returned a result that requires inspection.";
    }
    /// <summary>
    /// A null path is stored as an empty string, and revision changes only when the path actually
    /// changes.
    /// </summary>
    public void SetLogPath(string value) { lock (gate) { string v = value ?? ""; if (logPath != v) { logPath = v; revision++; } } }
    public void Finish(int code, bool completePassed, double seconds) { FinishCore(code, completePassed, false, seconds); }
    public void FinishUnknown(int code, double seconds) { FinishCore(code, false, true, seconds); }
    private void FinishCore(int code, bool completePassed, bool unknown, double seconds) {
        lock (gate) {
            // Only the first finish counts; later calls leave the recorded outcome unchanged.
            if (finished) return;
            finishedAt = ObserveTime(seconds); finished = true; exitCode = code; unknownTermination = unknown;
            cancelled = !unknown && (code == 1223 || code == 1602);
            // Success needs all of these: an observed exit, no cancellation, exit code 0, the
            // caller's completePassed and an earlier complete/passed event. Exit code 0 without
            // that event shows "Completion unconfirmed", and code 5 shows "Setup failed".
            success = !unknown && !cancelled && code == 0 && completePassed && completionReported;
            verificationCode = ""; action = success ? "Setup completed" : (unknown || code == 0) ? "Completion unconfirmed" : (cancelled ? "Setup cancelled" : "Setup failed");
            AddHistory(finishedAt, action + ". Exit code " + code.ToString(CultureInfo.InvariantCulture) + (unknown ? " is a setup observation error, not a confirmed child result." : "."));
        }
    }
    private static string StateText(string value) {
        // Any unlisted state, including started, reads as started.
        switch (value) { case "passed": return "completed"; case "failed": return "failed"; case "waiting_user": return "waiting for your action"; case "waiting_external": return "waiting for a response"; case "warning": return "warning"; default: return "started"; }
    }
    private static string Duration(double seconds) {
        // Seconds are clamped to the range 0 to int.MaxValue, and minutes are not folded into
        // hours: 3725 seconds gives "62m 05s".
        long total = (long)Math.Min(int.MaxValue, Math.Max(0, seconds)); long minutes = total / 60; return minutes.ToString(CultureInfo.InvariantCulture) + "m " + (total % 60).ToString("00", CultureInfo.InvariantCulture) + "s";
    }
    private string DownloadText() { return downloadTotal < 0 ? "Received " + downloadBytes.ToString(CultureInfo.InvariantCulture) + " bytes (total not provided)" : "Received " + downloadBytes.ToString(CultureInfo.InvariantCulture) + " of " + downloadTotal.ToString(CultureInfo.InvariantCulture) + " bytes"; }
    public InstallerActivitySnapshot Snapshot(double seconds) {
        lock (gate) {
            // A finished object reports times as of finishedAt, so its timers stop. Otherwise the
            // caller's time is used but never below lastObserved, which is not updated here.
            var sampled = finished ? finishedAt : Math.Max(lastObserved, double.IsNaN(seconds) || double.IsInfinity(seconds) ? lastObserved : Math.Max(0, seconds));
            // While running, the detail follows this order: a failed state, a shown verification
            // code, waiting for the user or owner approval, waiting externally or on runtime
            // checks, then the notice or a step status line.
            string detail;
            // After finish, the detail follows this order: unobserved exit, success, cancellation,
            // exit code 0, a failure after the success result, then the latest result sentence,
            // the latest notice and a generic line.
            if (finished) detail = unknownTermination ? "Setup could not confirm the child process outcome. Inspect the technical log and existing installation before starting another copy." : success ? "The installer reported successful completion." : cancelled ? "Installation was cancelled. Inspect the technical log and any retained recovery evidence before retrying." : exitCode == 0 ? "The process exited without confirmed completion. Inspect the technical log before retrying." : (resultHint == "The installer reported success; waiting for process completion." ? "The process failed after reporting success. Inspect the technical log before retrying." : (resultHint.Length > 0 ? resultHint : (hint.Length > 0 ? hint : "The current step did not finish. Inspect the technical log before retrying.")));
            else if (state == "failed") detail = "The installer reported a failure. Waiting for its recovery or final result; do not close Setup.";
            else if (verificationCode.Length > 0) detail = "Check this! Confirm the browser displays verification code " + verificationCode + " before approving this device. Setup resumes automatically after approval (up to 15 minutes).";
            else if (state == "waiting_user" || (phase == "owner_approval" && state == "started")) detail = "Approve this request in your browser, then return to Setup.";
            else if (state == "waiting_external" || ((phase == "health_attestation" || phase == "account_activation") && state == "started")) detail = "Waiting for a fresh response from the installed runtime or service. Do not close Setup.";
            else detail = hint.Length > 0 ? hint : (state == "passed" ? "This step completed. Waiting for the next installer event." : "The installer is working on this step.");
            // The wait limit is left out while a verification code is shown, because that text
            // already gives the 15-minute limit.
            if (!finished && timeoutSeconds > 0 && verificationCode.Length == 0) detail += " This step's reported wait limit is " + Duration(timeoutSeconds) + ".";
            // Example: last progress at 100 and a sample at 145 append "No new installer progress
            // for 0m 45s"; a failed state skips this note.
            if (!finished && sampled - lastProgress >= SlowSeconds && state != "failed") detail += " No new installer progress for " + Duration(sampled - lastProgress) + "; a delay alone does not prove failure.";
            // Download figures go in front, after the rest of the detail is built.
            if (!finished && phase == "download" && downloadBytes >= 0) detail = DownloadText() + ". " + detail;
            // StepElapsed and SinceProgress carry the same gaps as the Timing text, in raw
            // seconds.
            return new InstallerActivitySnapshot { Action = action, Detail = detail, Phase = phase, State = state, Timing = "Step elapsed: " + Duration(sampled - stepStarted) + "   |   Last installer progress: " + Duration(sampled - lastProgress) + " ago" + (finished ? "" : "   |   Window responsive"), History = string.Join(Environment.NewLine, history.ToArray()), LogPath = logPath, Revision = revision, Finished = finished, Success = success, ExitCode = exitCode, CompletionReported = completionReported, StepElapsed = sampled - stepStarted, SinceProgress = sampled - lastProgress };
        }
    }
    public string Diagnostics(double seconds, string identity) {
        // A single snapshot feeds the whole report, so every line describes the same moment.
        var s = Snapshot(seconds);
        var text = new System.Text.StringBuilder("DradeZa setup diagnostics").AppendLine();
        text.AppendLine(identity).AppendLine("Outcome: " + s.Action);
        text.AppendLine("Last stage: " + s.Phase + " / " + s.State).AppendLine(s.Timing);
        text.AppendLine("Technical log: " + (s.LogPath.Length > 0 ? s.LogPath : "unavailable"));
        text.AppendLine("Recent safe activity (at most " + HistoryLimit.ToString(CultureInfo.InvariantCulture) + " events):").AppendLine(s.History);
        return text.ToString();
    }
}

// Consistent copy of the activity state taken under its lock.
public sealed class InstallerActivitySnapshot {
    public string Action, Detail, Phase, State, Timing, History, LogPath;
    public int Revision, ExitCode;
    public bool Finished, Success, CompletionReported;
    public double StepElapsed, SinceProgress;
}
