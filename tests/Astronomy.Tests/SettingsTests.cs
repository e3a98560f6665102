/*
 * Round-trips AppSettings through its file by calling the private static Load via reflection. It
 * then overwrites the file with broken JSON and checks that Load falls back to defaults. The
 * settings file, the log file and the changed values in memory are saved first and restored in
 * finally. The DataFolder collection keeps this test apart from ServerTests.
 */
using System.Reflection;
using Astronomy.Infrastructure;
using Astronomy.Services;

namespace Astronomy.Tests;

[Collection("DataFolder")]
public class SettingsTests
{
    /// <summary>
    /// Load is private and static, so reflection calls it to read a fresh instance from disk
    /// instead of the shared Current.
    /// </summary>
    private static AppSettings ReadFromDisk()
        => (AppSettings)typeof(AppSettings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void SettingsSurviveARestartAndABrokenFileGivesDefaults()
    {
        var file = Path.Combine(AppInfo.DataFolder, "settings.json");
        var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        // The log file is saved and restored along with the settings file.
        var log = File.Exists(Log.FilePath) ? File.ReadAllBytes(Log.FilePath) : null;
        var s = AppSettings.Current;
        // hadBest tells a missing "sky" entry apart from a stored 0, so finally can remove the key
        // rather than write a value.
        var (city, fov, hadBest) = (s.City, s.ViewFov, s.QuizBest.TryGetValue("sky", out int best));
        try
        {
            s.City = "Kiruna"; s.ViewFov = 42.5; s.QuizBest["sky"] = 9;
            s.Save();
            var again = ReadFromDisk();
            Assert.Equal("Kiruna", again.City);
            Assert.Equal(42.5, again.ViewFov);
            Assert.Equal(9, again.QuizBest["sky"]);

            File.WriteAllText(file, "{ not json");
            var fresh = ReadFromDisk();
            Assert.Equal("Stockholm", fresh.City);
            Assert.True(fresh.CheckForUpdates);
            Assert.Equal("", fresh.ServerUrl);
        }
        finally
        {
            (s.City, s.ViewFov) = (city, fov);
            if (hadBest) s.QuizBest["sky"] = best; else s.QuizBest.Remove("sky");
            if (before is null) File.Delete(file); else File.WriteAllBytes(file, before);
            if (log is null) File.Delete(Log.FilePath); else File.WriteAllBytes(Log.FilePath, log);
        }
    }
}
