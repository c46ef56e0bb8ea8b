namespace Zalvovik.Release.Core.Models;

/// <summary>
/// Локальное состояние установки.
/// </summary>
public sealed class InstallState
{
    /// <summary>
    /// Версия схемы локального JSON-состояния.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Название устанавливаемого продукта.
    /// </summary>
    public string ProductName { get; set; } = "TechnicArchitect";

    /// <summary>
    /// Установленная версия плагина.
    /// </summary>
    public string InstalledVersion { get; set; } = "0.0.0.0";

    /// <summary>
    /// Канал установки.
    /// </summary>
    public string Channel { get; set; } = "stable";

    /// <summary>
    /// Установленное в прошлый раз состояние по установленным версиям Revit.
    /// </summary>
    public Dictionary<string, InstalledRevitVersionState> RevitVersions { get; set; } =
        new();

    /// <summary>
    /// Дата первой установки, если известна.
    /// </summary>
    public DateTimeOffset? InstalledAtUtc { get; set; }

    /// <summary>
    /// Дата последнего обновления.
    /// </summary>
    public DateTimeOffset? LastUpdatedAtUtc { get; set; }
}
