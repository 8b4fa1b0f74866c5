/*
 * Runs the installer named by the first argument as a hidden child process on a background thread,
 * while a window shows an InstallerActivityView over a shared InstallerActivity, with one
 * Stopwatch timing both. RunInstaller reads the child's standard output line by line, and
 * HandleLine turns each recognized line into an activity record. Sanitized diagnostic and result
 * lines also go to a per-run log in the temp folder. The exit code and the last complete-phase
 * state settle the outcome; any exception instead records a bootstrap notice and an unknown
 * finish.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Setup start: runs the installer as a child process and shows its progress through
// InstallerActivityView. Usage: DradeZaSetup.exe <installer> [arguments...]
internal static class DradeZaSetup {
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var clock = Stopwatch.StartNew();
        var activity = new InstallerActivity();
        var version = (AssemblyInformationalVersionAttribute)typeof(DradeZaSetup).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0];
        var view = new InstallerActivityView(activity, clock, "DradeZa Setup " + version.InformationalVersion);
        var form = new Form { Text = "DradeZa Setup", ClientSize = new Size(640, 520) };
        form.Controls.Add(view);
        view.CloseRequested += delegate { form.Close(); };
        // The installer runs on a background thread; the view polls the activity every second.
        new Thread(delegate() { RunInstaller(args, activity, clock); }) { IsBackground = true }.Start();
        Application.Run(form);
        return 0;
    }

    internal static void RunInstaller(string[] args, InstallerActivity activity, Stopwatch clock) {
        try {
            // The UTC second plus the process id keeps two setups started in the same second from
            // writing to the same log.
            string logPath = Path.Combine(Path.GetTempPath(), "DradeZaSetup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Process.GetCurrentProcess().Id + ".log");
            using (var log = new StreamWriter(logPath) { AutoFlush = true }) {
                activity.SetLogPath(logPath);
                // Every argument is wrapped in double quotes and all but the first are joined with
                // spaces, so {"inst", "a b", "0"} starts inst with the arguments "a b" "0", each
                // quoted; an empty args array throws here and ends as bootstrap_failure.
                var startInfo = new ProcessStartInfo(args[0], string.Join(" ", Array.ConvertAll(args, x => "\"" + x + "\""), 1, args.Length - 1)) {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo)) {
                    bool completePassed = false;
                    string line;
                    // Output is read to its end before WaitForExit, so the child cannot block on a
                    // full output pipe while this thread waits.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                        HandleLine(line, activity, log, clock.Elapsed.TotalSeconds, ref completePassed);
                    process.WaitForExit();
                    activity.Finish(process.ExitCode, completePassed, clock.Elapsed.TotalSeconds);
                }
            }
        } catch (Exception error) {
            // A child that cannot be started at all throws neither IOException nor
            // UnauthorizedAccessException, so it lands in bootstrap_failure.
            activity.RecordNotice(error is IOException ? "bootstrap_io" : error is UnauthorizedAccessException ? "bootstrap_access" : "bootstrap_failure", clock.Elapsed.TotalSeconds);
            activity.FinishUnknown(-1, clock.Elapsed.TotalSeconds);
        }
    }

    // Hands one status line to the activity. Only the sanitized diagnostic and result strings
    // reach the technical log.
    static void HandleLine(string line, InstallerActivity activity, StreamWriter log, double seconds, ref bool completePassed) {
        string phase, state, safe;
        int timeout;
        long bytes, total;
        if (BootstrapperContract.TryReadActivityEvent(line, out phase, out state, out timeout)) activity.RecordPhase(phase, state, timeout, seconds);
        else if (BootstrapperContract.TryReadDownloadEvent(line, out bytes, out total)) activity.RecordDownload(bytes, total, seconds);
        else if (BootstrapperContract.TryReadDiagnostic(line, out safe)) { log.WriteLine(safe); activity.RecordNotice("diagnostic", seconds); }
        else if (BootstrapperContract.TryReadResult(line, out safe)) { log.WriteLine(safe); activity.RecordResult(BootstrapperContract.ResultExplanation(line), seconds); }
        // This check runs on every line, outside the chain above, so the last complete-phase event
        // decides: a later started or failed state turns completePassed back to false.
        if (BootstrapperContract.TryReadPhaseEvent(line, out phase, out state) && phase == "complete") completePassed = state == "passed";
    }
}
