/*
 * Checks the self-updater end to end against a local HTTP server. The updater reads a manifest,
 * fetches only the files whose hash differs from the installed copy, stages them with a delete
 * list and an apply script, and stops when a download fails its hash. FolderServer serves a
 * temporary folder and queues each requested path, so the test can see which files were fetched.
 * The test redirects TMPDIR and reports a Windows player platform, and restores both in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zendenia.Client.Intro;
using Zendenia.Client.UI;
using static Zendenia.Tests.Client.MenuAndPlayerTests;
using Object = UnityEngine.Object;

namespace Zendenia.Tests.Client
{
    public class UpdaterTests
    {
        /// <summary>Serves a folder on the loopback address and records the paths asked for.</summary>
        sealed class FolderServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            public readonly string Url;

            public FolderServer(string folder)
            {
                // A TcpListener on port 0 is given a free port by the operating system. The port
                // is released right away so that HttpListener can bind it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The updater's URL ends in /client, while the listener prefix covers the whole
                // port, so requests arrive as /client/ followed by the file path.
                Url = $"http://127.0.0.1:{port}/client";
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Requests are handled one at a time on a pool thread until the listener closes.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContext throws once Dispose closes the listener, and that ends the
                        // loop.
                        try { context = listener.GetContext(); }
                        catch (Exception) { return; }
                        // The path is unescaped before the /client/ prefix is removed, so a %20 in
                        // the request maps to a file name containing a space.
                        string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Substring("/client/".Length);
                        Requests.Enqueue(relative);
                        string path = Path.Combine(folder, relative);
                        // A missing file gets an empty body and status 404.
                        byte[] body = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
                        context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                        context.Response.OutputStream.Write(body);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }

        /// <summary>The downloads take real time: each frame waits a little for them.</summary>
        static bool Waited()
        {
            // Always returns true, so it can sit in front of && in a RunUntil predicate purely for
            // its sleep.
            System.Threading.Thread.Sleep(2);
            return true;
        }

        /// <summary>
        /// Produces lowercase hex SHA-256. Game.dll's manifest entry is uppercased below, and the
        /// updater must still accept it.
        /// </summary>
        static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        [Fact]
        public void TheUpdaterChecksTheManifestDownloadsChangedFilesChecksTheirHashAndWritesTheApplyScript()
        {
            string root = Directory.CreateTempSubdirectory("zendenia-srv").FullName;
            string site = Directory.CreateTempSubdirectory("zendenia-site").FullName;
            // Installed: one file as in the manifest, one the new build no longer has.
            byte[] info = Encoding.UTF8.GetBytes("build info");
            byte[] game = Encoding.UTF8.GetBytes("new game code");
            Directory.CreateDirectory(Path.Combine(root, "Zendenia_Data"));
            File.WriteAllBytes(Path.Combine(root, "Zendenia_Data", "app.info"), info);
            // level0 exists in the install but not in the manifest, so it must end up in the
            // delete list.
            File.WriteAllText(Path.Combine(root, "Zendenia_Data", "level0"), "old level");
            Directory.CreateDirectory(Path.Combine(site, "Zendenia_Data", "Managed"));
            File.WriteAllBytes(Path.Combine(site, "Zendenia_Data", "app.info"), info);
            File.WriteAllBytes(Path.Combine(site, "Zendenia_Data", "Managed", "Game.dll"), game);
            File.WriteAllBytes(Path.Combine(site, "Zendenia_Data", "Managed", "Game Data.dll"), game);
            // The manifest mixes forward-slash paths with an escaped backslash path and an
            // uppercase hash. The assertions expect every request path to use forward slashes.
            string manifest = "{\"version\":\"1.2.3\",\"files\":["
                + $"{{\"path\":\"Zendenia_Data/app.info\",\"size\":{info.Length},\"sha256\":\"{Sha(info)}\"}},"
                + $"{{\"path\":\"Zendenia_Data\\\\Managed\\\\Game.dll\",\"size\":{game.Length},\"sha256\":\"{Sha(game).ToUpperInvariant()}\"}},"
                + $"{{\"path\":\"Zendenia_Data/Managed/Game Data.dll\",\"size\":{game.Length},\"sha256\":\"{Sha(game)}\"}}]}}";
            File.WriteAllText(Path.Combine(site, "manifest.json"), manifest);
            using var web = new FolderServer(site);
            // The base address is the updater's own setting; the temporary folder the test's.
            Directory.CreateDirectory(Path.Combine(root, "PersistentData"));
            // The URL file ends with a newline that the updater has to tolerate.
            File.WriteAllText(Path.Combine(root, "PersistentData", "update-url.txt"), web.Url + "\n");
            // The stage folder lies under the redirected TMPDIR, so the staged files end up inside
            // the test root.
            string stage = Path.Combine(root, "tmp", "zendenia-update");
            string tmpBefore = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(root, "tmp"));
            RuntimePlatform platformBefore = Application.platform;
            // With the platform set to a Windows player, the updater writes a .ps1 apply script.
            Application.platform = RuntimePlatform.WindowsPlayer;
            try
            {
                using var server = new TestServer(root: root, client: true);
                // Up to 4000 polled frames, each with a short sleep, give the HTTP downloads real
                // time. The build version appears first, then the message that the update could
                // not be applied.
                Assert.True(server.RunUntil(() => Waited() && Shows("сборка 1.2.3"), 4000), "no manifest");
                Assert.True(server.RunUntil(() => Waited() && Shows("Не удалось применить обновление"), 4000));
                // Only the changed files were fetched, a name with a space too; they passed their hash check and wait in the stage.
                Assert.DoesNotContain("Zendenia_Data/app.info", web.Requests);
                Assert.Contains("Zendenia_Data/Managed/Game.dll", web.Requests);
                Assert.Contains("Zendenia_Data/Managed/Game Data.dll", web.Requests);
                Assert.Equal(game, File.ReadAllBytes(Path.Combine(stage, "payload", "Zendenia_Data", "Managed", "Game.dll")));
                // The manifest text is stored unchanged inside the payload.
                Assert.Equal(manifest, File.ReadAllText(Path.Combine(stage, "payload", ".zendenia-build.json")));
                Assert.Equal(new[] { "Zendenia_Data/level0" }, File.ReadAllLines(Path.Combine(stage, "delete-list.txt")));
                string script = File.ReadAllText(Path.Combine(stage, "apply-update.ps1"));
                // The script holds the install root in a single-quoted PowerShell variable.
                Assert.Contains("$Install = '" + root + "'", script);
                Assert.Contains("robocopy.exe", script);
                // The script could not be started here, so the game goes on to the intro and the menu.
                Assert.True(File.Exists(Path.Combine(root, "Zendenia_Data", "level0")));
                Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<IntroSequence>() != null, 200));
                server.Frames(20);
                Keyboard.current.spaceKey.Tap();
                Assert.True(server.RunUntil(() => Object.FindFirstObjectByType<MainMenuUI>() != null, 600), "no main menu");

                // A download that does not match its hash stops the update: no script this time.
                File.WriteAllText(Path.Combine(site, "Zendenia_Data", "Managed", "Game.dll"), "tampered");
                server.Restart();
                Assert.True(server.RunUntil(() => Waited() && Shows("Не удалось скачать обновление"), 4000));
                // After the failed download no apply script is left in the stage, including the
                // one written by the first run.
                Assert.False(File.Exists(Path.Combine(stage, "apply-update.ps1")));
            }
            finally
            {
                // Both values are restored even when an assertion fails, so later tests see the
                // real platform and temporary folder.
                Application.platform = platformBefore;
                Environment.SetEnvironmentVariable("TMPDIR", tmpBefore);
            }
        }
    }
}
