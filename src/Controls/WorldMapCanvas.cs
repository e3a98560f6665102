/*
 * Draws a world map as a custom WPF element, entirely in OnRender. Each render first fits a 2:1
 * rectangle into the control and stores it in _map, which P then uses to turn longitude and
 * latitude into pixels, so P is only meaningful after that step. Layers go back to front: ocean,
 * cached land polygons, grid, night shade, subsolar glow, the chosen city, then each station's
 * dashed track and visibility ring, all clipped to the map; the border and legend come after the
 * clip is popped.
 */
using System; using System.IO; using System.Threading; using System.Linq; using System.Runtime.InteropServices; using System.Globalization;
using System.Collections.Generic;using System.Windows;using System.Windows.Media;using Astronomy.Astro;using Astronomy.Infrastructure;using Astronomy.Services;
namespace Astronomy.Controls;
/// <summary>
/// Världskarta i ekvirektangulär projektion med dag/natt, solpunkt, vald ort samt rymdstationernas
/// markspår och siktcirkel.
/// </summary>
public sealed class WorldMapCanvas : FrameworkElement
{
   /// <summary>
   /// City, Utc and Stations are plain properties, so changing them does not by itself redraw the
   /// element.
   /// </summary>
   public City? City { get; set; }
   public DateTime Utc { get; set; } = DateTime.UtcNow;
   public IReadOnlyList<Sgp4> Stations { get; set; } = [];
   public WorldMapCanvas() => ClipToBounds = true;
   // ── Förenklade landpolygoner ur inbäddad resurs ──
   static List<Point[]>? _land;
   /// <summary>
   /// Loaded once on first use; a missing resource or failed parse still caches whatever list came
   /// back, so loading is not retried.
   /// </summary>
   static List<Point[]> Land => _land ??= LoadLand();
   static List<Point[]> LoadLand()
   {
      List<Point[]> all = [];
      try
      {
         using Stream? s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Astronomy.Data.land.txt");
         if (s is null) return all;
         using StreamReader r = new(s); string? line;
         // Each non-empty line not starting with '#' is one polygon of space-separated "x,y" pairs
         // in invariant culture, later read as longitude,latitude.
         while ((line = r.ReadLine()) is not null)
            if (line.Length > 0 && line[0] != '#')
               all.Add(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(static p =>
                  {
                     string[] xy = p.Split(',');
                     double x = double.Parse(xy[0], CultureInfo.InvariantCulture),
                        y = double.Parse(xy[1], CultureInfo.InvariantCulture); return new Point(x, y);
                  }).ToArray());
      }
      catch (Exception ex) { Log.Error("Världskartan kunde inte läsas", ex); }
      return all;
   }

   Rect _map;

   /// <summary>
   /// Linear mapping: longitude -180..180 runs left to right and latitude 90..-90 top to bottom, so
   /// (0,0) lands at the centre of _map.
   /// </summary>
   Point P(double lon, double lat)
       => new(_map.Left + (lon + 180) / 360 * _map.Width, _map.Top + (90 - lat) / 180 * _map.Height);

   static Color A(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

   static SolidColorBrush S(Color c) { SolidColorBrush b = new(c); b.Freeze(); return b; }

   static Pen Pn(Color c, double w, bool dash = false)
   {
      Pen p = new(S(c), w);
      if (dash) p.DashStyle = new DashStyle([4, 3], 0);
      p.Freeze(); return p;
   }

   FormattedText T(string s, double size, Color c, bool bold = false)
       => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
           new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal,
               bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
           size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

   protected override void OnRender(DrawingContext dc)
   {
      Rect full = new(0, 0, ActualWidth, ActualHeight);
      dc.DrawRectangle(S(Color.FromRgb(4, 6, 14)), null, full);
      // Below 100 px wide or 20 px tall only the background is drawn and _map keeps its last value.
      if (full.Width < 100 || full.Height < 20) return;
      // ekvirektangulär projektion
      double size = Math.Min(full.Width - 20, (full.Height - 20) * 2);
      _map = new Rect((full.Width - size) / 2, (full.Height - size / 2) / 2, size, size / 2);
      dc.DrawRectangle(S(Color.FromRgb(12, 28, 52)), null, _map);
      // Popped near the end, so everything drawn until then stays inside the map.
      dc.PushClip(new RectangleGeometry(_map));

      SolidColorBrush land = S(Color.FromRgb(38, 70, 60));
      Pen coast = Pn(Color.FromRgb(70, 110, 95), 0.6);
      foreach (Point[] poly in Land)
      {
         StreamGeometry g = new();
         using (StreamGeometryContext x = g.Open())
         {
            x.BeginFigure(P(poly[0].X, poly[0].Y), true, true);
            for (int i = 1; i < poly.Length; i++) x.LineTo(P(poly[i].X, poly[i].Y), true, false);
         }
         g.Freeze();
         dc.DrawGeometry(land, coast, g);
      }
      // latitud-/longitudlinjer
      Pen grat = Pn(A(Color.FromRgb(120, 150, 200), 0.18), 1);
      for (int lon = -150; lon <= 150; lon += 30) dc.DrawLine(grat, P(lon, 90), P(lon, -90));
      for (int lat = -60; lat <= 60; lat += 30) dc.DrawLine(grat, P(-180, lat), P(180, lat));
      // dag-/nattzonen
      SkyFrame f0 = new(Utc, 0, 0);
      Vec3 sun = SatelliteService.SunDir(f0);
      (double sunRa, double sunDec) = sun.ToSpherical();
      // Subsolar longitude is the Sun's right ascension minus Greenwich sidereal time; the
      // latitude used for the terminator is kept away from zero so its tangent below is never
      // zero, while the glow uses the raw declination.
      double sunLon = AstroMath.Norm180(sunRa - f0.GmstDeg), sunLat = Math.Abs(sunDec) < 0.05 ? 0.05 : sunDec;
      StreamGeometry night = new();
      using (StreamGeometryContext x = night.Open())
      {
         // Night is closed toward the pole turned away from the Sun: with the Sun north of the
         // equator the shape runs from the curve down to the bottom edge.
         double pole = sunLat > 0 ? -90 : 90;
         x.BeginFigure(P(-180, pole), true, true);
         for (int lon = -180; lon <= 180; lon += 2)
         {
            // Terminator latitude per longitude; with sunLat 23.44° the curve reaches about -66.6°
            // under the Sun and +66.6° opposite it.
            double lat = Math.Atan(-Math.Cos((lon - sunLon) * Math.PI / 180) / Math.Tan(sunLat * Math.PI / 180)) * 180 / Math.PI;
            x.LineTo(P(lon, lat), false, false);
         }
         x.LineTo(P(180, pole), false, false);
      }
      night.Freeze();
      dc.DrawGeometry(S(A(Color.FromRgb(0, 0, 8), 0.5)), null, night);
      // solpunkten
      Point sp = P(sunLon, sunDec);
      RadialGradientBrush sg = new(A(Color.FromRgb(255, 225, 120), 0.9), A(Color.FromRgb(255, 200, 80), 0));
      sg.Freeze();
      dc.DrawEllipse(sg, null, sp, 12, 12);

      // ort
      if (City is { } c)
      {
         Point p = P(c.Lon, c.Lat);
         dc.DrawEllipse(S(Color.FromRgb(250, 204, 21)), Pn(Colors.Black, 1), p, 4, 4);
         dc.DrawText(T(c.Name, 11.5, Color.FromRgb(250, 230, 150), true), new Point(p.X + 6, p.Y - 8));
      }

      // satelliter: markspår bakåt/framåt + siktcirkel
      foreach (Sgp4 s in Stations)
      {
         // Catalog number 25544 gets cyan and the label ISS; every other station is drawn red and
         // labelled Tiangong.
         bool iss = s.Tle.Norad == 25544;
         Color col = iss ? Color.FromRgb(34, 211, 238) : Color.FromRgb(248, 113, 113);
         StreamGeometry track = new();
         using (StreamGeometryContext x = track.Open())
         {
            Point? prev = null;
            // Samples every half minute from half a period back to one and a half forward; a
            // 92-minute period gives 369 points, and a failed lookup breaks the line.
            for (double t = -s.Tle.PeriodMinutes * 0.5; t <= s.Tle.PeriodMinutes * 1.5; t += 0.5)
            {
               SatLook? l = SatelliteService.Look(s, Utc.AddMinutes(t), 0, 0);
               if (l is null) { prev = null; continue; }
               Point pt = P(l.SubLonDeg, l.SubLatDeg);
               // hoppa över antimeridiansläppet i projektionen
               if (prev is not { } q || Math.Abs(pt.X - q.X) > _map.Width / 2) x.BeginFigure(pt, false, false);
               else x.LineTo(pt, true, false);
               prev = pt;
            }
         }
         track.Freeze();
         dc.DrawGeometry(null, Pn(A(col, 0.6), 1.3, true), track);
         // siktcirkel runt nuvarande position
         SatLook? cur = SatelliteService.Look(s, Utc, 0, 0);
         if (cur is not null)
         {
            // Ground angle from the subpoint to where the station sits on the horizon; a height of
            // 0.066 radii gives acos(1/1.066) ≈ 20.3°.
            double rangeDeg = Math.Acos(Sgp4.EarthRadiusKm / (Sgp4.EarthRadiusKm + cur.HeightKm)) * 180 / Math.PI;
            StreamGeometry cone = new();
            using (StreamGeometryContext x = cone.Open())
            {
               bool first = true; Point? qq = null;
               // 73 steps of 5° from 0° to 360° so the ring ends where it began, each point found
               // with the spherical destination formula and split at ±180° like the track.
               for (int b = 0; b <= 72; b++)
               {
                  double bearing = b * 5 * Math.PI / 180, la = cur.SubLatDeg * Math.PI / 180, d = rangeDeg * Math.PI / 180;
                  double lat2 = Math.Asin(Math.Sin(la) * Math.Cos(d) + Math.Cos(la) * Math.Sin(d) * Math.Cos(bearing));
                  double lon2 = cur.SubLonDeg + Math.Atan2(Math.Sin(bearing) * Math.Sin(d) * Math.Cos(la), Math.Cos(d) - Math.Sin(la) * Math.Sin(lat2)) * 180 / Math.PI;
                  Point k = P(AstroMath.Norm180(lon2), lat2 * 180 / Math.PI);
                  if (first || qq is { } pq && Math.Abs(k.X - pq.X) > _map.Width / 2) x.BeginFigure(k, false, false);
                  else x.LineTo(k, true, false);
                  first = false; qq = k;
               }
            }
            cone.Freeze();
            dc.DrawGeometry(null, Pn(A(col, 0.5), 1), cone);
            Point sp2 = P(cur.SubLonDeg, cur.SubLatDeg);
            RadialGradientBrush g = new(A(col, 0.7), A(col, 0));
            g.Freeze(); dc.DrawEllipse(g, null, sp2, 14, 14);
            dc.DrawEllipse(S(Colors.White), Pn(col, 2), sp2, 5, 5);
            dc.DrawText(T(iss ? "ISS" : "Tiangong", 13, Colors.White, true), new Point(sp2.X + 9, sp2.Y - 9));
         }
      }
      dc.Pop();
      dc.DrawRectangle(null, Pn(Color.FromRgb(38, 48, 79), 1), _map);
      FormattedText legend = T("Streckad linje: markspår (ett halvt varv bakåt, ett och ett halvt framåt) · ring: där stationen syns över horisonten · mörkt: natt",
          11, A(Color.FromRgb(200, 210, 235), 0.7));
      // The legend sits 4 px under the map but is pulled up so it never runs past the control's
      // bottom edge.
      dc.DrawText(legend, new Point(_map.Left, Math.Min(full.Height - legend.Height - 2, _map.Bottom + 4)));
   }
}
