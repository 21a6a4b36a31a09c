/*
 * Runs a single-instance tray app that keeps a local Node server alive and opens its web UI in the
 * browser. Main takes a named mutex, then builds a hidden form that owns the tray icon, starts the
 * server and polls a health URL every three seconds. Each tick updates the status text and
 * restarts the server only when the health check fails and no process is running. Work from the
 * Exited event and the thread-pool waits is passed back through BeginInvoke, because the menu and
 * tray text belong to the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace MiroZa
{
    public class TrayApplication : Form
    {
        /// <summary>
        /// Used only in display text; the two URLs below spell out the port themselves, so changing
        /// the port means editing all three constants.
        /// </summary>
        private const int SERVER_PORT = 5500;
        private const string APP_URL = "http://localhost:5500";
        private const string HEALTH_URL = "http://127.0.0.1:5500/api/health";

        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        private MenuItem statusMenuItem;
        private Process serverProcess;
        private System.Windows.Forms.Timer healthTimer;

        /// <summary>
        /// Kept in a static field so the mutex is not collected and stays owned for the life of the
        /// process; a second launch sees isNewInstance false.
        /// </summary>
        private static Mutex singleInstanceMutex;

        [STAThread]
        public static void Main(string[] args)
        {
            // Single-instance singleton check
            bool isNewInstance;
            singleInstanceMutex = new Mutex(true, "MiroZa_Tray_Singleton", out isNewInstance);

            if (!isNewInstance)
            {
                // App is already running. Just open the browser.
                LaunchBrowserApp(APP_URL);
                // A second instance opens the browser at once, without the readiness wait the
                // first instance uses, and exits without touching the server.
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApplication(args));
        }

        public TrayApplication(string[] args)
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(0, 0);
            // The handle is made now, as the server's Exited event and the --open wait may call
            // BeginInvoke before Application.Run shows the form.
            CreateHandle();

            // The tray must be built first, because StartServerProcess can call UpdateStatus,
            // which writes to statusMenuItem and trayIcon.
            InitializeTray();
            StartServerProcess();

            // A Forms timer raises Tick on the UI thread, so each health probe (up to 800 ms) runs
            // there too.
            healthTimer = new System.Windows.Forms.Timer();
            healthTimer.Interval = 3000; // Check server heartbeat every 3s
            healthTimer.Tick += HealthTimer_Tick;
            healthTimer.Start();

            // Open the browser when started with --open
            bool openBrowser = false;
            foreach (var arg in args)
            {
                if (arg.Equals("--open", StringComparison.OrdinalIgnoreCase))
                {
                    openBrowser = true;
                    break;
                }
            }

            if (openBrowser)
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // The result is ignored: after up to 50 probes the browser opens whether or
                    // not the server answered.
                    WaitForServerReady(10000);
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        LaunchBrowserApp(APP_URL);
                    });
                });
            }
        }

        private void InitializeTray()
        {
            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add(new MenuItem("Buka MiroZa Studio", OnOpenStudio) { DefaultItem = true });
            trayMenu.MenuItems.Add(new MenuItem("-"));
            statusMenuItem = new MenuItem("Status: Memulai Server...") { Enabled = false };
            trayMenu.MenuItems.Add(statusMenuItem);
            trayMenu.MenuItems.Add(new MenuItem("Restart Server", OnRestartServer));
            trayMenu.MenuItems.Add(new MenuItem("Folder Proyek", OnOpenProjectsFolder));
            trayMenu.MenuItems.Add(new MenuItem("-"));
            trayMenu.MenuItems.Add(new MenuItem("Keluar", OnExit));

            // Load icon
            Icon appIcon = SystemIcons.Application;
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(iconPath))
            {
                try { appIcon = new Icon(iconPath); } catch { }
            }

            trayIcon = new NotifyIcon();
            trayIcon.Text = "MiroZa Video Studio (Port " + SERVER_PORT + ")";
            trayIcon.Icon = appIcon;
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;

            trayIcon.DoubleClick += OnOpenStudio;
        }

        private void StartServerProcess()
        {
            // A server already answering on the port is adopted as it is: no process is started
            // and serverProcess stays as it was.
            if (IsServerAlive())
            {
                UpdateStatus(true);
                return;
            }

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string serverJs = Path.Combine(appDir, "server.js");
            if (!File.Exists(serverJs))
            {
                // Fallback to LocalAppData
                serverJs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\MiroZa\\server.js");
            }

            // With no script in either place it returns without changing the status, and the next
            // failed tick calls this method again.
            if (!File.Exists(serverJs))
            {
                return;
            }

            string nodeExe = FindNodeExe();

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodeExe;
                // The path is quoted so a script folder containing spaces stays one argument.
                psi.Arguments = "\"" + serverJs + "\"";
                psi.WorkingDirectory = Path.GetDirectoryName(serverJs);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;

                // Drops the handle of a previous, ended process before a new one replaces it.
                if (serverProcess != null) serverProcess.Dispose();
                serverProcess = new Process();
                serverProcess.StartInfo = psi;
                // Needed for Exited to be raised at all.
                serverProcess.EnableRaisingEvents = true;
                serverProcess.Exited += ServerProcess_Exited;
                serverProcess.Start();
            }
            catch
            {
                // Clearing the field lets HealthTimer_Tick try again on its next failed probe.
                serverProcess = null;
                statusMenuItem.Text = "Status: Gagal Mulai Server";
            }
        }

        private void ServerProcess_Exited(object sender, EventArgs e)
        {
            // Exited is raised on a thread-pool thread, so the menu and tray text are changed on
            // the UI thread. Once the form has closed on exit there is no status left to show.
            try
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    UpdateStatus(false);
                });
            }
            catch (InvalidOperationException) { }
        }

        private void HealthTimer_Tick(object sender, EventArgs e)
        {
            bool alive = IsServerAlive();
            UpdateStatus(alive);
            // Example: the probe fails and serverProcess is null after a failed start, so a new
            // start is tried every 3 s until the health URL returns 200.
            if (!alive && (serverProcess == null || serverProcess.HasExited))
            {
                // A server is started again only once its process has ended, so a slow start is
                // waited for and not run twice.
                StartServerProcess();
            }
        }

        private void UpdateStatus(bool alive)
        {
            if (alive)
            {
                statusMenuItem.Text = "Status Server: Berjalan (Port " + SERVER_PORT + ")";
                trayIcon.Text = "MiroZa Studio: Berjalan (Port " + SERVER_PORT + ")";
            }
            else
            {
                statusMenuItem.Text = "Status Server: Memuat...";
                trayIcon.Text = "MiroZa Studio: Memuat Server...";
            }
        }

        private static bool IsServerAlive()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(HEALTH_URL);
                // Any error, timeout or non-2xx response is caught below and counts as not alive.
                req.Timeout = 800;
                req.Method = "GET";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool WaitForServerReady(int timeoutMs)
        {
            // The counter adds only the 200 ms sleeps, so with probes of up to 800 ms each the
            // real wait can be several times timeoutMs.
            for (int i = 0; i < timeoutMs; i += 200)
            {
                if (IsServerAlive()) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        private void OnOpenStudio(object sender, EventArgs e)
        {
            // The wait runs off the UI thread so the menu stays responsive; only the browser
            // launch is marshalled back.
            ThreadPool.QueueUserWorkItem(delegate
            {
                WaitForServerReady(6000); // Fast 6s wait max before opening browser
                this.BeginInvoke((MethodInvoker)delegate
                {
                    LaunchBrowserApp(APP_URL);
                });
            });
        }

        private void OnRestartServer(object sender, EventArgs e)
        {
            try
            {
                // Killing raises Exited, which queues UpdateStatus(false) on the UI thread.
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                }
            }
            catch { }

            // Blocks the UI thread for half a second. If the old server still answered the health
            // URL after this, StartServerProcess would count it as running and start nothing.
            Thread.Sleep(500);
            StartServerProcess();
            // The balloon is shown whether or not the start succeeded.
            trayIcon.ShowBalloonTip(2000, "MiroZa Studio", "Server berhasil dimulai ulang di port " + SERVER_PORT + ".", ToolTipIcon.Info);
        }

        private void OnOpenProjectsFolder(object sender, EventArgs e)
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Resolved from the app folder, not from the folder where server.js was found, which
            // can be the LocalAppData fallback.
            string projFolder = Path.Combine(appDir, "projects");
            if (!Directory.Exists(projFolder))
            {
                Directory.CreateDirectory(projFolder);
            }
            Process.Start("explorer.exe", projFolder);
        }

        private void OnExit(object sender, EventArgs e)
        {
            // Stopped first so no tick can start a new server while shutdown is under way.
            healthTimer.Stop();
            try
            {
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                }
            }
            catch { }

            if (trayIcon != null)
            {
                // Hidden and disposed before Application.Exit; Dispose(bool) may dispose it again.
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            Application.Exit();
        }

        private static string FindNodeExe()
        {
            string[] commonPaths = new string[]
            {
                "C:\\nodejs\\node.exe",
                "C:\\Program Files\\nodejs\\node.exe",
                "C:\\Program Files (x86)\\nodejs\\node.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\node\\node.exe")
            };
            foreach (string cp in commonPaths)
            {
                if (File.Exists(cp)) return cp;
            }
            // Used when no listed path exists; the bare name is left for Windows to find when the
            // process is started.
            return "node";
        }

        // Opens the studio in the default browser.
        public static void LaunchBrowserApp(string url)
        {
            try
            {
                // With shell execute the URL goes to its registered handler; any failure is
                // ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Only disposes managed members when called from Dispose, not from a finaliser.
            if (disposing && trayIcon != null)
            {
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
