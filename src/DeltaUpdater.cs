/*
 * Installs a delta package by building a complete new runtime folder beside the current one and
 * then swapping the two. Update runs three steps in sequence and stops at the first one that
 * returns false. The first step extracts the zip and rejects it if any .exe or .dll fails the
 * signature check. The second fills in every file the delta did not supply from the current
 * runtime. The third renames the current folder to a backup, moves the new folder into its place,
 * and removes the backup only once the new folder is active.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using dir = System.IO.Directory;
using @file = System.IO.File;

namespace BaustatikUpdater
{
    internal sealed class DeltaUpdater
    {
        public static bool Update(string baustatikRuntimePath, string deltaUpdatePath, bool isScheduledUpdate)
        {
            TextLogger.LogMessage("Installing delta");

            // One GUID names both sibling folders. For example, "...\runtime" gets
            // "...\runtime<guid>" for the new build and "...\runtime_temp<guid>" for the backup,
            // with a fresh GUID on each run.
            var guid = Guid.NewGuid();
            var runtimeNewPath = baustatikRuntimePath + guid.ToString();
            if (!isScheduledUpdate)
            {
                Console.WriteLine("Extrahiere neue Dateien...");
            }
            if (!ExtractDeltaUpdate(deltaUpdatePath, runtimeNewPath)) { return false; }

            if (!isScheduledUpdate)
            {
                Console.WriteLine("Kopiere unveränderte Dateien...");
            }
            if (!CopyRemainingFiles(baustatikRuntimePath, runtimeNewPath)) { return false; }

            var runtimeTempGuidPath = baustatikRuntimePath + "_temp" + guid.ToString();
            if (!MoveInPlace(baustatikRuntimePath, runtimeNewPath, runtimeTempGuidPath, isScheduledUpdate)) { return false; }

            TextLogger.LogMessage("Installing delta done");
            
            return true;
        }

        private static bool ExtractDeltaUpdate(string deltaUpdatePath, string runtimeGuidPath)
        {
            try
            {
                TextLogger.LogMessage("Extracting delta update to " + runtimeGuidPath);

                ZipFile.ExtractToDirectory(deltaUpdatePath, runtimeGuidPath);

                // Checks every extracted file in all subfolders, and the extension test ignores
                // case, so "App.DLL" is checked too. An unsigned file throws into the catch below,
                // which deletes the whole extracted folder.
                foreach (var extractedFile in Directory.GetFiles(runtimeGuidPath, "*", SearchOption.AllDirectories))
                {
                    if (extractedFile.ToLowerInvariant().EndsWith(".exe") 
                        || extractedFile.ToLowerInvariant().EndsWith(".dll")
                        )
                    {
                        if (!FileHelper.IsSigned(extractedFile))
                        {
                            throw new Exception("Extracted file [" + extractedFile + "] is not signed. Aborting installation.");
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
                FileHelper.SafelyDeleteDirectory(runtimeGuidPath);
                return false;
            }
        }

        private static bool CopyRemainingFiles(string runtimePath, string runtimeGuidPath)
        {
            try
            {
                // Files that already exist in the target are not overwritten, so files extracted
                // from the delta take precedence over the installed ones.
                FileHelper.CopyDirectory(runtimePath, runtimeGuidPath, true);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
                FileHelper.SafelyDeleteDirectory(runtimeGuidPath);
                return false;
            }
        }

        /// <summary>
        /// The first move backs up the current runtime, so if it fails nothing has been replaced
        /// yet. If the second move fails, the new folder is deleted and the backup is moved back to
        /// the original path.
        /// </summary>
        private static bool MoveInPlace(string runtimePath, string runtimeGuidPath, string runtimeTempGuidPath, bool isScheduledUpdate)
        {
            try
            {
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Sichere vorhandene Installation.");
                }
                MoveWithRetry(runtimePath, runtimeTempGuidPath, isScheduledUpdate);
            }
            catch (Exception ex)
            {
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Fehlgeschlagen.");
                }
                ExceptionLogger.Log(ex);
                FileHelper.SafelyDeleteDirectory(runtimeTempGuidPath);
                return false;
            }

            try
            {
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Aktiviere neue Installation.");
                }
                MoveWithRetry(runtimeGuidPath, runtimePath, isScheduledUpdate);
            }
            catch (Exception ex)
            {
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Fehlgeschlagen.");
                }
                ExceptionLogger.Log(ex);
                FileHelper.SafelyDeleteDirectory(runtimeGuidPath);
                dir.Move(runtimeTempGuidPath, runtimePath);
                return false;
            }

            // Once the new runtime is in place, the update counts as successful even if the backup
            // cannot be deleted; that failure is only logged.
            try
            {
                FileHelper.SafelyDeleteDirectory(runtimeTempGuidPath);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            return true;
        }

        /// <summary>
        /// Makes up to 15 attempts. An IOException on any attempt but the last is logged and
        /// retried. An IOException on the last attempt, or any other exception type, propagates, so
        /// the method either completes the move or throws.
        /// </summary>
        private static void MoveWithRetry(string source, string dest, bool isScheduledUpdate)
        {
            const int maxLoops = 15;
            for (int i = 0; i < maxLoops; i++)
            {
                try
                {
                    if (i > 0)
                    {
                        // backoff: 1s, 2s, 4s, 8s, 16s, 16s, ...
                        var wait = 500 * (int)Math.Pow(2, Math.Min(i, 5));
                        TextLogger.LogMessage($"Retry {i}/{maxLoops} after {wait}ms");
                        if (!isScheduledUpdate)
                        {
                            Console.WriteLine($"Versuch {i}/{maxLoops} nach {wait} [ms]");
                        }

                        Thread.Sleep(wait);
                    }
                    dir.Move(source, dest);
                    break;
                }
                catch (IOException e) when (i < maxLoops - 1)
                {
                    TextLogger.LogMessage($" Attempt {i + 1} failed: {e.Message}");
                }
            }
        }
    }
}
