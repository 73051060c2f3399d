using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities;
using Xunit;

namespace Tests
{
    public class CheckForUpdateTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;
        /// <summary>
        /// Filled from updater worker threads, so reads and adds take a lock on the list itself.
        /// </summary>
        private readonly List<Tuple<string, short>> messages = new List<Tuple<string, short>>();

        public CheckForUpdateTests(UpdateServer server)
        {
            this.server = server;
        }

        private CheckForUpdate Updater(string updateServer, string actual, bool is_ergo = true)
        {
            // The variable is process-wide, so it is set just before each updater is built.
            Environment.SetEnvironmentVariable("UPDATE_SERVER", updateServer);
            return new CheckForUpdate(actual, (msg, level) => { lock (messages) messages.Add(Tuple.Create(msg, level)); }, is_ergo);
        }

        // waits for a message of level 10 or more, the end of a step
        private Tuple<string, short> Outcome()
        {
            // In these tests level 10 marks errors, 11 and 12 the two results of a check, and 20
            // the start of installing.
            Assert.True(LoopbackServer.WaitFor(() => { lock (messages) return messages.Any(m => m.Item2 >= 10); }, 60));
            // Takes the first such message, so an earlier outcome wins over any later one.
            lock (messages) return messages.First(m => m.Item2 >= 10);
        }

        [Fact]
        public void CheckForUpdateFunction_ComparesTheServerVersion_KeepsTheInstaller_AndFailsWithoutAServer()
        {
            string result = null;
            CheckForUpdate updater = Updater(server.Url, "1.0.0.0");
            Assert.True(updater.CheckForUpdateFunction(ref result));
            Assert.Equal("New Version available : " + UpdateServer.Version, result);
            // The synchronous check alone is enough for an install: level 20 comes first, then 21
            // once setup has run.
            updater.StartDownloadAfterCheck();
            Assert.Equal(Tuple.Create("Installing Update package...", (short)20), Outcome());
            Assert.True(LoopbackServer.WaitFor(() => { lock (messages) return messages.Contains(Tuple.Create("Update installed!", (short)21)); }, 60));

            // The same version on both sides gives false and the no-update text.
            Assert.False(Updater(server.Url, UpdateServer.Version).CheckForUpdateFunction(ref result));
            Assert.Equal("No updated version available", result);

            // Nothing listens on a free port, so the check fails and result is set back to null
            // even though it held the previous text.
            Assert.False(Updater("http://127.0.0.1:" + LoopbackServer.FreePort(), "1.0.0.0").CheckForUpdateFunction(ref result));
            Assert.Null(result);
        }

        [Theory]
        [InlineData(true, "last_version_PlayerErgoWin.xml")]
        [InlineData(false, "last_version_PlayerElrivexWin.xml")]
        public void OnCheckAndDownloadForUpdate_ReadsTheBrandsXml_AndFindsANewVersion(bool is_ergo, string xml)
        {
            // Marks where the shared server's log stands, so only requests made after this point
            // are searched.
            int logged = server.Log.Length;
            CheckForUpdate updater = Updater(server.Url, "1.0.0.0", is_ergo);
            updater.OnCheckAndDownloadForUpdate();

            Assert.Equal(Tuple.Create("New Version available : " + UpdateServer.Version, (short)11), Outcome());
            // The first two messages show the order of the steps: the check starts, then the XML
            // arrives, both before the level-11 outcome.
            Assert.Equal(new[] { "Checking for update.....", "XML Download completed!" }, messages.Take(2).Select(m => m.Item1));
            Assert.True(updater.new_version_available);
            // Each brand requests its own XML file under /apps/.
            Assert.True(LoopbackServer.WaitFor(() => server.Log.Substring(logged).Contains("GET /apps/" + xml), 10));
        }

        [Fact]
        public void OnCheckAndDownloadForUpdate_ReportsNoUpdate_AnUnreachableServer_AndAnAnswerThatIsNotTheXml()
        {
            CheckForUpdate updater = Updater(server.Url, UpdateServer.Version);
            updater.OnCheckAndDownloadForUpdate();
            Assert.Equal(Tuple.Create("No updated version available", (short)12), Outcome());
            Assert.False(updater.new_version_available);

            // Cleared so that Outcome sees only the next updater's messages.
            messages.Clear();
            Updater("http://127.0.0.1:" + LoopbackServer.FreePort(), "1.0.0.0").OnCheckAndDownloadForUpdate();
            Assert.Equal(Tuple.Create("Error downloading XML!", (short)10), Outcome());

            messages.Clear();
            string apps = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "apps");
            Directory.CreateDirectory(apps);
            // The file sits at the expected path but holds HTML, so the download succeeds and
            // reading fails, giving a message of its own.
            File.WriteAllText(Path.Combine(apps, "last_version_PlayerErgoWin.xml"), "<html><body>Sign in to this network</body></html>");
            using (LoopbackServer portal = LoopbackServer.Folder(Path.GetDirectoryName(apps)))
            {
                Updater(portal.Url, "1.0.0.0").OnCheckAndDownloadForUpdate();
                Assert.Equal(Tuple.Create("Error reading XML!", (short)10), Outcome());
            }
        }

        [Fact]
        public void StartDownloadAfterCheck_DownloadsUnzipsAndRunsTheSetup()
        {
            CheckForUpdate updater = Updater(server.Url, "1.0.0.0");
            updater.OnCheckAndDownloadForUpdate();
            // The check must end with level 11 before the download is started.
            Assert.Equal(11, Outcome().Item2);

            messages.Clear();
            updater.StartDownloadAfterCheck();
            Assert.True(LoopbackServer.WaitFor(() => { lock (messages) return messages.Contains(Tuple.Create("Update installed!", (short)21)); }, 60));
            // After installing, state is UpdateFinished, progress is full, and the unpacked
            // setup.exe stays in t_update_prg under the temp folder.
            Assert.Equal(CheckForUpdate.UpdateState.UpdateFinished, updater.state);
            Assert.Equal(100, updater.percentage);
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "t_update_prg", "setup.exe")));
        }

        [Fact]
        public void StartDownloadAfterCheck_ReportsAPackageThatCannotBeDownloaded()
        {
            CheckForUpdate updater;
            // A server of its own is disposed after the check, so the package it announced no
            // longer answers when the download starts.
            using (UpdateServer gone = new UpdateServer())
            {
                updater = Updater(gone.Url, "1.0.0.0");
                updater.OnCheckAndDownloadForUpdate();
                Assert.Equal(11, Outcome().Item2);
            }

            messages.Clear();
            updater.StartDownloadAfterCheck();
            Assert.Equal(Tuple.Create("Error downloading Update!", (short)10), Outcome());
        }
    }
}
