// Stand-in for the update service: answers the updater's three requests from the files in the
// releases folder (delta-FROM-TO.zip, setup-TO.zip) and writes error reports to reports.log there.
// Start: dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5080 --releases FOLDER
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);
var releases = Path.GetFullPath(app.Configuration["releases"] ?? throw new InvalidOperationException("--releases FOLDER is missing."));

app.MapPost("/auth-api/telemetry/current-version-info-2026", (VersionRequest body, HttpRequest request) =>
{
    var installed = body.InstalledBaustatikMinorVersion;
    var newest = Directory.GetFiles(releases, "*.zip")
        .Select(f => Regex.Match(Path.GetFileName(f), @"^(?:delta-\d+|setup)-(\d+)\.zip$"))
        .Where(m => m.Success)
        .Select(m => int.Parse(m.Groups[1].Value))
        .DefaultIfEmpty(installed)
        .Max();
    foreach (var (name, isSetupExe) in new[] { ($"delta-{installed}-{newest}.zip", 0), ($"setup-{newest}.zip", 1) })
    {
        if (newest > installed && File.Exists(Path.Combine(releases, name)))
        {
            return $"{newest},{isSetupExe},{request.Scheme}://{request.Host}/downloads/{name},{name}";
        }
    }
    return $"{installed},0,none,none";
});

app.MapGet("/downloads/{name}", (string name) =>
    File.Exists(Path.Combine(releases, name)) ? Results.File(Path.Combine(releases, name)) : Results.NotFound());

app.MapPost("/auth-api/telemetry/report-tool-exception", async (HttpRequest request) =>
{
    var report = await new StreamReader(request.Body).ReadToEndAsync();
    await File.AppendAllTextAsync(Path.Combine(releases, "reports.log"), report + Environment.NewLine);
    return Results.Ok();
});

app.Run();

record VersionRequest(int InstalledBaustatikMinorVersion);
