using System;
using System.Windows.Forms;

namespace CoreConfigurator
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application: "ergo" as the first argument starts the Ergo brand, else Elrivex.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args.Length > 0 && args[0] == "ergo"));
        }
    }
}
