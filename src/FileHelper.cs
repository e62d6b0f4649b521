using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using @file = System.IO.File;
using dir = System.IO.Directory;

namespace BaustatikUpdater
{
    internal class FileHelper
    {
        public static void SafelyDeleteFile(string filePath)
        {
            if (file.Exists(filePath))
            {
                TextLogger.LogMessage("Deleting file: " + filePath);
                file.SetAttributes(filePath, file.GetAttributes(filePath) & ~FileAttributes.ReadOnly);
                file.Delete(filePath);
            }
        }

        public static void SafelyDeleteDirectory(string path)
        {
            if (dir.Exists(path))
            {
                TextLogger.LogMessage("Deleting directory: " + path);
                foreach (var filePath in dir.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    file.SetAttributes(filePath, file.GetAttributes(filePath) & ~FileAttributes.ReadOnly);
                }
                dir.Delete(path, true);
            }
        }

        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
            }

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory unless they have already been extracted by the delta update.
            foreach (var file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                if (!File.Exists(targetFilePath))
                {
                    file.CopyTo(targetFilePath);
                }
            }

            // Recursively copy subdirectories
            if (recursive)
            {
                foreach (var subDir in dir.GetDirectories())
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        public static Guid GetMachineGuid()
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (rk != null)
                    {
                        var v = rk.GetValue("MachineGuid")?.ToString();
                        if (!string.IsNullOrEmpty(v))
                        {
                            if (Guid.TryParse(v, out var guidValue))
                            {
                                return guidValue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TextLogger.LogMessage(ex);
            }

            return Guid.Empty;
        }

        public static bool IsSignedByDIE(string filePath)
        {
            try
            {
                return X509Certificate.CreateFromSignedFile(filePath).Subject.Contains("Northwind Engineering Tools");
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            return false;
        }

        public static bool IsSigned(string filePath)
        {
            try
            {
                var certificate = X509Certificate.CreateFromSignedFile(filePath);
                var chain = new X509Chain { 
                    ChainPolicy =
                    {
                        VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                    }
                };
                var cert2 = new X509Certificate2(certificate);
                return chain.Build(cert2);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            return false;
        }

        public static bool TryGetBaustatikMinorVersion(string baustatikExePath, out int result)
        {
            try
            {
                if (file.Exists(baustatikExePath))
                {
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(baustatikExePath);
                    if (fileVersionInfo.FileVersion is {})
                    {
                        result = fileVersionInfo.FileMinorPart;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            result = -1;
            return false;
        }

        public static bool IsBaustatikRunning()
        {
            try
            {
                using var m = Mutex.OpenExisting("Global\\DIE.Baustatik.Instance");
                return true;   // Mutex exists → running
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;  // Mutex does not exist → not running
            }
            catch (AbandonedMutexException)
            {
                return false; // The mutex exists but was abandoned (process crashed) → not running
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }
}
