/*
 * Keeps a Windows player install in line with a remote JSON manifest before the game starts. Run
 * is a coroutine: it fetches the manifest, checks each listed local file against the manifest's
 * size and SHA-256, and lists leftover engine files that the manifest does not name. If nothing
 * differs, it deletes the leftovers and stores the manifest in place. Otherwise it downloads the
 * changed files into a temp staging folder, writes a delete list and a generated PowerShell
 * script, launches that script and quits; the script waits for this process to exit, copies the
 * staged files over the install with robocopy, removes the listed files and restarts the game.
 * Failed fetches, parses, downloads or script launches end the coroutine without writing to the
 * install folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Zendenia.Client.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace Zendenia.Client.Bootstrap
{
    /// <summary>
    /// Автообновление клиента без внешних лаунчеров и без отдельного updater.exe.
    ///
    /// Процесс запуска:
    /// 1) Zendenia.exe сразу показывает окно загрузки;
    /// 2) манифест и файлы качаются через UnityWebRequest;
    /// 3) все изменённые файлы складываются во временную папку;
    /// 4) короткий PowerShell-скрипт ждёт завершения Zendenia.exe, копирует готовые файлы,
    ///    удаляет только устаревшие файлы движка и запускает игру повторно.
    /// </summary>
    public static class AutoUpdater
    {
        /// <summary>
        /// Fallback root for the manifest and every file URL; paths are appended directly, so the
        /// value needs its trailing slash.
        /// </summary>
        private const string DefaultBaseUrl = "https://updates.example/downloads/client/";

        private const string ManifestName = "manifest.json";
        /// <summary>
        /// Name under which the accepted manifest text is stored in the install root; IsProtected
        /// also keeps it out of the delete list.
        /// </summary>
        private const string LocalManifestName = ".zendenia-build.json";

        /// <summary>
        /// The updater runs only in a built Windows player, and a "-noUpdater" argument (any letter
        /// case) turns it off for that launch.
        /// </summary>
        public static bool ShouldRun
        {
            get
            {
                if (Application.isEditor)
                {
                    return false;
                }
                if (Application.platform != RuntimePlatform.WindowsPlayer)
                {
                    return false;
                }
                string[] launchArgs = Environment.GetCommandLineArgs();
                for (int i = 0; i < launchArgs.Length; i++)
                {
                    if (string.Equals(launchArgs[i], "-noUpdater", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// An optional update-url.txt in persistentDataPath overrides the default root. Any read
        /// error or an empty file falls back to DefaultBaseUrl.
        /// </summary>
        private static string BaseUrl
        {
            get
            {
                try
                {
                    string overridePath = Path.Combine(Application.persistentDataPath, "update-url.txt");
                    if (File.Exists(overridePath))
                    {
                        string value = File.ReadAllText(overridePath).Trim();
                        if (value.Length > 0)
                        {
                            // Trailing slashes collapse to exactly one, so "root//" and "root"
                            // both become "root/" and concatenation with relative paths stays well
                            // formed.
                            return value.TrimEnd('/') + "/";
                        }
                    }
                }
                catch
                {
                }
                return DefaultBaseUrl;
            }
        }

        /// <summary>
        /// ui may be null; every status update is guarded. Callers must run this as a coroutine,
        /// because the steps yield between frames and web requests.
        /// </summary>
        public static IEnumerator Run(BootScreenUI ui)
        {
            if (!ShouldRun)
            {
                yield break;
            }
            // Without an install root there is nothing to compare against, so the coroutine shows
            // the error briefly and returns.
            string install = InstallRoot();
            if (string.IsNullOrEmpty(install))
            {
                if (ui != null)
                {
                    ui.SetStatus("Не удалось определить папку игры.", 1f);
                }
                yield return new WaitForSeconds(1.2f);
                yield break;
            }

            if (ui != null)
            {
                ui.SetStatus("Проверка обновлений…", 0.02f);
            }
            // The tick count makes each manifest URL unique, so a cached copy is not served.
            string manifestUrl = BaseUrl + ManifestName + "?t=" + DateTime.UtcNow.Ticks;
            string manifestText = null;
            using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
            {
                request.timeout = 20;
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    manifestText = request.downloadHandler.text;
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[Update] Манифест недоступен: " + request.error);
                }
            }
            if (string.IsNullOrEmpty(manifestText))
            {
                if (ui != null)
                {
                    ui.SetStatus("Сервер обновлений недоступен. Запуск без проверки.", 1f);
                }
                yield return new WaitForSeconds(1.5f);
                yield break;
            }

            ClientBuildManifest manifest = null;
            try
            {
                manifest = JsonConvert.DeserializeObject<ClientBuildManifest>(manifestText);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[Update] Манифест повреждён: " + error.Message);
            }
            // A manifest with no files is treated like an unreachable one: the game starts with
            // whatever is installed.
            if (manifest == null || manifest.files == null || manifest.files.Count == 0)
            {
                if (ui != null)
                {
                    ui.SetStatus("Пустой манифест. Запуск без обновления.", 1f);
                }
                yield return new WaitForSeconds(1.2f);
                yield break;
            }
            if (ui != null)
            {
                ui.SetVersion("сборка " + (string.IsNullOrEmpty(manifest.version) ? "—" : manifest.version));
            }

            // Only entries with a usable relative path and a hash survive. Their paths are
            // rewritten in normalized form, so the later comparisons and the leftover scan all use
            // the same '/'-separated keys.
            List<ClientBuildFile> files = new List<ClientBuildFile>(manifest.files.Count);
            HashSet<string> manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < manifest.files.Count; i++)
            {
                ClientBuildFile entry = manifest.files[i];
                // A null entry yields a null path and is skipped here, before entry.sha256 is
                // read.
                string normalized = NormalizeRelative(entry != null ? entry.path : null);
                if (string.IsNullOrEmpty(normalized) || string.IsNullOrEmpty(entry.sha256))
                {
                    continue;
                }
                entry.path = normalized;
                files.Add(entry);
                manifestPaths.Add(normalized);
            }

            List<ClientBuildFile> changed = new List<ClientBuildFile>();
            long changedBytes = 0;
            for (int i = 0; i < files.Count; i++)
            {
                ClientBuildFile entry = files[i];
                string local = Path.Combine(install, ToPlatformPath(entry.path));
                bool same = false;
                try
                {
                    FileInfo info = new FileInfo(local);
                    // The size check runs first, so files of the wrong length count as changed
                    // without being hashed. A missing file or any exception leaves same false.
                    if (info.Exists && info.Length == entry.size)
                    {
                        // HashFile returns an empty string on a read error. That never equals the
                        // non-empty manifest hash, so unreadable files are re-downloaded.
                        same = string.Equals(HashFile(local), entry.sha256, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception error)
                {
                    UnityEngine.Debug.LogWarning("[Update] Проверка " + entry.path + ": " + error.Message);
                }
                if (!same)
                {
                    changed.Add(entry);
                    changedBytes += Math.Max(0L, entry.size);
                }
                // Yields only on every fourth file (i = 0, 4, 8…) and maps checking to the
                // 0.04–0.35 progress range. With 8 files, i = 0 shows 0.04 + 0.31 × 1/8 ≈ 0.079.
                if ((i & 3) == 0)
                {
                    if (ui != null)
                    {
                        ui.SetStatus(string.Format("Проверка данных… {0}/{1}", i + 1, files.Count), 0.04f + 0.31f * (i + 1f) / files.Count);
                    }
                    yield return null;
                }
            }

            // The set matches paths case-insensitively, as Windows does, so a file differing only
            // in letter case from a manifest entry is not treated as a leftover.
            List<string> extraFiles = CollectExtraFiles(install, manifestPaths);
            UnityEngine.Debug.Log(string.Format("[Update] Манифест {0}: файлов {1}, ", manifest.version, files.Count) + string.Format("скачать {0}, лишних {1}.", changed.Count, extraFiles.Count));

            // With nothing to download, leftovers are removed directly and the manifest is stored
            // now, because no script will run to do it.
            if (changed.Count == 0)
            {
                DeleteFiles(install, extraFiles);
                WriteLocalManifest(install, manifestText);
                if (ui != null)
                {
                    ui.SetStatus("Данные актуальны. Запуск…", 1f);
                }
                UnityEngine.Debug.Log("[Update] Данные актуальны.");
                yield return new WaitForSeconds(0.45f);
                yield break;
            }

            // The staging area has a fixed name and is wiped first, so files from an earlier
            // aborted update cannot be copied into this one.
            string tempRoot = Path.Combine(Path.GetTempPath(), "zendenia-update");
            string payload = Path.Combine(tempRoot, "payload");
            try
            {
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
                Directory.CreateDirectory(payload);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[Update] Не удалось подготовить временную папку: " + error.Message);
            }

            int failed = 0;
            long downloadedBytes = 0;
            for (int i = 0; i < changed.Count; i++)
            {
                ClientBuildFile file = changed[i];
                string stagePath = Path.Combine(payload, ToPlatformPath(file.path));
                bool ok = false;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(stagePath) ?? payload);
                }
                catch (Exception error)
                {
                    UnityEngine.Debug.LogWarning("[Update] Папка для " + file.path + ": " + error.Message);
                }
                // Each file gets at most two attempts. A response that succeeds but fails the hash
                // check counts as a failed attempt too.
                for (int attempt = 0; attempt < 2 && !ok; attempt++)
                {
                    try
                    {
                        // Clears a partial or bad file from the previous attempt before
                        // DownloadHandlerFile writes to the same path.
                        if (File.Exists(stagePath))
                        {
                            File.Delete(stagePath);
                        }
                    }
                    catch
                    {
                    }
                    string url = DownloadUrl(file.path, manifest.version);
                    using (UnityWebRequest request = UnityWebRequest.Get(url))
                    {
                        request.timeout = 180;
                        request.downloadHandler = new DownloadHandlerFile(stagePath);
                        yield return request.SendWebRequest();
                        // The hash is taken from the staged file on disk, so a truncated or
                        // altered body is rejected even when the HTTP request succeeded.
                        if (request.result == UnityWebRequest.Result.Success
                            && string.Equals(HashFile(stagePath), file.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            ok = true;
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("[Update] " + file.path + ": " + (request.error ?? "хеш не совпал"));
                            yield return new WaitForSeconds(0.6f);
                        }
                    }
                }
                if (!ok)
                {
                    failed++;
                    // One file that fails after both attempts stops the whole download. A partial
                    // update is never applied.
                    break;
                }
                downloadedBytes += Math.Max(0L, file.size);
                if (ui != null)
                {
                    // Progress follows bytes when sizes are known and maps downloading to
                    // 0.35–0.95. Example: 250 of 1000 changed bytes gives 0.35 + 0.60 × 0.25 =
                    // 0.50. Without sizes it falls back to a count of files.
                    float progress = changedBytes > 0
                        ? 0.35f + 0.60f * Mathf.Clamp01((float)downloadedBytes / changedBytes)
                        : 0.35f + 0.60f * (i + 1f) / changed.Count;
                    ui.SetStatus(string.Format("Загрузка: {0} ({1}/{2})", Path.GetFileName(file.path), i + 1, changed.Count), progress);
                }
                yield return null;
            }

            if (failed > 0)
            {
                if (ui != null)
                {
                    ui.SetStatus("Не удалось скачать обновление. Запуск без обновления.", 1f);
                }
                yield return new WaitForSeconds(2f);
                yield break;
            }

            try
            {
                // Saving the manifest inside the payload lets robocopy place it in the install
                // root together with the files it describes.
                File.WriteAllText(Path.Combine(payload, LocalManifestName), manifestText, new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[Update] Не удалось сохранить манифест: " + error.Message);
            }
            // The delete list sits beside the payload, not in it, so robocopy does not copy it
            // into the game folder.
            string deleteList = Path.Combine(tempRoot, "delete-list.txt");
            try
            {
                File.WriteAllLines(deleteList, extraFiles, new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[Update] Не удалось сохранить список удаления: " + error.Message);
            }

            string scriptPath = Path.Combine(tempRoot, "apply-update.ps1");
            bool scriptReady = true;
            try
            {
                File.WriteAllText(scriptPath, BuildApplyScript(install, payload, deleteList), new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                scriptReady = false;
                UnityEngine.Debug.LogWarning("[Update] Не удалось создать скрипт обновления: " + error.Message);
                if (ui != null)
                {
                    ui.SetStatus("Не удалось применить обновление. Запуск без обновления.", 1f);
                }
            }

            // If the script could not be written, there is nothing to launch, so the game carries
            // on with the current files.
            if (!scriptReady)
            {
                yield return new WaitForSeconds(2f);
                yield break;
            }

            if (ui != null)
            {
                ui.SetStatus("Применяем обновление и перезапускаем…", 1f);
            }
            UnityEngine.Debug.Log(string.Format("[Update] Применяем {0} файлов через скрипт обновления.", changed.Count));
            yield return new WaitForSeconds(0.8f);
            // The game must exit for Wait-Process in the script to return and for the files to be
            // unlocked. On a failed launch the game keeps running on the old files.
            if (LaunchApplyScript(scriptPath))
            {
                Application.Quit();
            }
            else
            {
                if (ui != null)
                {
                    ui.SetStatus("Не удалось применить обновление. Запуск без обновления.", 1f);
                }
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// In a Windows player, Application.dataPath is the _Data folder, so its parent is the
        /// folder holding the executable.
        /// </summary>
        private static string InstallRoot()
        {
            try
            {
                DirectoryInfo root = Directory.GetParent(Application.dataPath);
                return root != null ? root.FullName : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a manifest path into a relative '/'-separated form, or null if it is unusable.
        /// Example: "\Zendenia_Data\a.dll" becomes "Zendenia_Data/a.dll".
        /// </summary>
        private static string NormalizeRelative(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            string normalized = value.Trim().Replace('\\', '/').TrimStart('/');
            if (normalized.Length == 0)
            {
                return null;
            }
            // A colon means a drive letter or stream name, and "." or ".." segments could leave
            // the install root; any of these makes the entry rejected.
            if (normalized.IndexOf(':') >= 0)
            {
                return null;
            }
            string[] parts = normalized.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == ".." || parts[i] == ".")
                {
                    return null;
                }
            }
            return normalized;
        }

        private static string ToPlatformPath(string relative)
        {
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// EscapeDataString encodes '/' as %2F, and the replace restores it. So
        /// "Zendenia_Data/level 1.dat" becomes "Zendenia_Data/level%201.dat". The version query
        /// varies the URL for each build.
        /// </summary>
        private static string DownloadUrl(string relative, string version)
        {
            string escaped = Uri.EscapeDataString(relative).Replace("%2F", "/");
            return BaseUrl + escaped + "?v=" + UnityWebRequest.EscapeURL(version ?? string.Empty);
        }

        /// <summary>
        /// Returns lowercase hex, or an empty string if the file cannot be read. Callers compare
        /// case-insensitively, so uppercase manifest hashes also match.
        /// </summary>
        private static string HashFile(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] bytes = sha.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder(bytes.Length * 2);
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        builder.Append(bytes[i].ToString("x2"));
                    }
                    return builder.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the list of files to delete: anything under the two engine folders that the
        /// manifest does not name, plus top-level DLLs and the crash handler exe. In both cases
        /// user files matched by IsProtected are skipped.
        /// </summary>
        private static List<string> CollectExtraFiles(string install, HashSet<string> manifestPaths)
        {
            List<string> extra = new List<string>();
            // Only these folders are walked recursively. Other subfolders of the install are never
            // scanned, so nothing in them is ever scheduled for deletion.
            string[] scanFolders = { "Zendenia_Data", "MonoBleedingEdge" };
            for (int f = 0; f < scanFolders.Length; f++)
            {
                string folder = Path.Combine(install, scanFolders[f]);
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                string[] all;
                try
                {
                    all = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                }
                catch
                {
                    continue;
                }
                for (int i = 0; i < all.Length; i++)
                {
                    string relative = RelativeTo(install, all[i]);
                    if (string.IsNullOrEmpty(relative) || manifestPaths.Contains(relative) || IsProtected(relative))
                    {
                        continue;
                    }
                    extra.Add(relative);
                }
            }
            try
            {
                // Top-level files are checked by bare name, which matches the manifest key of a
                // file in the root. Other top-level file types are left in place.
                string[] roots = Directory.GetFiles(install, "*", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < roots.Length; i++)
                {
                    string name = Path.GetFileName(roots[i]);
                    if (string.IsNullOrEmpty(name) || manifestPaths.Contains(name) || IsProtected(name))
                    {
                        continue;
                    }
                    string ext = Path.GetExtension(name);
                    if (name.Equals("UnityPlayer.dll", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("UnityCrashHandler64.exe", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        extra.Add(name);
                    }
                }
            }
            catch
            {
            }
            return extra;
        }

        /// <summary>
        /// Gives a '/'-separated path relative to root, or null if the path lies outside it, so the
        /// result can be matched against manifest keys.
        /// </summary>
        private static string RelativeTo(string root, string path)
        {
            try
            {
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                return relative.StartsWith("../", StringComparison.Ordinal) ? null : relative;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// User data is kept out of the delete list by exact name, by top-level folder prefix, or
        /// by extension. Example: "logs/run.txt" and "Zendenia_Data/x.cfg" are both protected.
        /// </summary>
        private static bool IsProtected(string relative)
        {
            if (relative.Equals("profile.json", StringComparison.OrdinalIgnoreCase)
                || relative.Equals("settings.json", StringComparison.OrdinalIgnoreCase)
                || relative.Equals("server.txt", StringComparison.OrdinalIgnoreCase)
                || relative.Equals(LocalManifestName, StringComparison.OrdinalIgnoreCase)
                || relative.Equals(ManifestName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (relative.StartsWith("saves/", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("user/", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("screenshots/", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string ext = Path.GetExtension(relative).ToLowerInvariant();
            return ext == ".log" || ext == ".sav" || ext == ".save" || ext == ".bak" || ext == ".ini" || ext == ".cfg";
        }

        /// <summary>
        /// Failures are logged for each file and do not stop the remaining deletions.
        /// </summary>
        private static void DeleteFiles(string install, List<string> files)
        {
            for (int i = 0; i < files.Count; i++)
            {
                try
                {
                    string path = Path.Combine(install, ToPlatformPath(files[i]));
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception error)
                {
                    UnityEngine.Debug.LogWarning("[Update] Не удалось удалить " + files[i] + ": " + error.Message);
                }
            }
        }

        private static void WriteLocalManifest(string install, string manifestText)
        {
            try
            {
                File.WriteAllText(Path.Combine(install, LocalManifestName), manifestText, new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[Update] Локальный манифест не записан: " + error.Message);
            }
        }

        /// <summary>
        /// Produces the script text with this process's PID and the three paths embedded as quoted
        /// literals.
        /// </summary>
        private static string BuildApplyScript(string install, string payload, string deleteList)
        {
            string gamePid = CurrentProcessId().ToString();
            StringBuilder script = new StringBuilder(1600);
            // Makes cmdlet errors terminate, so they reach the catch block, which logs the message
            // and exits with code 1.
            script.Append("$ErrorActionPreference = 'Stop'\r\n");
            script.Append("$GamePid = ").Append(gamePid).Append("\r\n");
            script.Append("$Install = ").Append(PsQuote(install)).Append("\r\n");
            script.Append("$Stage = ").Append(PsQuote(payload)).Append("\r\n");
            script.Append("$DeleteList = ").Append(PsQuote(deleteList)).Append("\r\n");
            script.Append("$Log = Join-Path $env:TEMP 'zendenia-update.log'\r\n");
            script.Append("function Write-Log($m) { Add-Content -LiteralPath $Log -Value ('[' + (Get-Date -Format o) + '] ' + $m) }\r\n");
            script.Append("try {\r\n");
            script.Append("  Write-Log 'waiting for game to exit'\r\n");
            // Blocks until the game process is gone. The short sleep that follows gives Windows
            // time to release file handles.
            script.Append("  Wait-Process -Id $GamePid -ErrorAction SilentlyContinue\r\n");
            script.Append("  Start-Sleep -Milliseconds 700\r\n");
            script.Append("  Write-Log 'copying staged files'\r\n");
            // /E copies subfolders, including empty ones, and /R:2 /W:1 retry locked files
            // briefly. The remaining switches silence robocopy's console output.
            script.Append("  $rc = Start-Process -FilePath 'robocopy.exe' -ArgumentList @($Stage, $Install, '/E', '/COPY:DAT', '/R:2', '/W:1', '/NFL', '/NDL', '/NJH', '/NJS', '/NP') -Wait -PassThru -WindowStyle Hidden\r\n");
            script.Append("  Write-Log ('robocopy exit ' + $rc.ExitCode)\r\n");
            // Robocopy exit codes below 8 mean success (with or without copied files), and 8 or
            // more means failure; the deletion pass then never runs.
            script.Append("  if ($rc.ExitCode -ge 8) { throw ('robocopy failed: ' + $rc.ExitCode) }\r\n");
            script.Append("  if (Test-Path -LiteralPath $DeleteList) {\r\n");
            script.Append("    foreach ($rel in Get-Content -LiteralPath $DeleteList) {\r\n");
            script.Append("      if ([string]::IsNullOrWhiteSpace($rel)) { continue }\r\n");
            script.Append("      $full = Join-Path $Install ($rel -replace '/', '\\')\r\n");
            // Deletion runs only after a successful copy. Each missing file is skipped, and each
            // failed removal is ignored.
            script.Append("      if (Test-Path -LiteralPath $full) { Remove-Item -LiteralPath $full -Force -Recurse -ErrorAction SilentlyContinue }\r\n");
            script.Append("    }\r\n");
            script.Append("  }\r\n");
            script.Append("  Write-Log 'starting game'\r\n");
            // Cleanup runs after the game is started again, and the script removes itself last
            // through $PSCommandPath.
            script.Append("  Start-Process -FilePath (Join-Path $Install 'Zendenia.exe') -WorkingDirectory $Install\r\n");
            script.Append("  Start-Sleep -Milliseconds 900\r\n");
            script.Append("  Remove-Item -LiteralPath $Stage -Recurse -Force -ErrorAction SilentlyContinue\r\n");
            script.Append("  Remove-Item -LiteralPath $DeleteList -Force -ErrorAction SilentlyContinue\r\n");
            script.Append("  Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue\r\n");
            script.Append("} catch {\r\n");
            script.Append("  Write-Log ('ERROR ' + $_.Exception.Message)\r\n");
            script.Append("  exit 1\r\n");
            script.Append("}\r\n");
            return script.ToString();
        }

        /// <summary>
        /// Wraps a value as a PowerShell single-quoted literal, doubling embedded quotes. Example:
        /// C:\It's → 'C:\It''s'. Null becomes ''.
        /// </summary>
        private static string PsQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        private static int CurrentProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Returns true once the process has started, which says nothing about whether the update
        /// itself will succeed. Results of the script show up only in its log in %TEMP%.
        /// </summary>
        private static bool LaunchApplyScript(string scriptPath)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(info);
                return true;
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("[Update] Не удалось запустить скрипт обновления: " + error.Message);
                return false;
            }
        }
    }
}
