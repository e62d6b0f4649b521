/*
 * Gathers the file-system, registry, signature and process helpers used by the update steps. The
 * deletion helpers clear read-only attributes before deleting. The copy helper fills gaps in a
 * folder without overwriting anything. The signature checks combine certificate inspection in
 * managed code with a WinVerifyTrust call made through P/Invoke. The version reader and the
 * running check let the update flow decide what to install and when.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using @file = System.IO.File;
using dir = System.IO.Directory;

namespace BaustatikUpdater
{
    internal class FileHelper
    {
        /// <summary>
        /// Does nothing when the file is absent. Read-only is cleared first because File.Delete
        /// fails on read-only files.
        /// </summary>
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
                // Clears read-only on every file below the folder first, because a recursive
                // Directory.Delete fails on read-only files.
                foreach (var filePath in dir.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    file.SetAttributes(filePath, file.GetAttributes(filePath) & ~FileAttributes.ReadOnly);
                }
                dir.Delete(path, true);
            }
        }

        /// <summary>
        /// Inside this method the local names dir and file hide the aliases with the same names, so
        /// File and Directory are written out in full. Throws when the source folder is missing.
        /// Files already present in the destination are left as they are at every level of the
        /// recursion.
        /// </summary>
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

        /// <summary>
        /// Reads the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography. A missing key or
        /// value, an unparsable value, or any exception yields Guid.Empty; exceptions are only
        /// logged.
        /// </summary>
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

        /// <summary>
        /// Requires both a certificate subject containing a fixed organisation name and a passing
        /// HasValidSignature result. For an unsigned file, CreateFromSignedFile throws, which is
        /// logged and ends in false.
        /// </summary>
        public static bool IsSignedByDIE(string filePath)
        {
            try
            {
                return X509Certificate.CreateFromSignedFile(filePath).Subject.Contains("Northwind Engineering Tools") && HasValidSignature(filePath);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            return false;
        }

        /// <summary>
        /// Accepts any certificate whose chain builds, with expiry ignored through
        /// IgnoreNotTimeValid, provided the file signature also verifies. Unsigned files throw and
        /// end in false.
        /// </summary>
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
                return chain.Build(new X509Certificate2(certificate)) && HasValidSignature(filePath);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }

            return false;
        }

        // Verifies the file's Authenticode signature over its content (WINTRUST_ACTION_GENERIC_VERIFY_V2); an expired certificate passes as in IsSigned.
        private static bool HasValidSignature(string filePath)
        {
            // The structure is copied into unmanaged memory because WinTrustData refers to it
            // through a pointer. DestroyStructure frees the marshalled path string before
            // FreeHGlobal releases the block.
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
            var pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                var data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2 /* WTD_UI_NONE */, dwUnionChoice = 1 /* WTD_CHOICE_FILE */, pFile = pFile };
                var result = WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data);
                return result == 0 || result == unchecked((int)0x800B0101) /* CERT_E_EXPIRED */;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Field order and types follow the native layout, and cbStruct carries the marshalled
        /// size. CharSet.Unicode makes the path marshal as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile, pgKnownSubject;
        }

        /// <summary>
        /// cbStruct is filled from Marshal.SizeOf in HasValidSignature, and every field not set
        /// there stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public int dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns only the minor part of the file version, e.g. 23 for 5.23.0.0. A missing file, a
        /// missing version resource or an exception gives false with result set to -1.
        /// </summary>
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

        /// <summary>
        /// Only the existence of a named global mutex is tested. Access denied still means the
        /// mutex exists, so that case counts as running.
        /// </summary>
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
