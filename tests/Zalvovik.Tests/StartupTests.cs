/*
 * Checks two startup concerns of the add-in. The first is that every ribbon button declared in the
 * add-in's source points at a real command class. The second is that the migration service
 * rearranges an old flat install into per-year folders only when the running add-in sits in that
 * flat folder. The button test reads the source as text and matches the constructor calls with a
 * regex instead of running the ribbon code, then looks up each captured class name by reflection
 * in the compiled add-in assembly. The migration tests build a throwaway AppData tree in a temp
 * folder and inspect the files on disk after TryRun.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using Zalvovik.Core.Installation;

namespace Zalvovik.Tests;

public class StartupTests
{
    [Fact]
    public void EveryRibbonButtonNamesAPublicExternalCommandOfTheAddIn()
    {
        var source = File.ReadAllText(Path.Combine(Repo.Root, "001_Zalvovik", "src", "Zalvovik", "Zalvovik.cs"));
        // The pattern captures only PushButtonData calls whose third argument is the identifier
        // assemblyPath and whose other three arguments are string literals; group 1 is the fourth
        // argument, the class name. A button written any other way drops out of the list, and the
        // exact count below then fails.
        var classNames = Regex.Matches(source, @"new PushButtonData\s*\(\s*""[^""]+""\s*,\s*""[^""]*""\s*,\s*assemblyPath\s*,\s*""([^""]+)""\s*\)")
            .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        var addIn = typeof(Zalvovik).Assembly;

        // Pinning the count means that adding or removing a button, or writing one in a form the
        // regex misses, fails this test until the number is changed.
        Assert.Equal(26, classNames.Count);
        foreach (var className in classNames)
        {
            // Assembly.GetType needs the namespace-qualified name, so each button's class argument
            // must be written with its namespace for this lookup to succeed.
            var type = addIn.GetType(className);
            Assert.True(type != null, className + " is not in the add-in");
            // A command class must be instantiable, so it has to be public, a class and not
            // abstract.
            Assert.True(type.IsPublic && type.IsClass && !type.IsAbstract, className);
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(type), className + " is not an IExternalCommand");
        }
    }

    [Fact]
    public void Migration_MovesALegacyFlatInstallIntoVersionFolders()
    {
        var appData = Repo.TempDir();
        var legacyRoot = Path.Combine(appData, "TechnicArchitect");
        Directory.CreateDirectory(legacyRoot);
        // Two add-in builds for different years and one dependency lie flat in the legacy root; as
        // the assertions show, the year in the file name decides which version folder each build
        // goes to.
        File.WriteAllText(Path.Combine(legacyRoot, "Zalvovik_2024.dll"), "add-in 2024");
        File.WriteAllText(Path.Combine(legacyRoot, "Zalvovik_2022.dll"), "add-in 2022");
        File.WriteAllText(Path.Combine(legacyRoot, "Newtonsoft.Json.dll"), "json");
        // A Revit API assembly in the legacy root must not be carried into a version folder, which
        // the check on folder 2024 confirms.
        File.WriteAllText(Path.Combine(legacyRoot, "RevitAPI.dll"), "forbidden");
        var oldAddin = Path.Combine(appData, "Autodesk", "Revit", "Addins", "2024", "!!!Zalvovik2024.addin");
        Directory.CreateDirectory(Path.GetDirectoryName(oldAddin));
        File.WriteAllText(oldAddin, "<old/>");

        // The second argument is the path the add-in runs from; it lies directly in the legacy
        // root, which is what makes TryRun migrate.
        var result = new PluginMigrationService(appData, Path.Combine(legacyRoot, "Zalvovik_2024.dll")).TryRun();

        Assert.True(result.Migrated);
        Assert.Contains("Закройте и снова откройте Revit", result.UserMessage);
        Assert.Equal("add-in 2024", File.ReadAllText(Path.Combine(legacyRoot, "2024", "Zalvovik_2024.dll")));
        Assert.Equal("add-in 2022", File.ReadAllText(Path.Combine(legacyRoot, "2022", "Zalvovik_2022.dll")));
        Assert.True(File.Exists(Path.Combine(legacyRoot, "2024", "Newtonsoft.Json.dll")));
        Assert.False(File.Exists(Path.Combine(legacyRoot, "2024", "RevitAPI.dll")));
        // No folder is made for a year that has no build present.
        Assert.False(Directory.Exists(Path.Combine(legacyRoot, "2023")));
        var addin = File.ReadAllText(oldAddin);
        // The existing .addin manifest is rewritten in place to point at the moved DLL, and its
        // original content is kept in the backup.
        Assert.Contains(@"TechnicArchitect\2024\Zalvovik_2024.dll", addin);
        Assert.Contains("<FullClassName>Zalvovik.Zalvovik</FullClassName>", addin);
        // Single requires exactly one migration backup folder; it holds both the original manifest
        // and the files of the legacy root.
        var backup = Directory.GetDirectories(Path.Combine(legacyRoot, "_backup"), "migration-*").Single();
        Assert.Equal("<old/>", File.ReadAllText(Path.Combine(backup, "Addins", "2024", "!!!Zalvovik2024.addin")));
        Assert.True(File.Exists(Path.Combine(backup, "LegacyRoot", "Zalvovik_2024.dll")));
        var state = File.ReadAllText(Path.Combine(legacyRoot, "install-state.json"));
        Assert.Contains("\"2024\"", state);
    }

    [Fact]
    public void Migration_LeavesAPlugInOutsideTheLegacyFolderAlone()
    {
        var appData = Repo.TempDir();
        var versionFolder = Path.Combine(appData, "TechnicArchitect", "2024");
        Directory.CreateDirectory(versionFolder);
        File.WriteAllText(Path.Combine(versionFolder, "Zalvovik_2024.dll"), "add-in");

        // The DLL already sits in a year folder, so there is no flat install to move: no message,
        // no backup folder and no state file may appear.
        var result = new PluginMigrationService(appData, Path.Combine(versionFolder, "Zalvovik_2024.dll")).TryRun();

        Assert.False(result.Migrated);
        Assert.Null(result.UserMessage);
        Assert.False(Directory.Exists(Path.Combine(appData, "TechnicArchitect", "_backup")));
        Assert.False(File.Exists(Path.Combine(appData, "TechnicArchitect", "install-state.json")));
    }
}
