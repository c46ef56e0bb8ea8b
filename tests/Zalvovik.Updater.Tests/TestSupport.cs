/*
 * Shared helpers for the updater tests: they locate the repository and its build output, run built
 * programs as child processes, build release folders, and serve those folders over loopback HTTP.
 * Repo finds the root once and derives every build path from it. ReleaseFolder writes a zip plus a
 * release-manifest.json whose hashes match what was zipped. LoopbackServer serves that folder by
 * URL path, including the absolute-form requests a proxied client sends.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Zalvovik.Release.Core;
using Zalvovik.Release.Core.Models;

// Tests that change the process environment (http_proxy, XDG_CONFIG_HOME) must not overlap others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvovik.Updater.Tests;

internal static class Repo
{
    public static readonly string Root = FindRoot();

    /// <summary>
    /// Read from an AssemblyMetadata attribute on the test assembly; First throws when no entry
    /// keyed Configuration is present.
    /// </summary>
    private static string Configuration => typeof(Repo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "Configuration").Value!;

    /// <summary>
    /// Example: Output("004_part") in a Debug build gives Root/004_part/bin/Debug/net10.0.
    /// </summary>
    public static string Output(string project, string framework = "net10.0") => Path.Combine(Root, project, "bin", Configuration, framework);

    public static string TempDir()
    {
        // A fresh GUID folder per call keeps tests from seeing each other's files; nothing here
        // deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "zalvovik-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Starts a built program the way its user does (dotnet &lt;program&gt;.dll …).</summary>
    public static (int Code, string Out, string Err) Run(string project, string program, string[] args, string? workingDirectory = null)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.WorkingDirectory = workingDirectory ?? "";
        startInfo.ArgumentList.Add(Path.Combine(Output(project), program + ".dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        // Keeps a proxy set by a test from reaching the child process.
        startInfo.Environment.Remove("http_proxy");
        using var process = Process.Start(startInfo)!;
        // Stderr is drained asynchronously while stdout is read to the end, so neither pipe can
        // fill up and block the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public static (int Code, string Out, string Err) Cli(params string[] args)
        => Run("006_part", "Zalvovik.Updater.Cli", args);

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up parent directories from the test binaries until the solution file is found.
        while (!File.Exists(Path.Combine(dir, "Zalvovik.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>
/// Makes a release folder shaped like ReleasePackageBuilder's output: ZalvovikAppSource.zip holding
/// plugin/2024/Zalvovik_2024.dll (and what fill adds), and release-manifest.json describing it.
/// </summary>
internal static class ReleaseFolder
{
    public static string Make(string dir, string version, Action<string>? fill = null)
    {
        var stage = Path.Combine(dir, "stage");
        Directory.CreateDirectory(Path.Combine(stage, "plugin", "2024"));
        File.WriteAllText(Path.Combine(stage, "plugin", "2024", "Zalvovik_2024.dll"), "add-in " + version);
        // fill runs before zipping, so anything it adds is packed into the zip and listed in the
        // manifest.
        fill?.Invoke(stage);

        var zip = Path.Combine(dir, "ZalvovikAppSource.zip");
        ZipFile.CreateFromDirectory(stage, zip);
        var manifest = new ReleaseManifest
        {
            Version = version,
            PackageSha256 = HashService.ComputeSha256(zip),
            RevitPackages = [new RevitPackageInfo { RevitVersion = "2024", AssemblyName = "Zalvovik_2024" }],
            Files = Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories)
                .Select(f => new PackageFileEntry
                {
                    RelativePath = Path.GetRelativePath(stage, f).Replace('\\', '/'),
                    Sha256 = HashService.ComputeSha256(f)
                }).ToList()
        };
        ManifestJson.Save(Path.Combine(dir, "release-manifest.json"), manifest);
        Directory.Delete(stage, true);
        return dir;
    }

    /// <summary>The built runner, under the file name SelfUpdateLauncher looks for.</summary>
    public static void AddRunner(string stage)
    {
        var updater = Path.Combine(stage, "updater");
        Directory.CreateDirectory(updater);
        var runner = Repo.Output("004_part");
        // The build output's apphost has no extension, so it is copied under the .exe name, with
        // its dll, runtimeconfig and deps files beside it so it can start.
        File.Copy(Path.Combine(runner, "Zalvovik.Updater.Runner"), Path.Combine(updater, "Zalvovik.Updater.Runner.exe"));
        foreach (var file in new[] { ".dll", ".runtimeconfig.json", ".deps.json" })
            File.Copy(Path.Combine(runner, "Zalvovik.Updater.Runner" + file), Path.Combine(updater, "Zalvovik.Updater.Runner" + file));
        File.WriteAllText(Path.Combine(updater, "Zalvovik.Updater.App.exe"), "new updater");
    }
}

/// <summary>
/// A loopback file server. It answers origin-form requests and the absolute-form requests a client
/// sends to an http_proxy, serving by URL path from its folder; anything missing is 404.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Url reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _root;

    public LoopbackServer(string root)
    {
        _root = root;
        _listener.Start();
        _ = AcceptAsync();
    }

    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            // Takes the request target, the second token of the request line; the header lines are
            // then read and discarded up to the blank line.
            var target = (reader.ReadLine() ?? "").Split(' ')[1];
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            var path = Uri.TryCreate(target, UriKind.Absolute, out var uri) ? uri.AbsolutePath : target;
            var file = Path.Combine(_root, path.TrimStart('/'));
            var body = File.Exists(file) ? File.ReadAllBytes(file) : [];
            var status = File.Exists(file) ? "200 OK" : "404 Not Found";
            // Connection: close with an exact Content-Length lets the client read one response,
            // after which the socket closes.
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head);
            stream.Write(body);
        }
    }

    public void Dispose() => _listener.Stop();
}
