/*
 * Writes an exception to the local text log and then reports it as JSON to the server's telemetry
 * endpoint, together with the application version, OS version, machine GUID and machine name. The
 * POST blocks on its result. A failed status or any error while sending is written only to the
 * local log and never rethrown, which is why callers can use this inside their catch blocks.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BaustatikUpdater;

internal static class ExceptionLogger
{
    public static void Log(Exception exception)
    {
        TextLogger.LogMessage(exception);

        try
        {
            var content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    Application = "BaustatikUpdater",
                    Version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                    OSVersion = Environment.OSVersion.Version.ToString(),
                    MachineGuid = FileHelper.GetMachineGuid(),
                    MachineName = Environment.MachineName,
                    Exception = exception.ToString()
                }),
                Encoding.UTF8, "application/json");

            var result = UpdaterHttpClient.TheClient
                .PostAsync($"{UpdaterHttpClient.Host}/auth-api/telemetry/report-tool-exception", content).Result;

            if (!result.IsSuccessStatusCode)
            {
                TextLogger.LogMessage(result.ToString());
            }
        }
        catch (Exception ex)
        {
            TextLogger.LogMessage(ex);
        }
    }
}
