/*
 * Checks the launcher window's first state. Launcher.Run samples the form on every 100 ms tick and
 * closes it once the browser control shows loaded text, and then the last samples are asserted.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanmeTor.Tests;

public class WindowTests {
    [Fact]
    public void WindowOpensWithBackgroundBrowserAndHiddenProgress() {
        bool borderless = false, background = false, browser = false, progressShown = true;
        Launcher.Run(form => {
            borderless = form.FormBorderStyle == FormBorderStyle.None;
            background = form.BackgroundImage != null;
            browser = form.Controls.Contains(form._webView);
            progressShown = form.Controls.OfType<ProgressBar>().Single().Visible;
            return form._webView.Text != "";
        });
        Assert.True(borderless && background && browser);
        Assert.False(progressShown);
    }
}
