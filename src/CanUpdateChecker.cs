/*
 * Decides whether an update run may go ahead by applying three checks in order. The first is a
 * marker file under the common application data folder, the second is the support end date read
 * from that file, and the third is the free space on the drive holding the 64-bit Program Files
 * folder. The first two checks block only scheduled runs, so an interactive run passes them even
 * when the file is missing or the date has passed. Each refusal is logged before false is
 * returned.
 */
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using @file = System.IO.File;
using dir = System.IO.Directory;

namespace BaustatikUpdater
{
    class CanUpdateChecker
    {
        public static bool CanUpdate(bool isScheduledUpdate)
        {
            var fileNotificationFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + @"Northwind Tools\baustatik\baustatik.canupdate";

            if (!file.Exists(fileNotificationFilePath) && isScheduledUpdate)
            {
                TextLogger.LogMessage("File " + fileNotificationFilePath + " does not exist. No scheduled update allowed.");
                return false;
            }

            // This runs before the date is read and has no effect on the result; any failure is
            // logged inside the method and ignored.
            TryAssignEveryoneFullRights(fileNotificationFilePath);
            if (SupportPeriodHasExpired(fileNotificationFilePath) && isScheduledUpdate)
            {
                TextLogger.LogMessage("SupportPeriod has expired. No updates allowed.");
                return false;
            }

            // The drive measured here holds the ProgramW6432 folder, which is the same variable
            // UpdateHandler later uses to locate the installation.
            if (!HasEnoughFreeSpace(Environment.GetEnvironmentVariable("ProgramW6432")!))
            {
                if (!isScheduledUpdate)
                {
                    Console.WriteLine("Platte Laufwerk C ist voll. Es werden mindestens 600 MB benötigt.");
                }
                TextLogger.LogMessage("Not enough free space. No updates allowed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the first ready drive whose root name is a prefix of the path, e.g. "C:\" for
        /// "C:\Program Files". It requires more than 629145600 bytes free, which is 600 × 1024 ×
        /// 1024. If no drive matches, or any exception occurs, the result is not enough space.
        /// </summary>
        private static bool HasEnoughFreeSpace(string programFilesPath)
        {
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.IsReady && programFilesPath.StartsWith(d.Name))
                    {
                        return d.AvailableFreeSpace > 629145600L;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The file content must parse as a date under the invariant culture. A missing file, an
        /// unparsable date or any other exception all count as expired.
        /// </summary>
        private static bool SupportPeriodHasExpired(string updateNotificationFilePath)
        {
            try
            {
                if (file.Exists(updateNotificationFilePath))
                {
                    var supportPeriodUntil = DateTime.Parse(file.ReadAllText(updateNotificationFilePath), CultureInfo.InvariantCulture);

                    return supportPeriodUntil < DateTime.Now;
                }
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
                return true;
            }
        }

        /// <summary>
        /// When the path exists, adds an allow rule granting full control to the world SID and
        /// writes the updated access list back.
        /// </summary>
        private static void TryAssignEveryoneFullRights(string updateNotificationFilePath)
        {
            try
            {
                if (file.Exists(updateNotificationFilePath))
                {
                    var di = new DirectoryInfo(updateNotificationFilePath);
                    var ac = di.GetAccessControl();
                    var ar = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);

                    ac.AddAccessRule(ar);
                    di.SetAccessControl(ac);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }
        }
    }
}
