/// <summary>
/// Параметры внешнего runner'а.
/// </summary>
internal sealed class RunnerOptions
{
    /// <summary>
    /// Папка с новыми файлами updater'а.
    /// </summary>
    public string SourceDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Папка, где располагается текущий updater.
    /// </summary>
    public string TargetDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Процесс, завершения которого нужно дождаться перед копированием.
    /// </summary>
    public int? WaitProcessId { get; init; }

    /// <summary>
    /// Файл журнала runner'а.
    /// </summary>
    public string? LogPath { get; init; }

    /// <summary>
    /// Разбирает аргументы командной строки runner ещё до копирования файлов.
    /// </summary>
    public static RunnerOptions Parse(string[] args)
    {
        RunnerOptionsBuilder runnerOptionsBuilder = new RunnerOptionsBuilder();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Все параметры runner'а обязательны в виде пары "--имя значение".
            string NextValue()
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("Для параметра " + arg + " не указано значение.");
                }
                string[] array = args;
                int num = i + 1;
                i = num;
                return array[num];
            }
            // Parameter names are case-insensitive. A repeated parameter overwrites the earlier
            // value, so the last one wins.
            switch (arg.ToLowerInvariant())
            {
                case "--source":
                    runnerOptionsBuilder.SourceDirectory = NextValue();
                    break;
                case "--target":
                    runnerOptionsBuilder.TargetDirectory = NextValue();
                    break;
                case "--wait-process":
                    // Non-numeric input makes int.Parse throw, which fails the whole run before
                    // any file is touched.
                    runnerOptionsBuilder.WaitProcessId = int.Parse(NextValue());
                    break;
                case "--log":
                    runnerOptionsBuilder.LogPath = NextValue();
                    break;
                default:
                    throw new ArgumentException("Неизвестный параметр runner: " + arg);
            }
        }
        // Only --source and --target are required. Leaving out --wait-process skips waiting, and
        // leaving out --log disables logging.
        if (string.IsNullOrWhiteSpace(runnerOptionsBuilder.SourceDirectory))
        {
            throw new ArgumentException("Не указана папка --source.");
        }
        if (string.IsNullOrWhiteSpace(runnerOptionsBuilder.TargetDirectory))
        {
            throw new ArgumentException("Не указана папка --target.");
        }
        return new RunnerOptions
        {
            SourceDirectory = runnerOptionsBuilder.SourceDirectory,
            TargetDirectory = runnerOptionsBuilder.TargetDirectory,
            WaitProcessId = runnerOptionsBuilder.WaitProcessId,
            LogPath = runnerOptionsBuilder.LogPath
        };
    }

    /// <summary>
    /// Ищет путь к журналу runner'а без полного разбора всех аргументов.
    /// </summary>
    public static string? TryGetLogPath(string[] args)
    {
        // The loop stops one short of the end, so a trailing "--log" with no value yields null.
        // The first match wins here, unlike Parse. For "--log a --log b", this returns "a" while
        // Parse keeps "b".
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--log", StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Изменяемый набор параметров, собираемый при разборе аргументов.
    /// </summary>
    private sealed class RunnerOptionsBuilder
    {
        /// <summary>
        /// Процесс, завершения которого нужно дождаться.
        /// </summary>
        public int? WaitProcessId { get; set; }

        /// <summary>
        /// Файл журнала runner'а.
        /// </summary>
        public string? LogPath { get; set; }

        /// <summary>
        /// Папка с новыми файлами updater'а.
        /// </summary>
        public string SourceDirectory { get; set; } = string.Empty;

        /// <summary>
        /// Папка текущего updater'а.
        /// </summary>
        public string TargetDirectory { get; set; } = string.Empty;
    }
}
