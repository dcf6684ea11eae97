/*
 * Serves as the xUnit collection fixture shared by every test class marked "site", so one site
 * runs for all of them. The constructor walks up from the test output folder until it finds
 * run-site.sh. It copies the example site into a temporary folder and lays the test Pages over it,
 * then starts the script on a free port. It polls Default.aspx until the site answers, and Dispose
 * stops the script and deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ASPNETChat.Tests
{
    /// <summary>
    /// Starts a copy of the example site, with the test pages beside it, through run-site.sh on a
    /// free port, and stops it at the end with SIGTERM so that the script stops its servers.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        private readonly Process _script;
        private readonly string _root;

        public string BaseUrl { get; private set; }

        public SiteFixture()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "run-site.sh")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }

            _root = Path.Combine(Path.GetTempPath(), "aspnetchat-tests-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(repo, "example"), Path.Combine(_root, "example"));
            // Copying with overwrite on means a test page with the same name as an example file
            // replaces it.
            CopyDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pages"), Path.Combine(_root, "example"));
            File.Copy(Path.Combine(repo, "run-site.sh"), Path.Combine(_root, "run-site.sh"));

            // Binding to port 0 makes the system pick a free port. The listener is stopped so that
            // the script can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _script = Process.Start(new ProcessStartInfo("/bin/sh", "\"" + _root + "/run-site.sh\" " + port) { UseShellExecute = false });
            BaseUrl = "http://127.0.0.1:" + port + "/";

            using (var http = new HttpClient())
            {
                // Up to 120 tries 500 ms apart, about a minute in all. Connection failures before
                // the server is listening come out of Result as AggregateException and only lead
                // to another try.
                for (int i = 0; i < 120; i++)
                {
                    try
                    {
                        if (http.GetAsync(BaseUrl + "Default.aspx").Result.StatusCode == HttpStatusCode.OK)
                        {
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(500);
                }
            }
            // A constructor that throws leaves no object for xUnit to dispose, so the script and
            // the folder are cleaned up here first.
            Dispose();
            throw new InvalidOperationException("The example site did not start.");
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                // Build output folders named obj are skipped at every depth.
                if (Path.GetFileName(dir) != "obj")
                {
                    CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
                }
            }
        }

        public void Dispose()
        {
            if (!_script.HasExited)
            {
                // The script receives SIGTERM so that it can stop its servers, and up to 30
                // seconds are allowed for it to exit.
                Process.Start("kill", "-TERM " + _script.Id).WaitForExit();
                _script.WaitForExit(30000);
            }
            Directory.Delete(_root, true);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
