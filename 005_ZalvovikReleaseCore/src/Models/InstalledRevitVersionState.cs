namespace Zalvovik.Release.Core.Models;

/// <summary>
/// Локальное состояние установки плагина для одной версии Revit.
/// </summary>
public sealed class InstalledRevitVersionState
{
    /// <summary>
    /// Версия Revit, например 2026.
    /// </summary>
    public string RevitVersion { get; set; } = string.Empty;

    /// <summary>
    /// Папка установленной конфигурации плагина.
    /// </summary>
    public string PluginDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Путь к установленному manifest-файлу .addin.
    /// </summary>
    public string AddinPath { get; set; } = string.Empty;

    /// <summary>
    /// Путь к установленной основной DLL плагина.
    /// </summary>
    public string AssemblyPath { get; set; } = string.Empty;
}
