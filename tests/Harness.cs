/*
 * Gives each test a private temporary root and runs the launcher build under mono and the update
 * server under python3 there. Launcher, Serve and Publish start processes through Start, which
 * drains their output and keeps their stderr, while WaitFor polls for what they produce. Dispose
 * kills those processes, plus any process whose command line mentions the root, then deletes the
 * root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPGameLauncher.Tests
{
    /// <summary>
    /// One entry of hash.json; value equality lets whole lists be compared.
    /// </summary>
    public record HashEntry(string File, string Hash);

    // Temporary folders, the launcher and the stand-in server run as users run them; Dispose ends them all.
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// A missing or repeated metadata key throws in Setting, failing type initialization.
        /// </summary>
        public static readonly string LauncherBuild = Setting("LauncherBuild");
        public static readonly string GameExe = Setting("GameExe");
        public const string LauncherExe = "SPGameLauncher.exe";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "spgl-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every started process, which Dispose kills, with its collected stderr.
        /// </summary>
        private readonly Dictionary<Process, StringBuilder> _errors = new Dictionary<Process, StringBuilder>();

        static string Setting(string name) => typeof(Harness).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value;

        public string Folder(string name, bool withLauncher = false)
        {
            // CreateDirectory accepts existing and nested names such as server/files; File.Copy
            // does not overwrite, so one folder can take the launcher only once.
            var folder = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
            if (withLauncher)
            {
                // The build's own files, not what a run in the build folder left there.
                foreach (var file in Directory.GetFiles(LauncherBuild).Where(file => new[] { ".exe", ".dll", ".config" }.Contains(Path.GetExtension(file))))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
            }
            return folder;
        }

        // Runs the launcher in folder, from that folder unless another working folder is given.
        public Process Launcher(string folder, string args, string proxy = null, string workingDirectory = null)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, LauncherExe)}\" {args}") { WorkingDirectory = workingDirectory ?? folder };
            // Only the proxy a test passes reaches the launcher, never one inherited from the test
            // run.
            info.Environment.Remove("http_proxy");
            if (proxy != null)
            {
                info.Environment["http_proxy"] = proxy;
            }
            return Start(info);
        }

        // Serves folder with stubs/update_server.py; returns its base URL.
        public string Serve(string folder)
        {
            var port = FreePort();
            Start(new ProcessStartInfo("python3", $"\"{Setting("UpdateServer")}\" {port} \"{folder}\""));
            // Polls until the server accepts a TCP connection before handing out its URL.
            WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, "the update server");
            return $"http://127.0.0.1:{port}";
        }

        // Publishes a game folder as a game master does: the launcher's own -hash writes its hash.json.
        public List<HashEntry> Publish(string folder, string workingDirectory = null)
        {
            var hashing = Launcher(folder, "-hash", workingDirectory: workingDirectory);
            List<HashEntry> list = null;
            // ReadHashList stays null while hash.json is absent, partial or an old unparsable
            // file; once it parses, the launcher is killed with its children rather than awaited.
            WaitFor(() => (list = ReadHashList(folder)) != null, "hash.json");
            hashing.Kill(true);
            return list;
        }

        public static List<HashEntry> ReadHashList(string folder)
        {
            try
            {
                return JsonSerializer.Deserialize<List<HashEntry>>(File.ReadAllText(Path.Combine(folder, "hash.json")));
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                return null;
            }
        }

        public static string Log(string folder)
        {
            var path = Path.Combine(folder, "launcher.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 200 ms, so the default 60 seconds allows about 300 checks before
            // Assert.True fails the test.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for {what}");
                Thread.Sleep(200);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Because the listener is stopped at once, the port is only known to be free at this
            // moment; tests also use it as an address where nothing listens.
            listener.Stop();
            return port;
        }

        // Their output is drained: a full pipe would stall them.
        Process Start(ProcessStartInfo info)
        {
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            var process = Process.Start(info);
            // Handlers run on pool threads, hence the lock shared with Errors; stdout is read only
            // to keep its pipe empty.
            var errors = _errors[process] = new StringBuilder();
            process.ErrorDataReceived += (sender, args) => { lock (errors) errors.AppendLine(args.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // What an ended process wrote to stderr.
        public string Errors(Process process)
        {
            // Without a timeout this also waits for the asynchronous stderr reads to finish, so
            // the text is complete.
            process.WaitForExit();
            lock (_errors[process]) return _errors[process].ToString();
        }

        public void Dispose()
        {
            // Processes started by the launcher itself (a restarted launcher, the game) run from these folders too.
            foreach (var process in _errors.Keys.Concat(Process.GetProcesses().Where(p => CommandLine(p.Id).Contains(Root))))
            {
                // Kill(true) ends each process tree; processes that already exited throw, and that
                // is ignored.
                try { process.Kill(true); process.WaitForExit(5000); } catch (Exception) { }
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        static string CommandLine(int pid)
        {
            // The Linux /proc file holds NUL-separated arguments, so Contains still finds Root
            // inside one of them; unreadable entries give an empty string that cannot match.
            try { return File.ReadAllText($"/proc/{pid}/cmdline"); } catch (Exception) { return ""; }
        }
    }
}
