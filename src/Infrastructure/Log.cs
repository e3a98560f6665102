using System.IO;
using System.Text;

namespace Astronomy.Infrastructure;

/// <summary>Skriver in vad som händer och vad som inte händer i loggen i dataMappen.</summary>
public static class Log
{
    private const long MaxBytes = 512 * 1024;   // Loggen klipps när den blir för stor.
    private static readonly object Gate = new();

    /// <summary>Var loggen ligger.</summary>
    public static string FilePath => Path.Combine(AppInfo.DataFolder, "logg.txt");

    public static void Info(string message) => Write("INFO", message, null);

    /// <summary>Skriver ett fel i loggen, med undantaget om det finns.</summary>
    public static void Error(string message, Exception? ex = null) => Write("FEL ", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Append("  ").Append(level).Append("  ").Append(AppInfo.DisplayVersion)
                .Append("  ").AppendLine(message);
            if (ex is not null)
                line.AppendLine(ex.ToString()).AppendLine();

            // The size check, rotation and append share one lock so threads in this process cannot
            // rotate twice or interleave lines.
            lock (Gate)
            {
                string path = FilePath;

                var info = new FileInfo(path);
                // Past 512 KiB the log is copied over logg-gammal.txt and then deleted, so at most
                // one older file survives and the append below starts a fresh log.
                if (info.Exists && info.Length > MaxBytes)
                {
                    string old = Path.Combine(AppInfo.DataFolder, "logg-gammal.txt");
                    File.Copy(path, old, overwrite: true);
                    File.Delete(path);
                }

                File.AppendAllText(path, line.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Loggningen kan inte själv ge ett fel som syns någonstans.
        }
    }
}
