/*
 * Downloads and verifies an update. It fetches the release manifest from a URL and saves its text
 * unchanged. It then fetches the package zip named in the manifest from the same server folder,
 * streaming it to disk, and checks the zip's SHA-256 against the manifest. The returned
 * DownloadedUpdate holds the manifest and both local paths, which fit
 * UpdateInstallOptions.ManifestPath and PackagePath. HTTP failures become exceptions whose
 * messages name the file and the address.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvovik.Release.Core.Models;

namespace Zalvovik.Release.Core.Updater;

public sealed class UpdateDownloader
{
    private readonly HttpClient _httpClient;

    public UpdateDownloader(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        // The User-Agent is added to the client's default headers, including for a client the
        // caller passed in.
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("FensaTorUpdater/1.0");
    }

    public async Task<DownloadedUpdate> DownloadAsync(UpdateDownloadOptions options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
            throw new ArgumentException("Не указан URL manifest.", nameof(options));

        // The default folder ignores any custom AppData root and always uses the current user's
        // ApplicationData.
        var downloadDirectory = string.IsNullOrWhiteSpace(options.DownloadDirectory)
            ? Path.Combine(new ReleasePaths().UpdaterRoot, "Data", "download")
            : options.DownloadDirectory;

        Directory.CreateDirectory(downloadDirectory);

        var manifestUri = new Uri(options.ManifestUrl, UriKind.Absolute);
        var manifestText = await ReadTextAsync(manifestUri, "release-manifest.json", cancellationToken);
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestText, ManifestJson.Options)
            ?? throw new InvalidDataException("Сервер вернул пустой или некорректный release-manifest.json.");

        var manifestPath = Path.Combine(downloadDirectory, "release-manifest.json");
        // The server's text is saved as received, not reserialized, so the installer reads exactly
        // what the server sent.
        File.WriteAllText(manifestPath, manifestText);

        // The file name is resolved relative to the manifest URL. With the manifest at
        // .../nv/release-manifest.json and the file name pkg.zip, the result is .../nv/pkg.zip.
        var packageUri = new Uri(manifestUri, manifest.PackageFileName);
        var packagePath = Path.Combine(downloadDirectory, manifest.PackageFileName);

        // File.Create truncates any earlier download of the same name.
        using (var remoteStream = await OpenReadAsync(packageUri, manifest.PackageFileName, cancellationToken))
        using (var localStream = File.Create(packagePath))
            await remoteStream.CopyToAsync(localStream, cancellationToken);

        // The hash is checked only after the whole file is written. On a mismatch it throws, and
        // the file stays on disk.
        HashService.EnsureSha256(packagePath, manifest.PackageSha256);
        return new DownloadedUpdate(manifest, manifestPath, packagePath);
    }

    private async Task<string> ReadTextAsync(Uri uri, string fileDescription, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        EnsureSuccess(response, uri, fileDescription);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    private async Task<Stream> OpenReadAsync(Uri uri, string fileDescription, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead of
        // buffered in memory.
        var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        try
        {
            EnsureSuccess(response, uri, fileDescription);
            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch
        {
            // On failure the response is disposed here, since no caller receives it.
            response.Dispose();
            throw;
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, Uri uri, string fileDescription)
    {
        // A 404 gets its own message, telling the user to check that the release was fully
        // published.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                $"На сервере обновлений не найден файл {fileDescription}.\n\n" +
                $"Проверьте, что релиз опубликован полностью.\n\nАдрес:\n{uri}");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Сервер обновлений вернул ошибку {(int)response.StatusCode} {response.ReasonPhrase} при загрузке {fileDescription}.\n\n" +
                $"Адрес:\n{uri}");
        }
    }
}

/// <summary>
/// The result of a download: the parsed manifest plus the local manifest and package paths.
/// </summary>
public sealed record DownloadedUpdate(
    ReleaseManifest Manifest,
    string ManifestPath,
    string PackagePath);
