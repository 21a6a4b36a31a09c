/*
 * Drives a real TrayApplication through its tray menu and checks three things: the node server
 * process it launches, the status text it shows, and the lines that launched programs append to a
 * per-test temp log. Each test builds the app with Start, or calls Main directly. It then polls
 * with Until, which pumps Windows Forms messages so the health timer and queued callbacks can run.
 * Private fields are read by reflection through Field, so renaming them in TrayApplication breaks
 * these tests. Dispose stops the timer and kills a still-running server so it does not linger into
 * the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiroZa.Tests
{
    // The jobs of the tray program, through the real TrayApplication and the stand-ins of stubs/
    // (run under stubs/desktop). Port 5500 and the singleton mutex are shared, so the tests stay
    // in one class, which xunit runs one test after another.
    public class TrayApplicationTests : IDisposable
    {
        /// <summary>
        /// Compared with exact string equality, so any change to this wording in TrayApplication
        /// must be copied here.
        /// </summary>
        private const string RUNNING = "Status Server: Berjalan (Port 5500)";
        /// <summary>
        /// Matched as a substring anywhere in the log, so a longer line that starts with this URL
        /// also counts.
        /// </summary>
        private const string STUDIO_OPENED = "browser: http://localhost:5500";

        /// <summary>
        /// The folder the tests expect to hold server.js and the projects folder.
        /// </summary>
        private readonly string appDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// GetTempFileName creates the file empty, so Logged can be read before anything has been
        /// written to it.
        /// </summary>
        private readonly string log = Path.GetTempFileName();
        private TrayApplication app;

        public TrayApplicationTests()
        {
            // Set before any process starts so that children inherit it; xunit builds a new
            // instance for each test, so each test gets its own log file.
            Environment.SetEnvironmentVariable("STUBS_LOG", log);
        }

        public void Dispose()
        {
            if (app != null)
            {
                // The timer is stopped first so that a late tick cannot see the dead server and
                // start another one.
                Field<System.Windows.Forms.Timer>("healthTimer").Stop();
                Process server = Field<Process>("serverProcess");
                if (server != null && !server.HasExited)
                {
                    server.Kill();
                    // Waiting for exit lets the process end before the next test runs a server on
                    // port 5500.
                    server.WaitForExit();
                }
            }
            File.Delete(log);
        }

        [Fact]
        public void StartRunsServerJsFromItsFolderAndShowsItRunning()
        {
            Start();
            Process server = Field<Process>("serverProcess");
            // The script's full path must be wrapped in double quotes, so a folder with spaces
            // still reaches node as one argument.
            Assert.Equal("\"" + Path.Combine(appDir, "server.js") + "\"", server.StartInfo.Arguments);
            // BaseDirectory ends with a separator, while the working directory the app sets is
            // expected without one.
            Assert.Equal(appDir.TrimEnd(Path.DirectorySeparatorChar), server.StartInfo.WorkingDirectory);
            Assert.True(Until(() => Status == RUNNING));
            Assert.False(server.HasExited);
        }

        [Fact]
        public void OpenFlagSendsTheBrowserToTheStudioOnceTheServerAnswers()
        {
            Start("--open");
            Assert.True(Until(() => Logged.Contains(STUDIO_OPENED)));
            Assert.True(HealthAnswers());
        }

        [Fact]
        public void SecondLaunchOpensTheBrowserAndStartsNoServer()
        {
            // Holding the named mutex makes this launch the second one; Join(5000) shows that Main
            // returns instead of staying in a message loop.
            using (new Mutex(true, "MiroZa_Tray_Singleton"))
            {
                Thread second = new Thread(() => TrayApplication.Main(new string[0])) { IsBackground = true };
                second.Start();
                Assert.True(second.Join(5000));
            }
            Assert.True(Until(() => Logged.Contains(STUDIO_OPENED)));
            // Nothing may answer on the health URL, which shows the second launch started no
            // server.
            Assert.False(HealthAnswers());
        }

        [Fact]
        public void OpenStudioSendsTheBrowserToTheStudio()
        {
            Start();
            Click("Buka MiroZa Studio");
            Assert.True(Until(() => Logged.Contains(STUDIO_OPENED)));
        }

        [Fact]
        public void HealthWatchShowsLoadingThenStartsADeadServerAgain()
        {
            Start();
            Assert.True(Until(HealthAnswers));
            Process first = Field<Process>("serverProcess");
            // Killing the process from outside the app makes its next health check fail.
            first.Kill();
            Assert.True(Until(() => Status == "Status Server: Memuat..."));
            // Reference inequality shows that a new Process object replaced the killed one.
            Assert.True(Until(() => Field<Process>("serverProcess") != first && Status == RUNNING));
        }

        [Fact]
        public void HealthWatchWaitsForASlowStartAndStartsNoSecondServer()
        {
            string slowNode = Path.Combine(Path.GetTempPath(), "slow", "node");
            Directory.CreateDirectory(Path.GetDirectoryName(slowNode));
            // The script sleeps 4 s and strips the first PATH entry (its own folder). It then
            // execs the real node, so the server answers late.
            File.WriteAllText(slowNode, "#!/bin/sh\nsleep 4\nPATH=${PATH#*:} exec node \"$@\"\n");
            Process.Start("chmod", "+x " + slowNode).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The script's folder is put first in PATH so the app finds it before the real node.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(slowNode) + ":" + path);
            try
            {
                Start();
                Process first = Field<Process>("serverProcess");
                Assert.True(Until(() => Status == RUNNING));
                // The same object means health ticks during the 4 s delay did not start a second
                // server.
                Assert.Same(first, Field<Process>("serverProcess"));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void RestartKillsTheOldServerAndStartsANewOne()
        {
            Start();
            Assert.True(Until(HealthAnswers));
            Process old = Field<Process>("serverProcess");
            // This separate handle on the same id can still be watched after the app replaces its
            // own Process object.
            Process watch = Process.GetProcessById(old.Id);
            Click("Restart Server");
            Assert.True(Until(() => watch.HasExited));
            Assert.NotSame(old, Field<Process>("serverProcess"));
            Assert.True(Until(HealthAnswers));
        }

        [Fact]
        public void ProjectsFolderIsCreatedAndOpenedInExplorer()
        {
            string projects = Path.Combine(appDir, "projects");
            // The folder is deleted first, so the assert shows that the menu item itself creates
            // it.
            if (Directory.Exists(projects)) Directory.Delete(projects, true);
            Start();
            Click("Folder Proyek");
            Assert.True(Directory.Exists(projects));
            Assert.True(Until(() => Logged.Contains("explorer: " + projects)));
        }

        [Fact]
        public void ExitStopsTheWatchKillsTheServerAndHidesTheIcon()
        {
            Start();
            Assert.True(Until(HealthAnswers));
            Process server = Field<Process>("serverProcess");
            Click("Keluar");
            // Checked right after the click with no message pumping, so the timer must be disabled
            // synchronously by the handler.
            Assert.False(Field<System.Windows.Forms.Timer>("healthTimer").Enabled);
            Assert.True(Until(() => server.HasExited && !HealthAnswers()));
            Assert.False(Field<NotifyIcon>("trayIcon").Visible);
        }

        [Fact]
        public void AServerAlreadyAnsweringIsReused()
        {
            using (Process running = Process.Start(new ProcessStartInfo("node", "server.js") { WorkingDirectory = appDir, UseShellExecute = false }))
            {
                try
                {
                    Assert.True(Until(HealthAnswers));
                    // The studio answers before Application.Run would show the form.
                    app = new TrayApplication(new[] { "--open" });
                    // A null field means the app reused the answering server instead of launching
                    // its own.
                    Assert.Null(Field<Process>("serverProcess"));
                    Assert.Equal(RUNNING, Status);
                    Thread.Sleep(1000);
                    Assert.True(Until(() => Logged.Contains(STUDIO_OPENED)));
                }
                finally
                {
                    running.Kill();
                    running.WaitForExit();
                }
            }
        }

        [Fact]
        public void WithoutServerJsNothingStarts()
        {
            string serverJs = Path.Combine(appDir, "server.js");
            // server.js is moved aside only while the app is built. The finally block restores it
            // even if Start throws, so later tests still find it.
            File.Move(serverJs, serverJs + ".away");
            try { Start(); }
            finally { File.Move(serverJs + ".away", serverJs); }
            Assert.Null(Field<Process>("serverProcess"));
            // The status keeps its initial text because no start was attempted.
            Assert.Equal("Status: Memulai Server...", Status);
        }

        [Fact]
        public void StatusShowsTheFailureWhenNodeCannotStart()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH then names a file rather than a folder, so node cannot be found and the process
            // start fails.
            Environment.SetEnvironmentVariable("PATH", log);
            try { Start(); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Equal("Status: Gagal Mulai Server", Status);
        }

        // Constructs the program as Main does and shows it, as Application.Run would.
        private void Start(params string[] args)
        {
            app = new TrayApplication(args);
            app.Show();
        }

        // Waits up to 10 s for the condition, pumping messages for the timer and BeginInvoke.
        private static bool Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Gives up after 10 s and returns false; callers pass the result to Assert.True.
                if (watch.ElapsedMilliseconds > 10000) return false;
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }

        private void Click(string text)
        {
            // First throws if no item has exactly this text. PerformClick runs the item's Click
            // handler at once, on this thread.
            Field<ContextMenu>("trayMenu").MenuItems.Cast<MenuItem>().First(item => item.Text == text).PerformClick();
        }

        private T Field<T>(string name)
        {
            // GetField returns null for a missing name, which ends in a NullReferenceException; a
            // field of another type fails the cast.
            return (T)typeof(TrayApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        private string Status
        {
            get { return Field<MenuItem>("statusMenuItem").Text; }
        }

        private string Logged
        {
            // The whole file is reread on each access, so every poll sees the lines appended since
            // the last one.
            get { return File.ReadAllText(log); }
        }

        private static bool HealthAnswers()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Only a WebException (refused connection, timeout or error status) counts as
                    // no answer; any other exception propagates to the test.
                    client.DownloadString("http://127.0.0.1:5500/api/health");
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
