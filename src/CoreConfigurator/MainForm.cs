/*
 * Shows a branded update window. The constructor picks the logo and builds a CheckForUpdate from
 * the running assembly's version, with WriteMessage as its message sink. Loading the form starts
 * the 200 ms timer and the check, the button starts the download, and closing stops the updater's
 * thread. Ticks poll progress while messages are posted onto the UI thread.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Utilities;

namespace CoreConfigurator
{
    public partial class MainForm : Form
    {
        private CheckForUpdate updater;

        public MainForm(bool is_ergo)
        {
            InitializeComponent();
            pictureBoxLogo.Image = is_ergo ? Properties.Resources.ergo : Properties.Resources.elrivex;
            updater = new CheckForUpdate(Assembly.GetExecutingAssembly().GetName().Version.ToString(), WriteMessage, is_ergo);
        }

        //called by the updater from its worker threads
        private void WriteMessage(string msg, Int16 error_level)
        {
            // BeginInvoke queues the update on the UI thread and returns at once, so the worker
            // thread does not wait for the window.
            BeginInvoke(new Action(() =>
            {
                textBoxLog.AppendText(msg + Environment.NewLine);
                // Level 11 is the level that comes with the new-version message, so only then can
                // the user install.
                if (error_level == 11)
                    buttonInstall.Enabled = true;
            }));
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            timerProgress.Start();
            updater.OnCheckAndDownloadForUpdate();
        }

        private void buttonInstall_Click(object sender, EventArgs e)
        {
            updater.StartDownloadAfterCheck();
        }

        private void timerProgress_Tick(object sender, EventArgs e)
        {
            // The cast truncates the float, e.g. 99.7 shows as 99.
            progressBarUpdate.Value = (int)updater.percentage;
            labelState.Text = updater.state.ToString();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            updater.StopThread();
        }
    }
}
