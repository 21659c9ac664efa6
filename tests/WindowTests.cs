/*
 * These tests check the launcher window itself with no update server running: the banner backdrop,
 * the tray icon and its menu, and the link buttons. Each test goes through Launcher.Run, so the
 * window is built and driven on Launcher's single UI thread and is disposed when the test body
 * returns.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void OpensWithBackdropCutFromArtwork()
    {
        Launcher.Run(delegate(Form window) {
            Assert.True(window.Visible);
            Control banner = window.Controls[0];
            // The first control is taken as the banner, and its background must be a Bitmap cut to
            // exactly the banner's size.
            Assert.Equal(banner.Size, Assert.IsType<Bitmap>(banner.BackgroundImage).Size);
        });
    }

    [Fact]
    public void MinimizesToTrayAndTrayMenuRestoresAndExits()
    {
        Launcher.Run(delegate(Form window) {
            var tray = Launcher.Field<NotifyIcon>(window, "tray");
            var menu = Launcher.Field<ContextMenuStrip>(window, "trayMenu");
            window.WindowState = FormWindowState.Minimized;
            // Minimizing hides the window and shows the tray icon instead.
            Launcher.PumpUntil(() => !window.Visible);
            Assert.True(tray.Visible);

            menu.Items[0].PerformClick(); // Open launcher
            // Mono learns the window manager's answer from X events.
            Launcher.PumpUntil(() => window.WindowState == FormWindowState.Normal);
            Assert.True(window.Visible);
            Assert.False(tray.Visible);

            // No update server runs, so Play ends in its own message; until then Exit is refused.
            var play = Launcher.Field<Button>(window, "play");
            play.PerformClick();
            menu.Items[1].PerformClick(); // Exit launcher
            // While Play is still running, Exit leaves the window undisposed.
            Assert.False(window.IsDisposed);
            Launcher.PumpUntil(() => play.Enabled);
            menu.Items[1].PerformClick();
            Launcher.PumpUntil(() => window.IsDisposed);
        });
    }

    [Fact]
    public void LinksEndInOwnMessageWhereNoBrowserOpens()
    {
        Launcher.Run(delegate(Form window) {
            var status = Launcher.Field<Label>(window, "status");
            foreach (string link in new[] { "Website", "Discord" }) {
                // Clearing the label first means the assertion sees text set by this click, not by
                // the previous link.
                status.Text = "";
                window.Controls[0].Controls.OfType<Button>().Single(button => button.Text == link).PerformClick();
                Assert.Equal("Windows could not open the link.", status.Text);
            }
            // A link that fails to open leaves Play usable and the window shown.
            Assert.True(Launcher.Field<Button>(window, "play").Enabled);
            Assert.True(window.Visible);
        });
    }
}
