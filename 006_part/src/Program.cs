/*
 * Command-line front end for the updater: Main picks a handler by its first argument (download,
 * install or state), and each handler parses the remaining arguments into an options object,
 * passes it to a library class and prints the outcome. Every error, including an unknown command
 * or flag, surfaces as an exception that Main turns into a message on standard error and exit code
 * 1, while success and help return 0.
 */
using Zalvovik.Release.Core;
using Zalvovik.Release.Core.Updater;

internal static class Program
{
    static int Main(string[] args)
    {
        // Help takes priority over any command: -h or --help anywhere in the arguments, even where
        // a flag value is expected, prints help and exits with 0.
        if (args.Length is 0 || args.Contains("--help") || args.Contains("-h"))
        {
            PrintHelp();
            return 0;
        }

        // Only the command word is lowercased here; the handlers lowercase flag names themselves
        // and keep flag values exactly as typed.
        var command = args[0].ToLowerInvariant();
        var rest = args.Skip(1).ToArray();

        try
        {
            // GetResult blocks until the download finishes and rethrows its exception unwrapped
            // rather than as an AggregateException, so the catch below prints the real message.
            return command switch
            {
                "download" => DownloadAsync(rest).GetAwaiter().GetResult(),
                "install" => Install(rest),
                "state" => PrintState(rest),
                _ => throw new ArgumentException($"Неизвестная команда updater: {command}")
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    internal static async Task<int> DownloadAsync(string[] args)
    {
        var options = new UpdateDownloadOptions();
        // Flags may come in any order, and a repeated flag overwrites the earlier value.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg.ToLowerInvariant())
            {
                case "--url":
                    options.ManifestUrl = RequireValue(args, ref i, arg);
                    break;
                case "--out":
                    options.DownloadDirectory = RequireValue(args, ref i, arg);
                    break;
                default:
                    throw new ArgumentException($"Неизвестный параметр download: {arg}");
            }
        }

        // Options not given on the command line keep whatever defaults UpdateDownloadOptions sets.
        var result = await new UpdateDownloader().DownloadAsync(options);
        Console.WriteLine($"Скачана версия {result.Manifest.Version}.");
        Console.WriteLine($"Manifest: {result.ManifestPath}");
        Console.WriteLine($"Package: {result.PackagePath}");
        return 0;
    }

    internal static int Install(string[] args)
    {
        var options = new UpdateInstallOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg.ToLowerInvariant())
            {
                case "--manifest":
                    options.ManifestPath = RequireValue(args, ref i, arg);
                    break;
                case "--package":
                    options.PackagePath = RequireValue(args, ref i, arg);
                    break;
                case "--appdata":
                    options.AppDataRoot = RequireValue(args, ref i, arg);
                    break;
                case "--allow-running-revit":
                    // Boolean switches take no value, so the index is not advanced past a
                    // following argument.
                    options.AllowWhenRevitIsRunning = true;
                    break;
                case "--no-backup":
                    options.CreateBackup = false;
                    break;
                default:
                    throw new ArgumentException($"Неизвестный параметр install: {arg}");
            }
        }

        var state = new PackageInstaller().Install(options);
        Console.WriteLine($"Установлена версия {state.InstalledVersion}, канал {state.Channel}.");
        Console.WriteLine($"Версий Revit в состоянии: {state.RevitVersions.Count}");
        return 0;
    }

    internal static int PrintState(string[] args)
    {
        string? appDataRoot = null;
        // Unlike the other commands, parsing here is lenient: unknown arguments are skipped, and a
        // trailing --appdata with no value is ignored, which leaves the root null.
        for (var i = 0; i < args.Length; i++)
            if (args[i].Equals("--appdata", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                appDataRoot = args[++i];

        var paths = new ReleasePaths(appDataRoot);
        var state = InstallStateDetector.LoadOrDetect(paths);

        if (state.InstalledVersion == "0.0.0.0")
        {
            Console.WriteLine("Установленное состояние пока не найдено.");
            return 0;
        }

        Console.WriteLine($"Версия: {state.InstalledVersion}");
        Console.WriteLine($"Канал: {state.Channel}");
        // Entries are sorted by key so the listing does not depend on the dictionary's internal
        // order.
        foreach (var revit in state.RevitVersions.OrderBy(x => x.Key))
            Console.WriteLine($"{revit.Key}: {revit.Value.AssemblyPath}");
        return 0;
    }

    /// <summary>
    /// Returns the argument after the flag and, through ref, moves the caller's index onto it so
    /// the loop's own increment skips the value; for [--url, x] at index 0 it returns x and leaves
    /// the index at 1. A flag in last position throws instead.
    /// </summary>
    static string RequireValue(string[] args, ref int index, string arg)
    {
        if (index + 1 >= args.Length)
            throw new ArgumentException($"Для параметра {arg} не указано значение.");
        return args[++index];
    }

    /// <summary>
    /// Shown for no arguments or a help flag; its parameter list describes the install options
    /// only.
    /// </summary>
    static void PrintHelp() =>
        Console.WriteLine("""
        Zalvovik.Updater.Cli

        Команды:
          install --manifest release-manifest.json --package ZalvovikAppSource.zip
              Установить локальный update-пакет в новую структуру `%AppData%\FensaTor\<год>`.

          download --url http://updates.example/nv/release-manifest.json --out update
              Скачать manifest и zip-пакет, проверить SHA256, но не устанавливать.

          state
              Показать локальное install-state.json.

        Параметры install:
          --appdata <path>           Тестовый корень AppData.
          --allow-running-revit      Разрешить установку при запущенном Revit, только для тестов.
          --no-backup                Не создавать backup перед установкой.
        """);
}
