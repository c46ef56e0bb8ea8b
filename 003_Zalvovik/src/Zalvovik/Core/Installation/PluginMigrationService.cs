/*
 * Moves a plugin whose DLLs sit directly in AppData\TechnicArchitect into per-version subfolders
 * and points Revit at them. TryRun checks that the running assembly is in that root and that its
 * name carries a supported version, then backs up the root, copies each version's DLL and shared
 * dependencies into a version folder, rewrites that version's add-in manifest, moves the updater
 * and its autostart entry, and writes install-state.json. Every step appends to one StringBuilder
 * log, which Finish hands on only when migration succeeded or failed, not when it was skipped
 * early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Zalvovik.Core.Installation
{
    /// <summary>
    /// Мигрирует legacy-плагин из старого формата в новую структуру Technic-Architect.
    /// </summary>
    internal sealed class PluginMigrationService
    {
        /// <summary>
        /// Root folder under AppData; BuildAddinXml repeats this name as a literal, so both must
        /// change together.
        /// </summary>
        private const string ProductFolderName = "TechnicArchitect";
        private const string UpdaterFolderName = "ZalvovikUpdater";
        /// <summary>
        /// The updater payload is recognised by this file, and the autostart entry launches it.
        /// </summary>
        private const string UpdaterApplicationFileName = "Zalvovik.Updater.App.exe";
        /// <summary>
        /// Value names under the current user's Run key: the new entry is written under the first,
        /// and the second is removed.
        /// </summary>
        private const string UpdaterRunValueName = "TechnicArchitectUpdater";
        private const string LegacyUpdaterRunValueName = "ZalvovikUpdater";
        /// <summary>
        /// FullClassName and ClientId are written verbatim into every generated add-in manifest.
        /// </summary>
        private const string FullClassName = "Zalvovik.Zalvovik";
        private const string ClientId = "00e4ae46-52e9-4eb4-aa9e-09fc6d58dce8";

        /// <summary>
        /// Drives every per-version step: which folders MigrateVersion creates, which root
        /// subfolders the backup skips, which assembly names are accepted, and the entries of
        /// install-state.json, in this order.
        /// </summary>
        private static readonly string[] SupportedRevitVersions = new[]
        {
            "2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027"
        };

        /// <summary>
        /// Copied from the root into each version folder when present; absent ones are skipped
        /// without a log line.
        /// </summary>
        private static readonly string[] SharedDependencyNames = new[]
        {
            "DocumentFormat.OpenXml.dll",
            "Newtonsoft.Json.dll",
            "ExcelDataReader.dll",
            "ExcelDataReader.DataSet.dll",
            "System.IO.Packaging.dll",
            "System.Resources.Extensions.dll",
            "System.Memory.dll",
            "System.Buffers.dll",
            "System.Numerics.Vectors.dll",
            "System.Runtime.CompilerServices.Unsafe.dll"
        };

        /// <summary>
        /// Deleted from each version folder, including nested folders such as runtimes, after all
        /// copying is done.
        /// </summary>
        private static readonly string[] ForbiddenDependencyNames = new[]
        {
            "System.Management.dll",
            "RevitAPI.dll",
            "RevitAPIUI.dll",
            "AdWindows.dll",
            "UIFramework.dll"
        };

        /// <summary>
        /// Both stay null with the public constructor; null or blank means the real AppData folder
        /// and the executing assembly's location are used.
        /// </summary>
        private readonly string _appDataOverride;
        private readonly string _currentAssemblyPathOverride;

        public PluginMigrationService()
        {
        }

        internal PluginMigrationService(string appDataOverride, string currentAssemblyPathOverride)
        {
            _appDataOverride = appDataOverride;
            _currentAssemblyPathOverride = currentAssemblyPathOverride;
        }

        /// <summary>
        /// Выполняет миграцию, если запущенная сборка находится в корневой legacy-папке.
        /// </summary>
        public PluginMigrationResult TryRun()
        {
            // Collects a record of each step; it is persisted only through Finish.
            var log = new StringBuilder();
            // Resolved before the try block so the catch can still pass it to Finish.
            string appData = GetAppDataRoot();

            try
            {
                string productRoot = Path.Combine(appData, ProductFolderName);
                string currentAssemblyPath = string.IsNullOrWhiteSpace(_currentAssemblyPathOverride)
                    ? Assembly.GetExecutingAssembly().Location
                    : _currentAssemblyPathOverride;
                string currentDirectory = Path.GetDirectoryName(currentAssemblyPath);
                string currentAssemblyName = Path.GetFileNameWithoutExtension(currentAssemblyPath);

                log.AppendLine($"Migration started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                log.AppendLine("Current assembly: " + currentAssemblyPath);

                // These early returns pass logRequired false, so the collected log is discarded.
                if (string.IsNullOrWhiteSpace(currentDirectory) || !Directory.Exists(currentDirectory))
                {
                    return Finish(
                        appData,
                        log,
                        migrated: false,
                        logRequired: false,
                        userMessage: "Не удалось определить папку текущей сборки.");
                }

                // Running from a version subfolder, such as AppData\TechnicArchitect\2024, returns
                // here with no message, so once manifests point into version folders the migration
                // does not repeat.
                if (!IsSameDirectory(currentDirectory, productRoot))
                {
                    log.AppendLine("Current assembly is not in legacy root. Migration is not required.");
                    return Finish(appData, log, migrated: false, logRequired: false, userMessage: null);
                }

                // The parsed version only gates the migration: the loop below migrates every
                // supported version whose DLL is in the root, not just this one.
                string revitVersion = GetVersionFromAssemblyName(currentAssemblyName);
                if (string.IsNullOrWhiteSpace(revitVersion))
                {
                    return Finish(
                        appData,
                        log,
                        migrated: false,
                        logRequired: false,
                        userMessage: $"Не удалось определить версию Revit по имени сборки {currentAssemblyName}.");
                }

                // A new timestamped folder per run; it sits under _backup, which BackupLegacyRoot
                // skips, so the backup is never copied into itself.
                string backupRoot = Path.Combine(productRoot, "_backup", $"migration-{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(backupRoot);

                // Runs before any version folder is written. Root files are only copied, never
                // deleted, so the legacy DLLs remain in the root after migration.
                BackupLegacyRoot(productRoot, backupRoot, log);
                foreach (var version in SupportedRevitVersions)
                {
                    MigrateVersion(appData, productRoot, backupRoot, version, log);
                }

                MigrateUpdaterPayload(appData, productRoot, backupRoot, log);

                // The version string comes from InstalledVersionProvider and goes into
                // install-state.json unchanged apart from JSON escaping.
                string installedVersion = InstalledVersionProvider.GetInstalledVersion();
                WriteInstallState(appData, productRoot, installedVersion, log);

                return Finish(
                    appData,
                    log,
                    migrated: true,
                    logRequired: true,
                    userMessage:
                        "Плагин перенесен в новую структуру папок. " +
                        "Закройте и снова откройте Revit, чтобы он загрузил DLL из папки нужной версии.");
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining steps; files already copied and manifests
                // already rewritten stay as they are, and the log is written because logRequired
                // is true.
                log.AppendLine("Migration failed:");
                log.AppendLine(ex.ToString());
                return Finish(
                    appData,
                    log,
                    migrated: false,
                    logRequired: true,
                    userMessage: "Не удалось завершить миграцию плагина. Подробности записаны в migration.log.");
            }
        }

        private string GetAppDataRoot()
        {
            // ApplicationData is the current user's roaming AppData folder.
            return string.IsNullOrWhiteSpace(_appDataOverride)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : _appDataOverride;
        }

        /// <summary>
        /// Top-level files and every subfolder except _backup, _logs and version-named folders are
        /// copied, recursively, into backupRoot\LegacyRoot. TryRun has already confirmed that the
        /// root exists, since it matched the running assembly's existing folder to it.
        /// </summary>
        private static void BackupLegacyRoot(string pluginRoot, string backupRoot, StringBuilder log)
        {
            string legacyBackupRoot = Path.Combine(backupRoot, "LegacyRoot");
            Directory.CreateDirectory(legacyBackupRoot);

            foreach (var file in Directory.GetFiles(pluginRoot, "*", SearchOption.TopDirectoryOnly))
            {
                CopyIfExists(file, Path.Combine(legacyBackupRoot, Path.GetFileName(file)), log);
            }

            foreach (var directory in Directory.GetDirectories(pluginRoot, "*", SearchOption.TopDirectoryOnly))
            {
                string directoryName = Path.GetFileName(directory);
                if (string.Equals(directoryName, "_backup", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(directoryName, "_logs", StringComparison.OrdinalIgnoreCase) ||
                    SupportedRevitVersions.Contains(directoryName))
                {
                    continue;
                }

                CopyDirectory(directory, Path.Combine(legacyBackupRoot, directoryName), log);
            }

            log.AppendLine("Legacy root backup completed: " + legacyBackupRoot);
        }

        /// <summary>
        /// If Zalvovik_{version}.dll is absent, the whole step is skipped, so no folder or manifest
        /// is written for that version.
        /// </summary>
        private static void MigrateVersion(
            string appData,
            string pluginRoot,
            string backupRoot,
            string version,
            StringBuilder log)
        {
            // For version 2024 the files looked for are Zalvovik_2024.dll, .pdb, .dll.config,
            // .deps.json and .runtimeconfig.json in the root, each copied into
            // AppData\TechnicArchitect\2024 under the same name; missing companions are skipped.
            string assemblyName = $"Zalvovik_{version}";
            string legacyDll = Path.Combine(pluginRoot, assemblyName + ".dll");

            if (!File.Exists(legacyDll))
            {
                log.AppendLine($"Skip Revit {version}: {legacyDll} not found.");
                return;
            }

            string targetDirectory = Path.Combine(pluginRoot, version);
            Directory.CreateDirectory(targetDirectory);

            CopyIfExists(legacyDll, Path.Combine(targetDirectory, assemblyName + ".dll"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".pdb"), Path.Combine(targetDirectory, assemblyName + ".pdb"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".dll.config"), Path.Combine(targetDirectory, assemblyName + ".dll.config"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".deps.json"), Path.Combine(targetDirectory, assemblyName + ".deps.json"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".runtimeconfig.json"), Path.Combine(targetDirectory, assemblyName + ".runtimeconfig.json"), log);

            foreach (var dependencyName in SharedDependencyNames)
            {
                CopyIfExists(Path.Combine(pluginRoot, dependencyName), Path.Combine(targetDirectory, dependencyName), log);
            }

            string legacyRuntimes = Path.Combine(pluginRoot, "runtimes");
            if (Directory.Exists(legacyRuntimes) && (version == "2025" || version == "2026" || version == "2027"))
            {
                CopyDirectory(legacyRuntimes, Path.Combine(targetDirectory, "runtimes"), log);
            }

            // Runs after all copying so that forbidden files brought in with shared dependencies
            // or the runtimes tree are removed too; the manifest is rewritten only after the
            // folder is complete.
            RemoveForbiddenFiles(targetDirectory, log);
            RewriteAddin(appData, backupRoot, version, log);
        }

        private static void MigrateUpdaterPayload(
            string appData,
            string pluginRoot,
            string backupRoot,
            StringBuilder log)
        {
            // Only a payload shipped inside the root is used; without one the running updater, its
            // Run entries and its folder are left untouched.
            string sourceUpdaterDirectory = FindUpdaterPayloadDirectory(pluginRoot);
            if (string.IsNullOrWhiteSpace(sourceUpdaterDirectory))
            {
                log.AppendLine("Updater payload not found in migration package. Updater migration skipped.");
                return;
            }

            // Stopping the updater first lets the copy overwrite its executable, which Windows
            // keeps locked while it runs.
            StopRunningUpdaters(log);
            RemoveLegacyUpdaterAutoStart(log);

            string targetUpdaterDirectory = Path.Combine(appData, UpdaterFolderName);
            // The existing updater folder is backed up first; CopyDirectory then overwrites files
            // with the same relative path and leaves other files in place.
            if (Directory.Exists(targetUpdaterDirectory))
            {
                string updaterBackupRoot = Path.Combine(backupRoot, UpdaterFolderName);
                CopyDirectory(targetUpdaterDirectory, updaterBackupRoot, log);
                log.AppendLine("Existing updater backup completed: " + updaterBackupRoot);
            }

            CopyDirectory(sourceUpdaterDirectory, targetUpdaterDirectory, log);
            RegisterUpdaterAutoStart(targetUpdaterDirectory, log);
            log.AppendLine($"Updater payload migrated: {sourceUpdaterDirectory} -> {targetUpdaterDirectory}");
        }

        private static void StopRunningUpdaters(StringBuilder log)
        {
            StopProcessesByName("ZalvovikUpdater", log);
            StopProcessesByName("Zalvovik.Updater.App", log);
        }

        private static void StopProcessesByName(string processName, StringBuilder log)
        {
            // Process names are given without the .exe extension. Each match is killed and waited
            // on for up to 5000 ms; a failure is logged and the loop continues with the next
            // process.
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                    log.AppendLine($"Stopped updater process: {processName}, PID={process.Id}");
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Failed to stop updater process {processName}, PID={process.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// "updater" is checked before ZalvovikUpdater, and the first one holding the executable
        /// wins. Returns null if neither does.
        /// </summary>
        private static string FindUpdaterPayloadDirectory(string pluginRoot)
        {
            var candidates = new[]
            {
                Path.Combine(pluginRoot, "updater"),
                Path.Combine(pluginRoot, UpdaterFolderName)
            };

            return candidates.FirstOrDefault(candidate =>
                File.Exists(Path.Combine(candidate, UpdaterApplicationFileName)));
        }

        /// <summary>
        /// A missing Run key makes runKey null and the step does nothing; any exception is logged
        /// rather than thrown, so a registry problem does not stop the migration.
        /// </summary>
        private static void RemoveLegacyUpdaterAutoStart(StringBuilder log)
        {
            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run",
                    writable: true))
                {
                    if (runKey?.GetValue(LegacyUpdaterRunValueName) != null)
                    {
                        runKey.DeleteValue(LegacyUpdaterRunValueName, throwOnMissingValue: false);
                        log.AppendLine("Legacy updater autostart removed: " + LegacyUpdaterRunValueName);
                    }
                }
            }
            catch (Exception ex)
            {
                log.AppendLine("Failed to remove legacy updater autostart: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the removal above, exceptions here reach TryRun's catch. CreateSubKey opens the
        /// Run key or creates it, the legacy value is deleted again, and the new value holds the
        /// quoted path plus --minimized, e.g.
        /// "&lt;AppData&gt;\ZalvovikUpdater\Zalvovik.Updater.App.exe" --minimized; the quotes keep
        /// a path with spaces as one argument.
        /// </summary>
        private static void RegisterUpdaterAutoStart(string updaterDirectory, StringBuilder log)
        {
            string updaterExePath = Path.Combine(updaterDirectory, UpdaterApplicationFileName);
            if (!File.Exists(updaterExePath))
            {
                log.AppendLine("Updater autostart skipped: " + updaterExePath + " not found.");
                return;
            }

            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                runKey?.DeleteValue("ZalvovikUpdater", throwOnMissingValue: false);
                runKey?.SetValue(UpdaterRunValueName, "\"" + updaterExePath + "\" --minimized");
            }

            log.AppendLine("Updater autostart registered: " + updaterExePath);
        }

        private static void RewriteAddin(string appData, string backupRoot, string version, StringBuilder log)
        {
            // For 2024 the manifest is AppData\Autodesk\Revit\Addins\2024\!!!Zalvovik2024.addin.
            // An existing file is copied to backupRoot\Addins\2024 and then overwritten, so any
            // edits to it are replaced.
            string addinDirectory = Path.Combine(appData, "Autodesk", "Revit", "Addins", version);
            string addinPath = Path.Combine(addinDirectory, "!!!Zalvovik" + version + ".addin");
            Directory.CreateDirectory(addinDirectory);

            if (File.Exists(addinPath))
            {
                string addinBackupDirectory = Path.Combine(backupRoot, "Addins", version);
                Directory.CreateDirectory(addinBackupDirectory);
                File.Copy(addinPath, Path.Combine(addinBackupDirectory, Path.GetFileName(addinPath)), overwrite: true);
            }

            string addinXml = BuildAddinXml(version);
            File.WriteAllText(addinPath, addinXml, Encoding.UTF8);
            log.AppendLine("Addin rewritten: " + addinPath);
        }

        private static string BuildAddinXml(string version)
        {
            // The path is relative to the manifest folder. From
            // AppData\Autodesk\Revit\Addins\2024, four ".." steps reach AppData, giving
            // AppData\TechnicArchitect\2024\Zalvovik_2024.dll. The literal folder name must match
            // ProductFolderName.
            string assemblyPath = "..\\..\\..\\..\\TechnicArchitect\\" + version + "\\Zalvovik_" + version + ".dll";

            // SecurityElement.Escape replaces XML-special characters with entities; the path built
            // from a supported version has none, so it passes through unchanged. Name, vendor and
            // class values are inserted without escaping.
            var xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<RevitAddIns>");
            xml.AppendLine("  <AddIn Type=\"Application\">");
            xml.AppendLine("    <Name>Technic-Architect</Name>");
            xml.AppendLine("    <Assembly>" + System.Security.SecurityElement.Escape(assemblyPath) + "</Assembly>");
            xml.AppendLine("    <FullClassName>" + FullClassName + "</FullClassName>");
            xml.AppendLine("    <ClientId>" + ClientId + "</ClientId>");
            xml.AppendLine("    <VendorId>Zalvovik</VendorId>");
            xml.AppendLine("    <VendorDescription>Zalvovik</VendorDescription>");
            xml.AppendLine("  </AddIn>");
            xml.AppendLine("</RevitAddIns>");
            return xml.ToString();
        }

        private static void WriteInstallState(string appData, string pluginRoot, string installedVersion, StringBuilder log)
        {
            // The JSON is assembled by hand, so every variable string value goes through
            // EscapeJson. An entry is written for each supported version, including those
            // MigrateVersion skipped, so listed folders and manifests may not exist.
            var json = new StringBuilder();
            json.AppendLine("{");
            json.AppendLine("  \"schemaVersion\": 1,");
            json.AppendLine("  \"productName\": \"TechnicArchitect\",");
            json.AppendLine("  \"installedVersion\": \"" + EscapeJson(installedVersion) + "\",");
            json.AppendLine("  \"channel\": \"stable\",");
            // Both timestamps use the round-trip "O" format and come from separate calls, so they
            // can differ slightly.
            json.AppendLine("  \"installedAtUtc\": \"" + DateTimeOffset.UtcNow.ToString("O") + "\",");
            json.AppendLine("  \"lastUpdatedAtUtc\": \"" + DateTimeOffset.UtcNow.ToString("O") + "\",");
            json.AppendLine("  \"revitVersions\": {");

            for (int i = 0; i < SupportedRevitVersions.Length; i++)
            {
                string version = SupportedRevitVersions[i];
                string versionDirectory = Path.Combine(pluginRoot, version);
                string assemblyPath = Path.Combine(versionDirectory, "Zalvovik_" + version + ".dll");
                string addinPath = Path.Combine(appData, "Autodesk", "Revit", "Addins", version, "!!!Zalvovik" + version + ".addin");
                // Every entry but the last gets a trailing comma: with nine versions, i = 8 (2027)
                // gets none.
                string comma = i == SupportedRevitVersions.Length - 1 ? string.Empty : ",";

                json.AppendLine("    \"" + version + "\": {");
                json.AppendLine("      \"revitVersion\": \"" + version + "\",");
                json.AppendLine("      \"pluginDirectory\": \"" + EscapeJson(versionDirectory) + "\",");
                json.AppendLine("      \"addinPath\": \"" + EscapeJson(addinPath) + "\",");
                json.AppendLine("      \"assemblyPath\": \"" + EscapeJson(assemblyPath) + "\"");
                json.AppendLine("    }" + comma);
            }

            json.AppendLine("  }");
            json.AppendLine("}");

            // Overwrites any existing install-state.json in the product root.
            File.WriteAllText(Path.Combine(pluginRoot, "install-state.json"), json.ToString(), Encoding.UTF8);
            log.AppendLine("Install state written. Version=" + installedVersion);
        }

        /// <summary>
        /// Missing sources return silently, with no log line. The target's folder is created as
        /// needed, and an existing target is overwritten.
        /// </summary>
        private static void CopyIfExists(string sourcePath, string targetPath, StringBuilder log)
        {
            if (!File.Exists(sourcePath))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.Copy(sourcePath, targetPath, overwrite: true);
            log.AppendLine($"Copied: {sourcePath} -> {targetPath}");
        }

        private static void CopyDirectory(string sourceDirectory, string targetDirectory, StringBuilder log)
        {
            // Copies every file under the source, recursively. The relative part is the path after
            // the source prefix with leading separators trimmed: source C:\A and file C:\A\x\y.dll
            // give x\y.dll, copied to target\x\y.dll. Empty folders are not recreated.
            foreach (var sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = sourceFile
                    .Substring(sourceDirectory.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                string targetFile = Path.Combine(targetDirectory, relativePath);
                CopyIfExists(sourceFile, targetFile, log);
            }
        }

        private static void RemoveForbiddenFiles(string targetDirectory, StringBuilder log)
        {
            // Each name serves as a Directory.GetFiles pattern without wildcards, so only that
            // exact file name matches, at any depth.
            foreach (var name in ForbiddenDependencyNames)
            {
                foreach (var file in Directory.GetFiles(targetDirectory, name, SearchOption.AllDirectories))
                {
                    File.Delete(file);
                    log.AppendLine("Removed forbidden dependency: " + file);
                }
            }
        }

        private static bool IsSameDirectory(string left, string right)
        {
            // Both paths are made absolute, stripped of trailing separators and compared ignoring
            // case, so C:\Data\TechnicArchitect\ and c:\data\technicarchitect count as the same.
            string normalizedLeft = Path.GetFullPath(left).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string normalizedRight = Path.GetFullPath(right).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "Zalvovik_2024" gives "2024", and so does "zalvovik_2024" because the prefix ignores
        /// case. "Zalvovik_2018" gives null because the suffix must match the list exactly.
        /// </summary>
        private static string GetVersionFromAssemblyName(string assemblyName)
        {
            const string prefix = "Zalvovik_";
            if (!assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A bare "Zalvovik_" leaves an empty suffix, which is not in the list, so it gives
            // null too.
            string version = assemblyName.Substring(prefix.Length);
            return SupportedRevitVersions.Contains(version) ? version : null;
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are doubled before quotes are escaped; the other order would double the
            // backslash just added for each quote. For example, C:\A becomes C:\\A, and a null
            // value becomes an empty string.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static PluginMigrationResult Finish(
            string appData,
            StringBuilder log,
            bool migrated,
            bool logRequired,
            string userMessage)
        {
            // Early exits pass false for both flags, so nothing is logged; success and the
            // exception path both hand the collected text to PluginLog under the name migration.
            if (migrated || logRequired)
            {
                global::Core.Diagnostics.PluginLog.Append("migration", log.ToString(), false);
            }

            return new PluginMigrationResult(migrated, userMessage);
        }
    }

    /// <summary>
    /// Migrated is true only when every step ran. UserMessage is null only when the running
    /// assembly is outside the legacy root; otherwise it holds Russian text describing the outcome.
    /// </summary>
    internal sealed class PluginMigrationResult
    {
        public PluginMigrationResult(bool migrated, string userMessage)
        {
            Migrated = migrated;
            UserMessage = userMessage;
        }

        public bool Migrated { get; }
        public string UserMessage { get; }
    }
}
