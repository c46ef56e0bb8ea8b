/*
 * Gathers the update server's public addresses as strings built on one base URL.
 */
namespace Zalvovik.Release.Core;

public static class UpdateServerEndpoints
{
    public const string PublicBaseUrl = "http://fensator.example/nv";

    public const string ReleaseManifestUrl = PublicBaseUrl + "/release-manifest.json";

    public const string PublishUrl = PublicBaseUrl + "/publish.php";

    public const string ChangelogUrl = PublicBaseUrl + "/log.htm";

    /// <summary>
    /// The file name is appended without any escaping.
    /// </summary>
    public static string GetPackageUrl(string packageFileName)
        => PublicBaseUrl + "/" + packageFileName;
}
