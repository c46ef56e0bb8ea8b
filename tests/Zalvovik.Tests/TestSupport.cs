using System.Configuration;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;

// Tests share the add-in's settings and the task-dialog record, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Zalvovik.Tests
{
internal static class Isolation
{
    /// <summary>
    /// The add-in's user settings of this run live in a fresh folder, not in the user's profile.
    /// Mono saves a setting nobody has read yet as empty, so every value is read once first.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseFreshSettings()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Repo.TempDir());
        foreach (var type in AddInTypes().Where(t => typeof(ApplicationSettingsBase).IsAssignableFrom(t)))
        {
            var settings = (ApplicationSettingsBase)type.GetProperty("Default")?.GetValue(null);
            foreach (SettingsProperty property in settings?.Properties ?? new SettingsPropertyCollection())
                _ = settings[property.Name];
        }
    }

    /// <summary>The add-in's types that load here (window classes need WPF, which Mono lacks).</summary>
    internal static IEnumerable<Type> AddInTypes()
    {
        try
        {
            return typeof(Settings).Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException partial)
        {
            return partial.Types.Where(t => t != null);
        }
    }
}

internal static class Repo
{
    public static readonly string Root = FindRoot();

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalvovik-addin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Zalvovik.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }
}

/// <summary>A Revit session on the stand-in: one open project, active in the UI, as a command receives it.</summary>
internal sealed class Session
{
    public Session()
    {
        App = new Application();
        Doc = new Document(App);
        UiDoc = new UIDocument(Doc);
        UiApp = new UIApplication(App) { ActiveUIDocument = UiDoc };
        CommandData = new ExternalCommandData { Application = UiApp };
    }

    public Application App { get; }
    public Document Doc { get; }
    public UIDocument UiDoc { get; }
    public UIApplication UiApp { get; }
    public ExternalCommandData CommandData { get; }

    /// <summary>Builds part of the model inside a transaction, as Revit requires for changes.</summary>
    public void Build(Action build)
    {
        using var transaction = new Transaction(Doc, "Модель теста");
        transaction.Start();
        build();
        transaction.Commit();
    }

    public T Add<T>(T element) where T : Element => Doc.Add(element);

    /// <summary>
    /// Revit idles: the raised external events run, and what their handlers queue on the UI
    /// dispatcher (such as raising themselves again) runs too, until nothing is left.
    /// </summary>
    public void Idle()
    {
        while (ExternalEvent.RunPending(UiApp) > 0)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
    }
}
}
