/*
 * Shows a progress form that, on its own, downloads an install manager and its runtime libraries
 * into the TEMP folder and then launches it. The constructor builds the delegates and starts a
 * BackgroundWorker that checks the registry for the .NET Framework release, sends one analytics
 * POST, downloads each file and starts the manager. The worker never touches controls directly:
 * status text, progress, error boxes and the close are all run through the delegates with Invoke,
 * so the window handle and delegates must exist before the worker starts. Each download is probed
 * with HEAD and then run asynchronously, and the worker polls a shared FileDownloadInfo until the
 * completion handler marks it done.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BlobInstaller
{
    public partial class BlobInstall : Form
    {
        // delegate to update UI element
        delegate void DisplayErrorDelegate(string err, string errhdr);
        delegate void CloseFormDelegate();
        delegate void UpdateStatusDisplayDelegate(string msg, int increment, bool bOverwrite);

        // message box delegates
        Delegate    displayErrorDelegate;
        Delegate    closeFormDelegate;
        Delegate    updateStatusDelegate;
        /// <summary>
        /// Error text and header that CloseForm shows before closing; set by BlobInstallerCompleted
        /// or by a failure to start the worker, and cleared in StartInstallerThread.
        /// </summary>
        string      err;
        string      errhdr;

        // close the form
        private void CloseForm()
        {
            // is there an error to display?
            if ( ! String.IsNullOrEmpty(err))
            {
                // A stored error without a header still gets shown, under this default header.
                if (String.IsNullOrEmpty(errhdr))
                    errhdr = "Cannot Start Blob Installer";

                MessageBox.Show(err, errhdr,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);

                this.DialogResult = DialogResult.OK;
            }
            else
            {
                this.DialogResult = DialogResult.OK;
            }

            // This form is the one passed to Application.Run in Main, so closing it ends the
            // message loop and the program.
            this.Close();
        }
        // show error in modal window
        private void DisplayError(string err, string errhdr)
        {
            // Nothing is shown unless both text and header are non-empty; every caller in this
            // form passes a header.
            if (String.IsNullOrEmpty(err) || String.IsNullOrEmpty(errhdr))
                return;

            MessageBox.Show(err, errhdr,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // generate a web analytics event
        private Boolean GenerateAnalyticsEvent()
        {
            string          postData = null;
            HttpWebRequest  webrequest;
            HttpWebResponse httpwebresponse = null;

            // Any failure, such as a bad URL from settings or no network, is swallowed and gives
            // false; the caller ignores the result, so analytics never stops the install.
            try
            {
                // create a data object
                postData = "v=1" +
                    "&t=event" +
                    "&tid=UA-XXXXXXXX-X" +
                    "&cid=555" +
                    "&ec=Download" +
                    "&ea=Installer" +
                    "&el=BlobInstallMgr.exe" +
                    "&aip=1" +
                    "&ds=app";

                // create request and set parameters
                webrequest = (HttpWebRequest)WebRequest.Create(
                                                    Properties.Settings.Default.AnalyticsUrl);
                webrequest.Method = "POST";
                webrequest.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(postData);

                // add POST data to request
                if (bytes != null && bytes.Length > 0)
                {
                    System.IO.Stream reqStream = webrequest.GetRequestStream();
                    reqStream.Write(bytes, 0, bytes.Length);
                    reqStream.Close();
                }

                // get response
                httpwebresponse = (HttpWebResponse)webrequest.GetResponse();
                if (httpwebresponse == null ||
                    httpwebresponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every return path, releasing the connection even when the status check
                // returns false.
                if (httpwebresponse != null)
                    httpwebresponse.Close();
            }

            return false;
        }


        // update the textbox if there is a valid message, then increment the
        // progress bar, validating that it remains in-bounds.
        void UpdateStatusDisplay(string msg, int increment, bool bOverwrite)
        {
            try
            {
                // add message to display
                if ( ! String.IsNullOrEmpty(msg))
                {
                    string  tmp = this.textBox1.Text;

                    // bOverwrite does not clear the box; it only skips the blank-line separator.
                    // For example, "Checking system requirements . . ." followed by "done" with
                    // bOverwrite true gives "Checking system requirements . . .done" on one line,
                    // while false would put two new lines between them.
                    if ((! bOverwrite) && !String.IsNullOrEmpty(tmp))
                        tmp += Environment.NewLine + Environment.NewLine;
                    tmp += msg;

                    this.textBox1.Text = tmp;
                }

                // increment progress
                if (increment != 0)
                {
                    // Keeps the bar within 0..100; for example 68 plus the final 100 gives 168,
                    // which is stored as 100.
                    int val = this.progressBar1.Value + increment;

                    if (val < 0)
                        val = 0;
                    else if (val > 100)
                        val = 100;

                    this.progressBar1.Value = val;
                }
            }
            catch (Exception)
            { }
        }

        // update the status display on the UI thread
        private void UpdateStatus(string msg, int increment, bool bOverwrite)
        {
            // The delegate is null until StartInstallerThread assigns it, and calls made before
            // that are dropped.
            if (updateStatusDelegate == null)
                return;

            try
            {
                // Invoke blocks the worker until the UI thread has run the update; any failure,
                // such as a closed form, is ignored so status output never aborts the install.
                this.Invoke(updateStatusDelegate, new object[] { msg, increment, bOverwrite });
            }
            catch (Exception)
            { }
        }

        // BlobInstaller() thread has completed
        private void BlobInstallerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Error is set only when InitiateBlobInstall itself throws; most failures are caught
            // and shown earlier, so err usually stays null and the form closes without a message.
            // Cancelled cannot be true here because the worker does not support cancellation.
            if ( ! e.Cancelled && e.Error != null)
            {
                this.err    = e.Error.Message;
                this.errhdr = "Cannot Start Blob Installer";
            }

            CloseForm();
        }

        // check the Microsoft .Net version: v4.5 or higher is required
        private bool CheckSystemRequirements()
        {
            RegistryKey key;
            int         release = 0;

            try
            {
                UpdateStatus("Checking system requirements . . .", 0, false);

                // Reads the 32-bit view of HKLM, so the same key path is used on 32-bit and 64-bit
                // Windows.
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                RegistryView.Registry32).OpenSubKey(
                                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\");
            
                if (key != null && key.GetValue("Release") != null)
                    release = (int)key.GetValue("Release");
                if (key != null)
                    key.Close();
            }
            catch (Exception)
            { }

            // Appends "done" to the current status line and moves the bar 33 points.
            UpdateStatus("done", BLOB_STARTUP_STEP_SIZE, true);
            
            // A Release below 378389 is treated as missing 4.5; a missing key gives 0 and so
            // triggers the warning. InitiateBlobInstall ignores the returned false, so the
            // downloads go on after the user dismisses the box.
            if (release < 378389)
            {
                string  msg = "Microsoft.NET Framework Version 4.5 or higher is not installed in " +
                                "this system. This is required for Blob to run." + Environment.NewLine +
                                Environment.NewLine +
                                "Please install this from the Microsoft website or via Windows Updates. We'll " +
                                "continue to install Blob but it will NOT run until this is installed.";

                // The message box runs on the UI thread, and Invoke holds the worker until it is
                // dismissed.
                this.Invoke(displayErrorDelegate, new object[] { msg, "Microsoft .NET Framework Missing" } );
                return false;
            }

            return true;
        }


        // asynchronous file download has completed
        void FileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            FileDownloadInfo    info = null;

            try
            {
                // UserState is the FileDownloadInfo that DownloadFile passed to DownloadFileAsync.
                if (e.UserState != null)
                    info = e.UserState as FileDownloadInfo;

                if (e.Error != null)
                {
                    this.Invoke(displayErrorDelegate,
                            new object[]
                            {
                                "Cannot download file" +
                                    (info == null ? null : " \"" + info.url + "\"") +
                                    " (" + e.Error.Message + ").",
                                "Cannot Download File" });
                    return;
                }

                // Success is recorded only when the download reported no error.
                if (info != null)
                    info.bDownloadSucceeded = true;
                return;
            }
            catch (Exception)
            { }
            finally
            {
                // Runs on every path, so the polling loop in DownloadFile always ends; the
                // WebClient is disposed here because DownloadFile keeps no reference to it.
                if (info != null)
                    info.bDownloadCompleted = true;
                ((WebClient)sender).Dispose();
            }
        }

        // download a file. returns the FQPath to the file if downloaded
        private string DownloadFile(string url, string fullPath)
        {
            // Callers treat null or empty as failure and stop the whole download sequence.
            if (String.IsNullOrEmpty(url) || String.IsNullOrEmpty(fullPath))
                return null;

            FileDownloadInfo    info = new FileDownloadInfo(url, fullPath);
            HttpWebResponse     httpwebresponse = null;

            // check for file existence
            try
            {
                HttpWebRequest  request = (HttpWebRequest)WebRequest.Create(new Uri(url));

                request.Method = "HEAD";
                httpwebresponse = (HttpWebResponse)request.GetResponse();

                // ContentLength is -1 when the server sends no length, so that case is rejected as
                // well as any file under 10 KB, before anything is written to disk.
                if (httpwebresponse == null ||
                    httpwebresponse.StatusCode != HttpStatusCode.OK ||
                    httpwebresponse.ContentLength < MIN_DOWNLOADED_FILESIZE)
                {
                    this.Invoke(displayErrorDelegate,
                        new object[] { "Cannot download file \"" + url + "\".",
                                        "Cannot Download File" } );
                    return null;
                }
            }
            catch (Exception exc)
            {
                this.Invoke(displayErrorDelegate,
                    new object[] { "Cannot download file \"" + url + "\" (" + exc.Message + ").",
                                    "Cannot Download File" } );
                return null;
            }
            finally
            {
                if (httpwebresponse != null)
                    httpwebresponse.Close();
            }

            try
            {
                WebClient       client = new WebClient();
                Uri             uri = new Uri(url);

                // async and wait for success/completion
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(this.FileDownloadComplete);
                // The info object is handed over as the user state and is the only link between
                // this method and FileDownloadComplete.
                client.DownloadFileAsync(uri, fullPath, info);
            }
            catch (Exception exc)
            {
                this.Invoke(displayErrorDelegate,
                    new object[] { "Cannot download \"" + url + "\" (" + exc.Message + ").",
                                    "Cannot Download File" });
                return null;
            }

            // Checks every 500 ms until the completion handler sets bDownloadCompleted, whether
            // the download succeeded or failed.
            while ( ! info.bDownloadCompleted)
            {
                Thread.Sleep(BLOB_STARTUP_POLL_INTERVAL);
                Application.DoEvents();
            }

            // ensure the download succeeded and the file exists and is of the minimum size
            try
            {
                // The size is checked again on disk, so a file that came in shorter than the HEAD
                // response said is still rejected.
                if ( ! info.bDownloadSucceeded || ! File.Exists(fullPath))
                    return null;

                FileInfo  fi = new System.IO.FileInfo(fullPath);
                if (fi == null || fi.Length < MIN_DOWNLOADED_FILESIZE)
                    return null;
            }
            catch (Exception)
            { }

            return fullPath;
        }


        // download blob install manager and dependent binaries
        private string DownloadBlobInstallationFiles()
        {
            try
            {
                UpdateStatus("Downloading Blob Install Manager and libraries . . .", 0, false);
                GenerateAnalyticsEvent();

                string  dir = Environment.GetEnvironmentVariable("TEMP");
                string[] filenames = {
                        "BlobInstallMgr.exe",
						"msvcp140.dll",
						"vcruntime140.dll",
						"vccorlib140.dll",
						"concrt140.dll"
                    };

                // Files are fetched in this order and the first failure returns null; files
                // already downloaded are left in TEMP.
                foreach(string filename in filenames)
                {
                    string url = Properties.Settings.Default.DownloadUrl + filename;
                    string tmpPath = dir + "\\" + filename;

                    if (String.IsNullOrEmpty(DownloadFile(url, tmpPath)))
                        return null;

                    // Integer division gives 35 / 5 = 7 points per file, so five files add exactly
                    // 35 and the bar reaches 68 after the downloads.
                    UpdateStatus(null, BLOB_STARTUP_DONE_STEP_SIZE / filenames.Length, true);
                }

                return dir;
            }
            catch(Exception exc)
            {
                this.Invoke(displayErrorDelegate,
                    new object[] { "Cannot download the Blob Install Manager and required libraries (" +
                                        exc.Message + ").",
                                    "Cannot Download File" } );
            }
            finally
            {
                // Runs even after a failure, so the status line always ends with "done".
                UpdateStatus("done", 0, true);
            }

            return null;
        }


        // run the Blob installer
        private bool StartBlobInstaller(string folder)
        {
            UpdateStatus("Starting the  Blob install Manager . . .", 0, false);

            if (String.IsNullOrEmpty(folder))
                return false;

            // blobInstallMgr names the same file that DownloadBlobInstallationFiles fetched first,
            // so the path points at the just-downloaded copy.
            string  path = folder + "\\" + blobInstallMgr;
            try
            {
                // make sure blob installer file exists
                if ( ! File.Exists(path))
                {
                    this.Invoke(displayErrorDelegate,
                        new object[] { "Cannot find Blob installer \"" +
                                            blobInstallMgr + "\" on this system",
                                        "Cannot Run Installer"} );
                    return false;
                }

                Process process = new Process();
                ProcessStartInfo startInfo =
                    new ProcessStartInfo(path, null);

                // The executable is started directly rather than through the shell, with the
                // download folder as its working directory.
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = folder;
                process.StartInfo = startInfo;

                process.Start();
                // Close frees this Process object only; the installer keeps running and is not
                // waited for.
                process.Close();
                return true;
            }
            catch (Exception exc)
            {
                this.Invoke(displayErrorDelegate,
                    new object[] { "Cannot start Blob installer \"" + path + "\" (" +
                                         exc.Message + ").",
                                    "Cannot Run Installer"} );
            }
            finally
            {
                // Adding 100 always fills the bar once the clamp is applied, whether or not the
                // start succeeded.
                UpdateStatus("done", 100, true);
            }

            return false;
        }

        // download blob install manager and run it
        private void InitiateBlobInstall(object sender, DoWorkEventArgs e)
        {
            string  folder;

            // check requirements and warn if not installed
            CheckSystemRequirements();

            // TLS 1.1/1.2 required for the SSL connections
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
                // not supported prior .NET 4.5; 
            }

            // download the installer to the TEMP folder and wait
            if (String.IsNullOrEmpty(folder = DownloadBlobInstallationFiles()))
            {
                // The form is closed here only when downloading fails; after a start attempt the
                // worker returns and BlobInstallerCompleted closes it.
                this.Invoke(closeFormDelegate);
                return;
            }

            // run installer
            StartBlobInstaller(folder);
        }

        // start installer in a background thread
        void StartInstallerThread()
        {
            // Clears any error from an earlier run so CloseForm shows only errors from this run.
            this.err = this.errhdr = null;

            // generates a close delegate
            this.closeFormDelegate = new CloseFormDelegate(CloseForm);

            // generates a displayError delegate
            this.displayErrorDelegate = new DisplayErrorDelegate(DisplayError);

            // generate the statusDisplay delegate
            this.updateStatusDelegate = new UpdateStatusDisplayDelegate(UpdateStatusDisplay);

            // start access request initiation on separate thread
            try
            {
                BackgroundWorker    worker = new BackgroundWorker();

                // InitiateBlobInstall runs on a thread-pool thread, which is why it reaches the
                // form only through the Invoke delegates.
                worker.DoWork += new DoWorkEventHandler(this.InitiateBlobInstall);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                    this.BlobInstallerCompleted);
                worker.WorkerReportsProgress = false;
                worker.WorkerSupportsCancellation = false;

                worker.RunWorkerAsync();
            }
            catch (Exception exc)
            {
                // The error is stored rather than shown directly, so CloseForm displays it as the
                // form closes.
                this.err = "Cannot start the Blob Installer background thread (" +
                    exc.Message + ")";
                this.errhdr = "Cannot Start Blob Installer";
                this.Invoke(closeFormDelegate);
            }
        }

        // main forms constructor
        public BlobInstall()
        {
            InitializeComponent();
            // Must come before StartInstallerThread, because the worker may call Invoke as soon as
            // it starts.
            CreateHandle();     // the worker's Invoke calls need the window handle
            StartInstallerThread();
        }


        /// <summary>
        /// Progress points for the requirements check; with the 35 for downloads, the bar stands at
        /// 68 before the final step fills it.
        /// </summary>
        const Int32 BLOB_STARTUP_STEP_SIZE = 33;
        const Int32 BLOB_STARTUP_DONE_STEP_SIZE = 35;
        /// <summary>
        /// Poll interval in milliseconds for the download wait loop.
        /// </summary>
        const Int32 BLOB_STARTUP_POLL_INTERVAL = 500;     // msec
        /// <summary>
        /// Minimum file size in bytes (10 * 1024 = 10240), checked both on the HEAD response and on
        /// the file written to disk.
        /// </summary>
        static Int32 MIN_DOWNLOADED_FILESIZE = 10 * 1024;   // 10K
        static String blobInstallMgr = "BlobInstallMgr.exe";
    }


    /// <summary>
    /// Download state shared between the waiting worker and FileDownloadComplete; the handler sets
    /// bDownloadSucceeded first and then bDownloadCompleted, and the worker polls for the latter.
    /// </summary>
    public class FileDownloadInfo
    {
        public FileDownloadInfo(string url, string fullpath)
        {
            this.url = url;
            this.fullpath = fullpath;
            this.bDownloadCompleted = false;
        }

        public FileDownloadInfo()
        {
            url = fullpath = null;
            this.bDownloadCompleted = false;
        }

        public string url;
        public string fullpath;
        public bool bDownloadCompleted;
        public bool bDownloadSucceeded;
    }

    static class Program
    {
        // The main entry point for the application.
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes, which happens after the worker completes or a download
            // fails.
            Application.Run(new BlobInstall());
        }
    }
}
