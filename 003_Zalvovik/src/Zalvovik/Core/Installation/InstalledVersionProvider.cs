/*
 * Works out the plugin version shown to the user by trying three sources in order: an
 * installedVersion string in install-state.json, then a version string in release-manifest.json,
 * both under the plugin root, and finally the executing assembly's version number. GetPluginRoot
 * picks the folder that holds the two JSON files. TryReadJsonStringProperty pulls one string value
 * out of a file with a regular expression and returns null on any problem, so the caller moves on
 * to the next source.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zalvovik.Core.Installation
{
    internal static class InstalledVersionProvider
    {
        private const string ProductFolderName = "TechnicArchitect";
        private const string ReleaseManifestFileName = "release-manifest.json";
        private const string InstallStateFileName = "install-state.json";

        /// <summary>
        /// Blank or whitespace values count as missing, so an install-state file holding
        /// "installedVersion": " " falls through to the manifest.
        /// </summary>
        public static string GetInstalledVersion()
        {
            string pluginRoot = GetPluginRoot();
            string installedVersion = TryReadJsonStringProperty(Path.Combine(pluginRoot, InstallStateFileName), "installedVersion");
            if (!string.IsNullOrWhiteSpace(installedVersion))
            {
                return installedVersion;
            }

            string manifestVersion = TryReadJsonStringProperty(Path.Combine(pluginRoot, ReleaseManifestFileName), "version");
            if (!string.IsNullOrWhiteSpace(manifestVersion))
            {
                return manifestVersion;
            }

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // When the assembly has no version either, a fixed text is returned instead of null,
            // so callers always get a string.
            return version == null ? "не определена" : version.ToString();
        }

        /// <summary>
        /// Example: ...\TechnicArchitect\2022\Zalvovik.dll gives ...\TechnicArchitect (the name check
        /// ignores case). Any other folder layout gives the assembly folder itself. If no assembly
        /// folder can be found, the root falls back to TechnicArchitect under roaming AppData.
        /// </summary>
        private static string GetPluginRoot()
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyFolder))
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ProductFolderName);
            }

            var directory = new DirectoryInfo(assemblyFolder);
            if (directory.Parent != null &&
                string.Equals(directory.Parent.Name, ProductFolderName, StringComparison.OrdinalIgnoreCase))
            {
                return directory.Parent.FullName;
            }

            return assemblyFolder;
        }

        /// <summary>
        /// Reads the whole file and takes the first "name": "value" pair anywhere in it, ignoring
        /// nesting; for {"version": "2.4.1"} it returns 2.4.1. Values that are empty, contain a
        /// quote character or are not strings (such as numbers) do not match and give null. A
        /// missing file or any exception while reading also gives null.
        /// </summary>
        private static string TryReadJsonStringProperty(string filePath, string propertyName)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                string json = File.ReadAllText(filePath);
                var match = Regex.Match(
                    json,
                    "\"" + Regex.Escape(propertyName) + "\"\\s*:\\s*\"(?<value>[^\"]+)\"",
                    RegexOptions.CultureInvariant);

                return match.Success ? match.Groups["value"].Value : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
