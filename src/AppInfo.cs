using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace Astronomy;

/// <summary>
/// Uppgifter om programmet – namn, version, datum för senaste bygget, datamapp och webbadresser.
/// Versionen och övriga beskrivningar hämtas från montagets attribut.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Read once and shared by all attribute lookups.
    /// </summary>
    private static readonly Assembly Asm = typeof(AppInfo).Assembly;

    /// <summary>Programmets namn.</summary>
    public static string Name => "Astronomy";

    /// <summary>Programmets versionsnummer, till exempel "1.2.0".</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>Programmets versionsnummer med ett "v" framför, som visas för användaren – till exempel "v1.2.0".</summary>
    public static string DisplayVersion => "v" + Version;

    /// <summary>Upphovsrättsraden från montaget, eller en tom sträng.</summary>
    public static string Copyright => Asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>Beskrivningen från montaget, eller en tom sträng.</summary>
    public static string Description => Asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

    /// <summary>Den .NET-miljö som programmet körs i.</summary>
    public static string Runtime => RuntimeInformation.FrameworkDescription;

    /// <summary>Mappen för programmets data under användarens lokala programdata. Skapas om den saknas.</summary>
    public static string DataFolder
    {
        get
        {
            // Built and created on every read. Creation errors are ignored, so the returned folder
            // may not exist.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Astronomy");
            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
            }
            return path;
        }
    }

    private static string ReadVersion()
    {
        // Versionsnumret tas från den informativa versionen utan det som följer efter "+".
        // Saknas den används versionen i montaget.
        var informational = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            // For example "1.2.0+build5" gives "1.2.0".
            return plus < 0 ? informational : informational[..plus];
        }
        var v = Asm.GetName().Version;
        return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
    }

    /// <summary>Datum och tid för senaste bygget – tiden då programfilen senast ändrades.</summary>
    public static DateTime BuildDate { get; } = ReadBuildDate();

    private static DateTime ReadBuildDate()
    {
        try
        {
            var path = Environment.ProcessPath;
            // Without a known program file, the time of the call is used instead.
            if (string.IsNullOrEmpty(path)) return DateTime.Now;
            // Local time, not UTC.
            return File.GetLastWriteTime(path);
        }
        catch
        {
            return DateTime.Now;
        }
    }

    /// <summary>Adressen till programmets källkod.</summary>
    public const string Repository = "https://code.example/stjarnor/Astronomy";

    /// <summary>Adressen till webbplatsen med programmet.</summary>
    public const string DownloadPage = "https://program.example/astronomy/";
}
