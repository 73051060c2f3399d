/*
 * Gives tests real HTTP servers on 127.0.0.1. LoopbackServer runs a command on a free port, keeps
 * its stdout and stderr in Log, and waits until the port accepts connections or the process exits.
 * Folder serves a directory with python3, and UpdateServer runs the serve script found above the
 * test assembly. FreePort and WaitFor are helpers shared by the tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// CheckForUpdate keeps its URLs, files and message delegate in static fields.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A server process on 127.0.0.1, with what it prints kept in Log.
    public class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Port is already set when Url and
        /// the arguments are built.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly string Url;
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();

        public LoopbackServer(string command, Func<int, string> arguments)
        {
            Url = "http://127.0.0.1:" + Port;
            process = new Process();
            // UseShellExecute must be false for output to be redirected.
            process.StartInfo = new ProcessStartInfo(command, arguments(Port)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            process.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits up to 180 seconds and throws with the captured output if the process exits
            // first or never opens the port.
            if (!WaitFor(() => process.HasExited || Answers(Port), 180) || process.HasExited)
                throw new Exception("the server did not start: " + Log);
        }

        // python3's http.server over a folder
        public static LoopbackServer Folder(string dir)
        {
            return new LoopbackServer("python3", port => "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + dir + "\"");
        }

        public string Log { get { lock (log) return log.ToString(); } }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits so that it has ended
            // before Dispose returns.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        // a port on which nothing listens
        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back and released for the
            // caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls condition every 50 ms until it holds or the time runs out. pump runs between
        /// polls, e.g. Application.DoEvents, so a form on the waiting thread still handles its
        /// messages.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds, Action pump = null)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                pump?.Invoke();
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// A completed TCP connect means the server listens; a refused one raises SocketException.
        /// </summary>
        private static bool Answers(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    // stubs/update-server/serve: the update-server stand-in, announcing version 2.0.0.0 for both brands
    public class UpdateServer : LoopbackServer
    {
        public const string Version = "2.0.0.0";

        /// <summary>
        /// bash runs the script with the port and the version to announce as arguments.
        /// </summary>
        public UpdateServer() : base("bash", port => "\"" + Serve() + "\" " + port + " " + Version) { }

        private static string Serve()
        {
            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(typeof(UpdateServer).Assembly.Location));
            // Walks up the parent folders until one contains stubs/update-server/serve.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "update-server", "serve")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "update-server", "serve");
        }
    }
}
