/*
 * Tests MainForm with real controls. The logo is set for both brands. Showing the form runs the
 * update check, whose outcome appears in the log box and decides whether Install is enabled.
 * UPDATE_SERVER points at the shared UpdateServer when serverAnswers is true, and at a port with
 * no listener otherwise.
 */
using System.Windows.Forms;
using CoreConfigurator;
using Xunit;

namespace Tests
{
    public class MainFormTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;

        public MainFormTests(UpdateServer server)
        {
            this.server = server;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches child controls recursively and takes the first match; a name that isn't
            // found throws IndexOutOfRangeException.
            return (T)form.Controls.Find(name, true)[0];
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheWindowShowsTheBrandsLogo(bool is_ergo)
        {
            using (MainForm form = new MainForm(is_ergo))
                Assert.NotNull(Find<PictureBox>(form, "pictureBoxLogo").Image);
        }

        [Theory]
        [InlineData(true, "New Version available : " + UpdateServer.Version)]
        [InlineData(false, "Error downloading XML!")]
        public void OpeningTheWindowChecks_AndANewVersionEnablesInstall(bool serverAnswers, string logged)
        {
            System.Environment.SetEnvironmentVariable("UPDATE_SERVER", serverAnswers ? server.Url : "http://127.0.0.1:" + LoopbackServer.FreePort());
            using (MainForm form = new MainForm(true))
            {
                // Show raises Load, which starts the timer and the check.
                form.Show();
                TextBox log = Find<TextBox>(form, "textBoxLog");
                // DoEvents as the pump lets queued BeginInvoke calls reach the text box while this
                // thread waits; the log text is shown if the wait fails.
                Assert.True(LoopbackServer.WaitFor(() => log.Text.Contains(logged), 60, Application.DoEvents), log.Text);
                Assert.StartsWith("Checking for update.....", log.Text);
                Assert.Equal(serverAnswers, Find<Button>(form, "buttonInstall").Enabled);
                form.Close();
            }
        }
    }
}
