/*
 * Models a star's life for a given birth mass as a chain of stages on the temperature–luminosity
 * diagram. Track builds the stages through a local Add that carries the running temperature and
 * luminosity forward, so each stage starts where the last one ended unless they are reassigned
 * first. The mass picks one of three branches, and above 25 the ending is a black hole instead of
 * a neutron star. PointAt and RadiusAt read positions and radii within one stage, and Estimate
 * runs Track over a grid of masses to find the stage closest to a catalogue star. Fate restates
 * Track's mass thresholds as text.
 */
namespace Astronomy.Astro;

/// <summary>
/// En stjärnas liv som en följd av skeden, bestämd av massan den föds med. Modellen är
/// förenklad: huvudserien följer L ∝ M³·⁵ och livstiden 10 miljarder år · M^−2,5, och de
/// senare skedena är skalade från solens bana.
/// </summary>
public static class StellarEvolution
{
    /// <summary>
    /// Radii in the units RadiusAt returns for a computed stage, and Lr squares them as solar
    /// radii; passing one as FixedRadius keeps a remnant's size constant while it cools.
    /// </summary>
    private const double WhiteDwarfRadius = 0.012, NeutronStarRadius = 1.4e-5;

    /// <summary>Skedena i ordning från gasmolnet till slutet, med StartAge ifyllt.</summary>
    public static List<Stage> Track(double massSolar)
    {
        // tms is the main-sequence lifetime that sets most later durations: mass 1 gives 1e10
        // years, and mass 2 about 1.8e9.
        double m = massSolar, tms = MainSequenceYears(m);
        var list = new List<Stage>();
        // Each stage starts where the previous one ended unless T and L are moved in between.
        double T = 15, L = 0;
        // Appends a stage running from the current (T, L) to (t1, l1). A non-null r becomes
        // FixedRadius, which RadiusAt returns as is, and off sets OffDiagram, which makes Estimate
        // skip the stage.
        void Add(StageKind k, string name, string core, string desc, string deep, double t1, double l1, double years,
                 double? r = null, bool off = false)
        {
            list.Add(new Stage { Kind = k, Name = name, Core = core, Description = desc, Deep = deep, T0 = T, L0 = L,
                                 T1 = t1, L1 = l1, Years = years, FixedRadius = r, OffDiagram = off });
            // Advancing here is what chains the stages; a jump, such as a collapse, is made by
            // assigning T and L before the next Add.
            T = t1; L = l1;
        }
        // A white dwarf or neutron star of fixed radius lies where Stefan–Boltzmann puts it: L = R²·(T/T☉)⁴.
        static double Lr(double r, double t) => r * r * Math.Pow(t / StarPhysics.SunTemperature, 4);

        // Zero-age main-sequence point: mass 1 gives SunTemperature and L = 0.75.
        var (tz, lz) = MainSequence(m);
        // The main sequence ends 20 % cooler above 1.5 solar masses and 3 % cooler otherwise. lEnd
        // works out to 1.6·M^3.5, so a one-solar-mass star brightens from 0.75 to 1.6.
        double tEnd = tz * (m > 1.5 ? 0.8 : 0.97), lEnd = lz * 1.6 / 0.75;

        // The cloud starts and ends at zero luminosity, so Lerp falls back to linear steps. Its
        // fixed radius is what RadiusAt returns, and OffDiagram keeps it out of Estimate; mass 1
        // spends 1.5e6 years here.
        Add(StageKind.Cloud, "Molekylmoln", "Kall gas och stoft – ingen fusion",
            "Ett kallt moln av vätemolekyler och stoft, flera ljusår stort. När en del av molnet blir tätare än Jeansmassan tillåter – kanske efter stötvågen från en supernova – vinner gravitationen och molnet börjar falla ihop.",
            "Molnet faller ihop på ungefär frifallstiden, t = √(3π / 32Gρ), några hundratusen till en miljon år. Gasen strålar bort värmen i infrarött och förblir kall medan den faller, så trycket hinner aldrig ikapp. Molnet splittras i klumpar, och varje klump blir en eller flera stjärnor – se Jeansmassan längre ned.",
            20, 0, 1.5e6 * Math.Pow(m, -0.25), 1e7, true);

        // Jump to the protostar's start: at most 3600 K, with L = 5·M^2.5, e.g. 5 for mass 1. The
        // stage ends on the zero-age point and lasts 4e7/M² years, capped at 8e8, so a 0.1-mass
        // star hits the cap.
        T = Math.Min(3600, 0.95 * tz); L = 5 * Math.Pow(m, 2.5);
        Add(StageKind.Protostar, "Protostjärna", "Ingen fusion ännu – värmen kommer från sammandragningen",
            "Molnets täta kärna har blivit ett glödande klot, omgivet av en snurrande skiva av gas och stoft. Det lyser av värmen från sammandragningen, inte av fusion, och är ofta ljusare än det blir på huvudserien.",
            "När gasen faller inåt blir lägesenergi värme (Kelvin–Helmholtz-sammandragning): enligt virialsatsen värmer hälften gasen och hälften strålas ut. Stjärnan går först nästan rakt nedåt i diagrammet (Hayashispåret, helt konvektiv) och sedan åt vänster (Henyeyspåret) när strålningen börjar bära ut energin. Vid omkring 10 miljoner K i centrum tänds vätet.",
            tz, lz, Math.Min(8e8, 4e7 / (m * m)));

        // Only the text depends on cno; the stage's numbers do not.
        bool cno = m > 1.3;
        Add(StageKind.MainSequence, "Huvudserien", "Väte fuserar till helium" + (cno ? " (CNO-cykeln)" : " (proton–protonkedjan)"),
            m < 0.5 ? "En röd dvärg som bränner sitt väte så sparsamt att den lever mycket längre än universum hittills har funnits. Hela stjärnan är konvektiv, så nästan allt väte kommer till användning."
            : m > 8 ? "Trycket från den heta gasen håller emot gravitationen, men bränslet går åt i rasande takt: stjärnan lyser tiotusentals gånger starkare än solen och är klar med vätet efter bara några miljoner år."
            : "Stjärnan är i jämvikt: trycket från den heta gasen håller emot gravitationen. Här tillbringar den ungefär 90 % av sitt liv och blir sakta ljusstarkare när helium samlas i kärnan.",
            "Fyra vätekärnor blir en heliumkärna, och 0,7 % av massan blir energi enligt E = mc². Utstrålningen växer ungefär som L ∝ M³·⁵ men bränslet bara som M, så livstiden blir ungefär 10 miljarder år · (M/M☉)^−2,5. "
            + (cno ? "I så här tunga stjärnor går fusionen mest genom CNO-cykeln, där kol, kväve och syre är katalysatorer. Den är så temperaturkänslig att kärnan blir konvektiv."
                   : "I stjärnor som solen går fusionen mest genom proton–protonkedjan, som är långsam – en enskild proton väntar i snitt miljarder år på att reagera."),
            tEnd, lEnd, tms);

        // The three branches use the same mass limits as Fate: below 0.5, up to 8, and above 8.
        if (m < 0.5)
        {
            // L here is still lEnd from the main sequence, so the blue dwarf ends five times
            // brighter than the main sequence did.
            Add(StageKind.BlueDwarf, "Blå dvärg", "Vätefusion i nästan hela stjärnan",
                "När vätet börjar ta slut blir den röda dvärgen hetare och blåare i stället för att svälla. Universum är för ungt för att någon blå dvärg ska ha hunnit bildas – det här är vad datormodellerna förutsäger.",
                "Eftersom konvektionen blandar om hela stjärnan byggs ingen heliumkärna upp som i solen. Medelmassan per partikel ökar, stjärnan drar ihop sig och blir hetare. En stjärna på 0,1–0,2 solmassor når 8 000–9 000 K innan vätet tar slut.",
                8500, L * 5, 0.02 * tms);
            // Jump to a 12 000 K helium white dwarf on the fixed-radius line. The next stage cools
            // it to 4000 K over 1e10 years at constant radius, with L from Lr at both ends.
            T = 12000; L = Lr(WhiteDwarfRadius, T);
            Add(StageKind.WhiteDwarf, "Vit dvärg", "Helium – ingen fusion",
                "Kvar blir en vit dvärg av helium, ungefär lika stor som jorden. Den har ingen energikälla och svalnar långsamt.",
                "Elektronernas degenerationstryck håller emot gravitationen: elektronerna kan inte packas tätare eftersom två elektroner inte får vara i samma tillstånd (Paulis uteslutningsprincip). Stjärnan blev aldrig het nog för att fusera helium, så kärnan är helium i stället för kol och syre.",
                4000, Lr(WhiteDwarfRadius, 4000), 1e10, WhiteDwarfRadius);
        }
        else if (m <= 8)
        {
            // Below 2 solar masses the helium core ignites in a flash; flash changes only names
            // and text.
            bool flash = m < 2;
            Add(StageKind.Subgiant, "Underjätte", "Heliumkärna utan fusion; väte brinner i ett skal",
                "Vätet i kärnan är slut. Heliumkärnan drar ihop sig och blir hetare, medan väte fortsätter att brinna i ett skal runt den. De yttre lagren sväller och svalnar – stjärnan glider åt höger i diagrammet.",
                "Utan fusion i kärnan finns inget som håller emot gravitationen där, så kärnan krymper och värms. Skalet runt den brinner allt häftigare och blåser upp höljet. Tunga stjärnor korsar den här delen av diagrammet så snabbt att man sällan ser dem här (Hertzsprunggapet).",
                5000, lEnd * 1.2, 0.08 * tms / m);
            // Red giant tip at 3200 + 150·M kelvin and L = 2000·√M, so mass 1 ends at 3350 K and L
            // = 2000.
            Add(StageKind.RedGiant, "Röd jätte", (flash ? "Degenererad heliumkärna" : "Heliumkärna") + "; väte brinner i ett skal",
                "Stjärnan sväller till en röd jätte, omkring hundra gånger större än solen och tusentals gånger ljusare. När solen blir en röd jätte slukar den Merkurius och Venus, och kanske jorden.",
                "Ytan är stor men sval, omkring 3 000–4 000 K, så stjärnan lyser rött. "
                + (flash ? "Kärnan är så tät att trycket kommer från degenererade elektroner och inte från värmen. " : "")
                + "Starka vindar blåser bort en stor del av höljet, och konvektionen muddrar upp ämnen från fusionen till ytan.",
                3200 + 150 * m, 2000 * Math.Sqrt(m), 0.05 * tms);
            // Ignition temperature grows above 2 solar masses and is capped: mass 1 gives 4800 K,
            // mass 6 gives 10 800 K, and mass 8 would give 13 800 K but gets 12 000 K. The length,
            // 0.015·M·tms, rises with M while tms falls.
            Add(StageKind.HeliumFlash, flash ? "Heliumflash" : "Heliumtändning", "Helium fuserar till kol och syre; väte i ett skal",
                flash ? "Vid 100 miljoner K tänds heliumet i den degenererade kärnan på en gång. Under några sekunder utvecklar kärnan lika mycket effekt som en hel galax, men allt stannar inuti stjärnan. Sedan krymper den och bränner helium i lugn takt."
                      : "Kärnan blir het nog att tända helium utan explosion. Stjärnan krymper och blir hetare en tid – i diagrammet gör den en slinga åt vänster – medan helium fuserar i kärnan.",
                "Tre heliumkärnor blir en kolkärna i trippel-alfa-processen, och en del kol fångar ytterligare en heliumkärna och blir syre. "
                + (flash ? "I degenererad gas beror trycket inte på temperaturen, så kärnan expanderar inte och kyls inte när fusionen värmer den – reaktionen skenar tills degenerationen hävs."
                         : "Tyngre stjärnor än omkring 2 solmassor har så het kärna att den aldrig blir degenererad innan heliumet tänds."),
                Math.Min(12000, 4800 + 1500 * Math.Max(0, m - 2)), 50 * m * m, 0.015 * m * tms);
            Add(StageKind.Agb, "AGB-stjärna", "Kol och syre; helium och väte brinner i två skal",
                "Heliumet i kärnan är slut. Nu brinner helium och väte i två skal runt en kärna av kol och syre, och stjärnan sväller ännu mer än förut. Den pulserar och blåser bort sitt hölje i kraftiga vindar av gas och stoft.",
                "Heliumskalet tänds i ryck, termiska pulser, med några tiotusen års mellanrum. Vid varje puls blandas nybildat kol upp till ytan, och många AGB-stjärnor blir kolstjärnor. Stoftet i de svala vindarna blir byggmaterial för nya stjärnor och planeter – kolet i din kropp har troligen gått den vägen.",
                3000, 5000 * Math.Pow(m, 1.1), 0.002 * tms);
            // The nucleus runs left to 110 000 K at L = 200, and PointAt shapes this stage so that
            // temperature moves first. It lasts 3e4/M years.
            Add(StageKind.PlanetaryNebula, "Planetarisk nebulosa", "Kol och syre; fusionen slocknar",
                "Det sista av höljet blåses bort och bildar ett glödande skal av gas. Den heta kärnan lyser upp skalet med ultraviolett ljus, som i Ringnebulosan i Lyran. Efter några tiotusen år har gasen spridits ut i rymden.",
                "Namnet är missvisande: i tidiga teleskop liknade de runda skivorna planeter. Kärnan går snabbt åt vänster i diagrammet vid nästan konstant ljusstyrka – den krymper och blir hetare än 100 000 K. Dess UV-ljus joniserar gasen, och när elektronerna fångas in igen lyser syre grönt och väte rött.",
                110000, 200, 3e4 / m);
            // Jump to a 100 000 K carbon–oxygen white dwarf on the fixed-radius line, which then
            // cools to 4000 K like the helium one.
            T = 100000; L = Lr(WhiteDwarfRadius, T);
            Add(StageKind.WhiteDwarf, "Vit dvärg", "Kol och syre – ingen fusion",
                "Kvar är kärnan: ett klot av kol och syre, ungefär lika stort som jorden men med mer än halva solens massa. En tesked av materien väger flera ton. Den har ingen energikälla och svalnar långsamt under miljarder år.",
                "Elektronernas degenerationstryck håller emot gravitationen. Det räcker bara upp till Chandrasekharmassan, 1,4 solmassor; en tyngre vit dvärg skulle falla ihop. Ju tyngre en vit dvärg är, desto mindre är den. Till sist blir den en kall svart dvärg – men universum är för ungt för att någon ska ha hunnit dit.",
                4000, Lr(WhiteDwarfRadius, 4000), 1e10, WhiteDwarfRadius);
        }
        else
        {
            // Above 25 solar masses the core becomes a black hole, matching Fate's limit; hole
            // also adds the Wolf–Rayet stage.
            bool hole = m > 25;
            // Temperature drops to 30 % of the main-sequence end, but not below 6500 K, at 1.5
            // times lEnd.
            Add(StageKind.BlueSupergiant, "Blå superjätte", "Helium fuserar i kärnan; väte i ett skal",
                "Vätet i kärnan är slut, och stjärnan sväller till en blå superjätte, tiotusentals gånger ljusare än solen. Rigel i Orion är en sådan.",
                "I så tunga stjärnor tänds heliumet utan dramatik, långt innan kärnan blir degenererad. Stjärnan rör sig åt höger i diagrammet nästan utan att ändra ljusstyrka, eftersom utstrålningen bestäms av kärnan och inte av höljets storlek. Vindar drivna av strålningstrycket blåser hela tiden bort massa.",
                Math.Max(6500, tEnd * 0.3), lEnd * 1.5, 0.05 * tms);
            // Masses above 25 and below 40 get both this stage and Wolf–Rayet, which then starts
            // from the red supergiant. From 40 up, Wolf–Rayet follows the blue supergiant
            // directly. The multipliers on L are relative to the stage before.
            if (m < 40)
                Add(StageKind.RedSupergiant, "Röd superjätte", "Helium fuserar till kol och syre",
                    "Höljet har svällt till en röd superjätte, så stor att den skulle nå förbi Mars bana om den låg där solen är. Betelgeuse i Orion är en röd superjätte.",
                    "Trots den låga yttemperaturen, omkring 3 500 K, är stjärnan enormt ljusstark tack vare sin yta. Höljet är tunnare än luften på jorden, och jättelika konvektionsceller bubblar genom det. Stjärnan förlorar en solmassa på några tiotusen år.",
                    3600, L * 1.8, 0.07 * tms);
            if (hole)
                Add(StageKind.WolfRayet, "Wolf–Rayet-stjärna", "Helium och kol fuserar; vätet är borta",
                    "Vindarna har blåst bort hela vätehöljet, och den nakna, heta kärnan syns. Den blåser ut massa i vindar med flera tusen km/s.",
                    "Vinden är så tät att den själv lyser, så spektrumet har breda emissionslinjer i stället för absorptionslinjer. Ytan visar först kväve och sedan kol från fusionen i kärnan. Wolf–Rayet-stjärnor slutar som supernovor av typ Ib eller Ic, och de kraftigaste kan ge gammablixtar.",
                    45000, L * 0.8, 0.04 * tms);
            // A short nudge from wherever the previous stage ended: 5 % hotter and 10 % brighter,
            // over 2e4/M years.
            Add(StageKind.FinalBurning, "Sista brännfaserna", "Kol → neon → syre → kisel → järn, i skal som en lök",
                "När heliumet är slut brinner kol, sedan neon, syre och kisel – varje steg snabbare än det förra. Kolet räcker några hundra år, kislet bara ungefär ett dygn. Till sist har stjärnan en kärna av järn.",
                "Järn är slutstationen: dess atomkärna är den mest bundna, så fusion av järn kostar energi i stället för att ge. Nästan all energi försvinner som neutriner, som flyr rakt ut, så bränslet måste brännas allt snabbare. Utifrån syns nästan ingen förändring.",
                T * 1.05, L * 1.1, 2e4 / m);
            // Jump to the explosion's peak. The stage lasts one year and is OffDiagram, so
            // Estimate never matches it.
            T = 20000; L = 1e9;
            Add(StageKind.Supernova, "Supernova", hole ? "Järnkärnan kollapsar till ett svart hål" : "Järnkärnan kollapsar till en neutronstjärna",
                "När järnkärnan når omkring 1,4 solmassor kollapsar den på mindre än en sekund. De yttre lagren studsar mot den nybildade kärnan och slungas ut med tiotusentals km/s. Under några veckor lyser stjärnan starkare än en hel galax."
                + (hole ? " Är stjärnan tung nog kan den också falla ihop direkt, utan synlig explosion." : ""),
                "Kollapsen frigör omkring 10⁴⁶ joule, nästan allt som neutriner – 1987 fångades ett tjugotal av dem från SN 1987A i detektorer på jorden. I explosionen bildas grundämnen tyngre än järn, och radioaktivt nickel som sönderfaller till järn får resterna att lysa i månader.",
                6000, 5e7, 1, null, true);
            if (hole)
            {
                // Remnant mass is a third of the birth mass: 30 solar masses give 10, which
                // {mbh:0} prints as "10".
                double mbh = m / 3;
                // Both ends are zero, so Lerp goes linear and PointAt gives (0, 0); RadiusAt
                // returns the fixed radius instead of deriving one.
                T = 0; L = 0;
                Add(StageKind.BlackHole, "Svart hål", "En singularitet bakom händelsehorisonten",
                    $"Kärnan var för tung för att ens neutronerna skulle kunna bära den, och den föll ihop till ett svart hål på omkring {mbh:0} solmassor. Inget – inte ens ljus – kommer ut innanför händelsehorisonten.",
                    "Händelsehorisontens radie är Schwarzschildradien, r = 2GM/c², ungefär 3 km per solmassa. Gas från en följeslagare kan bilda en het skiva runt hålet som lyser i röntgen – så har de flesta svarta hål av stjärnmassa hittats. Sedan 2015 hörs de också i gravitationsvågor när två svarta hål smälter samman.",
                    0, 0, 1e10, 2.953 * mbh / 696340, true);
            }
            else
            {
                // The neutron star cools from 1e6 K to 1e5 K at constant NeutronStarRadius, with
                // luminosity from Lr at both ends.
                T = 1e6; L = Lr(NeutronStarRadius, T);
                Add(StageKind.NeutronStar, "Neutronstjärna", "Neutroner, tätare än en atomkärna",
                    "Kvar är en kula av neutroner, bara omkring 20 km i diameter men tyngre än solen. Den snurrar många varv per sekund och sänder ut strålar av radiovågor – sveper de förbi jorden ser vi en pulsar.",
                    "I kollapsen pressades elektronerna in i protonerna och blev neutroner. Nu håller neutronernas degenerationstryck emot gravitationen. En tesked väger omkring en miljard ton. Rotationen blev snabb av samma skäl som en konståkare snurrar fortare när hon drar in armarna.",
                    1e5, Lr(NeutronStarRadius, 1e5), 1e10, NeutronStarRadius, true);
            }
        }

        // Ages are cumulative: the cloud starts at 0, and each later stage starts at the sum of
        // the Years before it.
        double age = 0;
        foreach (var s in list) { s.StartAge = age; age += s.Years; }
        return list;
    }

    /// <summary>Nollålders huvudserie: T ≈ T☉·M^0,35 (under 1 M☉) eller M^0,55, L = 0,75·M³·⁵.</summary>
    private static (double T, double L) MainSequence(double m)
        => (StarPhysics.SunTemperature * Math.Pow(m, m < 1 ? 0.35 : 0.55), 0.75 * Math.Pow(m, 3.5));

    public static string Years(double years) => Journey.Years(years);

    /// <summary>
    /// Mass 1 gives 1e10 years and mass 10 about 3.2e7; mass 0 gives positive infinity.
    /// </summary>
    public static double MainSequenceYears(double massSolar) => 1e10 * Math.Pow(massSolar, -2.5);

    /// <summary>
    /// Uses the same thresholds as Track, so the text agrees with the stages Track builds. Exactly
    /// 0.5 falls on the white-dwarf side, and exactly 25 on the neutron-star side.
    /// </summary>
    public static string Fate(double massSolar) => massSolar < 0.5 ? "en blå dvärg och till sist en vit dvärg av helium"
        : massSolar <= 8 ? "en vit dvärg, efter att ha blåst bort en planetarisk nebulosa"
        : massSolar <= 25 ? "en neutronstjärna efter en supernova"
        : "ett svart hål efter en supernova";

    /// <summary>
    /// Läget längs skedets kurva. Log T och log L interpoleras; protostjärnan och jätten efter
    /// heliumflashen går först nedåt och sedan åt vänster, och kärnan i den planetariska
    /// nebulosan åt vänster innan den slocknar.
    /// </summary>
    public static (double T, double L) PointAt(Stage stage, double frac)
    {
        // Fractions outside 0–1 clamp to the stage's ends.
        double f = Math.Clamp(frac, 0, 1);
        // Easing per axis: for Protostar and HeliumFlash at f = 0.25, temperature has moved 6 % of
        // the way and luminosity 50 %, which gives the drop-then-left path. PlanetaryNebula
        // reverses this, with temperature moving first and luminosity falling last.
        var (ft, fl) = stage.Kind switch
        {
            StageKind.Protostar or StageKind.HeliumFlash => (f * f, Math.Sqrt(f)),
            StageKind.PlanetaryNebula => (Math.Sqrt(f), f * f * f),
            _ => (f, f)
        };
        return (Lerp(stage.T0, stage.T1, ft), Lerp(stage.L0, stage.L1, fl));
    }

    // Geometric where both ends are positive, so the curve is straight in the log-log diagram.
    private static double Lerp(double a, double b, double f) => a > 0 && b > 0 ? a * Math.Pow(b / a, f) : a + (b - a) * f;

    public static double RadiusAt(Stage stage, double frac)
    {
        // A fixed radius takes precedence; otherwise the radius follows from the interpolated
        // temperature and luminosity.
        if (stage.FixedRadius is double r) return r;
        var (T, L) = PointAt(stage, frac);
        return StarPhysics.RadiusSolar(L, T);
    }

    /// <summary>
    /// Massa och skede för en katalogstjärna: den modellbana (massa 0,1–50 M☉) som går närmast
    /// stjärnans läge i diagrammet, med log T vägd fem gånger så tungt som log L. Långa skeden
    /// föredras lite, eftersom en stjärna oftare befinner sig i dem.
    /// </summary>
    public static (double mass, StageKind kind, string note) Estimate(Star s)
    {
        // Temperature comes from the B−V colour, and the matching runs in log10 of both
        // temperature and luminosity.
        double T = StarPhysics.TemperatureFromBV(s.BV);
        double lt = Math.Log10(T), ll = Math.Log10(StarPhysics.BolometricLuminosity(s, T));
        // Mass 1 and MainSequence stand only if no sample ever compares lower than MaxValue.
        double best = double.MaxValue, mass = 1;
        var kind = StageKind.MainSequence;
        string name = "";
        // Masses step geometrically by 5 % from 0.1, about 128 tracks, each built anew by Track.
        for (double m = 0.1; m <= 50; m *= 1.05)
            foreach (var st in Track(m))
            {
                // The cloud, supernova, neutron star and black hole are OffDiagram; the protostar
                // is skipped by kind.
                if (st.OffDiagram || st.Kind == StageKind.Protostar) continue;
                // Eleven samples per stage, at fractions 0, 0.1, …, 1.
                for (int i = 0; i <= 10; i++)
                {
                    var (t, l) = PointAt(st, i / 10.0);
                    // The temperature error is scaled by 5 before squaring, so it weighs 25 times
                    // as much in d. The bonus −0.005·log10(Years) favours long stages: a 1e10-year
                    // stage gains 0.05, and a 1e4-year one 0.02.
                    double d = Math.Pow(5 * (Math.Log10(t) - lt), 2) + Math.Pow(Math.Log10(l) - ll, 2) - 0.005 * Math.Log10(st.Years);
                    // The strict comparison keeps the first sample on a tie, that is, the lower
                    // mass and the earlier stage.
                    if (d < best) { best = d; mass = m; kind = st.Kind; name = st.Name; }
                }
            }
        // White dwarfs report mass 1, whichever track matched.
        if (kind == StageKind.WhiteDwarf) mass = 1;
        // Of Track's on-diagram stages, only BlueDwarf and PlanetaryNebula reach the fallback,
        // which names the matched stage.
        string note = kind switch
        {
            StageKind.MainSequence => "Den ligger på huvudserien och fuserar väte i kärnan.",
            StageKind.Subgiant => "Den har just lämnat huvudserien – vätet i kärnan är slut.",
            StageKind.RedGiant or StageKind.HeliumFlash or StageKind.Agb => "Den ligger ovanför huvudserien: en jätte som har gjort slut på vätet i kärnan. Jättars massa är svår att läsa ut ur diagrammet.",
            StageKind.WhiteDwarf => "Den ligger långt under huvudserien: en vit dvärg, resten av en stjärna ungefär som solen.",
            StageKind.BlueSupergiant or StageKind.RedSupergiant or StageKind.WolfRayet or StageKind.FinalBurning => "En superjätte – den slutar som supernova.",
            _ => $"Den ligger närmast skedet {name.ToLowerInvariant()} i modellen."
        };
        return (mass, kind, note);
    }
}
