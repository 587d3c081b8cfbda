/*
 * Runs the built launcher end to end against a local update server and checks its effects on disk,
 * in launcher.log, on stderr and in its window. xUnit creates a new instance per test, so each
 * test gets its own Harness, and Dispose ends that test's processes and folders. PublishServer
 * builds a server folder whose files/ list comes from the launcher's own -hash; clients then run
 * with -url and the server as proxy, and WaitFor polls until files, logs or exits appear. Window
 * tests drive the real window with xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
using static SPGameLauncher.Tests.Harness;

namespace SPGameLauncher.Tests
{
    public class LauncherTests : IDisposable
    {
        private readonly Harness _harness = new Harness();

        public void Dispose() => _harness.Dispose();

        /// <summary>
        /// Produces uppercase hex from Convert.ToHexString; the equality checks require the
        /// launcher's hash.json to use the same form.
        /// </summary>
        static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

        // A server folder holding files/ published with -hash (the launcher build, the game stand-in,
        // data/map.dat) and spgame_data/announce.txt; returns the server's base URL.
        string PublishServer(Action<string> beforeHash = null)
        {
            var server = _harness.Folder("server");
            var files = _harness.Folder("server/files", withLauncher: true);
            File.Copy(GameExe, Path.Combine(files, "Survival_Project.exe"));
            Directory.CreateDirectory(Path.Combine(files, "data"));
            File.WriteAllText(Path.Combine(files, "data/map.dat"), "map v2");
            // Runs before -hash so a test's edits become part of the published list.
            beforeHash?.Invoke(files);
            _harness.Publish(files);
            // Written after publishing and outside files/, so the announcement is not in the hash
            // list; the whole server folder is served, with files/ as one path under it.
            Directory.CreateDirectory(Path.Combine(server, "spgame_data"));
            File.WriteAllText(Path.Combine(server, "spgame_data/announce.txt"), "Server maintenance at noon");
            return _harness.Serve(server);
        }

        [Fact]
        public void UpdateFailureIsLoggedWhenTheServerIsDown()
        {
            var client = _harness.Folder("client", withLauncher: true);
            // FreePort gives a port nothing listens on, so the download cannot connect.
            _harness.Launcher(client, $"-url http://127.0.0.1:{FreePort()}/files");
            WaitFor(() => Log(client).Contains("Update files failed"), "Update files failed in launcher.log");
        }

        [Fact]
        public void HashListsEveryFileByRelativePath()
        {
            var folder = _harness.Folder("game", withLauncher: true);
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "data/map.dat"), "map");
            // An unparsable old hash.json makes Publish wait until the launcher replaces it.
            File.WriteAllText(Path.Combine(folder, "hash.json"), "old list");

            var list = _harness.Publish(folder);

            // On Linux relative paths use forward slashes, matching entries such as data/map.dat;
            // hash.json itself is left out of the list.
            var expected = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(folder, path)).Where(name => name != "hash.json").OrderBy(name => name);
            Assert.Equal(expected, list.Select(entry => entry.File).OrderBy(name => name));
            Assert.Contains("data/map.dat", expected);
            Assert.Contains(LauncherExe, expected);
            Assert.All(list, entry => Assert.Equal(Sha256(Path.Combine(folder, entry.File)), entry.Hash));

            // Run from another working folder, it hashes the same files beside itself.
            File.Delete(Path.Combine(folder, "hash.json"));
            // With the old list deleted, Publish only returns once a new hash.json appears in the
            // game folder, and that list must equal the first.
            Assert.Equal(list.OrderBy(entry => entry.File), _harness.Publish(folder, workingDirectory: _harness.Root).OrderBy(entry => entry.File));
        }

        // Every file of the published list is in client with its hash.
        bool Updated(string client) => ReadHashList(Path.Combine(_harness.Root, "server/files"))
            .All(entry => File.Exists(Path.Combine(client, entry.File)) && Sha256(Path.Combine(client, entry.File)) == entry.Hash);

        [Fact]
        public void UpdateDownloadsMissingAndChangedFilesAndTheAnnouncement()
        {
            var url = PublishServer();
            var client = _harness.Folder("client", withLauncher: true);
            // A stale game exe makes its hash differ, so the update must replace this file, not
            // just add missing ones.
            File.WriteAllText(Path.Combine(client, "Survival_Project.exe"), "stale");

            _harness.Launcher(client, $"-url {url}/files", proxy: url);

            WaitFor(() => Updated(client), "the game files");
            WaitFor(() => File.Exists(Path.Combine(client, "config/announcement.txt")), "the announcement cache");
            Assert.Equal("Server maintenance at noon", File.ReadAllText(Path.Combine(client, "config/announcement.txt")));
            // An empty log means no error was logged during the update.
            Assert.Equal("", Log(client));

            // Started from another working folder, it checks and replaces the files beside itself.
            var elsewhere = _harness.Folder("elsewhere", withLauncher: true);
            File.WriteAllText(Path.Combine(elsewhere, "Survival_Project.exe"), "stale");
            _harness.Launcher(elsewhere, $"-url {url}/files", proxy: url, workingDirectory: _harness.Root);
            // Waiting for either outcome lets a logged failure fail the assertion below with its
            // text instead of a timeout.
            WaitFor(() => Log(elsewhere) != "" || Updated(elsewhere), "the update from another working folder");
            Assert.Equal("", Log(elsewhere));
        }

        [Fact]
        public void SelfUpdateReplacesTheLauncherAndRestartsIt()
        {
            // Appending bytes gives the published launcher a different hash from the client's
            // copy, forcing a self-update.
            var url = PublishServer(files => File.AppendAllText(Path.Combine(files, LauncherExe), "new launcher"));
            var client = _harness.Folder("client", withLauncher: true);

            _harness.Launcher(client, $"-url {url}/files", proxy: url);

            var newLauncher = File.ReadAllBytes(Path.Combine(_harness.Root, "server/files", LauncherExe));
            // The client starts without data/map.dat, so waiting for it gives the self-update time
            // to finish before the exe is compared.
            WaitFor(() => File.Exists(Path.Combine(client, "data/map.dat")), "the restarted launcher's download");
            Assert.Equal(newLauncher, File.ReadAllBytes(Path.Combine(client, LauncherExe)));
            WaitFor(() => !File.Exists(Path.Combine(client, "SPGameLauncher.old.exe")), "the old launcher's deletion");

            // Started from another working folder, it keeps the old exe beside itself, not in that folder.
            var elsewhere = _harness.Folder("elsewhere", withLauncher: true);
            _harness.Launcher(elsewhere, $"-url {url}/files", proxy: url, workingDirectory: _harness.Root);
            WaitFor(() => File.Exists(Path.Combine(elsewhere, "data/map.dat")), "the restarted launcher's download");
            Assert.Equal(newLauncher, File.ReadAllBytes(Path.Combine(elsewhere, LauncherExe)));
            // Root is the working folder here, so an old exe there would mean its path was
            // resolved from the working folder.
            Assert.False(File.Exists(Path.Combine(_harness.Root, "SPGameLauncher.old.exe")));
        }

        [Fact]
        public void UpdateErrorsAreLogged()
        {
            // One server folder serves four cases, each under its own path and answered by a
            // client folder of the same name under Root.
            var server = _harness.Folder("server");
            var url = _harness.Serve(server);
            void Case(string name, object[] hashList, string proxy)
            {
                Directory.CreateDirectory(Path.Combine(server, name, "data"));
                File.WriteAllText(Path.Combine(server, name, "data/map.dat"), "map");
                // The array's element type is object, so System.Text.Json writes each entry by its
                // runtime type, with File and Hash keys.
                File.WriteAllText(Path.Combine(server, name, "hash.json"), JsonSerializer.Serialize(hashList));
                _harness.Launcher(_harness.Folder(name, withLauncher: true), $"-url {url}/{name}", proxy);
            }
            // Holds the hash of the build's launcher, the same file each client folder holds.
            var launcherEntry = new HashEntry(LauncherExe, Sha256(Path.Combine(LauncherBuild, LauncherExe)));
            var wrongHash = new HashEntry("data/map.dat", new string('0', 64));
            var noProxy = $"http://127.0.0.1:{FreePort()}";

            // The cases are a map.dat hash the test expects to be rejected, a list without the
            // launcher's entry, a proxy where nothing listens, and a listed file the server does
            // not have.
            Case("badhash", new object[] { launcherEntry, wrongHash }, url);
            Case("nolauncher", new object[] { wrongHash }, url);
            Case("noannouncement", new object[] { launcherEntry }, noProxy);
            Case("notonserver", new object[] { launcherEntry, new HashEntry("data/gone.dat", wrongHash.Hash) }, url);

            // All four launchers run at once; each log is then awaited for its own message.
            WaitFor(() => Log(Path.Combine(_harness.Root, "badhash")).Contains("Download file hash is incorrect"), "the wrong hash");
            WaitFor(() => Log(Path.Combine(_harness.Root, "nolauncher")).Contains("hash data not found"), "the missing launcher entry");
            WaitFor(() => Log(Path.Combine(_harness.Root, "noannouncement")).Contains("Update announcement failed"), "the failed announcement");
            WaitFor(() => Log(Path.Combine(_harness.Root, "notonserver")).Contains("Download file failed"), "the failed download");
        }

        // Window tests click through xdotool at the controls' places from InitializeComponent.
        static string XDoTool(string args)
        {
            // Output is read to its end before waiting, so a full pipe cannot stall xdotool.
            using var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output.Trim();
        }

        static string Window()
        {
            string window = "";
            // The anchored pattern matches only the exact title; several matching windows give one
            // id per line, and the first is used.
            WaitFor(() => (window = XDoTool("search --name ^SPGameLauncher$")) != "", "the launcher's window");
            return window.Split('\n')[0];
        }

        [Fact]
        public void StartButtonStartsTheGameOnceTheUpdateIsComplete()
        {
            var url = PublishServer();
            var client = _harness.Folder("client", withLauncher: true);
            var launcher = _harness.Launcher(client, $"-url {url}/files", proxy: url);

            var window = Window();
            // Clicks at the control's place, then waits half a second for exit, retrying until
            // WaitFor's deadline so an early click on a window not yet ready is repeated.
            WaitFor(() => { XDoTool($"mousemove --window {window} 311 29 click 1"); return launcher.WaitForExit(500); }, "the launcher to exit on start");
            // The game copied into the client writes started.txt beside itself.
            WaitFor(() => File.Exists(Path.Combine(client, "started.txt")), "the game stand-in's start");
        }

        [Fact]
        public void DragMovesTheWindowAndCloseEndsTheLauncher()
        {
            var url = PublishServer();
            var client = _harness.Folder("client", withLauncher: true);
            var launcher = _harness.Launcher(client, $"-url {url}/files", proxy: url);
            var window = Window();
            var before = XDoTool($"getwindowgeometry {window}");

            // Pauses between press, move and release let the window follow the drag; the geometry
            // is compared before and after.
            XDoTool($"mousemove --window {window} 200 50 sleep 0.3 mousedown 1 sleep 0.3 mousemove_relative 40 30 sleep 0.3 mouseup 1 sleep 0.3");
            Assert.NotEqual(before, XDoTool($"getwindowgeometry {window}"));
            XDoTool($"mousemove --window {window} 380 18 click 1");

            // Closing must end the process within 10 seconds, with no exception text on stderr and
            // without starting the game.
            Assert.True(launcher.WaitForExit(10000), "the launcher did not exit");
            Assert.DoesNotContain("Exception", _harness.Errors(launcher));
            Assert.False(File.Exists(Path.Combine(client, "started.txt")));
        }
    }
}
