/*
 * Describes one available update, with its version and download link required and its notes and
 * page link empty by default.
 */
namespace Astronomy.Services;

/// <summary>En tillgänglig uppdatering.</summary>
public sealed class UpdateInfo
{
    public required string Version { get; init; }
    public required string DownloadUrl { get; init; }
    public string Notes { get; init; } = "";
    public string PageUrl { get; init; } = "";
}
