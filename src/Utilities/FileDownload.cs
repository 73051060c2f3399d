/*
 * Checks a server-hosted XML file for a newer program version, then downloads, extracts and runs
 * the update package, reporting progress through a caller-supplied message delegate and public
 * state fields. OnCheckAndDownloadForUpdate starts a worker thread that only begins an
 * asynchronous WebClient download of the XML. Parsing happens later in the completion callback and
 * sets new_version_available and the installer URL. The caller must then call
 * StartDownloadAfterCheck, whose FileDownloader runs on its own thread and, on completion,
 * extracts the zip and waits for setup.exe to exit. The shared downloading_xml flag tells the
 * common callbacks which of the two downloads is finishing, so it must be set before each download
 * starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Utilities
{
    public class CheckForUpdate
    {
        /// <summary>
        /// Callers poll the public state field to follow progress; the code sets it to Checking,
        /// Downloading, Unzipping, Updating and UpdateFinished in that order.
        /// </summary>
        public enum UpdateState
        {
            Unknown=0,
            Checking,
            Checked,
            Downloading,
            Unzipping,
            Updating,
            UpdateFinished
        };

        /// <summary>
        /// Receives every status and error text with a numeric level; the calls here pass 1, 2, 5,
        /// 10, 11, 12, 20 and 21, and 10 marks each error path.
        /// </summary>
        public delegate void WriteMessageDel(string msg, Int16 error_level);

        /// <summary>
        /// Written only by ElaborateComplete after the XML has been parsed, so it stays false until
        /// the check download completes.
        /// </summary>
        public bool new_version_available = false;

        
        /// <summary>
        /// Local version compared against the server's; it keeps this default when the constructor
        /// gets a null string.
        /// </summary>
        private System.Version actual_ver = new Version("1.0.0.0");
        static private string xmlFileUrlElrivex="http://updates.example/apps/last_version_PlayerElrivexWin.xml";
        static private string xmlFileUrlErgo="http://updates.example/apps/last_version_PlayerErgoWin.xml";
        /// <summary>
        /// These paths are static, so every instance shares them and the last constructor run
        /// decides their values.
        /// </summary>
        static private string xmlFileUrl;
        static private string xmlFile;
        static private string updateFile;
        static private string extract_path;
        private bool platformUnix;

        public float percentage = 0;
        public UpdateState state = UpdateState.Unknown;
        public double speed; //!< Current download speed

        // Thread signal.
        private Thread m_WorkerThread;
        /// <summary>
        /// Stop request raised by StopThread; its partner below is the worker's acknowledgement
        /// that it saw the request.
        /// </summary>
        private readonly ManualResetEvent m_EventStopThread;
        private readonly ManualResetEvent m_EventThreadStopped;

        /// <summary>
        /// Static, so messages from every instance go to the delegate passed to the most recent
        /// constructor.
        /// </summary>
        static WriteMessageDel _wm;
        /// <summary>
        /// Installer address read from the XML's installer element; StartDownloadAfterCheck
        /// downloads it, so a check must succeed first.
        /// </summary>
        private string new_version_msiUrl;
        /// <summary>
        /// Shared by both ProgressChanged and both Completed overloads to decide whether XML or
        /// package handling applies.
        /// </summary>
        private bool downloading_xml = true;
        public ManualResetEvent finish_update = new ManualResetEvent(false);
        private bool is_ergo;

        public CheckForUpdate(string actual, WriteMessageDel m_wm, bool m_is_ergo)
        {
            _wm = m_wm;
            is_ergo = m_is_ergo;

            // Treats Unix, MacOSX and the raw platform value 128 as Unix-like.
            platformUnix = (Environment.OSVersion.Platform == PlatformID.Unix ||
                                Environment.OSVersion.Platform == PlatformID.MacOSX ||
                                (int)Environment.OSVersion.Platform == 128);
            // A malformed version string makes the Version constructor throw, so construction
            // fails.
            if (actual!=null)
            {
                this.actual_ver = new System.Version(actual);
            }

            // Create the thread event.
            m_EventStopThread = new ManualResetEvent(false);
            m_EventThreadStopped = new ManualResetEvent(false);

            if (is_ergo)
                xmlFileUrl = xmlFileUrlErgo;
            else
                xmlFileUrl = xmlFileUrlElrivex;
            // If UPDATE_SERVER is set, its value replaces the default server prefix in the chosen
            // XML URL, keeping the rest of the path.
            if (Environment.GetEnvironmentVariable("UPDATE_SERVER") != null)
                xmlFileUrl = xmlFileUrl.Replace("http://updates.example", Environment.GetEnvironmentVariable("UPDATE_SERVER"));

            // All three locations sit under the user's temp directory and are reused on every run,
            // so later runs overwrite earlier files.
            xmlFile=Path.GetTempPath() + Path.DirectorySeparatorChar + "xml_last_ver.xml";
            updateFile=Path.GetTempPath() + Path.DirectorySeparatorChar + "t_update.dat";
            extract_path=Path.GetTempPath() + Path.DirectorySeparatorChar + "t_update_prg";
        }

        public void OnCheckAndDownloadForUpdate()
        {
            // Make sure the thread is not already running.
            if (m_WorkerThread != null && m_WorkerThread.IsAlive)
            {
                // A second request while a check is running is ignored.
                return;
            }


            // Spawn the new thread.
            m_WorkerThread = new Thread(CheckForUpdateAndDownloadFunction);

            // Reset the stop thread event.
            m_EventStopThread.Reset();
            // Both events are reset before Start so a signal left over from an earlier run cannot
            // look like a new stop request or acknowledgement.
            m_EventThreadStopped.Reset();

            // Start the thread.
            m_WorkerThread.Start();
        }

        /// <summary>
        /// Blocks the caller until the worker has either acknowledged the stop event or ended.
        /// </summary>
        public void StopThread()
        {
            // Stop the thread
            if (m_WorkerThread != null && m_WorkerThread.IsAlive)
            {
                // Set the thread stop event.
                m_EventStopThread.Set();

                // Wait 100 ms for the thread to stop.
                while (m_WorkerThread.IsAlive)
                {
                    // Waits in 100 ms slices; it returns early once the worker sets
                    // m_EventThreadStopped, otherwise the loop ends when IsAlive turns false.
                    if (ManualResetEvent.WaitAll(new[] { m_EventThreadStopped }, 100, true))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Non-blocking poll (timeout 0): when a stop was requested it sets the acknowledgement
        /// event that StopThread waits for and returns true.
        /// </summary>
        private bool StopWorkerThread()
        {
            // Check if it is time to stop the thread.
            if (m_EventStopThread.WaitOne(0, false))
            {
                m_EventThreadStopped.Set();
                return true;
            }

            // No need to stop the thread.
            return false;
        }

        /// <summary>
        /// The worker only starts the asynchronous XML download and then ends; parsing and
        /// reporting happen in the WebClient callbacks.
        /// </summary>
        private void CheckForUpdateAndDownloadFunction()
        {
            
                state = UpdateState.Checking;
                _wm("Checking for update.....", 1);
                downloading_xml = true;
                FileDownload(xmlFileUrl, xmlFile);
        }
        /// <summary>
        /// Must follow a check that set new_version_msiUrl; clearing downloading_xml first routes
        /// the progress and completion callbacks to the package branch.
        /// </summary>
        public void StartDownloadAfterCheck()
        {
            state=UpdateState.Downloading;
            _wm("Downloading update package.....", 2);
            //if there's a new version available
            downloading_xml = false;
            FileDownloadExt(new_version_msiUrl, updateFile);
        }

        //verify version stored into xml file on the server
        public Boolean CheckForUpdateFunction(ref String result)
        {
            // Synchronous alternative to the threaded check: downloads the XML on the calling
            // thread, parses it like ElaborateComplete, and returns true with a message only when
            // the server version is newer.
            WebClient client = new WebClient();
            try
            {
                client.DownloadFile(xmlFileUrl, xmlFile);
                Console.WriteLine("XML Download completed!");

                string currentElement = "";
                Version serv_ver = null;
                string serv_msi_url = "";
                System.Xml.XmlReader reader = System.Xml.XmlReader.Create(xmlFile);
                reader.MoveToContent();
                // Data is read only when the root element is appinfo; otherwise nothing is parsed
                // and serv_ver stays null.
                if ((reader.NodeType == System.Xml.XmlNodeType.Element) && (reader.Name == "appinfo"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            // Remembers the most recent start tag so the following text node can
                            // be matched to it.
                            currentElement = reader.Name;
                        }
                        else
                        {
                            if ((reader.NodeType == System.Xml.XmlNodeType.Text) && (reader.HasValue))
                            {
                                // Only version and installer text is kept; date and url are read
                                // past, and a repeated element overwrites the earlier value.
                                switch (currentElement)
                                {
                                    case "date":
                                        break;
                                    case "version":
                                        serv_ver = new Version(reader.Value);
                                        break;
                                    case "url":
                                        break;
                                    case "installer":
                                        serv_msi_url = reader.Value;
                                        break;
                                } //switch
                            } //if
                        } //else
                    } //while
                } //if
                reader.Close();
                if (serv_ver <= actual_ver)
                {
                    result = "No updated version available";
                    return false;
                }
                else
                {
                    result = "New Version available : "+serv_ver.ToString();
                    new_version_msiUrl = serv_msi_url;
                    return true;
                }

            }
            catch (Exception ex)
            {
                // Any download, parse or version-format failure returns false with a null result.
                result = null;
                return false;
            }
            
        }

        //variant of FileDownload that reports an unmatching content length as an error
        private void FileDownloadExt(string url, string dest_file)
        {
            try
            {
                // FileDownloader starts its own thread and returns at once, so the completion
                // handler, and with it extraction and install, runs on that thread.
                FileDownloader client = new FileDownloader();

                // Setup a callback to receive progress updates   
                client.DownloadFileCompleted += new FileDownloader.DownloadDataCompletedEventHandlerExt(Completed);
                client.DownloadProgressChanged += new FileDownloader.DownloadProgressChangedEventHandlerExt(ProgressChanged);
                client.DownloadFile(url, dest_file);
            }
            catch { }
        }

        private void FileDownload(string url, string dest_file)
        {
            try
            {
                WebClient client = new WebClient();

                // Setup a callback to receive progress updates   
                client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Completed);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);

                // Returns immediately; WebClient raises the progress and completion events wired
                // above when the transfer proceeds and ends.
                client.DownloadFileAsync(new Uri(url), dest_file);
            }
            catch { }
        } 

        private void ProgressChanged(object sender, FileDownloader.DownloadProgressChangedEventArgsExt e)
        {
            if (downloading_xml)
            {
                Console.WriteLine("Progress XML: " + e.ProgressPercentage);
            }
            else
            {
                Console.WriteLine("Progress Update: " + e.ProgressPercentage);
                // Math.Max keeps the value from moving backwards, e.g. 40 followed by a negative
                // figure from an unknown length stays 40; nothing here resets it between runs.
                percentage = Math.Max(percentage, e.ProgressPercentage);
            }
        }

        /// <summary>
        /// WebClient's ProgressPercentage is an int; XML progress is only written to the console.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (downloading_xml)
            {
                Console.WriteLine("Progress XML: " + e.ProgressPercentage);
            }
            else
            {
                Console.WriteLine("Progress Update: " + e.ProgressPercentage);
                percentage = Math.Max(percentage, e.ProgressPercentage);
            }
        }

        /// <summary>
        /// FileDownloader reports success as Cancelled false with no Error; a length mismatch or
        /// exception arrives here as an Error.
        /// </summary>
        private void Completed(object sender, FileDownloader.DownloadDataCompletedEventArgsExt e)
        {
            // if the download was successful
            if (!e.Cancelled && null == e.Error)
            {
                ElaborateComplete();
            }
            else
            {
                if (downloading_xml)
                    _wm("Error downloading XML!", /* Error level */ 10);
                else
                    _wm("Error downloading Update!", /* Error level */ 10);
            }
        }

        private void Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // if the download was successful
            if (!e.Cancelled && null == e.Error)
            {
                // Exceptions from parsing the XML (bad markup, bad version text) are caught here
                // and reported as a read error instead of escaping the WebClient callback.
                try
                {
                    ElaborateComplete();
                }
                catch
                {
                    _wm("Error reading XML!", /* Error level */ 10);
                }
            }
            else 
            {
                if (downloading_xml)
                    _wm("Error downloading XML!", /* Error level */ 10);
                else
                    _wm("Error downloading Update!", /* Error level */ 10);
            }
        }

        /// <summary>
        /// The downloading_xml flag picks the branch: XML parsing and version comparison, or
        /// extraction and installation of the downloaded package.
        /// </summary>
        private void ElaborateComplete()
        {

            if (downloading_xml)
            {
                _wm("XML Download completed!", 1);

                string currentElement = "";
                Version serv_ver = null;
                string serv_msi_url = "";
                System.Xml.XmlReader reader = System.Xml.XmlReader.Create(xmlFile);
                reader.MoveToContent();
                if ((reader.NodeType == System.Xml.XmlNodeType.Element) && (reader.Name == "appinfo"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            currentElement = reader.Name;
                        }
                        else
                        {
                            if ((reader.NodeType == System.Xml.XmlNodeType.Text) && (reader.HasValue))
                            {
                                switch (currentElement)
                                {
                                    case "date":
                                        break;
                                    case "version":
                                        serv_ver = new Version(reader.Value);
                                        break;
                                    case "url":
                                        break;
                                    case "installer":
                                        serv_msi_url = reader.Value;
                                        break;
                                } //switch
                            } //if
                        } //else
                    } //while
                } //if
                reader.Close();
                // Same comparison as CheckForUpdateFunction, but the result is reported through
                // _wm with level 12 or 11 and stored in new_version_available.
                if (serv_ver <= actual_ver)
                {
                    _wm("No updated version available", 12);
                    new_version_available = false;
                    return;
                }
                else
                {
                    _wm("New Version available : " + serv_ver.ToString(), 11);
                    new_version_available = true;
                    // Kept for StartDownloadAfterCheck, which the caller invokes after seeing
                    // level 11 or new_version_available.
                    new_version_msiUrl = serv_msi_url;
                    return;

                }

            } //if file xml
            else
            {
                _wm("Update Download completed! Wait...", 5);
                try
                {
                    // The package branch blocks the calling thread through sleeps, extraction and
                    // the installer's whole run.
                    state = UpdateState.Unzipping;
                    Thread.Sleep(3000);

                    // The extraction folder is deleted and recreated so files from an earlier
                    // package cannot remain beside the new ones.
                    if (Directory.Exists(extract_path))
                        Directory.Delete(extract_path, true);
                    if (!Directory.Exists(extract_path))
                        Directory.CreateDirectory(extract_path);

                    using (var zip = new Ionic.Zip.ZipFile(updateFile))
                    {
                        // The password must be set before ExtractAll so encrypted entries can be
                        // read; existing files are overwritten without prompting.
                        zip.Password = "<zip-password>";
                        zip.ExtractAll(extract_path, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    }
                        
                     Console.WriteLine("Extracted!!");
                     state = UpdateState.Updating;
                     _wm("Installing Update package...", 20);
                     Thread.Sleep(3000);
                    
                     // Runs setup.exe from the extracted folder with no arguments.
                     Process player = new Process();
                    player.StartInfo.FileName = extract_path + Path.DirectorySeparatorChar + "setup.exe";
                    player.StartInfo.Arguments = "";
                    Console.WriteLine("Start file name: " + player.StartInfo.FileName);
                    Console.WriteLine("Start arguments: " + player.StartInfo.Arguments);
                    // With shell execute off the file is started directly as an executable.
                    player.StartInfo.UseShellExecute = false;

                    player.Start();

                    Console.WriteLine("Updater started!!");

                    // Polls once per second until the installer exits; only then is UpdateFinished
                    // set and level 21 sent.
                    while (!player.HasExited)
                    {
                        Thread.Sleep(1000);
                    }
                    player.Dispose();
                    state = UpdateState.UpdateFinished;
                    _wm("Update installed!", 21);
                    Thread.Sleep(3000); //exit delay
                }
                catch (Exception ex)
                {

                    // Any failure in deleting, extracting or starting the installer ends here and
                    // is reported at level 10; state keeps its last value.
                    Console.WriteLine("Errors during extraction: " + ex.Message);
                    _wm("Errors during extraction: " + ex.Message, 10);
                }

            } //else file download
        }
    }

    /// <summary>
    /// Downloads one URL to a file on a new thread, raising its own progress and completion events
    /// from that thread, and reports an error when the byte count differs from the response's
    /// Content-Length.
    /// </summary>
    public class FileDownloader
    {
        // delegati nuovi
        public delegate void DownloadProgressChangedEventHandlerExt(object caller, DownloadProgressChangedEventArgsExt args);
        public delegate void DownloadDataCompletedEventHandlerExt(object caller, DownloadDataCompletedEventArgsExt args);

        public class DownloadProgressChangedEventArgsExt
        {
            public long BytesReceived;
            /// <summary>
            /// Computed from bytes received over ContentLength, so it becomes negative when the
            /// server gives no length.
            /// </summary>
            public float ProgressPercentage;
        }

        public class DownloadDataCompletedEventArgsExt
        {
            public bool Cancelled;
            public Exception Error;
        }

        // eventi nuovi
        public event DownloadProgressChangedEventHandlerExt DownloadProgressChanged;
        public event DownloadDataCompletedEventHandlerExt DownloadFileCompleted;

        // variabili d'uso
        string url = null;
        /// <summary>
        /// Written by DownloadFile and read by the new thread, so each instance holds one pending
        /// transfer.
        /// </summary>
        string destination = null;
        // funzionde dello stesso nome ma con parametri diversi
        public void DownloadFile(string m_url, string m_destination)
        {
            // Stores the target and returns after starting the thread; results arrive only through
            // the events.
            url = m_url;
            destination = m_destination;
            Thread newthread = new Thread(DownloadFileInt);
            newthread.Start();
        }

        // funzione da eseguire in un nuovo thread
        void DownloadFileInt()
        {
            try
            {
                long contentLength = -1;
                long progress = 0;

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
                httpRequest.Method = "GET";
                // 100000 ms, i.e. 100 seconds, for obtaining the response.
                httpRequest.Timeout = 100000;

                using (var response = httpRequest.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var fs = File.Open(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Reads in 102400-byte chunks (100 * 1024).
                    int bufferlenght = 100 * 1024;
                    byte[] buffer = new byte[bufferlenght];
                    // The first read happens before the loop so a zero-length body skips it and
                    // goes straight to the completion check.
                    int lenght = responseStream.Read(buffer, 0, bufferlenght);
                    contentLength = response.ContentLength;

                    while (lenght > 0)
                    {
                        progress += lenght;
                        fs.Write(buffer, 0, lenght);
                        // The next chunk is read before progress is raised, so each event reports
                        // bytes already written to the file.
                        lenght = responseStream.Read(buffer, 0, bufferlenght);

                        if (DownloadProgressChanged != null)
                        {
                            DownloadProgressChangedEventArgsExt args = new DownloadProgressChangedEventArgsExt();
                            args.BytesReceived = progress;
                            // Example: 204800 of 409600 bytes gives 0.5 * 100 = 50.
                            args.ProgressPercentage = (float)((double)progress / response.ContentLength) * 100;
                            DownloadProgressChanged(this, args);
                        }
                    }
                }
                if (DownloadFileCompleted != null)
                {
                    DownloadDataCompletedEventArgsExt eventargs = new DownloadDataCompletedEventArgsExt();
                    eventargs.Cancelled = false;
                    // A response with unknown length has ContentLength -1, which never equals
                    // progress, so it completes with this error even when all data arrived.
                    if (contentLength != progress)
                        eventargs.Error = new Exception("Unmatching content lenght");
                    DownloadFileCompleted(this, eventargs);
                }
            }
            catch (Exception ex)
            {
                // Request, network and file errors are passed to the completion event instead of
                // propagating, since nothing else observes this thread.
                if (DownloadFileCompleted != null)
                {
                    DownloadDataCompletedEventArgsExt eventargs = new DownloadDataCompletedEventArgsExt();
                    eventargs.Cancelled = false;
                    eventargs.Error = ex;
                    DownloadFileCompleted(this, eventargs);
                }
            }
        }
    }
}
