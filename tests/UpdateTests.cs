using System.IO.Compression;
using Bootstrap;
using Service;
using StandIn;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>
/// ServiceWorkflows.AttemptUpdate against the stand-in server offering an update folder. The
/// updaters ship with the published service only, so here the update stops after the extract,
/// at the copy of the updater: nothing hands the test over to a real updater.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Treated as newer than 1.1.20231010, the version the same-version test expects to be reported
    /// as latest.
    /// </summary>
    const string Newer = "1.1.20240101";

    readonly string root = Directory.CreateTempSubdirectory("welsaren-update-").FullName;
    readonly string savedDownloads = ServiceWorkflows.downloads;
    readonly TextWriter savedOut = Console.Out;
    readonly StringWriter output = new StringWriter(), serverLog = new StringWriter();
    /// <summary>
    /// Created with a null lifetime; these tests only pass it to AttemptUpdate and read its
    /// updating flag.
    /// </summary>
    readonly WelsaRenService service = new WelsaRenService(null);
    readonly StandInServer server;
    readonly CoreTypes.StringStorage storage;

    public UpdateTests()
    {
        var package = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;
        File.WriteAllText(Path.Combine(package, "Service.dll"), "the new service");
        Directory.CreateDirectory(Path.Combine(root, "updates"));
        ZipFile.CreateFromDirectory(package, Path.Combine(root, "updates", "package.zip"));
        server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Updates = Path.Combine(root, "updates"), Log = serverLog });
        ServiceWorkflows.downloads = server.Url;
        storage = CoreTypes.createFileStringStorage(Path.Combine(root, "settings.json"));
        Console.SetOut(output);
    }

    string Get(string key) => storage.ReadSetting.Invoke(key);

    void Set(string key, string value) => storage.WriteSetting.Invoke(key).Invoke(value);

    /// <summary>
    /// Counts the server log entries for the package: two entries split the log into three pieces,
    /// giving 2.
    /// </summary>
    int Fetches => serverLog.ToString().Split("package.zip: ").Length - 1;

    /// <summary>The server offers version; the service checks for an update.</summary>
    Task Offer(string version)
    {
        File.WriteAllText(Path.Combine(root, "updates", "version.txt"), version);
        return ServiceWorkflows.AttemptUpdate(service, storage);
    }

    [Fact]
    public async Task TheSameVersionOnTheServerFetchesNothing()
    {
        // The trailing "\r\n" does not reach the printed version, which ends with a plain newline.
        await Offer("1.1.20231010\r\n");
        Assert.Contains("Latest Version: 1.1.20231010\n", output.ToString());
        Assert.Equal(0, Fetches);
        Assert.Null(Get("LastUpdate"));
    }

    [Fact]
    public async Task ANewerVersionIsFetchedAndExtractedIntoATemporaryFolder()
    {
        await Offer(Newer + "\n");
        Assert.Equal(1, Fetches);
        var tmpDir = Get("LastUpdatePath");
        // The package is extracted under the system temporary folder, not under root, so Dispose
        // deletes it separately.
        Assert.StartsWith(Path.GetTempPath(), tmpDir);
        Assert.Equal("the new service", File.ReadAllText(Path.Combine(tmpDir, "latestService", "Service.dll")));
        Assert.Equal(Newer, Get("LastUpdate"));
        // This error comes from the missing updater that the copy step looks for; the update still
        // leaves updating false afterwards.
        Assert.Contains("Error: Could not find file", output.ToString());
        Assert.False(service.updating);
    }

    [Fact]
    public async Task TheSameNewerVersionIsFetchedOnceADay()
    {
        Set("LastUpdate", Newer);
        // LastUpdateOn holds DateTime ticks as text; 23 hours ago is within a day, so the same
        // version is not fetched again.
        Set("LastUpdateOn", DateTime.Now.AddHours(-23).Ticks.ToString());
        await Offer(Newer);
        Assert.Equal(0, Fetches);

        // 25 hours ago is past a day, so the same version is fetched a second time.
        Set("LastUpdateOn", DateTime.Now.AddHours(-25).Ticks.ToString());
        await Offer(Newer);
        Assert.Equal(1, Fetches);
        var firstTmpDir = Get("LastUpdatePath");

        // Another version within the day is fetched; the folder of the update before is deleted.
        await Offer("1.1.20240102");
        Assert.Equal(2, Fetches);
        Assert.False(Directory.Exists(firstTmpDir));
    }

    public void Dispose()
    {
        Console.SetOut(savedOut);
        ServiceWorkflows.downloads = savedDownloads;
        server.Dispose();
        // Read before root is deleted, since the settings file lives in root.
        var tmpDir = Get("LastUpdatePath");
        if (!string.IsNullOrEmpty(tmpDir) && Directory.Exists(tmpDir))
            Directory.Delete(tmpDir, true);
        Directory.Delete(root, true);
    }
}
