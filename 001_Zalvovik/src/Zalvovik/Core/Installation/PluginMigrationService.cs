/*
 * Moves a plugin installed flat in its AppData product folder into one subfolder per Revit
 * version, rewrites each version's .addin manifest to point there, installs an updater payload
 * with autostart, and writes install-state.json. TryRun first checks that the running assembly
 * sits in that flat root and ends in a supported version suffix. It then backs up the root into a
 * timestamped _backup folder and migrates every version, the updater and the state file, in that
 * order. Every step appends to one shared log, which Finish saves only on success or on a
 * reportable failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvovik.Core.Installation
{
    internal sealed class PluginMigrationService
    {
        /// <summary>
        /// The legacy root under AppData. The same name is hard-coded in BuildAddinXml's relative
        /// path and in the state file's productName, so all three must change together.
        /// </summary>
        private const string ProductFolderName = "TechnicArchitect";
        private const string UpdaterFolderName = "ZalvovikUpdater";
        private const string UpdaterApplicationFileName = "Zalvovik.Updater.App.exe";
        /// <summary>
        /// Name of the value in the current user's Run registry key that starts the updater. The
        /// legacy name below is deleted both when the old autostart is removed and when the new one
        /// is registered.
        /// </summary>
        private const string UpdaterRunValueName = "TechnicArchitectUpdater";
        private const string LegacyUpdaterRunValueName = "ZalvovikUpdater";
        private const string FullClassName = "Zalvovik.Zalvovik";
        private const string ClientId = "00e4ae46-52e9-4eb4-aa9e-09fc6d58dce8";
        /// <summary>
        /// The array order drives the migration loop and the key order in install-state.json.
        /// Subfolders with these names are also left out of the legacy-root backup.
        /// </summary>
        private static readonly string[] SupportedRevitVersions =
        {
            "2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027"
        };

        /// <summary>
        /// Copied from the root into each version folder when present; a missing file is skipped
        /// without error.
        /// </summary>
        private static readonly string[] SharedDependencyNames =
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
        /// Deleted at any depth from each version folder after everything has been copied into it,
        /// so no file with one of these names stays beside the migrated assembly.
        /// </summary>
        private static readonly string[] ForbiddenDependencyNames =
        {
            "System.Management.dll",
            "RevitAPI.dll",
            "RevitAPIUI.dll",
            "AdWindows.dll",
            "UIFramework.dll"
        };

        /// <summary>
        /// A null or whitespace override means the real AppData folder or the executing assembly's
        /// location is used instead.
        /// </summary>
        private readonly string _appDataOverride;
        private readonly string _currentAssemblyPathOverride;

        public PluginMigrationService()
        {
        }

        /// <summary>
        /// Lets the AppData root and the assembly path be replaced, so the migration can run
        /// against another folder tree.
        /// </summary>
        internal PluginMigrationService(string appDataOverride, string currentAssemblyPathOverride)
        {
            _appDataOverride = appDataOverride;
            _currentAssemblyPathOverride = currentAssemblyPathOverride;
        }

        /// <summary>
        /// Never throws: every failure after the AppData lookup ends in Finish, and Migrated is
        /// true only when every step completed.
        /// </summary>
        public PluginMigrationResult TryRun()
        {
            var log = new StringBuilder();
            // Read before the try block so that the catch can still pass it to Finish.
            var appData = GetAppDataRoot();

            try
            {
                var legacyRoot = Path.Combine(appData, ProductFolderName);
                var currentAssemblyPath = string.IsNullOrWhiteSpace(_currentAssemblyPathOverride)
                    ? System.Reflection.Assembly.GetExecutingAssembly().Location
                    : _currentAssemblyPathOverride;
                var currentDirectory = Path.GetDirectoryName(currentAssemblyPath);
                var currentAssemblyName = Path.GetFileNameWithoutExtension(currentAssemblyPath);

                log.AppendLine($"Migration started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                log.AppendLine($"Current assembly: {currentAssemblyPath}");

                if (string.IsNullOrWhiteSpace(currentDirectory) || !Directory.Exists(currentDirectory))
                {
                    return Finish(appData, log, false, false, "Не удалось определить папку текущей сборки.");
                }

                // A plugin already loaded from a version subfolder, such as TechnicArchitect\2024,
                // is not the same directory as the root, so it returns without saving the log.
                if (!IsSameDirectory(currentDirectory, legacyRoot))
                {
                    log.AppendLine("Current assembly is not in legacy root. Migration is not required.");
                    return Finish(appData, log, false, false, null);
                }

                // The version comes from the file name, e.g. Zalvovik_2024 gives "2024". A suffix
                // that is not in SupportedRevitVersions stops the migration.
                var currentVersion = GetVersionFromAssemblyName(currentAssemblyName);
                if (string.IsNullOrWhiteSpace(currentVersion))
                {
                    return Finish(appData, log, false, false, $"Не удалось определить версию Revit по имени сборки {currentAssemblyName}.");
                }

                // A new folder for each run, named migration-yyyyMMdd-HHmmss from local time, so
                // earlier backups are never overwritten.
                var backupRoot = Path.Combine(legacyRoot, "_backup", $"migration-{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(backupRoot);
                // The backup is taken before any file is copied or any manifest is rewritten, so
                // it reflects the root as it was found.
                BackupLegacyRoot(legacyRoot, backupRoot, log);

                // Covers all supported versions, not only the running one; a version whose DLL is
                // missing from the root is logged and skipped.
                foreach (var supportedVersion in SupportedRevitVersions)
                {
                    MigrateVersion(appData, legacyRoot, backupRoot, supportedVersion, log);
                }

                MigrateUpdaterPayload(appData, legacyRoot, backupRoot, log);

                var installedVersion = InstalledVersionProvider.GetInstalledVersion();
                WriteInstallState(appData, legacyRoot, installedVersion, log);

                // The legacy files stay in the root, because everything is copied and nothing is
                // moved, so Revit keeps using them until it restarts and reads the new manifests.
                return Finish(
                    appData,
                    log,
                    true,
                    true,
                    "Плагин перенесен в новую структуру папок. Закройте и снова откройте Revit, чтобы он загрузил DLL из папки нужной версии.");
            }
            catch (Exception ex)
            {
                log.AppendLine("Migration failed:");
                log.AppendLine(ex.ToString());
                // Steps already finished stay in place; the result reports no migration, and the
                // log is still saved so the failure can be traced.
                return Finish(appData, log, false, true, "Не удалось завершить миграцию плагина. Подробности записаны в migration.log.");
            }
        }

        private string GetAppDataRoot()
        {
            return string.IsNullOrWhiteSpace(_appDataOverride)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : _appDataOverride;
        }

        /// <summary>
        /// Copies the root's top-level files and, recursively, every subfolder except _backup,
        /// _logs and the version folders. The exclusion check on _backup keeps the backup from
        /// copying itself. Version names are matched case-sensitively, whereas _backup and _logs
        /// ignore case.
        /// </summary>
        private static void BackupLegacyRoot(string pluginRoot, string backupRoot, StringBuilder log)
        {
            var rootBackup = Path.Combine(backupRoot, "LegacyRoot");
            Directory.CreateDirectory(rootBackup);

            foreach (var file in Directory.GetFiles(pluginRoot, "*", SearchOption.TopDirectoryOnly))
            {
                CopyIfExists(file, Path.Combine(rootBackup, Path.GetFileName(file)), log);
            }

            foreach (var directory in Directory.GetDirectories(pluginRoot, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(directory);
                if (string.Equals(name, "_backup", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "_logs", StringComparison.OrdinalIgnoreCase) ||
                    SupportedRevitVersions.Contains(name))
                {
                    continue;
                }

                CopyDirectory(directory, Path.Combine(rootBackup, name), log);
            }

            log.AppendLine($"Legacy root backup completed: {rootBackup}");
        }

        /// <summary>
        /// For version 2024, root\Zalvovik_2024.dll goes to root\2024\Zalvovik_2024.dll, together
        /// with whichever of its .pdb, .dll.config, .deps.json and .runtimeconfig.json files exist,
        /// and the shared dependencies. The manifest is rewritten only after the DLL has been
        /// copied.
        /// </summary>
        private static void MigrateVersion(string appData, string pluginRoot, string backupRoot, string version, StringBuilder log)
        {
            var assemblyName = "Zalvovik_" + version;
            var legacyAssemblyPath = Path.Combine(pluginRoot, assemblyName + ".dll");
            if (!File.Exists(legacyAssemblyPath))
            {
                log.AppendLine($"Skip Revit {version}: {legacyAssemblyPath} not found.");
                return;
            }

            var targetDirectory = Path.Combine(pluginRoot, version);
            Directory.CreateDirectory(targetDirectory);

            CopyIfExists(legacyAssemblyPath, Path.Combine(targetDirectory, assemblyName + ".dll"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".pdb"), Path.Combine(targetDirectory, assemblyName + ".pdb"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".dll.config"), Path.Combine(targetDirectory, assemblyName + ".dll.config"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".deps.json"), Path.Combine(targetDirectory, assemblyName + ".deps.json"), log);
            CopyIfExists(Path.Combine(pluginRoot, assemblyName + ".runtimeconfig.json"), Path.Combine(targetDirectory, assemblyName + ".runtimeconfig.json"), log);

            foreach (var dependencyName in SharedDependencyNames)
            {
                CopyIfExists(Path.Combine(pluginRoot, dependencyName), Path.Combine(targetDirectory, dependencyName), log);
            }

            var runtimesDirectory = Path.Combine(pluginRoot, "runtimes");
            // The runtimes tree is copied only into the 2025, 2026 and 2027 folders; earlier
            // versions get none of it.
            if (Directory.Exists(runtimesDirectory) && (version == "2025" || version == "2026" || version == "2027"))
            {
                CopyDirectory(runtimesDirectory, Path.Combine(targetDirectory, "runtimes"), log);
            }

            // Runs after the runtimes copy, so forbidden names inside that tree are removed as
            // well.
            RemoveForbiddenFiles(targetDirectory, log);
            RewriteAddin(appData, backupRoot, version, log);
        }

        /// <summary>
        /// Does nothing unless the root holds an updater folder with the executable. Running
        /// updaters are stopped first so their files can be overwritten. Then the existing install
        /// is backed up, the payload is copied over it and autostart is registered. Files in the
        /// old install that the payload lacks are left in place.
        /// </summary>
        private static void MigrateUpdaterPayload(string appData, string pluginRoot, string backupRoot, StringBuilder log)
        {
            var payloadDirectory = FindUpdaterPayloadDirectory(pluginRoot);
            if (string.IsNullOrWhiteSpace(payloadDirectory))
            {
                log.AppendLine("Updater payload not found in migration package. Updater migration skipped.");
                return;
            }

            StopRunningUpdaters(log);
            RemoveLegacyUpdaterAutoStart(log);

            var updaterDirectory = Path.Combine(appData, UpdaterFolderName);
            if (Directory.Exists(updaterDirectory))
            {
                var backupUpdaterDirectory = Path.Combine(backupRoot, UpdaterFolderName);
                CopyDirectory(updaterDirectory, backupUpdaterDirectory, log);
                log.AppendLine($"Existing updater backup completed: {backupUpdaterDirectory}");
            }

            CopyDirectory(payloadDirectory, updaterDirectory, log);
            RegisterUpdaterAutoStart(updaterDirectory, log);
            log.AppendLine($"Updater payload migrated: {payloadDirectory} -> {updaterDirectory}");
        }

        private static void StopRunningUpdaters(StringBuilder log)
        {
            // Matches two process names: the updater folder name and the executable name without
            // its extension.
            StopProcessesByName(UpdaterFolderName, log);
            StopProcessesByName("Zalvovik.Updater.App", log);
        }

        /// <summary>
        /// Each process is killed and given up to 5000 ms to exit. A failure is logged, and the
        /// loop moves on to the next process.
        /// </summary>
        private static void StopProcessesByName(string processName, StringBuilder log)
        {
            foreach (var process in Process.GetProcessesByName(processName))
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

        private static string FindUpdaterPayloadDirectory(string pluginRoot)
        {
            var candidates = new[]
            {
                Path.Combine(pluginRoot, "updater"),
                Path.Combine(pluginRoot, UpdaterFolderName)
            };

            return candidates.FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, UpdaterApplicationFileName)));
        }

        private static void RemoveLegacyUpdaterAutoStart(StringBuilder log)
        {
            try
            {
                // Opened writable; if the key does not exist, runKey is null and nothing happens.
                // Errors are logged, not thrown.
                using (var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (runKey?.GetValue(LegacyUpdaterRunValueName) != null)
                    {
                        runKey.DeleteValue(LegacyUpdaterRunValueName, false);
                        log.AppendLine($"Legacy updater autostart removed: {LegacyUpdaterRunValueName}");
                    }
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"Failed to remove legacy updater autostart: {ex.Message}");
            }
        }

        /// <summary>
        /// CreateSubKey creates the Run key if it is missing. The stored command is the quoted
        /// executable path followed by --minimized. Registry errors here are not caught locally and
        /// end the whole migration through TryRun's catch.
        /// </summary>
        private static void RegisterUpdaterAutoStart(string updaterDirectory, StringBuilder log)
        {
            var updaterExe = Path.Combine(updaterDirectory, UpdaterApplicationFileName);
            if (!File.Exists(updaterExe))
            {
                log.AppendLine($"Updater autostart skipped: {updaterExe} not found.");
                return;
            }

            using (var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                runKey?.DeleteValue(LegacyUpdaterRunValueName, false);
                runKey?.SetValue(UpdaterRunValueName, $"\"{updaterExe}\" --minimized");
            }

            log.AppendLine($"Updater autostart registered: {updaterExe}");
        }

        /// <summary>
        /// Any existing manifest is copied to _backup\...\Addins\&lt;version&gt; before it is
        /// overwritten, and the new file is written in every case, even when the old one looked the
        /// same.
        /// </summary>
        private static void RewriteAddin(string appData, string backupRoot, string version, StringBuilder log)
        {
            var addinDirectory = Path.Combine(appData, "Autodesk", "Revit", "Addins", version);
            var addinPath = Path.Combine(addinDirectory, "!!!Zalvovik" + version + ".addin");
            Directory.CreateDirectory(addinDirectory);

            if (File.Exists(addinPath))
            {
                var backupAddinDirectory = Path.Combine(backupRoot, "Addins", version);
                Directory.CreateDirectory(backupAddinDirectory);
                File.Copy(addinPath, Path.Combine(backupAddinDirectory, Path.GetFileName(addinPath)), true);
            }

            File.WriteAllText(addinPath, BuildAddinXml(version), Encoding.UTF8);
            log.AppendLine($"Addin rewritten: {addinPath}");
        }

        private static string BuildAddinXml(string version)
        {
            // Relative to the manifest folder: from AppData\Autodesk\Revit\Addins\2024, four
            // levels up reaches AppData, then TechnicArchitect\2024\Zalvovik_2024.dll. This must
            // match ProductFolderName and MigrateVersion's layout.
            var assemblyRef = $@"..\..\..\..\TechnicArchitect\{version}\Zalvovik_{version}.dll";
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<RevitAddIns>");
            sb.AppendLine("  <AddIn Type=\"Application\">");
            sb.AppendLine("    <Name>Technic-Architect</Name>");
            // The path is XML-escaped before it goes into the Assembly element.
            sb.AppendLine($"    <Assembly>{SecurityElement.Escape(assemblyRef)}</Assembly>");
            sb.AppendLine("    <FullClassName>Zalvovik.Zalvovik</FullClassName>");
            sb.AppendLine("    <ClientId>00e4ae46-52e9-4eb4-aa9e-09fc6d58dce8</ClientId>");
            sb.AppendLine("    <VendorId>Zalvovik</VendorId>");
            sb.AppendLine("    <VendorDescription>Zalvovik</VendorDescription>");
            sb.AppendLine("  </AddIn>");
            sb.AppendLine("</RevitAddIns>");
            return sb.ToString();
        }

        /// <summary>
        /// The JSON is built by hand and lists every supported version with its expected paths,
        /// whether or not that version was migrated. installedAtUtc and lastUpdatedAtUtc come from
        /// two separate reads of the clock, in round-trip "O" format.
        /// </summary>
        private static void WriteInstallState(string appData, string pluginRoot, string installedVersion, StringBuilder log)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"schemaVersion\": 1,");
            sb.AppendLine("  \"productName\": \"TechnicArchitect\",");
            sb.AppendLine($"  \"installedVersion\": \"{EscapeJson(installedVersion)}\",");
            sb.AppendLine("  \"channel\": \"stable\",");
            sb.AppendLine($"  \"installedAtUtc\": \"{DateTimeOffset.UtcNow:O}\",");
            sb.AppendLine($"  \"lastUpdatedAtUtc\": \"{DateTimeOffset.UtcNow:O}\",");
            sb.AppendLine("  \"revitVersions\": {");

            for (var index = 0; index < SupportedRevitVersions.Length; index++)
            {
                var version = SupportedRevitVersions[index];
                var pluginDirectory = Path.Combine(pluginRoot, version);
                var assemblyPath = Path.Combine(pluginDirectory, "Zalvovik_" + version + ".dll");
                var addinPath = Path.Combine(appData, "Autodesk", "Revit", "Addins", version, "!!!Zalvovik" + version + ".addin");
                // No comma after the last entry, because JSON forbids a trailing comma; with nine
                // versions, index 8 ("2027") gets an empty suffix.
                var suffix = index == SupportedRevitVersions.Length - 1 ? string.Empty : ",";
                sb.AppendLine($"    \"{version}\": {{");
                sb.AppendLine($"      \"revitVersion\": \"{version}\",");
                sb.AppendLine($"      \"pluginDirectory\": \"{EscapeJson(pluginDirectory)}\",");
                sb.AppendLine($"      \"addinPath\": \"{EscapeJson(addinPath)}\",");
                sb.AppendLine($"      \"assemblyPath\": \"{EscapeJson(assemblyPath)}\"");
                sb.AppendLine($"    }}{suffix}");
            }

            sb.AppendLine("  }");
            sb.AppendLine("}");

            File.WriteAllText(Path.Combine(pluginRoot, "install-state.json"), sb.ToString(), Encoding.UTF8);
            log.AppendLine($"Install state written. Version={installedVersion}");
        }

        /// <summary>
        /// A missing source is skipped without logging. The target folder is created as needed, and
        /// an existing target file is overwritten.
        /// </summary>
        private static void CopyIfExists(string sourcePath, string targetPath, StringBuilder log)
        {
            if (!File.Exists(sourcePath))
            {
                return;
            }

            var targetDirectory = Path.GetDirectoryName(targetPath);
            Directory.CreateDirectory(targetDirectory);
            File.Copy(sourcePath, targetPath, true);
            log.AppendLine($"Copied: {sourcePath} -> {targetPath}");
        }

        /// <summary>
        /// The relative path is made by cutting the source prefix off each file path. For example,
        /// source C:\r\runtimes and file C:\r\runtimes\win\x.dll give win\x.dll. A missing source
        /// folder makes GetFiles throw, so callers check that it exists first.
        /// </summary>
        private static void CopyDirectory(string sourceDirectory, string targetDirectory, StringBuilder log)
        {
            foreach (var sourcePath in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var relativePath = sourcePath.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetPath = Path.Combine(targetDirectory, relativePath);
                CopyIfExists(sourcePath, targetPath, log);
            }
        }

        private static void RemoveForbiddenFiles(string targetDirectory, StringBuilder log)
        {
            foreach (var fileName in ForbiddenDependencyNames)
            {
                // Each name is passed as a GetFiles search pattern, and none of these names
                // contains wildcards, so only files with exactly that name are found.
                foreach (var filePath in Directory.GetFiles(targetDirectory, fileName, SearchOption.AllDirectories))
                {
                    File.Delete(filePath);
                    log.AppendLine($"Removed forbidden dependency: {filePath}");
                }
            }
        }

        /// <summary>
        /// Both paths are resolved to full form, trailing separators are trimmed and the comparison
        /// ignores case, so C:\A\ and c:\a count as the same folder.
        /// </summary>
        private static bool IsSameDirectory(string left, string right)
        {
            var fullLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullLeft, fullRight, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "Zalvovik_2024" gives "2024"; the prefix check ignores case, but the suffix must match a
        /// listed version exactly. "Zalvovik_2018", or any name without the prefix, gives null.
        /// </summary>
        private static string GetVersionFromAssemblyName(string assemblyName)
        {
            if (!assemblyName.StartsWith("Zalvovik_", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var version = assemblyName.Substring("Zalvovik_".Length);
            return SupportedRevitVersions.Contains(version) ? version : null;
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, which is enough for the Windows paths and
        /// version text written into the state file. Null becomes an empty string.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }

        /// <summary>
        /// The log is saved only when migration succeeded or an error needs reporting; the "not
        /// required" path leaves no log.
        /// </summary>
        private static PluginMigrationResult Finish(string appData, StringBuilder log, bool migrated, bool logRequired, string userMessage)
        {
            if (migrated || logRequired)
            {
                global::Core.Diagnostics.PluginLog.Append("migration", log.ToString(), false);
            }

            return new PluginMigrationResult(migrated, userMessage);
        }
    }

    /// <summary>
    /// UserMessage is null when no migration was needed and carries text for the user in every
    /// other outcome.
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
