using System.Text.Json;
using Astronomy.Infrastructure;

namespace Astronomy.Services;

/// <summary>
/// Användarens inställningar, sparade som settings.json i programmets datamapp. Läses en gång vid
/// första användningen; en fil som saknas eller inte går att läsa ger standardvärdena.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static AppSettings Current { get; } = Load();

    private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

    // Ort och vy
    public string City { get; set; } = "Stockholm";
    public double ViewAz { get; set; } = 180;
    public double ViewAlt { get; set; } = 30;
    public double ViewFov { get; set; } = 100;
    public double StarMagLimit { get; set; } = 6;
    public double MilkyWayStrength { get; set; } = 0.6;

    // Himlens visningsval
    public bool ShowConstellationLines { get; set; } = true;
    public bool ShowConstellationNames { get; set; } = true;
    public bool ShowStarNames { get; set; } = true;
    public bool ShowMilkyWay { get; set; } = true;
    public bool ShowSmallBodies { get; set; } = true;
    public bool ShowEcliptic { get; set; }
    public bool ShowDeepSky { get; set; } = true;
    public bool ShowSatellites { get; set; } = true;
    public bool ShowAltAzGrid { get; set; }
    public bool ShowEquatorialGrid { get; set; }
    public bool ShowBelowHorizon { get; set; }
    public bool RealisticSky { get; set; } = true;
    public bool NightMode { get; set; }

    // Extra skärmar
    public bool ScreenAlwaysNight { get; set; }
    public bool ScreenTwinkle { get; set; } = true;

    // Uppdateringar och servrar
    public bool CheckForUpdates { get; set; } = true;
    public string? SkippedVersion { get; set; }
    public string? UpdateUrl { get; set; }
    /// <summary>
    /// När den är satt (till exempel http://127.0.0.1:8765) går alla hämtningar hit med den riktiga
    /// adressens sökväg och fråga: satellitbanor (CelesTrak), småkroppar (JPL och Minor Planet Center),
    /// molnprognoser (SMHI och MET Norway) och uppdateringskontrollens förvalda versionsfiler.
    /// </summary>
    public string ServerUrl { get; set; } = "";

    /// <summary><paramref name="url"/> som den är, eller med schema och värd utbytta mot <see cref="ServerUrl"/> när den är satt.</summary>
    public string Route(string url) => string.IsNullOrWhiteSpace(ServerUrl) ? url : ServerUrl.Trim().TrimEnd('/') + new Uri(url).PathAndQuery;

    public Dictionary<string, int> QuizBest { get; set; } = new();

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Log.Error("Inställningarna kunde inte läsas", ex);
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex)
        {
            Log.Error("Inställningarna kunde inte sparas", ex);
        }
    }
}
