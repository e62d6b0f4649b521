/*
 * Appends timestamped lines to a status file in the common application data folder. The static
 * constructor creates the folder and deletes the file once it exceeds 1,000,000 bytes. If that
 * setup fails, the file name is cleared and every later message is dropped.
 */
using @file = System.IO.File;
using dir = System.IO.Directory;

namespace BaustatikUpdater;

internal static class TextLogger
{
    static TextLogger()
    {
        LogFileName = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Northwind Tools", "baustatik",
            "update-service-status.txt");
        try
        {
            dir.CreateDirectory(Path.GetDirectoryName(LogFileName) ?? throw new InvalidOperationException());
            var fi = new FileInfo(LogFileName);
            if (fi.Exists)
            {
                if (fi.Length > 1000000)
                {
                    file.Delete(LogFileName);
                    LogMessage("Logfile created.");
                }
            }
        }
        catch (Exception e)
        {
            // Cleared before the report, so the nested LogMessage call made by ExceptionLogger
            // finds no file name and writes nothing.
            LogFileName = null!;
            ExceptionLogger.Log(e);
        }
    }

    private static readonly string LogFileName;

    public static void LogMessage(string message)
    {
        if (LogFileName is {})
        {
            // DateTime.Now is formatted with the current culture, and AppendAllText creates the
            // file if it is missing.
            file.AppendAllText(LogFileName, DateTime.Now + " | " + message + Environment.NewLine);
        }
    }

    public static void LogMessage(Exception ex)
    {
        LogMessage(ex.ToString());
    }
}
