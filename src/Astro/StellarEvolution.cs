namespace Astronomy.Astro;

public static class StellarEvolution
{
    public static List<Stage> Track(double massSolar) => [];
    public static string Years(double years) => Journey.Years(years);
    public static double MainSequenceYears(double massSolar) => 1e10 * Math.Pow(massSolar, -2.5);
    public static string Fate(double massSolar) => "";
    public static (double T, double L) PointAt(Stage stage, double frac) => (stage.T0, stage.L0);
    public static double RadiusAt(Stage stage, double frac) => 1;
    public static (double mass, StageKind kind, string note) Estimate(Star s) => (1, StageKind.MainSequence, "");
}
