/*
 * Shows a read-only installer progress screen built from snapshots of an InstallerActivity model,
 * refreshed once a second by a timer and whenever the user leaves the history box. Each refresh
 * reads one snapshot and updates the action, detail, timing, history, log path, progress bar and
 * Close button from it. The history box is only rewritten when the snapshot revision changes and
 * the user is not interacting with it, so a selection survives. Once a snapshot reports the run
 * finished, the bar shows the outcome, the timer stops and Close raises CloseRequested.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// Installer-owned progressive disclosure.
internal sealed class InstallerActivityView : UserControl
{
    private readonly InstallerActivity activity;
    private readonly Stopwatch clock;
    private readonly string identity;
    private readonly Label status, detail, timing, copyStatus;
    private readonly ProgressBar progress;
    private readonly TextBox history, technicalLog;
    private readonly Button copy, close;
    private readonly Timer timer;
    /// <summary>
    /// Starts at -1 so the first snapshot's history is always rendered.
    /// </summary>
    private int renderedRevision = -1;
    /// <summary>
    /// Set by mouse or key input in the history box and cleared when focus leaves it; while set,
    /// history text is left untouched.
    /// </summary>
    private bool historyPaused;

    // Tests replace this delegate.
    internal Action<string> CopyText = delegate(string text) { Clipboard.SetText(text); };
    internal event EventHandler CloseRequested;

    /// <summary>
    /// The constructor ends by calling RefreshNow, so the model and stopwatch must already be
    /// usable when the view is created.
    /// </summary>
    internal InstallerActivityView(InstallerActivity model, Stopwatch elapsed, string buildIdentity)
    {
        activity = model; clock = elapsed; identity = buildIdentity;
        Dock = DockStyle.Fill; Padding = new Padding(18); AutoScaleMode = AutoScaleMode.Dpi;

        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill; layout.ColumnCount = 1; layout.RowCount = 9;
        layout.Margin = Padding.Empty;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < layout.RowCount; i++) {
            // Only row 5, the history box, takes a percentage share, so it absorbs all spare
            // height while every other row sizes to its content.
            layout.RowStyles.Add(new RowStyle(i == 5 ? SizeType.Percent : SizeType.AutoSize,
                i == 5 ? 100 : 0));
        }

        status = MakeLabel("Current installer action", true);
        status.Font = new Font(Font.FontFamily, Font.Size + 2, FontStyle.Bold);
        progress = new ProgressBar();
        progress.Dock = DockStyle.Top; progress.Height = 18;
        progress.Margin = new Padding(0, 7, 0, 9);
        // Marquee style is used because no percentage is available until the run finishes.
        progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 24;
        progress.AccessibleName = "Installer activity indicator";
        detail = MakeLabel("Installer status explanation", false);
        timing = MakeLabel("Elapsed time and last installer progress", false);
        timing.Margin = new Padding(0, 6, 0, 9);

        Label caption = MakeLabel("Activity history instructions", false);
        caption.Text = "Activity — latest 200 events. Select or copy text; leave this box to resume scrolling.";
        history = new TextBox();
        history.Dock = DockStyle.Fill; history.Multiline = true; history.ReadOnly = true;
        history.ScrollBars = ScrollBars.Vertical; history.WordWrap = true;
        history.HideSelection = false; history.ShortcutsEnabled = true;
        history.BackColor = SystemColors.Window; history.BorderStyle = BorderStyle.FixedSingle;
        history.TabIndex = 0; history.AccessibleName = "Installer activity";
        history.AccessibleDescription = "Read only activity history. Control+A selects all; Control+C copies selected text.";
        history.Margin = new Padding(0, 3, 0, 9);
        history.MouseDown += delegate { historyPaused = true; };
        history.MouseWheel += delegate { historyPaused = true; history.Focus(); };
        history.KeyDown += delegate(object sender, KeyEventArgs e) {
            // Tab navigation does not pause scrolling; other keys do.
            if (e.KeyCode != Keys.Tab) historyPaused = true;
        };
        history.Leave += delegate {
            historyPaused = false; // User reviewed text in place; resume without reordering.
            // BeginInvoke runs the refresh after the focus change completes; the handle check is
            // needed because BeginInvoke requires a created handle.
            if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)RefreshNow);
        };

        Label logCaption = MakeLabel("Technical log location", false);
        logCaption.Text = "Technical log:";
        technicalLog = new TextBox();
        technicalLog.Dock = DockStyle.Top; technicalLog.Multiline = true; technicalLog.Height = 38;
        technicalLog.ReadOnly = true; technicalLog.WordWrap = true;
        technicalLog.BorderStyle = BorderStyle.None; technicalLog.BackColor = SystemColors.Control;
        technicalLog.TabIndex = 1; technicalLog.AccessibleName = "Technical log path";
        technicalLog.Margin = new Padding(0, 0, 0, 6);

        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill; buttons.AutoSize = true; buttons.WrapContents = true;
        buttons.FlowDirection = FlowDirection.LeftToRight; buttons.Margin = Padding.Empty;
        copy = new Button(); copy.AutoSize = true; copy.MinimumSize = new Size(150, 30);
        copy.Text = "&Copy diagnostics"; copy.TabIndex = 2;
        copy.AccessibleName = "Copy safe setup diagnostics";
        close = new Button(); close.AutoSize = true; close.MinimumSize = new Size(90, 30);
        close.Text = "Cl&ose"; close.Enabled = false; close.TabIndex = 3;
        close.AccessibleName = "Close installer";
        copyStatus = MakeLabel("Copy diagnostics result", false);
        copyStatus.MinimumSize = new Size(190, 18); copyStatus.Margin = new Padding(8, 7, 0, 0);
        copy.Click += delegate {
            // Any exception from building or copying the diagnostics shows the fallback message
            // instead of propagating.
            try { CopyText(activity.Diagnostics(clock.Elapsed.TotalSeconds, identity));
                copyStatus.Text = "Diagnostics copied."; }
            catch { copyStatus.Text = "Clipboard unavailable. Select and copy activity text."; }
        };
        close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
        buttons.Controls.Add(copy); buttons.Controls.Add(close); buttons.Controls.Add(copyStatus);

        layout.Controls.Add(status, 0, 0); layout.Controls.Add(progress, 0, 1);
        layout.Controls.Add(detail, 0, 2); layout.Controls.Add(timing, 0, 3);
        layout.Controls.Add(caption, 0, 4); layout.Controls.Add(history, 0, 5);
        layout.Controls.Add(logCaption, 0, 6); layout.Controls.Add(technicalLog, 0, 7);
        layout.Controls.Add(buttons, 0, 8); Controls.Add(layout);

        // Labels wrap to the available layout width.
        layout.SizeChanged += delegate {
            // The width has a floor of 200 px: a 150 px layout gives 200, and a 600 px layout
            // gives 598.
            int available = Math.Max(200, layout.ClientSize.Width - 2);
            Label[] wrappedLabels = new Label[] { status, detail, timing, caption, logCaption };
            for (int i = 0; i < wrappedLabels.Length; i++) {
                // A maximum height of 0 leaves height unlimited, so these AutoSize labels wrap at
                // the width and grow taller.
                wrappedLabels[i].MaximumSize = new Size(available, 0);
            }
        };
        // The one-second interval matches the whole-second elapsed time shown in the timing text.
        timer = new Timer(); timer.Interval = 1000;
        timer.Tick += delegate { RefreshNow(); };
        timer.Start(); RefreshNow();
    }

    private static Label MakeLabel(string accessibleName, bool bold)
    {
        Label label = new Label();
        label.AutoSize = true; label.Dock = DockStyle.Fill; label.Margin = Padding.Empty;
        label.AccessibleName = accessibleName;
        // Mnemonics are off so an ampersand in snapshot text is shown literally, not treated as an
        // access key.
        label.UseMnemonic = false;
        return label;
    }

    internal void RefreshNow()
    {
        // Timer ticks or deferred BeginInvoke calls can arrive during or after disposal, so those
        // calls do nothing.
        if (IsDisposed || Disposing) return;
        InstallerActivitySnapshot snap = activity.Snapshot(clock.Elapsed.TotalSeconds);
        status.Text = snap.Action; detail.Text = snap.Detail; timing.Text = snap.Timing;
        // Reassigning Text would discard the user's selection and scroll position, so the history
        // is replaced only for a new revision while unpaused; a skipped revision is picked up on
        // the next refresh after the pause ends.
        if (renderedRevision != snap.Revision && !historyPaused) {
            history.Text = snap.History;
            // Moving the caret to the end and scrolling to it keeps the newest events in view.
            history.SelectionStart = history.TextLength; history.SelectionLength = 0;
            history.ScrollToCaret(); renderedRevision = snap.Revision;
        }
        // An empty path means "not yet available" while running and "unavailable" once finished.
        technicalLog.Text = snap.LogPath.Length == 0
            ? (snap.Finished ? "Technical log unavailable." : "Log path not yet available.")
            : snap.LogPath;
        close.Enabled = snap.Finished;
        // On completion the bar becomes a fixed 100 for success or 0 for failure, and the timer
        // stops, so the view no longer updates by itself.
        if (snap.Finished) {
            progress.Style = ProgressBarStyle.Blocks; progress.MarqueeAnimationSpeed = 0;
            progress.Value = snap.Success ? 100 : 0; timer.Stop();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed here so it stops raising Tick on a disposed control.
        if (disposing && timer != null) timer.Dispose();
        base.Dispose(disposing);
    }
}
