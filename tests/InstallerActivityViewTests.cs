/*
 * Builds the view inside a shown form, finds its buttons and labels by their exact text, and
 * checks two things. Close unlocks only after the activity finishes, and Copy reports whether its
 * CopyText delegate succeeded or threw.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InstallerActivityViewTests {
    /// <summary>
    /// A depth-first search that returns the first control of type T whose text matches exactly, or
    /// null.
    /// </summary>
    static T Find<T>(Control parent, string text) where T : Control {
        foreach (Control child in parent.Controls) {
            if (child is T && child.Text == text) return (T)child;
            var found = Find<T>(child, text);
            if (found != null) return found;
        }
        return null;
    }

    [Fact]
    public void CloseIsEnabledOnceFinishedAndCopyReportsItsOutcome() {
        var activity = new InstallerActivity();
        using (var form = new Form())
        using (var view = new InstallerActivityView(activity, Stopwatch.StartNew(), "DradeZa Setup 9.9")) {
            form.Controls.Add(view); form.Show();
            var close = Find<Button>(view, "Cl&ose");
            var copy = Find<Button>(view, "&Copy diagnostics");
            Assert.False(close.Enabled);
            string copied = null;
            // Replacing CopyText lets the test capture the text instead of using the clipboard.
            view.CopyText = text => copied = text;
            copy.PerformClick();
            Assert.Contains("DradeZa Setup 9.9", copied);
            Assert.NotNull(Find<Label>(view, "Diagnostics copied."));
            view.CopyText = text => { throw new InvalidOperationException(); };
            copy.PerformClick();
            Assert.NotNull(Find<Label>(view, "Clipboard unavailable. Select and copy activity text."));

            activity.Finish(0, false, 1);
            // RefreshNow applies the finished state at once instead of waiting for the view's next
            // poll.
            view.RefreshNow();
            Assert.True(close.Enabled);
            bool closed = false;
            view.CloseRequested += delegate { closed = true; };
            close.PerformClick();
            Assert.True(closed);
            // With no log path recorded, the log box shows the unavailable text.
            Assert.NotNull(Find<TextBox>(view, "Technical log unavailable."));
        }
    }
}
