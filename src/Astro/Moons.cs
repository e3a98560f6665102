/*
 * Holds fixed data about the natural moons of Mars, Jupiter, Saturn, Uranus and Neptune and turns
 * it into Swedish display text. It also gives a simplified model of where Jupiter's four large
 * moons appear. Planet ids are case-sensitive lower-case strings: Known gives the total moon count
 * and Of gives a short list of moons. CountText and Describe combine the two, and an unknown id
 * yields a count of zero or an empty list. Galilean does not use the tables; it returns km offsets
 * in the caller's ecliptic frame, in GalileanNames order.
 */
using System.Text;
using System.Windows.Media;

namespace Astronomy.Astro;

/// <summary>De naturliga planetmånarna – namnen, storlekarna och en kort beskrivning av varje.</summary>
public static class Moons
{
    /// <summary>
    /// Shorthand so each moon in the tables below gets its RGB colour in one short call.
    /// </summary>
    static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>Antal kända månar per planet, och när talet är nytt.</summary>
    public static (int n, string since) Known(string planetId) => planetId switch
    {
        "mars"    => (2, ""),
        "jupiter" => (115, "april 2026"),
        "saturn"  => (293, "juni 2026"),
        "uranus"  => (29, "2025"),
        "neptune" => (16, "2024"),
        _         => (0, "")
    };

    /// <summary>De fyra galileiska månarnas relativa positioner kring Jupiter (i km, från planetens centrum),
    /// enligt en förenklad teori för de galileiska månarna.</summary>
    /// <param name="jdTt">Julianskt datum i TT.</param>
    /// <param name="jupiterToEarth">Vektor från Jupiter till jorden (AU, ekliptiskt), inte nödvändigtvis normerad.</param>
    /// <param name="pole">Jupiters rotationsaxelriktning (ekliptisk J2000).</param>
    public static Vec3[] Galilean(double jdTt, Vec3 jupiterToEarth, Vec3 pole)
    {
        // The constants are in degrees, so D scales each angle by AstroMath.Deg before it reaches
        // Math.Sin or Math.Cos.
        double D(double d) => d * AstroMath.Deg;
        // Days elapsed since JD 2451545.0, the J2000.0 epoch. Every angle below grows linearly
        // with this count or with the light-time-corrected l0.
        double d2 = jdTt - 2451545.0;
        double w = 172.74 + 0.00111588 * d2;
        double m1 = 357.529 + 0.9856003 * d2;
        double i = 20.02 + 0.0830853 * d2 + 0.329 * Math.Sin(D(w));
        double j = 66.115 + 0.9025179 * d2 - 0.329 * Math.Sin(D(w));
        // a1 corrects the Earth's mean anomaly m1 and pe corrects Jupiter's mean anomaly i. These
        // are the same two angles that give r and rh below.
        double a1 = 1.915 * Math.Sin(D(m1)) + 0.02 * Math.Sin(D(2 * m1));
        double pe = 5.555 * Math.Sin(D(i)) + 0.168 * Math.Sin(D(2 * i));
        double tr = j + a1 - pe;                                          // Jupiters 'true' anomali
        double r = 1.00014 - 0.01671 * Math.Cos(D(m1)) - 0.00014 * Math.Cos(D(2 * m1));  // jorden–sol-avstånd (AU)
        double rh = 5.20872 - 0.25208 * Math.Cos(D(i)) - 0.00611 * Math.Cos(D(2 * i));   // Jupiters avstånd (AU)
        // Law of cosines on the Sun–Earth–Jupiter triangle: the two heliocentric distances and the
        // angle tr between them give the Earth–Jupiter distance delt in AU.
        double delt = Math.Sqrt(rh * rh + r * r - 2 * rh * r * Math.Cos(D(tr)));
        // Rounding can push the sine ratio just past ±1, and Math.Asin would then return NaN and
        // spread it into every result.
        double psi = Math.Asin(Math.Clamp(r / delt * Math.Sin(D(tr)), -1, 1)) * AstroMath.Rad;  // jord→Jupiter–vinkel
        // Light travels about 173 AU per day, so delt / 173 is in days. l0 is therefore the moment
        // the light now reaching Earth left the moons.
        double l0 = d2 - delt / 173.0;                                     // ljustid Jupiter–jord
        // Mean longitudes of Io, Europa, Ganymede and Callisto, in degrees. Adding psi and
        // subtracting pe measures them from the direction toward Earth, which is angle zero in At
        // below.
        double L1 = 163.8069 + 203.4058646 * l0 + psi - pe, L2 = 358.414 + 101.2916335 * l0 + psi - pe;
        double L3 = 5.7176 + 50.234518 * l0 + psi - pe, L4 = 224.8092 + 21.48798 * l0 + psi - pe;
        double G = 331.18 + 50.310482 * l0, H = 87.45 + 21.569231 * l0;
        // Periodic corrections in degrees. They are added to the longitudes only when the final
        // positions are built.
        double e1 = 0.473 * Math.Sin(D(2 * (L1 - L2))), e2 = 1.065 * Math.Sin(D(2 * (L2 - L3)));
        double e3 = 0.165 * Math.Sin(D(G)), e4 = 0.843 * Math.Sin(D(H));
        // Orbital radii in Jupiter radii, each with a small periodic term. For example, Io's a1b
        // stays within 5.9057 ± 0.0244, which At turns into roughly 422,000 km.
        double a1b = 5.9057 - 0.0244 * Math.Cos(D(2 * (L1 - L2)));
        double a2b = 9.3966 - 0.0882 * Math.Cos(D(2 * (L2 - L3)));
        double a3b = 14.9883 - 0.0216 * Math.Cos(D(G));
        double a4b = 26.3627 - 0.1939 * Math.Cos(D(H));
        // The pole is normalised so that the projection below removes exactly the pole-parallel
        // part of the Earth vector, whatever its length.
        var pn = pole.Normalized();
        var up = jupiterToEarth - pn * jupiterToEarth.Dot(pn);            // den ekliptiska riktningen mot jorden, ⊥ pole
        // When Earth lies almost on the pole axis the projection collapses. A fixed helper vector
        // crossed with the pole then supplies some direction in the equatorial plane.
        up = up.Length < 1e-12 ? pn.Cross(new Vec3(0.3, 0.5, 0.8)).Normalized() : up.Normalized();
        // perp completes a right-handed frame (pn, up, perp). Every returned vector therefore lies
        // in Jupiter's equatorial plane and has no component along the pole.
        var perp = pn.Cross(up);
        Vec3 At(double L, double r) =>
            (up * Math.Cos(D(L)) + perp * Math.Sin(D(L))) * (r * 71492.0);   // r i Jupiterradier → km
        // Each corrected longitude is paired with its radius, and the order matches GalileanNames.
        return new[] { At(L1 + e1, a1b), At(L2 + e2, a2b), At(L3 + e3, a3b), At(L4 + e4, a4b) };
    }

    /// <summary>De galileiska månarnas namn i den ordning <see cref="Galilean"/> returnerar dem (Io, Europa, Ganymedes, Callisto).</summary>
    public static readonly string[] GalileanNames = ["Io", "Europa", "Ganymedes", "Callisto"];

    /// <summary>
    /// Each moon array keeps the order in which Describe lists the moons. For Mars the list holds
    /// all of Known's count, so Describe skips its introduction.
    /// </summary>
    static readonly PlanetMoon[] Mars =
    [
        new("Phobos", 11.1, 9376, 0.319, C(120, 105, 95),
            "Mörk, kolrik sten och damm – liknar en asteroid.",
            "Potatisformad (27 × 22 × 18 km). Den går ett varv på under 8 timmar, snabbare än Mars roterar, "
          + "och närmar sig planeten: om ungefär 50 miljoner år slits den sönder eller störtar."),
        new("Deimos", 6.2, 23463, 1.263, C(140, 125, 110),
            "Mörk, kolrik sten täckt av fint damm.",
            "Den minsta av de två (15 × 12 × 11 km). Troligen bildade båda månarna efter en jättekollision med Mars.")
    ];
    /// <summary>
    /// The list begins with the four Galilean moons in GalileanNames order, followed by two extras.
    /// Of returns six entries while Known reports 115, which triggers Describe's introductory
    /// paragraph.
    /// </summary>
    static readonly PlanetMoon[] Jupiter =
    [
        new("Io", 1821.6, 421700, 1.769, C(225, 205, 110),
            "Silikatsten kring en järnkärna, ytan täckt av svavel och svaveldioxidfrost.",
            "Solsystemets mest vulkaniska kropp – över 400 aktiva vulkaner. Tidvattenkrafter från Jupiter knådar månen och värmer den inifrån."),
        new("Europa", 1560.8, 671034, 3.551, C(225, 215, 195),
            "Ett 15–25 km tjockt istäcke över ett globalt saltvattenhav, och därunder sten och en järnkärna.",
            "Havet under isen innehåller troligen dubbelt så mycket vatten som jordens alla hav – en av de bästa platserna att leta liv på. Sonderna Europa Clipper och JUICE är på väg."),
        new("Ganymedes", 2634.1, 1070412, 7.155, C(170, 160, 145),
            "Ungefär hälften is och hälften sten, med en flytande järnkärna och ett saltvattenhav djupt under ytan.",
            "Solsystemets största måne – större än planeten Merkurius – och den enda månen med ett eget magnetfält."),
        new("Callisto", 2410.3, 1882709, 16.689, C(120, 110, 100),
            "En blandning av is och sten som aldrig skiktats ordentligt, kanske med ett hav djupt inne.",
            "Den mest kraterbestrodda ytan i solsystemet – nästan oförändrad på fyra miljarder år."),
        new("Amalthea", 83.5, 181366, 0.498, C(170, 95, 70),
            "Porös is och sten, rödaktig av svavel från Io.",
            "Avlång (250 × 146 × 128 km) och så lätt att den kan vara en hög av löst grus."),
        new("Himalia", 70, 11461000, 250.6, C(130, 125, 120),
            "Mörk sten, som en asteroid.",
            "Den största av Jupiters yttre, oregelbundna månar – troligen en infångad asteroid.")
    ];
    /// <summary>
    /// Phoebe's period is negative. Describe prints the absolute value and appends the retrograde
    /// note.
    /// </summary>
    static readonly PlanetMoon[] Saturn =
    [
        new("Mimas", 198.2, 185539, 0.942, C(200, 200, 200),
            "Nästan bara vattenis med lite sten.",
            "Kratern Herschel är en tredjedel så bred som hela månen. Nya mätningar tyder på ett ungt hav under isen."),
        new("Enceladus", 252.1, 237948, 1.370, C(245, 248, 252),
            "Is ovanpå en stenkärna, med ett globalt saltvattenhav.",
            "Gejsrar vid sydpolen sprutar ut vatten med salter och organiska ämnen – de bildar Saturnus E-ring. Den vitaste kroppen i solsystemet."),
        new("Tethys", 531.1, 294619, 1.888, C(220, 220, 215),
            "Nästan ren vattenis.",
            "Har en 400 km bred krater (Odysseus) och en kanjon, Ithaca Chasma, som sträcker sig tre fjärdedelar runt månen."),
        new("Dione", 561.4, 377396, 2.737, C(205, 205, 200),
            "Is runt en större stenkärna.",
            "Ljusa isklippor ritar ett nät över ena halvklotet. Kan ha ett hav djupt under ytan."),
        new("Rhea", 763.8, 527108, 4.518, C(195, 192, 188),
            "Ungefär tre fjärdedelar is och en fjärdedel sten.",
            "Saturnus näst största måne, en gammal och kraterfylld isvärld."),
        new("Titan", 2574.7, 1221870, 15.945, C(220, 160, 70),
            "Is och sten, med ett saltvattenhav under isen – och en tät atmosfär av kväve.",
            "Större än Merkurius och den enda månen med tjock atmosfär – trycket vid ytan är 1,5 gånger jordens. "
          + "Det regnar metan som rinner i floder ut i sjöar och hav av flytande metan och etan. "
          + "Huygens landade där 2005, och Dragonfly ska flyga där."),
        new("Hyperion", 135, 1500934, 21.28, C(170, 145, 120),
            "Mycket porös is – som en tvättsvamp.",
            "Oregelbunden (360 × 266 × 205 km) och tumlar kaotiskt: det går inte att förutsäga hur den roterar."),
        new("Iapetus", 734.5, 3560820, 79.32, C(150, 130, 110),
            "Mest is, med lite sten.",
            "Tvåfärgad: ena halvklotet är kolsvart, det andra snövitt. Ett 13 km högt berg löper längs ekvatorn som en söm."),
        new("Phoebe", 106.5, 12929400, -550.6, C(80, 75, 70),
            "Mörk is och sten, rik på kolföreningar.",
            "Går baklänges runt Saturnus – en infångad isklump från solsystemets utkant.")
    ];
    /// <summary>
    /// These five moons are far fewer than Known's count of 29, so Describe opens with the general
    /// introduction here too.
    /// </summary>
    static readonly PlanetMoon[] Uranus =
    [
        new("Miranda", 235.8, 129390, 1.413, C(185, 185, 185),
            "Is och sten.",
            "Ett lapptäcke av olika terränger, och Verona Rupes – en klippa som är omkring 20 km hög, den högsta kända i solsystemet."),
        new("Ariel", 578.9, 191020, 2.520, C(200, 200, 200),
            "Ungefär hälften is och hälften sten.",
            "Den ljusaste av Uranus månar, med dalar som tyder på att ytan förnyats av is som runnit fram."),
        new("Umbriel", 584.7, 266000, 4.144, C(110, 110, 110),
            "Is och sten under en mörk yta.",
            "Den mörkaste av de stora månarna, med en gåtfull ljus ring (kratern Wunda)."),
        new("Titania", 788.4, 435910, 8.706, C(180, 175, 170),
            "Ungefär hälften is och hälften sten.",
            "Uranus största måne, med kanjoner som är upp till 1 500 km långa."),
        new("Oberon", 761.4, 583520, 13.46, C(160, 150, 145),
            "Is och sten.",
            "Den yttersta stora månen; kraterbotten har mörkt material. Ett 6 km högt berg syns vid kanten.")
    ];
    /// <summary>
    /// Triton's negative period marks a retrograde orbit. Nereid's distance is above one million
    /// km, so Describe writes it in millions with two decimals.
    /// </summary>
    static readonly PlanetMoon[] Neptune =
    [
        new("Proteus", 210, 117647, 1.122, C(110, 105, 100),
            "Mörk is och sten.",
            "Nästan så stor som en kropp kan bli utan att dras ihop till ett klot."),
        new("Triton", 1353.4, 354759, -5.877, C(215, 200, 195),
            "Kväveis på ytan över vattenis och en stenkärna – kanske ett hav.",
            "Går baklänges runt Neptunus: en infångad dvärgplanet från Kuiperbältet. "
          + "Voyager 2 såg gejsrar av kväve 8 km upp. Bär över 99,5 % av all massa som kretsar kring Neptunus."),
        new("Nereid", 170, 5513818, 360.1, C(160, 155, 150),
            "Is och sten.",
            "Har en av de mest avlånga banorna av alla månar – avståndet till Neptunus varierar mellan 1,4 och 9,7 miljoner km.")
    ];

    /// <summary>
    /// The static arrays are returned directly as read-only views. Any other id, including a
    /// differently cased one, gives an empty collection.
    /// </summary>
    public static IReadOnlyList<PlanetMoon> Of(string planetId) => planetId switch
    {
        "mars" => Mars, "jupiter" => Jupiter, "saturn" => Saturn,
        "uranus" => Uranus, "neptune" => Neptune,
        _ => [],
    };

    /// <summary>En kort rad för Fakta-kortet: antalet + var vi står.</summary>
    public static string CountText(string planetId)
    {
        // With an empty since, only the count is shown, so "uranus" gives the count with the text
        // in parentheses but "mars" does not.
        var (n, since) = Known(planetId);
        // Unknown ids have a count of zero and read "Inga".
        if (n == 0) return "Inga";
        // Only "mars" gets the names suffix, so "mars" becomes "2 (Phobos och Deimos)".
        string known = Of(planetId).Count == 0 ? "" :
            planetId == "mars" ? " (Phobos och Deimos)" : "";
        if (since.Length > 0) return $"{n} kända ({since}){known}";
        return $"{n}{known}";
    }

    /// <summary>
    /// Swedish culture makes N group thousands with a space and use a decimal comma: N(1234.5, 1)
    /// gives "1 234,5".
    /// </summary>
    static readonly System.Globalization.CultureInfo Sv = new("sv-SE");
    static string N(double v, int dec = 0) => v.ToString("N" + dec, Sv);

    /// <summary>Den längre texten om planetens månar.</summary>
    public static string Describe(string planetId, string planetName)
    {
        var moons = Of(planetId);
        var (n, since) = Known(planetId);
        // A planet without a listed moon gives an empty text, even if Known has a count for it.
        if (moons.Count == 0) return "";

        var sb = new StringBuilder();
        // The introduction appears only when the full count exceeds the listed moons, so the list
        // reads as a selection.
        if (n > moons.Count)
        {
            sb.Append($"{planetName} har {n} kända månar")
              .Append(since.Length > 0 ? $" ({since})" : "").Append(". ")
              .Append("De flesta är bara några kilometer stora, ")
              .Append("och många är infångade småkroppar som går i vida, lutande banor – ofta baklänges. ")
              .Append("Antalet ökar när teleskopen hittar allt mindre månar. ")
              .Append("Här är de största och mest kända:\n\n");
        }
        foreach (var m in moons)
        {
            // The diameter is compared with the larger threshold first. Ganymedes (5268.2) gets
            // the Mercury remark, Io (3643.2) gets the "vår måne" remark, and Europa (3121.6)
            // falls just under both.
            double dia = m.RadiusKm * 2;
            string size =
                dia > 4879.4 ? $"{N(dia, 0)} km i diameter – större än Merkurius"
              : dia > 3126.6 ? $"{N(dia, 0)} km i diameter – ungefär som vår måne"
              : $"{N(dia, 0)} km i diameter";
            // The absolute value lets retrograde moons use the same ranges. Phobos, at 0.319 days,
            // becomes 7.656 hours and prints as "7,7 timmar"; Triton prints as "5,9 dygn".
            string period = Math.Abs(m.PeriodDays) < 2
                ? $"{N(Math.Abs(m.PeriodDays) * 24, 1)} timmar"
                : $"{N(Math.Abs(m.PeriodDays), 1)} dygn";
            // Callisto, at 1,882,709 km, becomes "1,88 miljoner km", while Io stays "421 700 km".
            string dist = m.DistanceKm >= 1e6
                ? $"{N(m.DistanceKm / 1e6, 2)} miljoner km"
                : $"{N(m.DistanceKm, 0)} km";

            // Each moon yields a heading line, a line with distance and period, and a line joining
            // Composition and Note with a space. A blank line separates the moons.
            sb.Append($"{m.Name} – {size}\n")
              .Append($"· {dist} från {planetName} · ett varv på {period}{(m.PeriodDays < 0 ? " (baklänges)" : "")}\n")
              .Append($"Består av: {m.Composition} {m.Note}\n\n");
        }
        // TrimEnd strips the blank line left after the last moon.
        return sb.ToString().TrimEnd();
    }
}
