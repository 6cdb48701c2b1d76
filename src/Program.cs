/*
 * Starts a local Node.js backend and opens its web interface in a browser app window, while a
 * borderless splash window runs on its own STA thread. Main picks a free loopback port from 5173
 * upward and starts the server with that port in its PORT environment variable. It then polls the
 * port until it accepts connections or the wait runs out, closes the splash through Invoke and
 * hands the loopback URL to the browser launcher. The shared serverProcess field lets CleanUp kill
 * the backend after a launched browser window exits and again on process exit.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DrCoder.Desktop
{
    /// <summary>
    /// Fixed 460 by 240 layout with absolute control positions; statusLabel is the only control
    /// whose content changes after construction.
    /// </summary>
    public class SplashWindow : Form
    {
        private Label statusLabel;
        private ProgressBar progressBar;

        public SplashWindow()
        {
            // With no window frame, the Paint handler below draws the border itself.
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(460, 240);
            this.BackColor = Color.FromArgb(11, 15, 25); // Sleek Dark Slate
            this.TopMost = true;
            this.ShowInTaskbar = false;
            
            // Double buffering
            this.DoubleBuffered = true;

            // Add border paint event
            this.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(Color.FromArgb(6, 182, 212), 2)) // Cyan border
                {
                    // A 2-pixel pen is centred on the line, so starting at 1 and shrinking by 2
                    // keeps the stroke inside the form: at 460 by 240 the rectangle runs from 1 to
                    // 459 and from 1 to 239.
                    e.Graphics.DrawRectangle(borderPen, 1, 1, this.Width - 2, this.Height - 2);
                }
            };

            // Logo PictureBox
            PictureBox logoBox = new PictureBox();
            logoBox.Size = new Size(58, 58);
            logoBox.Location = new Point(28, 30);
            logoBox.SizeMode = PictureBoxSizeMode.Zoom;
            // Any failure while getting the icon is swallowed, so the splash still shows, just
            // with an empty logo box.
            try
            {
                // Extract icon from executable itself
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Uses the running assembly's own file path, so the logo is the icon embedded in
                // the executable.
                Icon appIcon = Icon.ExtractAssociatedIcon(exePath);
                if (appIcon != null)
                {
                    logoBox.Image = appIcon.ToBitmap();
                }
            }
            catch { }
            this.Controls.Add(logoBox);

            // Title Label
            Label titleLabel = new Label();
            titleLabel.Text = "DrCoder Studio";
            titleLabel.Font = new Font("Segoe UI", 17, FontStyle.Bold);
            titleLabel.ForeColor = Color.White;
            titleLabel.Location = new Point(98, 28);
            titleLabel.AutoSize = true;
            this.Controls.Add(titleLabel);

            // Subtitle Label
            Label subtitleLabel = new Label();
            subtitleLabel.Text = "Android Device Diagnostics & Management Station";
            // Without this the ampersand in the text would be read as an access-key marker and not
            // drawn.
            subtitleLabel.UseMnemonic = false;
            subtitleLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            subtitleLabel.ForeColor = Color.FromArgb(148, 163, 184);
            subtitleLabel.Location = new Point(100, 60);
            subtitleLabel.AutoSize = true;
            this.Controls.Add(subtitleLabel);

            // Version Badge Label
            Label versionLabel = new Label();
            versionLabel.Text = "v1.0.0 STABLE  •  WIN-X64";
            versionLabel.Font = new Font("Consolas", 8, FontStyle.Regular);
            versionLabel.ForeColor = Color.FromArgb(6, 182, 212);
            versionLabel.Location = new Point(100, 80);
            versionLabel.AutoSize = true;
            this.Controls.Add(versionLabel);

            // Progress Bar (Marquee style)
            progressBar = new ProgressBar();
            // Marquee style animates on its own, so no progress value ever has to be set.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 25;
            progressBar.Location = new Point(28, 130);
            progressBar.Size = new Size(404, 7);
            this.Controls.Add(progressBar);

            // Status Info Label
            statusLabel = new Label();
            statusLabel.Text = "Initializing DrCoder Engine & checking ADB daemon...";
            // Status messages set later may contain ampersands too; this keeps them literal.
            statusLabel.UseMnemonic = false;
            statusLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            statusLabel.ForeColor = Color.FromArgb(203, 213, 225);
            statusLabel.Location = new Point(28, 148);
            statusLabel.Size = new Size(404, 20);
            // Long messages are cut with an ellipsis inside the fixed 404-pixel width instead of
            // wrapping.
            statusLabel.AutoEllipsis = true;
            this.Controls.Add(statusLabel);

            // Footer / Publisher Label
            Label publisherLabel = new Label();
            publisherLabel.Text = "Publisher: Zennovo  •  Local-First Platform";
            publisherLabel.Font = new Font("Segoe UI", 7.5F, FontStyle.Regular);
            publisherLabel.ForeColor = Color.FromArgb(100, 116, 139);
            publisherLabel.Location = new Point(28, 205);
            publisherLabel.AutoSize = true;
            this.Controls.Add(publisherLabel);
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-enters itself through Invoke, which
        /// blocks the caller until the label is set. Exceptions from Invoke, for example when the
        /// window is closed or its handle is gone, are swallowed, so such updates are dropped.
        /// </summary>
        public void UpdateStatus(string message)
        {
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new Action(() => UpdateStatus(message)));
                }
                catch { }
            }
            else
            {
                statusLabel.Text = message;
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Set by StartBackendServer and read by CleanUp; stays null if the start failed, which
        /// CleanUp checks.
        /// </summary>
        private static Process serverProcess = null;
        /// <summary>
        /// Assigned on the splash thread but read from Main's thread, so each use in Main tests for
        /// null in case the thread has not created the window yet.
        /// </summary>
        private static SplashWindow splash = null;

        // DPI awareness extern
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Called before any window is created so the process is DPI-aware from the start;
                // wrapped so a failed native call cannot stop startup.
                SetProcessDPIAware();
            }
            catch { }

            // 1. Initialize and show high-end startup splash window immediately
            Thread splashThread = new Thread(() =>
            {
                // The splash gets its own thread and message loop so it keeps painting and
                // animating while Main blocks on the port search, server start and sleeps.
                Application.EnableVisualStyles();
                splash = new SplashWindow();
                Application.Run(splash);
            });
            splashThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive, so the process can end even if
            // the splash loop is still running.
            splashThread.IsBackground = true;
            splashThread.Start();

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            
            // 2. Find a safe port
            int port = FindFreePort(5173);

            // Blocks Main until the splash thread has applied the text, because UpdateStatus
            // marshals through Invoke.
            if (splash != null) splash.UpdateStatus("Starting DrCoder local service on port " + port + "...");

            // 3. Start Node.js background server
            StartBackendServer(appDir, port);

            if (splash != null) splash.UpdateStatus("Verifying service readiness & ADB bridge...");

            // 4. Wait for backend server to start up (up to 10 seconds)
            WaitForPort(port, 10000);
            
            if (splash != null) splash.UpdateStatus("Launching DrCoder Studio...");

            // Wait 300ms for smooth handoff
            Thread.Sleep(300);

            // Close the splash
            if (splash != null)
            {
                try
                {
                    // The form belongs to the splash thread, so Close and Dispose run there
                    // through Invoke; closing the form passed to Application.Run ends that
                    // thread's message loop.
                    splash.Invoke(new Action(() => 
                    {
                        splash.Close();
                        splash.Dispose();
                    }));
                }
                catch { }
            }

            // The loopback literal matches the IPAddress.Loopback address that FindFreePort
            // probed.
            string url = "http://127.0.0.1:" + port;

            // 5. Launch the desktop standalone window (Edge or Chrome app mode, or default fallback)
            LaunchDesktopWindow(url);
        }

        /// <summary>
        /// Probes startingPort through startingPort + 99 by briefly binding a loopback listener and
        /// returns the first that binds; from 5173 the range is 5173 to 5272. If none binds it
        /// returns startingPort anyway. The listener is stopped at once, so the port is known to be
        /// free only at the moment of the probe.
        /// </summary>
        private static int FindFreePort(int startingPort)
        {
            int port = startingPort;
            while (port < startingPort + 100)
            {
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch
                {
                    port++;
                }
            }
            return startingPort;
        }

        /// <summary>
        /// Looks for the server entry in this order: server/index.js, then
        /// resources/server/index.js, then server/index.ts under appDir. The last path is used
        /// without checking that it exists. A .ts entry replaces node with npm.cmd running the
        /// "server" script from appDir.
        /// </summary>
        private static void StartBackendServer(string appDir, int port)
        {
            string serverIndex = Path.Combine(appDir, "server", "index.js");
            if (!File.Exists(serverIndex))
            {
                serverIndex = Path.Combine(appDir, "resources", "server", "index.js");
            }
            if (!File.Exists(serverIndex))
            {
                serverIndex = Path.Combine(appDir, "server", "index.ts");
            }

            string nodeExe = FindNodeExecutable(appDir);
            
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = nodeExe;
            
            if (serverIndex.EndsWith(".ts"))
            {
                startInfo.Arguments = "run server";
                startInfo.FileName = "npm.cmd";
            }
            else
            {
                // Quotes keep a script path that contains spaces as one argument.
                startInfo.Arguments = "\"" + serverIndex + "\"";
            }

            startInfo.WorkingDirectory = appDir;
            // Shell execute must be off for the EnvironmentVariables set below to reach the child
            // process.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // Passes the port chosen by FindFreePort to the server, so the server and the URL
            // built in Main agree.
            startInfo.EnvironmentVariables["PORT"] = port.ToString();
            startInfo.EnvironmentVariables["NODE_ENV"] = "production";

            try
            {
                serverProcess = Process.Start(startInfo);
                // The exit hook is registered only after a successful start.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanUp();
            }
            catch (Exception ex)
            {
                // On failure serverProcess stays null and Main carries on, waiting for the port
                // and opening the UI anyway.
                MessageBox.Show("Failed to launch DrCoder background service:\n" + ex.Message, "DrCoder", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers a bundled bin/node.exe; otherwise returns the bare name, which Process.Start
        /// resolves through the PATH search.
        /// </summary>
        private static string FindNodeExecutable(string appDir)
        {
            string bundledNode = Path.Combine(appDir, "bin", "node.exe");
            if (File.Exists(bundledNode)) return bundledNode;

            return "node.exe";
        }

        /// <summary>
        /// Each pass tries a loopback TCP connect and waits up to 300 ms for it, then sleeps 200
        /// ms. Elapsed grows by 500 per pass, so a 10000 ms budget allows at most 20 passes.
        /// Returns true on the first completed connection and false once the budget is used up.
        /// </summary>
        private static bool WaitForPort(int port, int timeoutMs)
        {
            int interval = 200;
            int elapsed = 0;
            while (elapsed < timeoutMs)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        IAsyncResult result = client.BeginConnect("127.0.0.1", port, null, null);
                        bool success = result.AsyncWaitHandle.WaitOne(300);
                        if (success)
                        {
                            // EndConnect throws if the connect ended in an error such as a refused
                            // connection; the catch below swallows it and polling continues.
                            client.EndConnect(result);
                            return true;
                        }
                    }
                }
                catch { }
                Thread.Sleep(interval);
                elapsed += 500;
            }
            return false;
        }

        /// <summary>
        /// Tries each listed browser executable in order, all three paths of the first list before
        /// the two of the second. The first existing one is started in --app mode with a dedicated
        /// profile, and the method blocks until it exits and then stops the backend. If none
        /// starts, the URL goes to the default handler and the method returns without waiting or
        /// cleanup.
        /// </summary>
        private static void LaunchDesktopWindow(string url)
        {
            string[] edgePaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Edge\\Application\\msedge.exe")
            };

            string[] chromePaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google\\Chrome\\Application\\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google\\Chrome\\Application\\chrome.exe")
            };

            string profileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrCoder", "webview-profile");
            // Keeps the app's browser state in its own folder under the user's roaming data;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(profileDir);

            foreach (string edgePath in edgePaths)
            {
                if (File.Exists(edgePath))
                {
                    ProcessStartInfo edgeStart = new ProcessStartInfo();
                    edgeStart.FileName = edgePath;
                    edgeStart.Arguments = string.Format("--app=\"{0}\" --user-data-dir=\"{1}\" --window-size=1400,900 --disable-features=TranslateUI --disable-extensions", url, profileDir);
                    edgeStart.UseShellExecute = false;
                    
                    try
                    {
                        Process p = Process.Start(edgeStart);
                        if (p != null)
                        {
                            // Keeps Main, and so the process, alive for as long as the window's
                            // process runs; the server is killed only after it exits.
                            p.WaitForExit();
                            CleanUp();
                            return;
                        }
                    }
                    catch { }
                }
            }

            foreach (string chromePath in chromePaths)
            {
                if (File.Exists(chromePath))
                {
                    ProcessStartInfo chromeStart = new ProcessStartInfo();
                    chromeStart.FileName = chromePath;
                    chromeStart.Arguments = string.Format("--app=\"{0}\" --user-data-dir=\"{1}\" --window-size=1400,900 --disable-features=TranslateUI --disable-extensions", url, profileDir);
                    chromeStart.UseShellExecute = false;
                    
                    try
                    {
                        // A start that throws falls through to the next path in the list.
                        Process p = Process.Start(chromeStart);
                        if (p != null)
                        {
                            p.WaitForExit();
                            CleanUp();
                            return;
                        }
                    }
                    catch { }
                }
            }

            // Last resort: shell execute opens the URL in the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Can run twice, once after the browser exits and again on process exit; the HasExited
        /// check and the catch make the later call do nothing harmful.
        /// </summary>
        private static void CleanUp()
        {
            try
            {
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                }
            }
            catch { }
        }
    }
}
