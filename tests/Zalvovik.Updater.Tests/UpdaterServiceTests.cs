/*
 * Tests UpdaterService end to end against a loopback server reached through http_proxy, and checks
 * its version comparison. The first test expects a check to fail while the server has no manifest.
 * It then publishes a release under srv/nv and expects the check, download, install and
 * self-update start to succeed.
 */
using Zalvovik.Updater.App;

namespace Zalvovik.Updater.Tests;

public class UpdaterServiceTests
{
    [Fact]
    public async Task ChecksTheFixedUpdateHost_ThroughHttpProxy_ThenDownloadsAndInstalls()
    {
        var dir = Repo.TempDir();
        using var server = new LoopbackServer(Path.Combine(dir, "srv"));
        var appData = Path.Combine(dir, "config");
        Directory.CreateDirectory(appData);
        // With http_proxy pointing at the loopback server, requests for the update host arrive
        // there in absolute form and are served from srv.
        Environment.SetEnvironmentVariable("http_proxy", server.Url);
        // Moves the config location into the temp folder, where the installed-state and file
        // assertions look.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            var service = new UpdaterService();
            // Nothing is installed yet, so the installed version reads 0.0.0.0.
            Assert.Equal("0.0.0.0", service.GetInstalledState().InstalledVersion);
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CheckAsync());
            Assert.Contains("нет release-manifest.json", missing.Message);

            // HttpClient reads http_proxy once per process, so this is the only test that sends through it.
            ReleaseFolder.Make(Path.Combine(dir, "srv", "nv"), "16.0.0.31", ReleaseFolder.AddRunner);

            var manifest = await service.CheckAsync();
            Assert.Equal("16.0.0.31", manifest.Version);
            Assert.True(UpdaterService.IsNewerVersion("0.0.0.0", manifest.Version));

            var state = await service.DownloadAndInstallAsync(manifest);

            Assert.Equal("16.0.0.31", state.InstalledVersion);
            Assert.Equal("16.0.0.31", service.GetInstalledState().InstalledVersion);
            Assert.True(File.Exists(Path.Combine(appData, "FensaTor", "2024", "Zalvovik_2024.dll")));
            Assert.True(File.Exists(Path.Combine(appData, "ZalvovikUpdater", "Data", "16.0.0.31", "ZalvovikAppSource.zip")));
            // The runner waits for this process to exit; the app shuts down when this is set.
            Assert.True(service.SelfUpdateStarted);
        }
        finally
        {
            Environment.SetEnvironmentVariable("http_proxy", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }

    [Theory]
    [InlineData("16.0.0.30", "16.0.0.31", true)]
    [InlineData("16.0.0.31", "16.0.0.31", false)]
    [InlineData("16.0.0.31", "16.0.0.9", false)]
    [InlineData("unknown", "1.0.0.0", true)]
    [InlineData("16.0.0.30", "not-a-version", false)]
    public void IsNewerVersion_ComparesVersionsNumerically(string installed, string available, bool newer)
        => Assert.Equal(newer, UpdaterService.IsNewerVersion(installed, available));
}
