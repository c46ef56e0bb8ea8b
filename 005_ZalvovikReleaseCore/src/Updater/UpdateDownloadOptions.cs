/*
 * Options for UpdateDownloader.
 */
namespace Zalvovik.Release.Core.Updater;

public sealed class UpdateDownloadOptions
{
    public string ManifestUrl { get; set; } =
        "http://fensator.example/nv/release-manifest.json";

    /// <summary>
    /// Empty or whitespace means UpdaterRoot\Data\download under the default AppData root.
    /// </summary>
    public string DownloadDirectory { get; set; } = string.Empty;
}
