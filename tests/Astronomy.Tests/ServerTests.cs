/*
 * Runs the satellite, small-body, weather and update services against a local HTTP server from
 * Stubs.Server. The constructor snapshots the data folder and the two URLs before it starts a
 * server and points ServerUrl at it; Dispose closes the server and puts the settings and files
 * back. The DataFolder collection keeps these tests from running at the same time as
 * SettingsTests, which write to the same settings and folder. One test closes the server early to
 * check the fallback to a saved file.
 */
using System.Net;
using System.Net.Sockets;
using Astronomy.Astro;
using Astronomy.Services;

namespace Astronomy.Tests;

/// <summary>
/// The fetching services against the stand-in server (stubs/) on a free local port. They share
/// AppSettings.Current and the data folder, which each test leaves as it found them.
/// </summary>
[Collection("DataFolder")]
public sealed class ServerTests : IDisposable
{
    static readonly City Stockholm = Cities.Find("Stockholm");
    readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Astronomy");
    readonly bool _hadFolder;
    /// <summary>
    /// Keyed by full file path, each entry keeps the contents and the UTC write time, so Dispose
    /// restores both.
    /// </summary>
    readonly Dictionary<string, (byte[] Data, DateTime Time)> _saved = new();
    readonly (string Server, string? Update) _settings;
    readonly HttpListener _server;
    readonly string _base;

    public ServerTests()
    {
        // Recorded so that Dispose removes the folder only if this test created it and left
        // nothing in it.
        _hadFolder = Directory.Exists(_folder);
        if (_hadFolder)
            foreach (var f in Directory.GetFiles(_folder)) _saved[f] = (File.ReadAllBytes(f), File.GetLastWriteTimeUtc(f));
        // Saved before ServerUrl is overwritten below.
        _settings = (AppSettings.Current.ServerUrl, AppSettings.Current.UpdateUrl);
        (_server, _base) = Start("2.0.0");
        AppSettings.Current.ServerUrl = _base;
    }

    public void Dispose()
    {
        _server.Close();
        (AppSettings.Current.ServerUrl, AppSettings.Current.UpdateUrl) = _settings;
        // Deletes files that appeared during the test; the next line then rewrites the saved
        // files, which also undoes any change to them.
        foreach (var f in Directory.GetFiles(_folder).Except(_saved.Keys)) File.Delete(f);
        foreach (var (f, (data, time)) in _saved) { File.WriteAllBytes(f, data); File.SetLastWriteTimeUtc(f, time); }
        if (!_hadFolder && !Directory.EnumerateFileSystemEntries(_folder).Any()) Directory.Delete(_folder);
    }

    static (HttpListener, string) Start(string version)
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped so that the
        // HTTP server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (Stubs.Server.Start(port, version), $"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task SatellitesLoadWithIssAndTiangongAndGivePasses()
    {
        var s = SatelliteService.Instance;
        // forceDownload makes the service fetch from the local server instead of using a saved
        // file.
        await s.EnsureLoadedAsync(forceDownload: true);
        Assert.NotNull(s.Tiangong);
        Assert.True(s.All.Count >= 8, s.Status);
        Assert.NotEmpty(SatelliteService.Passes(s.Iss!, DateTime.UtcNow, 2, Stockholm));
    }

    [Fact]
    public async Task FailedDownloadKeepsTheSavedFile()
    {
        var s = SatelliteService.Instance;
        await s.EnsureLoadedAsync(forceDownload: true);
        // With the server closed, the second download fails. The service must still have the ISS
        // from the file saved by the first load, and its status must say that older data is used.
        _server.Close();
        await s.EnsureLoadedAsync(forceDownload: true);
        Assert.NotNull(s.Iss);
        Assert.Contains("äldre data används", s.Status);
    }

    [Fact]
    public async Task SmallBodiesLoadWithCeresPlutoAndCometsAndHaveMagnitudes()
    {
        var sb = SmallBodyService.Instance;
        await sb.EnsureLoadedAsync(force: true);
        Assert.Equal(12, sb.Dwarfs.Count);
        Assert.True(sb.Comets.Count > 50, sb.Status);
        var f = new SkyFrame(DateTime.UtcNow, Stockholm.Lat, Stockholm.Lon);
        // Every body's magnitude for the current time must be a number; the message names the body
        // that fails.
        Assert.All(sb.All, b => Assert.False(double.IsNaN(b.State(f).Magnitude), b.Name));
        var states = sb.StatesNow(f);
        Assert.InRange(states.Single(x => x.Body.Name == "Ceres").Magnitude, 6.5, 9.5);
        Assert.InRange(states.Single(x => x.Body.Name == "Pluto").Magnitude, 13.5, 15.5);
    }

    [Fact]
    public async Task CloudsComeFromSmhiForTheComingTwoDays()
    {
        // A city name of its own, so WeatherService's in-memory cache can't answer.
        var (hours, source) = await WeatherService.GetCloudsAsync(new City("Test " + _base, Stockholm.Lat, Stockholm.Lon));
        Assert.Equal("SMHI", source);
        // 48 hourly entries make the two days.
        Assert.Equal(48, hours.Count);
        // The first hour must lie no more than two hours before now.
        Assert.InRange(DateTime.UtcNow - hours[0].Utc, TimeSpan.Zero, TimeSpan.FromHours(2));
        // SMHI gives eighths; they come back as percent, each a multiple of 12.5.
        Assert.All(hours, h => { Assert.InRange(h.CloudPct, 0, 100); Assert.Equal(0, h.CloudPct % 12.5); Assert.NotNull(h.TempC); });
        // More than one distinct value shows that the cover varies over the period rather than
        // being one repeated figure.
        Assert.True(hours.Select(h => h.CloudPct).Distinct().Count() > 1);
    }

    [Fact]
    public async Task UpdateCheckFindsANewerVersionAndNoneForOurOwn()
    {
        // With only ServerUrl set, the default version file is asked for at the stand-in.
        (AppSettings.Current.ServerUrl, AppSettings.Current.UpdateUrl) = (_base, null);
        var info = await Updater.CheckAsync();
        Assert.Equal("2.0.0", info!.Version);
        Assert.StartsWith("https://", info.DownloadUrl);

        // A second server reports the app's own version, so no update is offered; using closes it
        // at the end of the block.
        var (same, url) = Start(AppInfo.Version);
        using (same)
        {
            // An explicit UpdateUrl takes over from the one derived from ServerUrl.
            AppSettings.Current.UpdateUrl = url + "/version.json";
            Assert.Null(await Updater.CheckAsync());
        }
    }

    [Fact]
    public async Task UpdateSourceAnswering404IsPassedOver()
    {
        // The server has no such file and answers 404, which CheckAsync must turn into an
        // InvalidOperationException.
        AppSettings.Current.UpdateUrl = _base + "/saknas.json";
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.CheckAsync());
        Assert.Contains("finns inte", ex.Message);
    }
}
