/*
 * Builds the constellation stick figures from an embedded text resource. It turns each Hipparcos
 * number into an index in the star catalog and adds Latin and Swedish names and a zodiac flag. All
 * loads the list on first access and caches it, and loading reads StarCatalog.Instance before it
 * reads the resource. Each figure's center is the normalized sum of the directions of its distinct
 * stars. A failure is logged, and the caller gets the constellations parsed up to that point.
 */
using System.IO;
using System.Reflection;
using Astronomy.Infrastructure;

namespace Astronomy.Astro;

/// <summary>En stjärnbild: förbindelselinjer (koordinatindex) + namn.</summary>
public sealed class Constellation
{
    public required string Abbr { get; init; }       // IAU-förkortning, t.ex. "Ori"
    public required string Latin { get; init; }      // Orion
    public required string Swedish { get; init; }    // Orion
    /// <summary>
    /// Each array is one polyline of indices into the catalog's Stars, with at least two entries.
    /// </summary>
    public required List<int[]> Lines { get; init; } // varje linje: serie av katalogindex
    /// <summary>
    /// The normalized sum of the distinct star directions, or (1, 0, 0) when the figure has no
    /// stars.
    /// </summary>
    public Vec3 Center { get; init; }                // ungefärlig mitt (enhetsvektor)
    /// <summary>
    /// True for the 13 abbreviations in ZodiacSet, which include Ophiuchus.
    /// </summary>
    public bool Zodiac { get; init; }                // klassisk ekliptika-stjärnbild
}

/// <summary>
/// De 88 IAU-stjärnbilderna med namn och förbindelselinjer. Katalogindex löses
/// mot stjärnkatalogen.
/// </summary>
public static class Constellations
{
    /// <summary>
    /// Null until All first runs Load. An empty or partial result from a failed load is cached too,
    /// so Load runs only once after it has returned.
    /// </summary>
    private static List<Constellation>? _all;

    // IAU-förkortning → (latinskt namn, svenskt namn).
    private static readonly Dictionary<string, (string Latin, string Swedish)> Names = new()
    {
        ["And"] = ("Andromeda", "Andromeda"),        ["Ant"] = ("Antlia", "Luftpumpen"),
        ["Aps"] = ("Apus", "Paradisfågeln"),          ["Aqr"] = ("Aquarius", "Vattumannen"),
        ["Aql"] = ("Aquila", "Örnen"),                ["Ara"] = ("Ara", "Altaret"),
        ["Ari"] = ("Aries", "Väduren"),               ["Aur"] = ("Auriga", "Kusken"),
        ["Boo"] = ("Boötes", "Björnvaktaren"),        ["Cae"] = ("Caelum", "Gravstickeln"),
        ["Cam"] = ("Camelopardalis", "Giraffen"),     ["Cnc"] = ("Cancer", "Kräftan"),
        ["CVn"] = ("Canes Venatici", "Jakthundarna"), ["CMa"] = ("Canis Major", "Stora hunden"),
        ["CMi"] = ("Canis Minor", "Lilla hunden"),    ["Cap"] = ("Capricornus", "Stenbocken"),
        ["Car"] = ("Carina", "Kölen"),                ["Cas"] = ("Cassiopeia", "Cassiopeja"),
        ["Cen"] = ("Centaurus", "Kentauren"),         ["Cep"] = ("Cepheus", "Kefeus"),
        ["Cet"] = ("Cetus", "Valfisken"),             ["Cha"] = ("Chamaeleon", "Kameleonten"),
        ["Cir"] = ("Circinus", "Cirkelpassaren"),     ["Col"] = ("Columba", "Duvan"),
        ["Com"] = ("Coma Berenices", "Berenikes hår"), ["CrA"] = ("Corona Australis", "Södra kronan"),
        ["CrB"] = ("Corona Borealis", "Norra kronan"), ["Crv"] = ("Corvus", "Korpen"),
        ["Crt"] = ("Crater", "Bägaren"),              ["Cru"] = ("Crux", "Södra korset"),
        ["Cyg"] = ("Cygnus", "Svanen"),               ["Del"] = ("Delphinus", "Delfinen"),
        ["Dor"] = ("Dorado", "Svärdfisken"),          ["Dra"] = ("Draco", "Draken"),
        ["Equ"] = ("Equuleus", "Lilla hästen"),       ["Eri"] = ("Eridanus", "Floden Eridanus"),
        ["For"] = ("Fornax", "Ugnen"),                ["Gem"] = ("Gemini", "Tvillingarna"),
        ["Gru"] = ("Grus", "Tranan"),                 ["Her"] = ("Hercules", "Herkules"),
        ["Hor"] = ("Horologium", "Pendeluret"),       ["Hya"] = ("Hydra", "Vattenormen"),
        ["Hyi"] = ("Hydrus", "Lilla vattenormen"),    ["Ind"] = ("Indus", "Indianen"),
        ["Lac"] = ("Lacerta", "Ödlan"),               ["Leo"] = ("Leo", "Lejonet"),
        ["LMi"] = ("Leo Minor", "Lilla lejonet"),     ["Lep"] = ("Lepus", "Haren"),
        ["Lib"] = ("Libra", "Vågen"),                 ["Lup"] = ("Lupus", "Vargen"),
        ["Lyn"] = ("Lynx", "Lodjuret"),               ["Lyr"] = ("Lyra", "Lyran"),
        ["Men"] = ("Mensa", "Taffelberget"),          ["Mic"] = ("Microscopium", "Mikroskopet"),
        ["Mon"] = ("Monoceros", "Enhörningen"),       ["Mus"] = ("Musca", "Flugan"),
        ["Nor"] = ("Norma", "Vinkelhaken"),           ["Oct"] = ("Octans", "Oktanten"),
        ["Oph"] = ("Ophiuchus", "Ormbäraren"),        ["Ori"] = ("Orion", "Orion"),
        ["Pav"] = ("Pavo", "Påfågeln"),               ["Peg"] = ("Pegasus", "Pegasus"),
        ["Per"] = ("Perseus", "Perseus"),             ["Phe"] = ("Phoenix", "Fenix"),
        ["Pic"] = ("Pictor", "Målaren"),              ["Psc"] = ("Pisces", "Fiskarna"),
        ["PsA"] = ("Piscis Austrinus", "Södra fisken"), ["Pup"] = ("Puppis", "Akterskeppet"),
        ["Pyx"] = ("Pyxis", "Kompassen"),             ["Ret"] = ("Reticulum", "Rombiska nätet"),
        ["Sge"] = ("Sagitta", "Pilen"),               ["Sgr"] = ("Sagittarius", "Skytten"),
        ["Sco"] = ("Scorpius", "Skorpionen"),         ["Scl"] = ("Sculptor", "Bildhuggaren"),
        ["Sct"] = ("Scutum", "Skölden"),              ["Ser"] = ("Serpens", "Ormen"),
        ["Sex"] = ("Sextans", "Sextanten"),           ["Tau"] = ("Taurus", "Oxen"),
        ["Tel"] = ("Telescopium", "Kikaren"),         ["Tri"] = ("Triangulum", "Triangeln"),
        ["TrA"] = ("Triangulum Australe", "Södra triangeln"), ["Tuc"] = ("Tucana", "Tukanen"),
        ["UMa"] = ("Ursa Major", "Stora björnen"),    ["UMi"] = ("Ursa Minor", "Lilla björnen"),
        ["Vel"] = ("Vela", "Seglet"),                 ["Vir"] = ("Virgo", "Jungfrun"),
        ["Vol"] = ("Volans", "Flygfisken"),           ["Vul"] = ("Vulpecula", "Räven")
    };

    // Klassiska stjärnbilder i ekliptika-zodiaken
    private static readonly HashSet<string> ZodiacSet = new()
    {
        "Ari", "Tau", "Gem", "Cnc", "Leo", "Vir", "Lib", "Sco", "Oph",
        "Sgr", "Cap", "Aqr", "Psc"
    };

    /// <summary>
    /// Dictionary lookup is case-sensitive, so an unknown or differently cased abbreviation such as
    /// "ori" comes back unchanged.
    /// </summary>
    public static string SwedishName(string abbr)
        => Names.TryGetValue(abbr, out var n) ? n.Swedish : abbr;

    public static string LatinName(string abbr)
        => Names.TryGetValue(abbr, out var n) ? n.Latin : abbr;

    public static IReadOnlyList<Constellation> All => _all ??= Load();

    /// <summary>
    /// constellations.txt: "ABBR&lt;TAB&gt;hip hip hip ... | hip hip ..." — ett
    /// |-separerat segment per linje. Katalogindex löses mot stjärnkatalogen, så
    /// linjerna får samma enhetsvektorer som allt annat.
    /// </summary>
    private static List<Constellation> Load()
    {
        // The 88 is only a capacity hint; the count follows the resource's data lines.
        var list = new List<Constellation>(88);
        try
        {
            // Getting the catalog first means a failure to load the stars is caught below, just
            // like a parse error.
            var catalog = StarCatalog.Instance;
            // If the resource name does not match an embedded resource, the exception lands in the
            // catch, and All stays empty.
            using var rd = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Astronomy.Data.constellations.txt")
                ?? throw new InvalidOperationException("Stjärnbildsdata saknas i programmet.");
            using var sr = new StreamReader(rd);
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                // Blank lines and lines starting with # are skipped.
                if (line.Length == 0 || line[0] == '#') continue;
                int tab = line.IndexOf('\t');
                // A line without a tab has no abbreviation field and is ignored.
                if (tab < 0) continue;
                // The abbreviation is the raw text before the first tab, with no trimming, so
                // stray spaces would stop it from matching Names and ZodiacSet.
                string abbr = line[..tab];
                var lines = new List<int[]>();
                Vec3 sum = new Vec3(0, 0, 0);
                var used = new HashSet<int>();
                // Each |-separated segment becomes its own polyline, so a figure can have branches
                // that are not connected.
                foreach (string seg in line[(tab + 1)..].Split('|'))
                {
                    // A non-numeric token makes int.Parse throw, which ends the whole load.
                    // Unknown HIP numbers (a negative index) are dropped, so "1 2 999 3" with 999
                    // missing draws 1–2–3 directly.
                    int[] idx = seg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(h => catalog.IndexOfHip(int.Parse(h)))
                        .Where(i => i >= 0)
                        .ToArray();
                    // A segment with fewer than two stars that resolve cannot draw a line and is
                    // skipped.
                    if (idx.Length < 2) continue;
                    lines.Add(idx);
                    // The used set counts a star shared by several segments only once in the
                    // center. For "A B | B C", the stars A, B and C are each added one time.
                    foreach (int i in idx)
                        if (used.Add(i)) sum += catalog.Stars[i].Dir;
                }
                // Abbreviations missing from Names use the abbreviation for both the Latin and the
                // Swedish name.
                if (!Names.TryGetValue(abbr, out var n))
                    n = (abbr, abbr);
                list.Add(new Constellation
                {
                    Abbr = abbr,
                    Latin = n.Latin,
                    Swedish = n.Swedish,
                    Lines = lines,
                    Center = sum.Length > 0 ? sum.Normalized() : new Vec3(1, 0, 0),
                    Zodiac = ZodiacSet.Contains(abbr)
                });
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown. Earlier constellations stay in the list.
            Log.Error("Stjärnbilderna kunde inte läsas", ex);
        }
        // The returned list becomes the cached _all.
        return list;
    }
}
