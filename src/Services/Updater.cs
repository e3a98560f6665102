using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Astronomy.Services;

/// <summary>Kontrollerar, laddar ned och installerar nya versioner.</summary>
public static class Updater
{
    /// <summary>Huvudadressen: en snabb textfil med versions uppgifter.</summary>
    public const string VersionFileUrl = "https://updates.example/program/astronomy/version.json";

    /// <summary>Reserv vägen: GitHubs uppgifter om den senaste utgåvan.</summary>
    public const string GitHub =
        "https://api.github.com/repos/example-user/Astronomy/releases/latest";

    private const string SetupPrefix = "Astronomy-Setup";

    private static string DownloadFolder =>
        Path.Combine(AppInfo.DataFolder, "uppdatering");

    private static IEnumerable<string> Sources
    {
        get
        {
            // A configured UpdateUrl replaces both built-in sources and is then the only one
            // tried.
            if (!string.IsNullOrWhiteSpace(AppSettings.Current.UpdateUrl))
            {
                yield return AppSettings.Current.UpdateUrl.Trim();
            }
            else
            {
                yield return AppSettings.Current.Route(VersionFileUrl);
                yield return AppSettings.Current.Route(GitHub);
            }
        }
    }

    private static HttpClient CreateClient(TimeSpan timeout)
    {
        HttpClient http = new() { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("Astronomy", AppInfo.Version));
        return http;
    }

    /// <summary>Denna vs. den andra. Lämnar ordningen åt Version-klassen.</summary>
    public static bool IsNewer(string candidate, string current) =>
        Parse(candidate) > Parse(current);

    /// <summary>1.4.0, v1.4.0 och 1.4.0-beta räknas som samma. Det som inte går
    /// att tolka blir 0.0.</summary>
    private static Version Parse(string v)
    {
        // For example, "v1.4.0-beta" becomes "1.4.0-beta" and is cut at '-' to "1.4.0". A bare "2"
        // fails Version.TryParse because it needs at least two parts.
        v = v.Trim().TrimStart('v', 'V');
        int cut = v.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0)
            v = v[..cut];
        // Missing parts compare lowest, so 1.4.0 counts as newer than 1.4. An unparsable string
        // becomes 0.0 and is never newer.
        return Version.TryParse(v, out Version? parsed) ? parsed : new Version(0, 0);
    }

    /// <summary>Frågar efter en ny version. Först i den önskade ordningen, så
    /// vidare om ett svarar med fel.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        Exception? last = null;
        foreach (string source in Sources)
        {
            try
            {
                // The first source that answers without throwing decides, even when it answers
                // null because nothing is newer or there is no usable file; later sources are
                // tried only after an exception.
                return await CheckSourceAsync(source, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only caller cancellation ends the loop. A timeout cancels without this token, so
                // it falls to the next catch and the next source is tried.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;                       // nästa källa får chansen
            }
        }
        throw new InvalidOperationException(
            "Ingen versionsinformation kunde hämtas. " + last?.Message);
    }

    /// <summary>En enda källa. Känner igen båda formaten: en egen "version.json"
    /// och GitHubs uppgifter om utgåvan med dess exe-fil.</summary>
    private static async Task<UpdateInfo?> CheckSourceAsync(
        string source, CancellationToken ct)
    {
        using HttpClient http = CreateClient(TimeSpan.FromSeconds(20));

        // Förbi alla bufferare: vi ska se den filen som nu är, inte den
        // många timmar gamla.
        string url = source + (source.Contains('?') ? "&" : "?")
                     + "t=" + DateTime.UtcNow.Ticks;

        using HttpResponseMessage response = await http.GetAsync(url, ct);
        // A 404 gets its own message but still throws, so the next source is tried.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("Versionsfilen finns inte (än).");
        response.EnsureSuccessStatusCode();

        string json = await response.Content.ReadAsStringAsync(ct);
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        UpdateInfo info;

        // The presence of tag_name alone selects the GitHub format. Anything else must carry
        // version and url, or GetProperty throws and the next source is tried.
        if (root.TryGetProperty("tag_name", out JsonElement tag))
        {
            // — GitHub: själva versionen heter tag_name, och arkivfilerna är
            // listade under assets, oftast flera (setup.exe, portable.zip).
            // Vi ska bara ha installationsfilen.
            string? file = null;
            if (root.TryGetProperty("assets", out JsonElement assets))
            {
                foreach (JsonElement a in assets.EnumerateArray())
                {
                    string n = a.GetProperty("name").GetString() ?? "";
                    if (n.StartsWith(SetupPrefix,
                            StringComparison.OrdinalIgnoreCase)
                        && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        file = a.GetProperty("browser_download_url").GetString();
                        break;
                    }
                }
            }
            if (file is null)
                return null;             // Ingen exe, inte att installera via den här vägen.

            info = new UpdateInfo
            {
                Version     = (tag.GetString() ?? "").TrimStart('v'),
                DownloadUrl = file,
                Notes       = root.TryGetProperty("body", out JsonElement b)
                              ? b.GetString() ?? "" : "",
                PageUrl     = root.TryGetProperty("html_url", out JsonElement u)
                              ? u.GetString() ?? "" : ""
            };
        }
        else
        {
            // — Egen versionsfil: version, url, notes, page, i version.json.
            info = new UpdateInfo
            {
                Version     = root.GetProperty("version").GetString() ?? "",
                DownloadUrl = root.GetProperty("url").GetString() ?? "",
                Notes       = root.TryGetProperty("notes", out JsonElement n)
                              ? n.GetString() ?? "" : "",
                PageUrl     = root.TryGetProperty("page", out JsonElement p)
                              ? p.GetString() ?? "" : ""
            };
        }

        // Nedladdningsadressen måste finnas och vara https.
        // Allt annat avvisas.
        if (string.IsNullOrEmpty(info.DownloadUrl)
            || !info.DownloadUrl.StartsWith("https://",
                StringComparison.OrdinalIgnoreCase))
            return null;

        return IsNewer(info.Version, AppInfo.Version) ? info : null;
    }

    /// <summary>Hämtar installationsfilen till mappen "uppdatering" i datamappen.
    /// Kastar om filen inte ser ut som en installation (t.ex. om sajten är nere
    /// och vi fick en felmeddelande-sida i stället för den riktiga filen).</summary>
    public static async Task<string> DownloadAsync(
        UpdateInfo info, IProgress<(double fraction, string status)> progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(DownloadFolder);
        // This deletes every file in the folder, not only earlier setup files.
        RemoveDownloads();                      // gamla nedladdningar ligger i vägen

        string file = Path.Combine(DownloadFolder,
            "Astronomy-Setup-" + info.Version + ".exe");

        using HttpClient http = CreateClient(TimeSpan.FromMinutes(30));
        using HttpResponseMessage resp = await http.GetAsync(
            info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Without Content-Length, total is -1 and the reported fraction stays 0, with only
        // megabytes shown.
        long total = resp.Content.Headers.ContentLength ?? -1;
        await using (Stream src = await resp.Content.ReadAsStreamAsync(ct))
        await using (FileStream dst = File.Create(file))
        {
            byte[] buffer = new byte[64 * 1024];
            long read = 0;
            Stopwatch lap = Stopwatch.StartNew();
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;

                // Reports come at most about every 150 ms. The full fraction 1 is reported only
                // after the file passes the check below.
                if (lap.ElapsedMilliseconds > 150)          // inte varje paket
                {
                    lap.Restart();
                    double mb = read / 1048576.0;
                    progress.Report(
                        total > 0
                            ? ((double)read / total, $"Laddar ner … {mb:0} av {total / 1048576.0:0} MB")
                            : (0, $"Laddar ner … {mb:0} MB"));
                }
            }
        }

        // Filen ska vara en exe, inte en felmeddelande-sida från sajten.
        byte[] head = new byte[2];
        await using (FileStream f = File.OpenRead(file))
            await f.ReadAsync(head.AsMemory(0, 2), ct);
        // Only a file of at least 1,000,000 bytes that starts with "MZ", the Windows executable
        // header, is kept. Anything else is deleted before throwing.
        if (new FileInfo(file).Length < 1_000_000
            || head[0] != 'M' || head[1] != 'Z')
        {
            File.Delete(file);
            throw new InvalidOperationException(
                "Filen som laddades ner är inte en installationsfil.");
        }

        progress.Report((1, "Klart"));
        return file;
    }

    /// <summary>Tar bort tidigare nedladdade installationsfiler.</summary>
    public static void RemoveDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadFolder)) return;
            foreach (string f in Directory.GetFiles(DownloadFolder))
                try { File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>Startar installationsfilen i tyst läge och stänger programmet.</summary>
    public static void InstallAndExit(string setupFile)
    {
        // Settings are saved first because Environment.Exit ends the process right after the
        // installer starts, without normal shutdown.
        AppSettings.Current.Save();

        Process.Start(new ProcessStartInfo(setupFile)
        {
            UseShellExecute = true,
            // /SILENT:        en liten ruta med förloppet; inga frågor.
            // /NORESTART:     starta inte om datorn själv.
            // /CLOSEAPPLICATIONS: stänger kvarvarande kopior av Astronomy
            //                    och ersätter dem på ett snyggt sätt.
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS"
        });

        Environment.Exit(0);
    }
}
