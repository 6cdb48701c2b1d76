using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DrCoder.Desktop.Tests
{
    /// <summary>
    /// Each test runs the built launcher with mono, as the README's start command does, from a temp folder
    /// that holds the exe. The tests of one class run one at a time: they share ports.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Stubs = Path.Combine(BuildDir, "stubs");

        private readonly string root = Path.Combine(Path.GetTempPath(), "drcoder-test-" + Guid.NewGuid().ToString("N"));
        private readonly string appDir;
        private readonly string configHome;

        private class Run
        {
            public int ExitCode;
            public int Port;
            public bool ServiceLeft;
            public string Output;
        }

        public LauncherTests()
        {
            appDir = Path.Combine(root, "app");
            configHome = Path.Combine(root, "config");
            Directory.CreateDirectory(appDir);
            File.Copy(Path.Combine(BuildDir, "DrCoder.Desktop.exe"), Path.Combine(appDir, "DrCoder.Desktop.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void StartServesTheAppWindowAndStopsTheServiceWhenItCloses()
        {
            LayService("server/index.js");

            Run run = Launch();

            AssertServed(run);
            string profileDir = Path.Combine(configHome, "DrCoder", "webview-profile");
            Assert.Contains("--user-data-dir=" + profileDir + " ", run.Output);
            Assert.True(Directory.Exists(profileDir));
            Assert.False(run.ServiceLeft, "the service still listens after the launcher exited");
        }

        [Fact]
        public void TakenPortMovesServiceAndWindowToTheNextFreePort()
        {
            LayService("server/index.js");
            TcpListener held = new TcpListener(IPAddress.Loopback, 5173);
            held.Start();
            try
            {
                Run run = Launch();

                AssertServed(run);
                Assert.NotEqual(5173, run.Port);
            }
            finally
            {
                held.Stop();
            }
        }

        [Theory]
        [InlineData("resources/server/index.js")]
        [InlineData("server/index.ts")]
        public void ServiceFallsBackToResourcesThenToNpmRunServer(string entry)
        {
            LayService(entry);
            if (entry.EndsWith(".ts"))
            {
                // The service's own package.json is not here: a minimal one gives npm its script.
                File.WriteAllText(Path.Combine(appDir, "package.json"), "{ \"scripts\": { \"server\": \"node server/index.ts\" } }");
            }

            Run run = Launch();

            AssertServed(run);
        }

        [Fact]
        public void BundledNodeStartsTheServiceWithoutNodeOnPath()
        {
            LayService("server/index.js");
            Directory.CreateDirectory(Path.Combine(appDir, "bin"));
            File.Copy(Path.Combine(Stubs, "node.exe"), Path.Combine(appDir, "bin", "node.exe"));

            Run run = Launch(Environment.GetEnvironmentVariable("PATH"), Stubs);

            AssertServed(run);
        }

        [Fact]
        public void ChromeOpensTheAppWindowWhenNoEdgeIsFound()
        {
            LayService("server/index.js");
            // Under Mono, File.Exists finds the code's bare Chrome path only under its literal name, and
            // Process.Start runs it with its backslashes turned into slashes.
            string chrome = Path.Combine(appDir, "Google", "Chrome", "Application", "chrome.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.Copy(Path.Combine(Stubs, "Microsoft", "Edge", "Application", "msedge.exe"), chrome);
            Process.Start("ln", "-s \"" + chrome + "\" \"" + Path.Combine(appDir, "Google\\Chrome\\Application\\chrome.exe") + "\"").WaitForExit();

            Run run = Launch(dataHome: root);

            AssertServed(run);
        }

        private void LayService(string entry)
        {
            string path = Path.Combine(appDir, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(Stubs, "server", "index.js"), path);
        }

        /// <summary>
        /// Runs the launcher with the start command's environment. A service that outlives it is stopped
        /// here, after ServiceLeft has been read.
        /// </summary>
        private Run Launch(string path = null, string dataHome = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(appDir, "DrCoder.Desktop.exe") + "\"");
            start.WorkingDirectory = appDir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome ?? Stubs;
            start.EnvironmentVariables["PATH"] = path ?? Stubs + ":" + Environment.GetEnvironmentVariable("PATH");

            StringBuilder output = new StringBuilder();
            DataReceivedEventHandler collect = (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process launcher = new Process { StartInfo = start };
            launcher.OutputDataReceived += collect;
            launcher.ErrorDataReceived += collect;
            launcher.Start();
            launcher.BeginOutputReadLine();
            launcher.BeginErrorReadLine();
            if (!launcher.WaitForExit(60000))
            {
                launcher.Kill();
                lock (output) Assert.Fail("the launcher still ran after a minute:\n" + output);
            }

            Run run = new Run { ExitCode = launcher.ExitCode };
            Match service;
            lock (output) service = Regex.Match(output.ToString(), @"\(pid (\d+)\) listening on http://127\.0\.0\.1:(\d+)");
            if (service.Success)
            {
                run.ServiceLeft = Listening(int.Parse(service.Groups[2].Value));
                if (run.ServiceLeft)
                {
                    Process.GetProcessById(int.Parse(service.Groups[1].Value)).Kill();
                }
            }
            // Waits for the end of the launcher's output, which a left service holds open until it stops.
            launcher.WaitForExit();
            run.Output = output.ToString();
            Match app = Regex.Match(run.Output, @"--app=http://127\.0\.0\.1:(\d+) ");
            run.Port = app.Success ? int.Parse(app.Groups[1].Value) : -1;
            return run;
        }

        /// <summary>
        /// The killed service can take a moment to release its port, so a listener counts only when it
        /// still answers after two seconds.
        /// </summary>
        private static bool Listening(int port)
        {
            for (int waited = 0; waited < 2000; waited += 100)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { }
                }
                catch (SocketException)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// The stand-in browser got the service's URL and printed the page it fetched there, and the
        /// launcher ended normally.
        /// </summary>
        private static void AssertServed(Run run)
        {
            Assert.True(run.ExitCode == 0, "launcher exited " + run.ExitCode + ":\n" + run.Output);
            Assert.True(run.Port > 0, "the browser got no --app URL:\n" + run.Output);
            Assert.Contains("<p>PORT=" + run.Port + "</p>", run.Output);
            Assert.Contains("<p>NODE_ENV=production</p>", run.Output);
        }
    }
}
