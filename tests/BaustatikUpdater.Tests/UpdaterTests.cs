/*
 * Runs the built updater and the update server as child processes through `dotnet`, with the
 * updater's `ProgramW6432` pointed into a per-test temporary folder and `UPDATER_HOST` set to the
 * server's loopback address. The constructor lays out an installed runtime, starts the server and
 * reads back its address into `host`, which `Start` passes to each later run. Each test writes
 * release zips into the folder the server scans, calls `Run`, and then checks the console output,
 * the part of the status log written during that run, and the files left in the runtime folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace BaustatikUpdater.Tests;

// Runs the built updater as its users do, against stubs/UpdateServer on a free loopback port.
// Every run writes the one status log in CommonApplicationData, so all tests stay in this class and run one after another.
public sealed class UpdaterTests : IDisposable
{
    private static readonly string Bin = AppContext.BaseDirectory;
    private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static readonly string StatusLog = Path.Combine(CommonData, "Northwind Tools", "baustatik", "update-service-status.txt");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, and `Dispose`
    /// deletes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("updater-tests").FullName;
    private readonly Process server;
    private string host = "";

    private string ProgramW6432 => Path.Combine(root, "pf");
    private string Runtime => ProgramW6432 + @"\Northwind Tools\baustatik\runtime";
    private string Updates => ProgramW6432 + @"\Northwind Tools\baustatik\updates";
    private string Releases => Path.Combine(root, "releases");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Releases);
        Directory.CreateDirectory(Path.Combine(Runtime, "bin"));
        File.WriteAllText(Path.Combine(Runtime, "bin", "config.txt"), "alt");
        File.WriteAllText(Path.Combine(Runtime, "keep.txt"), "bleibt");
        // The copied `Baustatik.dll` serves as the version file the updater reads, and the release
        // names `delta-6-N` below assume it reports minor version 6.
        File.Copy(Path.Combine(Bin, "Baustatik.dll"), Runtime + @"\bin\release\baustatik.exe");

        // Port 0 lets the operating system pick a free port, which is only known from the server's
        // log line read below.
        server = Start("UpdateServer.dll", "--urls", "http://127.0.0.1:0", "--releases", Releases);
        string? line;
        do line = server.StandardOutput.ReadLine(); while (line is not null && !line.Contains("Now listening on: "));
        host = line!.Split("Now listening on: ")[1];
        // Draining the rest of the output keeps a full pipe from blocking the server.
        _ = server.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        server.Kill();
        server.Dispose();
        Directory.Delete(root, true);
    }

    [Fact]
    public void InteractiveUpdateInstallsTheDelta()
    {
        Release("delta-6-7.zip", ("bin/config.txt", "neu"), ("readme.txt", "neu"));

        var (output, _) = Run();

        Assert.Contains("Updates wurden installiert.", output);
        Assert.Contains("Updater abgeschlossen.", output);
        // The delta replaces `config.txt` and adds `readme.txt`, while `keep.txt`, which the zip
        // does not contain, stays in place.
        Assert.Equal("bin/config.txt=neu;keep.txt=bleibt;readme.txt=neu", RuntimeFiles());
        Assert.Empty(Directory.GetFiles(Updates));
        Assert.Single(Directory.GetDirectories(root), d => d.StartsWith(Runtime));
    }

    [Fact]
    public void UnsignedSetupIsNeitherKeptNorOffered()
    {
        // The `MZ` text makes the file look like an executable to the updater, but it has no
        // signature.
        Release("setup-7.zip", ("setup.exe", "MZ"));

        var (output, _) = Run();

        Assert.Contains("Herunterladen des Updates fehlgeschlagen.", output);
        Assert.DoesNotContain("[J]a oder N[ein]", output);
        Assert.Empty(Directory.GetFiles(Updates));

        // The publisher's name in a certificate without a signature over the file is no signature.
        using var key = RSA.Create();
        var publisher = new CertificateRequest("CN=Northwind Engineering Tools", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        Release("setup-8.zip", ("setup.exe", publisher.ExportCertificatePem()));
        Assert.DoesNotContain("[J]a oder N[ein]", Run().Output);
        Assert.Empty(Directory.GetFiles(Updates));
    }

    [Fact]
    public void WaitsUntilBaustatikHasEnded()
    {
        // The mutex exists for about one second and is then disposed, so the updater must first
        // wait and then go on, in the order the regex checks.
        var instance = new Mutex(false, @"Global\DIE.Baustatik.Instance");
        _ = Task.Delay(1000).ContinueWith(_ => instance.Dispose());

        var (output, _) = Run();

        Assert.Matches(@"(?s)Warte auf Beendigung der Baustatik \.\.\..*Updates herunterladen und installieren \.\.\..*Keine Updates verfügbar\.", output);
    }

    [Fact]
    public void ScheduledUpdateOnlyWithinTheSupportPeriod()
    {
        // The file lives in machine-wide data, so `finally` removes it and later tests are not
        // affected.
        var canUpdate = CommonData + Path.DirectorySeparatorChar + @"Northwind Tools\baustatik\baustatik.canupdate";
        Release("delta-6-7.zip", ("readme.txt", "neu"));

        var (output, log) = Run("--scheduled");
        // Scheduled runs write nothing to the console, so the reason can only be read from the
        // status log.
        Assert.Equal("", output);
        Assert.Contains("does not exist. No scheduled update allowed.", log);

        // A date in the past makes the support period count as expired.
        File.WriteAllText(canUpdate, "2020-01-01");
        try
        {
            (output, log) = Run("--scheduled");
        }
        finally
        {
            File.Delete(canUpdate);
        }
        Assert.Equal("", output);
        Assert.Contains("SupportPeriod has expired. No updates allowed.", log);
        Assert.Equal("bin/config.txt=alt;keep.txt=bleibt", RuntimeFiles());
    }

    [Fact]
    public void UnsignedDllInDeltaIsLoggedReportedAndLeavesTheRuntimeAsItWas()
    {
        // One unsigned dll fails the whole delta, so `config.txt` keeps `alt` as well.
        Release("delta-6-7.zip", ("bin/config.txt", "neu"), ("lib.dll", "MZ"));

        var (output, log) = Run();

        Assert.Contains("Installieren des Deltas fehlgeschlagen.", output);
        Assert.Contains("is not signed. Aborting installation.", log);
        // The server appends each posted report to `reports.log` in the releases folder.
        Assert.Matches("\"Application\":\"BaustatikUpdater\".*is not signed", File.ReadAllText(Path.Combine(Releases, "reports.log")));
        Assert.Equal("bin/config.txt=alt;keep.txt=bleibt", RuntimeFiles());
        Assert.Single(Directory.GetDirectories(root), d => d.StartsWith(Runtime));

        // Nor is a trusted certificate without a signature over the file.
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // The newest version among the zips is now 8, so the server offers `delta-6-8.zip` and not
        // `delta-6-7.zip`.
        Release("delta-6-8.zip", ("lib.dll", store.Certificates[0].ExportCertificatePem()));
        Assert.Contains("Installieren des Deltas fehlgeschlagen.", Run().Output);
        Assert.Equal("bin/config.txt=alt;keep.txt=bleibt", RuntimeFiles());
    }

    [Fact]
    public void SaysWhyNothingWasInstalled()
    {
        // With no zips, the server answers with the installed version and `none`.
        Assert.Contains("Keine Updates verfügbar.", Run().Output);

        // Nothing listens on port 1, so the connection fails.
        host = "http://127.0.0.1:1";
        Assert.Contains("Keine Verbindung zu services.example.", Run().Output);

        File.Delete(Runtime + @"\bin\release\baustatik.exe");
        Assert.Contains("Ermitteln der installieren Version nicht möglich.", Run().Output);
    }

    [Fact]
    public void StatusLogOverOneMillionBytesStartsAfresh()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatusLog)!);
        // 1000001 bytes is one byte past the limit this test checks.
        File.WriteAllText(StatusLog, new string('x', 1000001));

        Run();

        Assert.EndsWith("| Logfile created.", File.ReadLines(StatusLog).First());
    }

    private (string Output, string Log) Run(params string[] args)
    {
        // The length before the run marks where this run's lines begin.
        var logStart = File.Exists(StatusLog) ? new FileInfo(StatusLog).Length : 0;
        using var updater = Start("BaustatikUpdater.dll", args);
        // Closing stdin makes each prompt read end of input, so the updater cannot wait on a
        // reply.
        updater.StandardInput.Close();
        var output = updater.StandardOutput.ReadToEnd();
        updater.WaitForExit();

        using var log = File.OpenRead(StatusLog);
        // If the log got shorter, the updater recreated it, so reading starts from 0.
        log.Position = logStart <= log.Length ? logStart : 0;
        return (output, new StreamReader(log).ReadToEnd());
    }

    private Process Start(string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Bin, dll));
        args.ToList().ForEach(info.ArgumentList.Add);
        info.Environment["ProgramW6432"] = ProgramW6432;
        // `host` is read at each start, so changing it before `Run` redirects the updater.
        info.Environment["UPDATER_HOST"] = host;
        return Process.Start(info)!;
    }

    private void Release(string name, params (string Name, string Text)[] files)
    {
        // An entry name with `/`, such as `bin/config.txt`, becomes a file in a subfolder when the
        // zip is unpacked.
        using var zip = ZipFile.Open(Path.Combine(Releases, name), ZipArchiveMode.Create);
        foreach (var (entry, text) in files)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
    }

    /// <summary>
    /// Files are sorted by path and joined as `path=content` pairs separated by `;`, so one string
    /// comparison checks the whole tree.
    /// </summary>
    private string RuntimeFiles() => string.Join(";", Directory.GetFiles(Runtime, "*", SearchOption.AllDirectories).Order()
        .Select(f => Path.GetRelativePath(Runtime, f) + "=" + File.ReadAllText(f)));
}
