/*
 * Turns catalogue-style star data into physical quantities and labels: B−V colour to effective
 * temperature, temperature to a display colour, magnitude plus bolometric correction to
 * luminosity, and luminosity with temperature to radius. Temperature links these steps, so
 * TemperatureFromBV's result can feed ColorFromTemperature, BolometricLuminosity and RadiusSolar.
 * NaN acts as a missing-value marker, and the methods answer it with NaN, white, zero or a
 * fallback. Spectrum strings are parsed into class and luminosity-class codes, which the switch
 * methods map to Swedish texts.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace Astronomy.Astro;

public static partial class StarPhysics
{
    /// <summary>
    /// Solar effective temperature in kelvin; RadiusSolar scales against it, so a star at exactly
    /// this temperature has radius √L.
    /// </summary>
    public const double SunTemperature = 5772;

    /// <summary>Effektivtemperatur (K) från B−V – Ballesteros' formel.</summary>
    public static double TemperatureFromBV(double bv)
    {
        if (double.IsNaN(bv)) return double.NaN;
        // Clamping keeps both denominators positive. For example, B−V 0.65 gives 4600 · (1/2.298 +
        // 1/1.218) ≈ 5778 K.
        bv = Math.Clamp(bv, -0.4, 2.0);
        return 4600.0 * (1.0 / (0.92 * bv + 1.7) + 1.0 / (0.92 * bv + 0.62));
    }

    /// <summary>Stjärnans approximativa färg från temperaturen, med en skymt vit
    /// blandad i (45 %).</summary>
    public static Color ColorFromTemperature(double t) =>
        ColorFromTemperature(t, 0.45);

    /// <summary>Den spektralfärg <paramref name="t"/> kelvin svarar mot, blandad med
    /// <paramref name="white"/> andelar vitt (0 = ren spektralfärg, 1 = helt vit).</summary>
    public static Color ColorFromTemperature(double t, double white)
    {
        static byte Mix(double f, double q) =>
            (byte)Math.Clamp(f * (1.0 - q) + 255.0 * q, 0, 255);

        if (double.IsNaN(t)) return Colors.White;

        // The fit works in hundreds of kelvin, clamped to 1000–40000 K, so k runs from 10 to 400.
        double k = Math.Clamp(t, 1000.0, 40000.0) / 100.0;
        double r, g, b;
        if (k <= 66.0)
        {
            r = 255.0;
            g = 99.4708025861 * Math.Log(k) - 161.1195681661;
            // At or below 1900 K (k ≤ 19) blue is zero. For the Sun, k ≈ 57.7 gives g ≈ 242 and b
            // ≈ 230.
            b = k <= 19.0 ? 0.0 : 138.5177312231 * Math.Log(k - 10.0) - 305.0447927307;
        }
        else
        {
            // Just above k = 66 this gives r ≈ 260, which Mix clamps to 255.
            r = 329.698727446 * Math.Pow(k - 60.0, -0.1332047592);
            g = 288.1221695283 * Math.Pow(k - 60.0, -0.0755148492);
            b = 255.0;
        }

        // Mixing moves each channel toward 255 by the white share. With 0.45, the Sun's g of 242
        // becomes 242 · 0.55 + 114.75 ≈ 248.
        return Color.FromRgb(Mix(r, white), Mix(g, white), Mix(b, white));
    }

    /// <summary>Bolometrisk korrektion BC = M<sub>bol</sub> − M<sub>V</sub>.</summary>
    public static double BolometricCorrection(double temp)
    {
        if (double.IsNaN(temp) || temp <= 0) return 0.0;
        // x is log10 of the clamped temperature, so each polynomial is evaluated only between 2000
        // and 50000 K.
        double x = Math.Log10(Math.Clamp(temp, 2000.0, 50000.0));
        // The three fits split at x = 3.7 (about 5000 K) and x = 3.9 (about 7900 K).
        if (x < 3.7)
            return -19053.7291496456 + 15514.4866764412*x - 4212.78819301717*x*x + 381.476328422343*x*x*x;
        if (x < 3.9)
            return -37051.0203809015 + 38567.2629965804*x - 15065.1486316025*x*x + 2617.24637119416*Math.Pow(x, 3)
                 - 170.623810323864*Math.Pow(x, 4);
        return -118115.450538963 + 137145.973583929*x - 63623.3812100225*x*x + 14741.2923562646*Math.Pow(x, 3)
             - 1705.87278406872*Math.Pow(x, 4) + 78.873172180499*Math.Pow(x, 5);
    }

    /// <summary>Bolometrisk luminositet i solluminositeter. Absolutmagnituden
    /// räknas först ut för sig, sedan ges den bolometriska korrektionen som en
    /// flyttning av magnituden: M<sub>bol</sub> = M<sub>V</sub> + BC.</summary>
    public static double BolometricLuminosity(Star s, double temp)
    {
        // A stored absolute magnitude wins. Otherwise the distance modulus is applied: apparent
        // magnitude 5 at 100 pc gives 5 − 5·log10(10) = 0.
        double m = !double.IsNaN(s.AbsMag)
            ? s.AbsMag
            : (s.DistPc > 0 ? s.Mag - 5.0 * Math.Log10(s.DistPc / 10.0) : double.NaN);

        // Without a magnitude or a temperature, the star's own Lum value is returned unchanged.
        if (double.IsNaN(m) || double.IsNaN(temp)) return s.Lum;
        // Mbol = M + BC is converted with 10^(−0.4·(Mbol − 4.74)), so Mbol = 4.74 yields exactly
        // 1.
        return Math.Pow(10.0, -0.4 * (m + BolometricCorrection(temp) - 4.74));
    }

    /// <summary>Radie i solradier ur luminositet och temperatur.</summary>
    public static double RadiusSolar(double lum, double temp)
    {
        if (double.IsNaN(lum) || double.IsNaN(temp) || lum <= 0 || temp <= 0)
            return double.NaN;
        // Solved from L ∝ R²T⁴: L = 100 at solar temperature gives R = 10, and halving the
        // temperature multiplies the radius by four.
        return Math.Sqrt(lum) * Math.Pow(SunTemperature / temp, 2.0);
    }

    // ----- klassificering -----

    [GeneratedRegex(@"^(sd|d|D)?([OBAFGKMWCSL])([0-9.]*)\s*(0|Ia\+|Iab|Ia|Ib|III|II|IV|VI|V|I)?")]
    private static partial Regex SpectRegex();

    /// <summary>Spektralklass och luminositetsklass ur en spektrumsträng.
    /// Vita dvärgar ger ("D", ""), subdvärgar får luminositetsklass VI.</summary>
    public static (string Type, string Lum) ParseSpectrum(string spect)
    {
        if (string.IsNullOrWhiteSpace(spect)) return ("", "");

        // Groups are prefix, class letter, subtype digits and luminosity class. Longer
        // alternatives come first, so "III" is not read as "I". Trailing text after the match is
        // ignored.
        Match m = SpectRegex().Match(spect.Trim());
        if (!m.Success) return ("", "");

        string type = m.Groups[2].Value;
        string lum = m.Groups[4].Value;
        // Only an uppercase D prefix marks a white dwarf: "DA2" gives ("D", ""). A bare "D" has no
        // class letter after it and fails the match.
        if (m.Groups[1].Value == "D") return ("D", "");
        // Sub-dwarfs override any written class, so "sdM2" gives ("M", "VI"). A lowercase d prefix
        // is matched but otherwise dropped.
        if (m.Groups[1].Value == "sd") lum = "VI";
        return (type, lum);
    }

    /// <summary>Beskrivning av en spektralklass.</summary>
    public static string ClassDescription(string cls) => cls switch
    {
        "O" => "Klass O: mycket het, blå stjärna (över 30 000 K). Sällsynt, mycket massiv och kortlivad – bara några miljoner år.",
        "B" => "Klass B: blåvit stjärna (10 000–30 000 K). Massiv och mycket ljusstark.",
        "A" => "Klass A: vit stjärna (7 500–10 000 K). Spektrumet har mycket starka vätelinjer.",
        "F" => "Klass F: gulvit stjärna (6 000–7 500 K).",
        "G" => "Klass G: gul stjärna (5 200–6 000 K) – samma klass som solen.",
        "K" => "Klass K: orange stjärna (3 700–5 200 K).",
        "M" => "Klass M: röd stjärna (under 3 700 K). Röda dvärgar är de vanligaste stjärnorna i Vintergatan, men nästan alla är för svaga för blotta ögat.",
        "W" => "Wolf–Rayet-stjärna: extremt het och massiv stjärna som blåser bort sina yttre lager.",
        "C" => "Kolstjärna: sval röd jätte vars atmosfär är rik på kol.",
        "S" => "S-stjärna: sval jätte mellan klass M och kolstjärnorna.",
        "D" => "Vit dvärg: den heta, jordstora kärnan som blir kvar när en stjärna som solen har dött.",
        _ => "",
    };

    /// <summary>Beskrivning av en luminositetsklass.</summary>
    public static string LumClassDescription(string lum) => lum switch
    {
        "Ia+" or "0" => "Hyperjätte – bland de mest ljusstarka stjärnor som finns.",
        "Iab" or "Ia" or "Ib" or "I" => "Superjätte – en massiv stjärna i ett sent skede av livet. Slutar troligen som en supernova.",
        "II" => "Ljusstark jätte.",
        "III" => "Jätte – har gjort slut på vätet i kärnan och svällt upp. Solen blir en röd jätte om ungefär 5 miljarder år.",
        "IV" => "Underjätte – har just lämnat huvudserien och är på väg att bli en jätte.",
        "V" => "Huvudserien (dvärgstjärna) – fuserar väte till helium i kärnan, precis som solen. Här tillbringar stjärnor ungefär 90 % av sina liv.",
        "VI" => "Subdvärg – en gammal stjärna med lite tunga grundämnen.",
        _ => "",
    };

    /// <summary>Kort namn på en luminositetsklass.</summary>
    public static string LumClassShort(string lum) => lum switch
    {
        "Ia+" or "0" => "hyperjätte",
        "Iab" or "Ia" or "Ib" or "I" => "superjätte",
        "II" => "ljusstark jätte",
        "III" => "jätte",
        "IV" => "underjätte",
        "V" => "huvudseriestjärna",
        "VI" => "subdvärg",
        _ => "",
    };
}
