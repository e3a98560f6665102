/*
 * Builds a fixed list of guided sky tours. Each tour has a title, a summary, a duration label and
 * an ordered array of steps. Each step receives its time and its target as delegates, so the clock
 * reading and the catalog lookup run only when the step's delegate is called, not when the list is
 * built. Dates are written as local wall-clock times and converted to UTC by Local, and NextYear
 * picks the year so each date falls in the current or the coming year. Targets resolve through the
 * three private lookup helpers, which return null instead of throwing when a name or number is not
 * in their catalog.
 */
namespace Astronomy.Astro;

/// <summary>En guidad tur: en kort berättelse i flera steg. Varje steg sätter tid, plats och vinkel.</summary>
public static class Tours
{
    // tiderna i turerna anges i lokal tid och räknas om till UTC
    private static DateTime Local(int y, int m, int d, int h, int min = 0) =>
        TimeZoneInfo.ConvertTimeToUtc(new DateTime(y, m, d, h, min, 0, DateTimeKind.Unspecified), TimeZoneInfo.Local);

    // året då månaden infaller nästa gång: nästa år om månaden redan har passerats, annars i år
    private static int NextYear(int month) =>
        DateTime.Now.Month > month ? DateTime.Now.Year + 1 : DateTime.Now.Year;

    /// <summary>
    /// This list is built once, on first use of the class, and is then shared by every caller.
    /// Because NextYear runs inside each time delegate, a step called in a later month can land in
    /// a different year. NextYear compares months only. In March, NextYear(1) gives next year and
    /// NextYear(6) gives this year. In June, NextYear(6) still gives this year, even after the
    /// 21st. The first Milky Way step passes null as its target delegate, so it has no selection.
    /// The Moon and Jupiter steps use DateTime.UtcNow, so they show the sky at the moment they are
    /// called.
    /// </summary>
    public static IReadOnlyList<Tour> All { get; } = new[]
    {
        new Tour("En stjärnas liv",
            "Från gasmoln där stjärnor föds, via unga hopar och vår medelålders sol, till röda jättar och resterna efter en supernova – allt i och kring Orion.",
            "8 minuter",
            new[]
            {
                new TourStep("Orion – en stjärnfabrik",
                    "Orion är vinterhimlens tydligaste stjärnbild. Den ligger i riktning mot ett enormt moln av gas och stoft, cirka 1 300 ljusår bort, där nya stjärnor bildas just nu. I Orion kan du se en stjärnas hela liv – från födelse till död.",
                    () => Local(NextYear(1), 1, 15, 22), () => Con("Ori"), 60),
                new TourStep("Födelsen: Orionnebulosan (M42)",
                    "Under Orions bälte hänger svärdet, och i det en suddig fläck: Orionnebulosan. Här drar gravitationen ihop gas till nya stjärnor. De fyra heta stjärnorna i mitten, Trapezet, är bara omkring en miljon år gamla och får gasen att lysa med sitt ultravioletta ljus. Ett gasmoln kollapsar om det är tyngre än Jeansmassan – då vinner gravitationen över gasens tryck.",
                    () => Local(NextYear(1), 1, 15, 22), () => M(42), 6, OfferFly: true),
                new TourStep("Ungdomen: Plejaderna (M45)",
                    "Plejaderna, Sjustjärnan, är en ung stjärnhop – omkring 100 miljoner år. Stjärnorna föddes ur samma moln och är fortfarande nära varandra. De är heta och blåvita: de tyngsta stjärnorna har ännu inte hunnit åldras. Om några hundra miljoner år har hopen löst upp sig.",
                    () => Local(NextYear(1), 1, 15, 22), () => M(45), 8, OfferFly: true),
                new TourStep("Medelåldern: solen",
                    "Vår sol är 4,6 miljarder år och ungefär halvvägs genom sitt liv på huvudserien. I kärnan smälts väte till helium; varje sekund omvandlas fyra miljoner ton massa till energi enligt E = mc². Solen kommer att lysa stadigt i ytterligare fem miljarder år.",
                    () => Local(NextYear(6), 6, 21, 13), () => new SkySelection(null, SolarSystem.Sun), 60),
                new TourStep("Ålderdomen: Betelgeuse",
                    "Betelgeuse i Orions axel är en röd superjätte – så stor att den skulle nå ut i asteroidbältet om den låg där solen är. Den är bara omkring tio miljoner år, men tunga stjärnor lever fort. Betelgeuse har bränt sitt väte och smälter nu tyngre grundämnen i kärnan. Inom de närmaste hundratusen åren exploderar den som en supernova – och kommer då att synas på dagen.",
                    () => Local(NextYear(1), 1, 15, 22), () => Star("Betelgeuse"), 25, OfferFly: true),
                new TourStep("Döden: Krabbnebulosan (M1)",
                    "År 1054 såg kinesiska astronomer en ny stjärna i Oxen, så ljus att den syntes på dagen i tre veckor. I dag ser vi resterna: Krabbnebulosan, ett moln som expanderar med 1 500 km/s. I mitten snurrar en neutronstjärna – en atomkärna stor som en stad – 30 varv i sekunden. Grundämnena som slungades ut blir en dag del av nya stjärnor och planeter – så som järnet i ditt blod en gång bildades i en stjärna.",
                    () => Local(NextYear(1), 1, 15, 22), () => M(1), 4, OfferFly: true),
            }),

        new Tour("Vintergatan – vår galax",
            "Följ Vintergatans band över sommarhimlen, se mot galaxens centrum och hitta Andromedagalaxen, vår granne.",
            "6 minuter",
            new[]
            {
                new TourStep("Bandet över himlen",
                    "En mörk augustinatt ser du ett blekt band över himlen: Vintergatan. Det är vår egen galax, sedd inifrån – hundratals miljarder stjärnor i en platt skiva, 100 000 ljusår bred. Vi bor i skivan, 26 000 ljusår från centrum, och ser därför skivan som ett band runt hela himlen.",
                    () => Local(NextYear(8), 8, 20, 23), null, 170, 180, 35),
                new TourStep("Svanen och den mörka sprickan",
                    "Mitt i Vintergatan ligger Svanen, med Deneb högst upp. Längs bandet syns en mörk klyfta – Stora sprickan. Det är inte tomt där: moln av stoft skymmer stjärnorna bakom. Samma stoft är råvaran till nya stjärnor och planeter.",
                    () => Local(NextYear(8), 8, 20, 23), () => Con("Cyg"), 70),
                new TourStep("Mot centrum: Skytten",
                    "Lågt i söder står Skytten. Bakom molnen där, 26 000 ljusår bort, ligger galaxens centrum med ett svart hål som väger fyra miljoner solar – Sagittarius A*. Andrea Ghez och Reinhard Genzel fick Nobelpriset 2020 för att ha följt stjärnor som kretsar runt det.",
                    () => Local(NextYear(8), 8, 20, 22), () => Con("Sgr"), 60),
                new TourStep("Andromedagalaxen (M31)",
                    "Det suddiga ljuset i Andromeda är en annan galax, 2,5 miljoner ljusår bort – det mest avlägsna du kan se med blotta ögat. Ljuset lämnade den när de första människoarterna levde. Andromeda och Vintergatan närmar sig varandra med 110 km/s och smälter troligen samman om några miljarder år.",
                    () => Local(NextYear(10), 10, 15, 22), () => M(31), 10, OfferFly: true),
            }),

        new Tour("Varför har vi årstider?",
            "Se hur högt solen står vid middagstid under året – och varför det beror på jordaxelns lutning, inte avståndet till solen.",
            "4 minuter",
            new[]
            {
                new TourStep("Midsommar",
                    "Vid middagstid den 21 juni står solen högt i söder i Stockholm – cirka 54° över horisonten. Solljuset faller brant och värmer mycket per kvadratmeter, och dagen är 18 timmar lång.",
                    () => Local(NextYear(6), 6, 21, 13), () => new SkySelection(null, SolarSystem.Sun), 120, 180, 30),
                new TourStep("Vintersolstånd",
                    "Ett halvår senare, den 21 december, når solen bara 7° vid middagstid. Ljuset sprids över en sju gånger större yta och dagen är sex timmar lång. Skillnaden mellan sommar och vinter är 47° – två gånger jordaxelns lutning på 23,4°.",
                    () => Local(NextYear(12), 12, 21, 12), () => new SkySelection(null, SolarSystem.Sun), 120, 180, 15),
                new TourStep("Inte avståndet",
                    "Det är inte avståndet till solen som ger årstiderna: jorden är faktiskt närmast solen i början av januari, mitt i vår vinter. Det är lutningen som avgör – därför har Australien sommar när vi har vinter. Under året följer solen ekliptikan, den gula linjen, och den lutar mot ekvatorn.",
                    () => Local(NextYear(3), 3, 20, 12), () => new SkySelection(null, SolarSystem.Sun), 140, 180, 25),
            }),

        new Tour("Avstånd i universum",
            "Från månen, en ljussekund bort, till Andromedagalaxen två och en halv miljon ljusår bort – och hur lång tid ljuset tar.",
            "5 minuter",
            new[]
            {
                new TourStep("Månen – 1,3 ljussekunder",
                    "Månen är 384 000 km bort. Ljuset behöver 1,3 sekunder – du ser månen som den var för en dryg sekund sedan. Apollo-astronauterna behövde tre dygn.",
                    () => DateTime.UtcNow, () => new SkySelection(null, SolarSystem.Moon), 30, OfferFly: true),
                new TourStep("Jupiter – 40 ljusminuter",
                    "Jupiter är omkring 700 miljoner km bort. Ljuset tar 35–50 minuter. När sonden Juno ska styras får man vänta nästan en och en halv timme på svar.",
                    () => DateTime.UtcNow, () => new SkySelection(null, SolarSystem.Jupiter), 30, OfferFly: true),
                new TourStep("Sirius – 8,6 ljusår",
                    "Sirius är natthimlens ljusaste stjärna och en av de närmaste: 8,6 ljusår. Ljuset du ser i kväll lämnade den för knappt nio år sedan. Med Voyager 1:s fart skulle resan ta 150 000 år.",
                    () => Local(NextYear(2), 2, 1, 21), () => Star("Sirius"), 40, OfferFly: true),
                new TourStep("Orionnebulosan – 1 300 ljusår",
                    "Ljuset från Orionnebulosan lämnade den på vikingatiden. Ändå är den en granne i Vintergatan, som är 100 000 ljusår bred.",
                    () => Local(NextYear(1), 1, 15, 22), () => M(42), 8, OfferFly: true),
                new TourStep("Andromeda – 2,5 miljoner ljusår",
                    "Andromedagalaxen är så långt bort att ljuset lämnade den innan det fanns människor av vår art. Och den är en av de närmaste galaxerna – det observerbara universum är 93 miljarder ljusår tvärs över.",
                    () => Local(NextYear(10), 10, 15, 22), () => M(31), 12, OfferFly: true),
            }),
    };

    /// <summary>
    /// Finds a star by its proper name and wraps it as a selection, passing the star as the first
    /// positional argument.
    /// </summary>
    private static SkySelection? Star(string name)
    {
        // This uses exact, case-sensitive string equality, and the first match in catalog order
        // wins. If two stars share a name, the earlier one is returned. If no star matches, the
        // helper returns null and the step has no target rather than throwing.
        var s = StarCatalog.Instance.Stars.FirstOrDefault(x => x.Proper == name);
        return s == null ? null : new SkySelection(s);
    }

    /// <summary>
    /// Finds a deep-sky object by its Messier number, for example M(42) for the Orion Nebula step
    /// and M(31) for Andromeda.
    /// </summary>
    private static SkySelection? M(int m)
    {
        // Returns the first object whose M equals the argument, or null for a number that no
        // object has. The selection is built with the named Dso argument, so SkySelection's other
        // optional parameters keep their default values.
        var d = DeepSky.All.FirstOrDefault(x => x.M == m);
        return d == null ? null : new SkySelection(Dso: d);
    }

    /// <summary>
    /// Finds a constellation by its abbreviation, such as "Ori", "Cyg" or "Sgr" as used in the
    /// tours above.
    /// </summary>
    private static SkySelection? Con(string abbr)
    {
        // String == is an ordinal comparison, so the case must match the catalog abbreviation
        // exactly. The first match wins, and no match gives null, which leaves the step with no
        // selection. The result is built with the named Constellation argument.
        var c = Constellations.All.FirstOrDefault(x => x.Abbr == abbr);
        return c == null ? null : new SkySelection(Constellation: c);
    }
}
