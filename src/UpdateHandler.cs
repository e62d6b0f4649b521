/*
 * Runs one update pass from start to finish. AttemptDownloadAndInstall checks the preconditions,
 * reads the installed minor version and asks the server what to fetch. It then reuses or downloads
 * the file in the updates folder, and either applies a delta through DeltaUpdater or, for a full
 * installer, offers to start setup.exe. Each failure is logged and ends the pass with an early
 * return. Console output appears only in interactive runs, except for the message about an
 * unreachable server. DownloadInfo carries the server's answer between these steps.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using dir = System.IO.Directory;
using @file = System.IO.File;
namespace BaustatikUpdater
{
    internal sealed class UpdateHandler
    {
        /// <summary>
        /// Holds one parsed server answer. The parameterless form means no update: AvailableVersion
        /// is -1 and there is no URL.
        /// </summary>
        private class DownloadInfo
        {
            public DownloadInfo()
            {
                AvailableVersion = -1;
                IsSetupExe = false;
                DownloadUrl = null;
                DownloadFilename = null;
            }

            public DownloadInfo(int availableVersion, bool isSetupExe, string? downloadUrl, string? downloadFilename)
            {
                this.AvailableVersion = availableVersion;
                this.IsSetupExe = isSetupExe;
                this.DownloadUrl = downloadUrl;
                this.DownloadFilename = downloadFilename;
            }

            /// <summary>
            /// Only the URL decides availability, so a file name without a URL still means there is
            /// nothing to download.
            /// </summary>
            public bool DownloadAvailable => DownloadUrl is not null;
            public int AvailableVersion { get; }
            public bool IsSetupExe { get; }
            public string? DownloadUrl { get; }
            public string? DownloadFilename { get; }
        }

        public static void AttemptDownloadAndInstall(bool isScheduledUpdate)
        {
            TextLogger.LogMessage("AttemptDownloadAndInstall starts");
            //Find canupdate file in common app data. If found and support period over, no updates allowed.
            if (!CanUpdateChecker.CanUpdate(isScheduledUpdate))
            {
                // shows no meaning full message to the end user but is logged by the CanUpdateChecker
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Updates nicht möglich");
                }
                return;
            }

            // Both folders are built by appending to ProgramW6432, the same variable
            // CanUpdateChecker used for the free-space check.
            var programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
            var baustatikRuntimePath = programW6432 + @"\Northwind Tools\baustatik\runtime";
            var updatesPath = programW6432 + @"\Northwind Tools\baustatik\updates";

            if (!FileHelper.TryGetBaustatikMinorVersion(
                    baustatikRuntimePath + @"\bin\release\baustatik.exe", out var installedBaustatikVersion))
            {
                TextLogger.LogMessage("Could not get installed version.");
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Ermitteln der installieren Version nicht möglich.");
                }
                return;
            }

            TextLogger.LogMessage($"Installed version is [{installedBaustatikVersion}].");

            // Compare with the newest version. Abort if no new set is available.
            if (!TryGetDownloadInfo(isScheduledUpdate, installedBaustatikVersion, out var updateInfo))
            {
                // Interactive runs reach this after one failed request; scheduled runs reach it
                // only after all four attempts, about two minutes in total.
                TextLogger.LogMessage("Could not get available version.");
                Console.WriteLine("Keine Verbindung zu services.example.");
                return;
            }

            if (!updateInfo.DownloadAvailable)
            {
                TextLogger.LogMessage("No update available.");
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Keine Updates verfügbar.");
                }
                return;
            }

            TextLogger.LogMessage("Available update file is [" + updateInfo.DownloadFilename + "].");

            // if file already exists don't download again
            if (!FileAlreadyDownloaded(updatesPath, updateInfo))
            {
                // Try to download and test. Abort if download is not possible.
                if (!TryDownloadFile(updatesPath, updateInfo))
                {
                    TextLogger.LogMessage("Could not download file.");
                    if (!isScheduledUpdate)
                    {
                        Console.WriteLine("Herunterladen des Updates fehlgeschlagen.");
                    }
                    return;
                }
            }

            // A delta is installed at once without asking. A setup package is offered only to
            // interactive users, and scheduled runs just leave the extracted setup.exe in the
            // updates folder.
            if (!updateInfo.IsSetupExe)
            {
                // Checked again here because scheduled runs skip the wait in Main, and the
                // download may have taken a long time.
                if (FileHelper.IsBaustatikRunning())
                {
                    if (!isScheduledUpdate)
                    {
                        Console.WriteLine("Die Baustatik läuft. Update kann nicht installiert werden.");
                    }
                    TextLogger.LogMessage("Baustatik is running: Could not install the delta.");
                    return;
                }
                else
                {
                    var deltaUpdatePath = Path.Combine(updatesPath, updateInfo.DownloadFilename!);

                    // Apply update delta to runtime.
                    if (!DeltaUpdater.Update(baustatikRuntimePath, deltaUpdatePath, isScheduledUpdate))
                    {
                        TextLogger.LogMessage("Could not install the delta.");
                        if (!isScheduledUpdate)
                        {
                            Console.WriteLine("Installieren des Deltas fehlgeschlagen.");
                        }
                        return;
                    }

                    // The archive is removed only after a successful install. After a failed
                    // install it stays on disk, so on the next run FileAlreadyDownloaded finds it
                    // and the download is skipped.
                    FileHelper.SafelyDeleteFile(deltaUpdatePath);
                    if (!isScheduledUpdate)
                    {
                        Console.WriteLine("Updates wurden installiert.");
                    }
                }
            }
            else
            {
                if (!isScheduledUpdate)
                {
                    if (FileHelper.IsBaustatikRunning())
                    {
                        Console.WriteLine("Ein Installationsprogramm für eine neue Baustatik-Version liegt vor, allerdings läuft gerade eine Kopie der Baustatik.\n" +
                                          "Das Installationsprogramm kann darum nicht gestartet werden. Um die Installation später zu starten, beenden Sie zuvor alle Instanzen der Baustatik " +
                                          "und starten Sie danach entweder dieses Programm oder die Baustatik selbst.\n\nDrücken Sie Enter, um dieses Programm nun zu beenden.");
                    }
                    else
                    {
                        Console.WriteLine("Ein Installationsprogramm für eine neue Baustatik-Version liegt vor.\nMöchten Sie diese neue Version nun installieren? [J]a oder N[ein]");
                        var answer = Console.ReadLine();
                        // Only answers starting with J or j start setup.exe. Any other answer, or
                        // the end of input, ends the pass without installing.
                        if (answer != null && (answer.StartsWith('J') || answer.StartsWith('j')))
                        {
                            var setupPath = Path.Combine(updatesPath, "setup.exe");
                            TextLogger.LogMessage("Running " + setupPath);
                            Process.Start(setupPath);
                            // Killing the updater right after starting setup means the closing log
                            // line and the Enter prompt in Main never run on this path.
                            Process.GetCurrentProcess().Kill();
                            return;
                        }
                    }
                }
            }
            TextLogger.LogMessage("AttemptDownloadAndInstall ended");
        }

        /// <summary>
        /// Writes the response body to "&lt;name&gt;.tmp" and renames it only after the transfer
        /// completes, so the final name never holds a partial file. Old target and temp files are
        /// deleted first, which also clears a temp file left behind by an earlier size mismatch.
        /// For setup packages the zip is then replaced by the setup.exe it contains, and that file
        /// must pass IsSignedByDIE.
        /// </summary>
        private static bool TryDownloadFile(string updateDirectory, DownloadInfo info)
        {
            try
            {
                TextLogger.LogMessage("Downloading file");
                if (!dir.Exists(updateDirectory))
                {
                    dir.CreateDirectory(updateDirectory);
                }

                // safely delete destination and temp files
                var downloadPath = Path.Combine(updateDirectory, info.DownloadFilename!);
                FileHelper.SafelyDeleteFile(downloadPath);
                var downloadTempPath = downloadPath + ".tmp";
                FileHelper.SafelyDeleteFile(downloadTempPath);

                // ResponseHeadersRead lets the body be streamed to disk instead of being buffered
                // in memory first.
                try
                {
                    // Use a single HttpClient (reused elsewhere)
                    using var response = UpdaterHttpClient.TheClient
                        .GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead)
                        .GetAwaiter()
                        .GetResult();
                    response.EnsureSuccessStatusCode();

                    var expectedLength = response.Content.Headers.ContentLength;
                    using var input = response.Content.ReadAsStream();
                    using var output = file.Create(downloadTempPath);
                    input.CopyTo(output, 81920);
                    output.Flush();

                    // verify the download size
                    var actualLength = output.Length;
                    // Applies only when the server sent Content-Length; for example, an expected
                    // 1000 bytes with 900 written returns false.
                    if (expectedLength.HasValue && expectedLength.Value != actualLength)
                    {
                        TextLogger.LogMessage($"Download size mismatch. Expected: {expectedLength}, Actual: {actualLength}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(ex);
                    FileHelper.SafelyDeleteFile(downloadTempPath);
                    return false;
                }

                file.Move(downloadTempPath, downloadPath);

                // if it is a setup.exe delete the downloaded .zip archive and keep setup.exe only
                if (info.IsSetupExe)
                {
                    var setupExePath = Path.Combine(updateDirectory, "setup.exe");
                    // Disposing the archive also closes the FileStream, which must happen before
                    // the zip is deleted below. A missing setup.exe entry throws into the outer
                    // catch and gives false.
                    using (var archive = new ZipArchive(new FileStream(downloadPath, FileMode.Open)))
                    {
                        FileHelper.SafelyDeleteFile(setupExePath);
                        TextLogger.LogMessage("Extracting setup.exe from downloaded zip archive.");
                        (archive.GetEntry("setup.exe") ?? throw new InvalidOperationException()).ExtractToFile(setupExePath, true);
                    }
                    FileHelper.SafelyDeleteFile(downloadPath);
                    if (!FileHelper.IsSignedByDIE(setupExePath))
                    {
                        TextLogger.LogMessage("Setup.exe isn't signed as expected. Aborting.");
                        FileHelper.SafelyDeleteFile(setupExePath);
                        return false;
                    }
                }

                TextLogger.LogMessage("Download completed");
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            return false;
        }

        /// <summary>
        /// For a delta, an existing file with the expected name counts as downloaded. For a setup,
        /// setup.exe must exist, carry the expected product name, have a product minor part equal
        /// to AvailableVersion and pass IsSignedByDIE. Anything else means the file is downloaded
        /// again.
        /// </summary>
        private static bool FileAlreadyDownloaded(string updateDirectory, DownloadInfo info)
        {
            if (!dir.Exists(updateDirectory))
            {
                return false;
            }

            if (!info.IsSetupExe)
            {
                var deltaUpdatePath = Path.Combine(updateDirectory, info.DownloadFilename!);
                return file.Exists(deltaUpdatePath);
            }

            var setupExePath = Path.Combine(updateDirectory, "setup.exe");
            if (!file.Exists(setupExePath))
            {
                return false;
            }

            try
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(setupExePath);
                if (fileInfo.ProductName == "Northwind Baustatik" &&
                    fileInfo.ProductMinorPart == info.AvailableVersion &&
                    FileHelper.IsSignedByDIE(setupExePath))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }
            return false;
        }

        /// <summary>
        /// Interactive runs ask once. Scheduled runs make four attempts and sleep 30 seconds after
        /// every failed one, the fourth included, so a complete failure takes at least 120 seconds.
        /// </summary>
        private static bool TryGetDownloadInfo(bool isScheduledUpdate, int installedVersion, out DownloadInfo info)
        {
            if (!isScheduledUpdate)
            {
                try
                {
                    return TryGetDownloadInfoInternal(installedVersion, out info);
                }
                catch (Exception exception)
                {
                    ExceptionLogger.Log(exception);
                    info = new DownloadInfo();
                    return false;
                }
            }
            else
            {
                const int totalSleepTime = 30000 * 4;
                for (var i = 0; i < 4; i++)
                {
                    try
                    {
                        if (TryGetDownloadInfoInternal(installedVersion, out info))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(ex);
                    }

                    Thread.Sleep(totalSleepTime / 4);
                }

                info = new DownloadInfo();
                return false;
            }
        }

        /// <summary>
        /// Posts the installed minor version, OS version and machine GUID, and expects a
        /// comma-separated reply with exactly four fields: the available version, "1" for a setup
        /// package, a URL or "none", and a file name or "none". For example, "24,0,none,none" gives
        /// version 24, a delta type and no download. A non-numeric first field throws to the
        /// caller.
        /// </summary>
        private static bool TryGetDownloadInfoInternal(int installedVersion, out DownloadInfo result)
        {
            var content = new StringContent(JsonSerializer.Serialize(new
            {
                InstalledBaustatikMinorVersion = installedVersion,
                OSVersion = Environment.OSVersion.Version.ToString(),
                MachineGuid = FileHelper.GetMachineGuid()
            }), Encoding.UTF8, "application/json");

            var response = UpdaterHttpClient.TheClient.PostAsync(
                $"{UpdaterHttpClient.Host}/auth-api/telemetry/current-version-info-2026", content).Result;

            if (response.IsSuccessStatusCode)
            {
                var resultContent = response.Content.ReadAsStringAsync().Result;
                var values = resultContent.Split(',');
                if (values.Length == 4)
                {
                    result = new DownloadInfo(availableVersion: int.Parse(values[0]),
                        isSetupExe: values[1] == "1",
                        downloadUrl: values[2] == "none" ? null : values[2],
                        downloadFilename: values[3] == "none" ? null : values[3]);
                    return true;
                }
            }

            // A non-success status and a field count other than four both end here with the
            // default answer.
            result = new DownloadInfo();
            return false;
        }
    }
}
