/*
 * End-to-end tests start one pyftpdlib server as a class fixture shared by the tests in JobsTests,
 * then run the caltavex executable as a child process and check both its standard output and the
 * files it leaves behind. FtpServer seeds the served root with /pub, picks a free port and waits
 * until that port accepts connections before any test runs. Each test passes options the way a
 * user types them: -h host, -u user, -p password, -l local path, -r remote path and -o mode (u or
 * d). Results are read straight from the server's root folder or from the test's own temp working
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace caltavex.Tests
{
    // A real pyftpdlib server on a free loopback port, serving a temp root that holds /pub.
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The server is started with -w, so uploads land in this folder and tests can read them
        /// back without FTP.
        /// </summary>
        public readonly string Root = TempFolder();
        public readonly string Host;
        readonly Process server;

        public FtpServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "pub", "docs"));
            // Each file holds "content of " plus its name, so a test can tell which one was
            // fetched; docs/x.txt holds "content of docs/x.txt". The docs entries need the folder
            // created just above.
            foreach (var name in new[] { "a.txt", "b.txt", "c.csv", "README", "docs/x.txt", "docs/y.dat" })
                File.WriteAllText(Path.Combine(Root, "pub", name), "content of " + name);
            // Binding to port 0 makes the OS pick a free port; the listener is stopped so python
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = "127.0.0.1:" + port;
            // The -u and -p values set the only login the tests use, bob with password secret.
            server = StartServer("-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + Root + " -u bob -P secret", port);
        }

        public static string TempFolder()
        {
            // Main splits the command line on " -": no name the tests pass may hold that pair.
            var folder = Path.Combine(Path.GetTempPath(), "caltavex" + Path.GetRandomFileName().Replace(".", ""));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Process StartServer(string arguments, int port)
        {
            // Both streams are redirected and read asynchronously so the child's output keeps
            // draining instead of filling the pipe.
            var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Polls up to 100 times, 100 ms apart, about 10 seconds in all; the first successful
            // connect means the server is listening, and that connection is closed at once.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return process; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            // Kills the child before throwing, so a failed start leaves no process behind.
            process.Kill();
            throw new InvalidOperationException("server on port " + port + " did not start");
        }

        public void Dispose()
        {
            server.Kill();
            // Waiting for exit releases the port before the fixture is considered gone.
            server.WaitForExit();
        }
    }

    public class JobsTests : IClassFixture<FtpServer>
    {
        readonly FtpServer ftp;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty working
        /// folder.
        /// </summary>
        readonly string work = FtpServer.TempFolder();

        public JobsTests(FtpServer ftp)
        {
            this.ftp = ftp;
        }

        // Runs caltavex.exe with the command line a user types, from a temp working folder.
        string Run(string arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "caltavex.exe");
            // A '/' separator is taken to mean a Unix host, where the exe runs through mono.
            var onMono = Path.DirectorySeparatorChar == '/';
            var info = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? exe + " " : "") + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = work
            };
            using (var process = Process.Start(info))
            {
                // The output is read to the end before WaitForExit, so a full pipe cannot stall
                // the child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every run, error cases included, must exit with 0, so failures are detected only
                // from the printed text.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void UploadMakesTheRemoteFolderAndStoresTheFile()
        {
            File.WriteAllBytes(Path.Combine(work, "file.txt"), Encoding.UTF8.GetBytes("uploaded bytes\n"));
            // The remote folder in-coming does not exist yet, so the upload must create it.
            var output = Run("-h " + ftp.Host + " -u bob -p secret -l file.txt -r in-coming/file.txt -o u");
            Assert.Contains("Uploaded.", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(work, "file.txt")), File.ReadAllBytes(Path.Combine(ftp.Root, "in-coming", "file.txt")));
        }

        [Fact]
        public void UploadOfAMissingLocalFilePrintsError()
        {
            var output = Run("-h " + ftp.Host + " -u bob -p secret -l missing.txt -r missing/missing.txt -o u");
            Assert.Contains("error: ", output);
            Assert.DoesNotContain("Uploaded.", output);
            Assert.False(File.Exists(Path.Combine(ftp.Root, "missing", "missing.txt")));
        }

        [Fact]
        public void WrongOrMissingParametersTransferNothing()
        {
            File.WriteAllText(Path.Combine(work, "file.txt"), "not to be sent");
            // x is not a valid mode; the next two runs leave out the password, then give -r no
            // value and omit -o.
            var output = Run("-h " + ftp.Host + " -u bob -p secret -l file.txt -r wrong/file.txt -o x");
            Assert.Contains("error: wrong parameters", output);
            output = Run("-h " + ftp.Host + " -u bob -l file.txt -r nopass/file.txt -o u");
            Assert.Contains("Faltan parámetros para subir el archivo. Verifique los datos mostrados.", output);
            output = Run("-h " + ftp.Host + " -u bob -p secret -l file.txt -r");
            Assert.Contains("Faltan parámetros para subir el archivo. Verifique los datos mostrados.", output);
            Assert.False(Directory.Exists(Path.Combine(ftp.Root, "wrong")));
            Assert.False(Directory.Exists(Path.Combine(ftp.Root, "nopass")));
        }

        [Fact]
        public void DownloadByWildcardFetchesTheMatchingFiles()
        {
            var local = Path.Combine(work, "out");
            // *.txt must match a.txt and b.txt but not c.csv, README or anything inside docs.
            var output = Run("-h " + ftp.Host + " -u bob -p secret -l " + local + " -r /pub/*.txt -o d");
            Assert.Contains("Downloaded.", output);
            // Sorted because the order of files in a directory listing is not guaranteed.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("content of a.txt", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal("content of b.txt", File.ReadAllText(Path.Combine(local, "b.txt")));
        }

        [Fact]
        public void DownloadOfAFolderFetchesItsFiles()
        {
            // A relative -l value resolves against the working folder.
            var output = Run("-h " + ftp.Host + " -u bob -p secret -l out -r /pub/docs -o d");
            Assert.Contains("Folder name: docs", output);
            Assert.Equal("content of docs/x.txt", File.ReadAllText(Path.Combine(work, "out", "x.txt")));
            Assert.Equal("content of docs/y.dat", File.ReadAllText(Path.Combine(work, "out", "y.dat")));
        }

        [Fact]
        public void DownloadWithNoMatchPrintsError()
        {
            var output = Run("-h " + ftp.Host + " -u bob -p secret -l out -r /pub/zzz.txt -o d");
            Assert.Contains("error: unable to download the file/folder /pub/zzz.txt", output);
        }

        [Fact]
        public void DownloadFallsBackToHttpWhenFtpFails()
        {
            // No FTP on localhost:21, so the file comes from http://localhost/ (port 80, as root).
            var http = FtpServer.StartServer("-m http.server 80 --bind 127.0.0.1 --directory " + ftp.Root, 80);
            try
            {
                var output = Run("-h localhost -u bob -p secret -l out -r /pub/b.txt -o d");
                Assert.Contains("Downloading file b.txt via URL.", output);
                Assert.Equal("content of b.txt", File.ReadAllText(Path.Combine(work, "out", "b.txt")));
                output = Run("-h localhost -u bob -p secret -l out -r /pub/none.txt -o d");
                Assert.Contains("error: unable to download the file none.txt via URL.", output);
            }
            finally
            {
                // Runs even if an assertion throws, freeing port 80 for later tests.
                http.Kill();
                http.WaitForExit();
            }
        }
    }
}
