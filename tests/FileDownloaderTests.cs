/*
 * Tests FileDownloader against python3's http.server. A random 250 KB file must arrive byte for
 * byte with progress reaching 100, and a missing file must end with an error on the completed
 * event. Download turns the event-based API into a blocking call that waits up to 60 seconds.
 */
using System;
using System.IO;
using System.Threading;
using Utilities;
using Xunit;

namespace Tests
{
    public class FileDownloaderTests
    {
        [Fact]
        public void DownloadFile_WritesTheServedBytesToHundredPercent_AndEndsWithAnErrorOnAMissingFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            byte[] served = new byte[250 * 1024]; // more than one 100 KB read
            // The fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(served);
            File.WriteAllBytes(Path.Combine(dir, "package.dat"), served);

            using (LoopbackServer server = LoopbackServer.Folder(dir))
            {
                string dest = Path.Combine(dir, "downloaded.dat");
                float percentage = 0;
                FileDownloader.DownloadDataCompletedEventArgsExt completed = Download(server.Url + "/package.dat", dest, p => percentage = p);
                Assert.Null(completed.Error);
                Assert.Equal(served, File.ReadAllBytes(dest));
                Assert.Equal(100, percentage);

                // http.server answers 404 for a missing file, which must come back as Error on the
                // completed event.
                Assert.NotNull(Download(server.Url + "/missing.dat", dest, p => { }).Error);
            }
        }

        private static FileDownloader.DownloadDataCompletedEventArgsExt Download(string url, string dest, Action<float> progress)
        {
            FileDownloader.DownloadDataCompletedEventArgsExt completed = null;
            ManualResetEvent done = new ManualResetEvent(false);
            FileDownloader client = new FileDownloader();
            client.DownloadProgressChanged += (sender, e) => progress(e.ProgressPercentage);
            // completed is written on the download's thread and read only after WaitOne sees the
            // event set.
            client.DownloadFileCompleted += (sender, e) => { completed = e; done.Set(); };
            client.DownloadFile(url, dest);
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)));
            return completed;
        }
    }
}
