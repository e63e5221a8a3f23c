/*
 * Each test runs the BlobInstall window end to end against a BlobServer process on a free loopback
 * port and reads back what the window showed. Every test object gets its own TEMP folder, served
 * folder, registry Release value and server, and Dispose stops that server. Run posts the window
 * to the single shared UI thread and blocks until the window closes. A timer on that thread
 * records and closes every other form that opens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BlobInstaller.Tests
{
    // Runs the real BlobInstall window against the stand-in server of stubs/.
    // The test command sets MONO_IOMAP=all, as the program's start does.
    public class BlobInstallTests : IDisposable
    {
        // named as the program reads it: Mono keeps a key's values under the name it was opened by
        const string NetKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
        /// <summary>
        /// One shared generator for file contents and sizes, so each run serves different bytes.
        /// </summary>
        static readonly Random random = new Random();
        /// <summary>
        /// Files[0] must stay the manager: ServeAll copies the built executable for it and random
        /// bytes for the rest.
        /// </summary>
        static readonly string[] Files =
            { "BlobInstallMgr.exe", "msvcp140.dll", "vcruntime140.dll", "vccorlib140.dll", "concrt140.dll" };

        /// <summary>
        /// Field initializers run once per test object, so each test starts with two new, empty
        /// folders.
        /// </summary>
        readonly string temp = NewFolder();
        readonly string served = NewFolder();
        readonly Process server;
        /// <summary>
        /// Filled from the server's asynchronous output callback, so every read and write takes a
        /// lock on the list.
        /// </summary>
        readonly List<string> serverLines = new List<string>();

        // what one run of the window showed
        class Shown
        {
            public string Title;    // once the window is shown
            public string Status;
            public List<string> Captions = new List<string>();
        }

        // Mono's Windows Forms serves one UI thread a process: every window runs on this one
        static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once, before the first test object, so the registry path is set before any registry
        /// key is opened.
        /// </summary>
        static BlobInstallTests()
        {
            // Mono's LocalMachine registry, for this run only
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());

            // The thread takes queued work for the life of the process. It is a background thread
            // so it does not hold the process open, and it is STA as Windows Forms needs.
            Thread ui = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public BlobInstallTests()
        {
            Environment.SetEnvironmentVariable("TEMP", temp);
            // A Release value is present by default, and NetRequirementIsCheckedAndOnlyWarnedAbout
            // removes it to get the warning.
            SetRelease(528040);

            // Binding to port 0 lets the system pick a free port, which is released again so
            // BlobServer can listen on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string url = "http://127.0.0.1:" + port + "/";
            // Both settings point at the same server: downloads GET files from the folder root,
            // and analytics POSTs to /collect, whose body the server prints.
            Properties.Settings.Default["DownloadUrl"] = url;
            Properties.Settings.Default["AnalyticsUrl"] = url + "collect";

            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Bin("BlobServer.exe") + "\" \"" + served + "\" " + port);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            server = Process.Start(info);
            server.OutputDataReceived += (s, e) => { lock (serverLines) serverLines.Add(e.Data); };
            server.BeginOutputReadLine();
            // it writes "serving ..." once it listens
            SpinWait.SpinUntil(() => { lock (serverLines) return serverLines.Count > 0; }, 10000);
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Bin(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        static void SetRelease(int? release)
        {
            // CreateSubKey opens the key or makes it. With null the value is deleted, and passing
            // false means no exception if it is already gone.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(NetKey);
            if (release.HasValue)
                key.SetValue("Release", release.Value);
            else
                key.DeleteValue("Release", false);
        }

        // the manager stand-in and four libraries of random bytes, at least 10 KiB each
        void ServeAll()
        {
            File.Copy(Bin("BlobInstallMgr.exe"), Path.Combine(served, Files[0]));
            foreach (string name in Files.Skip(1))
                Serve(name, 10240 + random.Next(1000));
        }

        void Serve(string name, int size)
        {
            byte[] bytes = new byte[size];
            random.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(served, name), bytes);
        }

        // runs the window as Program.Main does, on the UI thread, closing each
        // message box that it shows and recording its caption
        static Shown Run()
        {
            Shown shown = new Shown();
            ManualResetEvent closed = new ManualResetEvent(false);
            // The caller blocks on closed while the UI thread runs the window. Application.Run
            // returns only when the form closes.
            uiWork.Add(() =>
            {
                BlobInstall form = new BlobInstall();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

                timer.Interval = 50;
                // The timer ticks on the UI thread every 50 ms. Any open form other than the
                // window is taken as a message box.
                timer.Tick += (s, e) =>
                {
                    // ToList takes a copy first, because Close changes Application.OpenForms
                    // during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        shown.Captions.Add(box.Text);
                        box.Close();
                    }
                };
                form.Shown += (s, e) => shown.Title = form.Text;
                // Read at FormClosing, while the controls still exist. Single throws unless there
                // is exactly one TextBox.
                form.FormClosing += (s, e) => shown.Status = form.Controls.OfType<TextBox>().Single().Text;
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                closed.Set();
            });
            Assert.True(closed.WaitOne(60000), "the window did not close");
            return shown;
        }

        // a server whose connection breaks off partway through each download, leaving
        // 20,000 of the 40,000 bytes it announces
        static void CutOff(TcpListener listener)
        {
            // cutter.Stop makes AcceptSocket throw a SocketException, which is caught here and
            // ends the thread.
            try
            {
                while (true)
                    using (Socket client = listener.AcceptSocket())
                    {
                        byte[] request = new byte[4096];
                        // Only the first receive is read, which is enough to tell GET from HEAD.
                        // HEAD gets headers alone.
                        bool get = Encoding.ASCII.GetString(request, 0, client.Receive(request)).StartsWith("GET");

                        client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 40000\r\nConnection: close\r\n\r\n"));
                        if (get)
                        {
                            // Half of the announced 40000 bytes, all zero. The pause lets the
                            // client read them before the connection drops.
                            client.Send(new byte[20000]);
                            Thread.Sleep(500);
                        }
                        // Linger on with a zero timeout makes disposing the socket send a reset
                        // instead of a normal close.
                        client.LingerState = new LingerOption(true, 0);     // closes with a reset
                    }
            }
            catch (SocketException)
            { }
        }

        [Fact]
        public void StartOpensTheWindowAndItsWorkerReportsToIt()
        {
            Shown shown = Run();

            Assert.Equal("Preparing For Blob Install", shown.Title);
            Assert.StartsWith("Checking system requirements", shown.Status);
        }

        [Fact]
        public void NetRequirementIsCheckedAndOnlyWarnedAbout()
        {
            Shown shown = Run();
            // With the Release value present, the check ends in "done" and no .NET box appears.
            Assert.StartsWith("Checking system requirements . . .done" + Environment.NewLine, shown.Status);
            Assert.DoesNotContain("Microsoft .NET Framework Missing", shown.Captions);

            SetRelease(null);
            shown = Run();
            Assert.StartsWith("Checking system requirements . . .done" + Environment.NewLine, shown.Status);
            // Without it, the warning is the first box shown, yet the run still goes on to
            // download.
            Assert.Equal("Microsoft .NET Framework Missing", shown.Captions.First());
            Assert.Contains("Downloading Blob Install Manager and libraries . . .", shown.Status);
        }

        [Fact]
        public void DownloadsReportsAndStartsTheManager()
        {
            ServeAll();

            Shown shown = Run();

            // A complete download shows no message box at all.
            Assert.Empty(shown.Captions);
            foreach (string name in Files)
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, name)),
                             File.ReadAllBytes(Path.Combine(temp, name)));
            lock (serverLines)
                Assert.Contains("v=1&t=event&tid=UA-XXXXXXXX-X&cid=555&ec=Download&ea=Installer" +
                                "&el=BlobInstallMgr.exe&aip=1&ds=app", serverLines);
            string ran = Path.Combine(temp, "BlobInstallMgr.ran");
            // The manager runs as its own process, so this polls for its marker for up to 100 ×
            // 100 ms = 10 s.
            for (int i = 0; i < 100 && !File.Exists(ran); i++)
                Thread.Sleep(100);
            // The marker holds the manager's working folder, which shows it was started in TEMP.
            Assert.Equal("Blob Install Manager ran in " + temp, File.ReadAllText(ran));
        }

        [Fact]
        public void DownloadFailureShowsErrorAndStartsNothing()
        {
            ServeAll();

            // Three failures: a missing file (404), a file of 10239 bytes, and a connection that
            // breaks off.
            File.Delete(Path.Combine(served, "concrt140.dll"));
            Shown missing = Run();
            // 10239 is one byte below 10240, the smallest size ServeAll produces.
            Serve("concrt140.dll", 10239);
            Shown small = Run();
            TcpListener cutter = new TcpListener(IPAddress.Loopback, 0);
            cutter.Start();
            new Thread(() => CutOff(cutter)) { IsBackground = true }.Start();
            // Only the download URL moves to the breaking server; analytics still go to
            // BlobServer.
            Properties.Settings.Default["DownloadUrl"] = "http://127.0.0.1:" + ((IPEndPoint)cutter.LocalEndpoint).Port + "/";
            Shown cut = Run();
            cutter.Stop();

            foreach (Shown shown in new[] { missing, small, cut })
            {
                Assert.Equal(new[] { "Cannot Download File" }, shown.Captions);
                Assert.DoesNotContain("Starting the  Blob install Manager", shown.Status);
            }
            // Allows a second for a manager to leave its marker, had any run started one.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(temp, "BlobInstallMgr.ran")));
        }
    }
}
