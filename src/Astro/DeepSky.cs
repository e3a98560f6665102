/*
 * Builds the Messier catalogue once, on the first read of All, by parsing an embedded
 * tab-separated resource row by row and joining each row with the hand-kept Known table of Swedish
 * names, distances in light years and notes, keyed by Messier number. Find then searches that
 * cached list by M number, Swedish name or the row's other designation. A failed read is logged
 * rather than thrown, so All can hold fewer objects than the file has, or none, and that result
 * stays cached for the rest of the run.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Astronomy.Astro;

/// <summary>
/// Messierkatalogen (alla 110).
/// </summary>
public static class DeepSky
{
    /// <summary>
    /// Null until All is first read; after that it holds whatever Load returned, even an empty
    /// list, so Load is never retried.
    /// </summary>
    private static List<DeepSkyObject>? _all;
    public static IReadOnlyList<DeepSkyObject> All => _all ??= Load();

    // Kända namn: (svenskt namn, avstånd ljusår, beskrivning)
    private static readonly Dictionary<int, (string Swe, double Dist, string Note)> Known = new()
    {
        [1]  = ("Krabbnebulosan", 6500, "Resterna av en supernova som kinesiska astronomer såg år 1054. I mitten snurrar en pulsar 30 varv per sekund."),
        [2]  = ("", 37500, ""),
        [3]  = ("", 33900, ""),
        [4]  = ("", 7200, "En av de närmaste klotformiga stjärnhoparna."),
        [5]  = ("", 24500, ""),
        [6]  = ("Fjärilshopen", 1600, ""),
        [7]  = ("Ptolemaios hop", 980, "Beskrevs redan av Ptolemaios år 130 e.Kr."),
        [8]  = ("Lagunnebulosan", 4100, "Ett stjärnbildningsområde som syns med blotta ögat i en mörk sommarnatt."),
        [11] = ("Vildandshopen", 6200, ""),
        [13] = ("Herkuleshopen", 22200, "Det norra halvklotets finaste klotformiga hop, med flera hundratusen stjärnor. Hit skickades Arecibo-meddelandet 1974."),
        [15] = ("", 33600, ""),
        [16] = ("Örnnebulosan", 7000, "Här finns Skapelsens pelare, som Hubble fotograferade 1995."),
        [17] = ("Omeganebulosan", 5500, ""),
        [20] = ("Trifidnebulosan", 4100, ""),
        [22] = ("", 10600, ""),
        [24] = ("Skyttens stjärnmoln", 10000, ""),
        [27] = ("Hantelnebulosan", 1360, "Den första planetariska nebulosan som upptäcktes (1764)."),
        [31] = ("Andromedagalaxen", 2.5e6, "Den närmaste stora galaxen och det mest avlägsna man lätt ser med blotta ögat. Den närmar sig oss och kolliderar med Vintergatan om ≈ 4,5 miljarder år."),
        [32] = ("", 2.5e6, "Satellitgalax till Andromedagalaxen."),
        [33] = ("Triangelgalaxen", 2.73e6, ""),
        [35] = ("", 2800, ""),
        [36] = ("", 4100, ""),
        [37] = ("", 4500, ""),
        [38] = ("", 4200, ""),
        [42] = ("Orionnebulosan", 1344, "Det närmaste stora stjärnbildningsområdet. Här föds stjärnor just nu – och protoplanetära skivor har fotograferats runt flera av dem."),
        [43] = ("de Mairans nebulosa", 1600, ""),
        [44] = ("Krubban", 577, "Syns som en dimfläck med blotta ögat. Galileo såg 1609 att den består av stjärnor."),
        [45] = ("Plejaderna", 444, "Sjustjärnan – en ung stjärnhop (≈ 100 miljoner år) med blåvita stjärnor. De flesta ser 6–7 stjärnor med blotta ögat."),
        [46] = ("", 5400, ""),
        [47] = ("", 1600, ""),
        [51] = ("Strömvirvelgalaxen", 23e6, "En spiralgalax som drar i en mindre granngalax."),
        [57] = ("Ringnebulosan", 2570, "En planetarisk nebulosa – så kommer solen att se ut om ≈ 6 miljarder år."),
        [63] = ("Solrosgalaxen", 29e6, ""),
        [64] = ("Svarta ögat-galaxen", 17e6, ""),
        [65] = ("", 35e6, ""),
        [66] = ("", 36e6, ""),
        [67] = ("", 2700, "En av de äldsta öppna stjärnhoparna, ≈ 4 miljarder år."),
        [76] = ("Lilla hantelnebulosan", 2500, ""),
        [77] = ("", 47e6, ""),
        [78] = ("", 1600, "En reflexionsnebulosa – stoft som speglar ljuset från närliggande stjärnor."),
        [81] = ("Bodes galax", 11.8e6, ""),
        [82] = ("Cigarrgalaxen", 12e6, "En galax med explosiv stjärnbildning, utlöst av närkontakt med M81."),
        [83] = ("Södra snurrhjulsgalaxen", 15e6, ""),
        [87] = ("Virgo A", 53.5e6, "En jättelik elliptisk galax. Event Horizon Telescope fotograferade 2019 skuggan av dess svarta hål på 6,5 miljarder solmassor."),
        [92] = ("", 26700, ""),
        [97] = ("Ugglenebulosan", 2030, ""),
        [101] = ("Snurrhjulsgalaxen", 21e6, ""),
        [104] = ("Sombrerogalaxen", 31e6, ""),
        [106] = ("", 23.7e6, ""),
        [110] = ("", 2.69e6, "Satellitgalax till Andromedagalaxen."),
    };

    /// <summary>
    /// Expects tab-separated rows: field 0 the M number, 1 another designation, 2 and 3 right
    /// ascension and declination in degrees, 4 a type code, 5 the constellation, 6 magnitude, 7 and
    /// 8 sizes in arcminutes, 9 an angle in degrees; later fields are ignored.
    /// </summary>
    private static List<DeepSkyObject> Load()
    {
        var list = new List<DeepSkyObject>(110);
        // Optional numeric columns go through this: an empty or unparsable field becomes NaN
        // instead of throwing, and the invariant culture makes a field such as 8.4 parse as 8.4
        // whatever the user's locale.
        double Num(string s) => s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
        try
        {
            // A missing resource throws here, lands in the catch below and leaves the list empty.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Astronomy.Data.messier.tsv")
                ?? throw new InvalidOperationException("Messierdata saknas i programmet.");
            using var reader = new StreamReader(stream);
            var ci = CultureInfo.InvariantCulture;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines and lines starting with # are skipped, as are rows with fewer than
                // ten fields.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                if (f.Length < 10) continue;
                // Unlike the optional columns, the M number and coordinates are parsed strictly; a
                // malformed value throws, which ends the whole loop and keeps only the rows
                // already added.
                var m = int.Parse(f[0], ci);
                var ra = double.Parse(f[2], ci);
                var dec = double.Parse(f[3], ci);
                // A number absent from Known leaves the default tuple, with null texts and
                // distance 0; hence the ?? "" below, and for example M9 gets an empty Swedish name
                // and DistLy 0.
                Known.TryGetValue(m, out var known);
                // The file's Neb code also covers M1, so the M number picks it out as a supernova
                // remnant; any code not listed falls back to Nebula.
                var kind = f[4] switch
                {
                    "Gxy" => DsoKind.Galaxy,
                    "GC" => DsoKind.GlobularCluster,
                    "OC" => DsoKind.OpenCluster,
                    "PN" => DsoKind.PlanetaryNebula,
                    "Neb" => m == 1 ? DsoKind.SupernovaRemnant : DsoKind.Nebula,
                    "OC+Neb" => DsoKind.ClusterNebula,
                    "GxyCld" => DsoKind.StarCloud,
                    "Ast" => DsoKind.Asterism,
                    "**" => DsoKind.DoubleStar,
                    _ => DsoKind.Nebula
                };
                list.Add(new DeepSkyObject
                {
                    M = m,
                    Other = f[1],
                    RaDeg = ra,
                    DecDeg = dec,
                    Kind = kind,
                    Con = f[5],
                    Mag = Num(f[6]),
                    SizeArcmin = Num(f[7]),
                    Size2Arcmin = Num(f[8]),
                    AngleDeg = Num(f[9]),
                    Swedish = known.Swe ?? "",
                    DistLy = known.Dist,
                    Note = known.Note ?? "",
                    Dir = Vec3.FromSpherical(ra, dec)
                });
            }
        }
        catch (Exception e)
        {
            // Logged, not rethrown: callers always get a list, possibly partial or empty.
            Infrastructure.Log.Error("Messierkatalogen kunde inte läsas", e);
        }
        return list;
    }

    /// <summary>Söker M-nummer (M31, 'm 42') eller namn ('Andromedagalaxen', hela eller börjar med).</summary>
    public static DeepSkyObject? Find(string q)
    {
        q = q.Trim();
        // Spaces are removed only for the number and designation tests, so 'm 42' becomes m42 and
        // then 42 after the prefix.
        var key = q.Replace(" ", "");
        // An M or m followed by digits is a number lookup; text such as Mira fails the parse and
        // falls through to the name tests.
        if (key.Length > 1 && (key[0] == 'M' || key[0] == 'm') && int.TryParse(key[1..], out var n))
            return All.FirstOrDefault(d => d.M == n);
        // Three tests run in order, each returning the first hit in catalogue order: exact Swedish
        // name ignoring case, then the other designation with spaces removed, then a Swedish name
        // that starts with the query, so 'Andromeda' finds M31 through the last test. Objects
        // without a Swedish name take part only in the middle test.
        return All.FirstOrDefault(d => d.Swedish.Length > 0 && d.Swedish.Equals(q, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(d => d.Other.Replace(" ", "").Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(d => d.Swedish.Length > 0 && d.Swedish.StartsWith(q, StringComparison.OrdinalIgnoreCase));
    }

}
