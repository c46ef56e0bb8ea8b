namespace Zalvovik.Release.Core.Models;

/// <summary>
/// Параметры установки модуля для одной версии Revit.
/// </summary>
public sealed class RevitPackageInfo
{
    /// <summary>
    /// Версия Revit, например 2026.
    /// </summary>
    public string RevitVersion { get; set; } = string.Empty;

    /// <summary>
    /// Целевая платформа .NET.
    /// </summary>
    public string TargetFramework { get; set; } = string.Empty;

    /// <summary>
    /// Папка модуля внутри пакета.
    /// </summary>
    public string PluginFolder { get; set; } = string.Empty;

    /// <summary>
    /// Имя сборки без расширения.
    /// </summary>
    public string AssemblyName { get; set; } = string.Empty;

    /// <summary>
    /// Имя .addin-файла, копируемого в Addins.
    /// </summary>
    public string AddinFileName { get; set; } = string.Empty;

    /// <summary>
    /// Полное имя класса точки входа плагина.
    /// </summary>
    public string FullClassName { get; set; } = "Zalvovik.Zalvovik";

    /// <summary>
    /// GUID плагина.
    /// </summary>
    public string ClientId { get; set; } = "00e4ae46-52e9-4eb4-aa9e-09fc6d58dce8";
}
