/*
 * Talks to the update server. CheckAsync fetches and parses the release manifest and turns a
 * missing file, an error status or a null result into exceptions with user-readable messages.
 * DownloadAndInstallAsync downloads the package into a per-version work directory and installs it.
 * GetInstalledState reports what is installed, and IsNewerVersion decides whether an offered
 * version beats it. One HttpClient serves every request for the life of the service.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using Zalvovik.Release.Core;
using Zalvovik.Release.Core.Models;
using Zalvovik.Release.Core.Updater;
using System.Text.Json;

namespace Zalvovik.Updater.App;

public sealed class UpdaterService
{
    private const string ManifestUrl = "http://updates.example/nv/release-manifest.json";
    private readonly ReleasePaths _paths = new();
    private readonly HttpClient _httpClient = new();

    public bool SelfUpdateStarted { get; private set; }

    public InstallState GetInstalledState() => InstallStateDetector.LoadOrDetect(_paths);

    public async Task<ReleaseManifest> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ManifestUrl, cancellationToken);

        // A 404 gets its own message because the server answered but has no published manifest.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                "На сервере обновлений пока нет release-manifest.json.\n\n" +
                "Проверьте, что в папку /nv опубликован релиз через публикатор.\n\n" +
                $"Проверяемый адрес:\n{ManifestUrl}");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                "Сервер обновлений вернул ошибку " +
                $"{(int)response.StatusCode} {response.ReasonPhrase}.\n\n" +
                $"Проверяемый адрес:\n{ManifestUrl}");
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(
            json,
            ManifestJson.Options);

        // JSON that deserializes to null, such as the literal null, is rejected here; malformed
        // JSON throws from the serializer instead.
        return manifest ?? throw new InvalidDataException("Сервер вернул пустой или некорректный release-manifest.json.");
    }

    public async Task<InstallState> DownloadAndInstallAsync(
        ReleaseManifest manifest,
        CancellationToken cancellationToken = default)
    {
        var updateDirectory = _paths.GetUpdateWorkDirectory(manifest.Version);
        var downloader = new UpdateDownloader(_httpClient);
        var downloaded = await downloader.DownloadAsync(new UpdateDownloadOptions
        {
            ManifestUrl = ManifestUrl,
            DownloadDirectory = updateDirectory
        }, cancellationToken);

        var installer = new PackageInstaller();
        var state = installer.Install(new UpdateInstallOptions
        {
            ManifestPath = downloaded.ManifestPath,
            PackagePath = downloaded.PackagePath
        });
        // The view model reads this after installing to decide whether the process must exit.
        SelfUpdateStarted = installer.SelfUpdateStarted;
        return state;
    }

    public static bool IsNewerVersion(string installedVersion, string availableVersion)
    {
        if (!Version.TryParse(installedVersion, out var installed))
        {
            installed = new Version(0, 0, 0, 0);
        }

        if (!Version.TryParse(availableVersion, out var available))
        {
            return false;
        }

        return available > installed;
    }
}
