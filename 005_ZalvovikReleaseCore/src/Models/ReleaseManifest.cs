namespace Zalvovik.Release.Core.Models;

/// <summary>
/// Описание опубликованного релиза и файлов пакета.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>
    /// Версия схемы manifest-файла.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Название устанавливаемого продукта.
    /// </summary>
    public string ProductName { get; set; } = "TechnicArchitect";

    /// <summary>
    /// Публикуемая версия плагина. Должна совпадать с версией сборок и .addin-файлов.
    /// </summary>
    public string Version { get; set; } = "0.0.0.0";

    /// <summary>
    /// Канал публикации, например stable или beta.
    /// </summary>
    public string Channel { get; set; } = "stable";

    /// <summary>
    /// Дата публикации пакета в формате UTC.
    /// </summary>
    public DateTimeOffset PublishedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Имя ZIP-архива пакета.
    /// </summary>
    public string PackageFileName { get; set; } = "ZalvovikAppSource.zip";

    /// <summary>
    /// SHA256 ZIP-архива пакета.
    /// </summary>
    public string PackageSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Размер ZIP-архива в байтах.
    /// </summary>
    public long PackageSizeBytes { get; set; }

    /// <summary>
    /// Неподдерживаемые версии Revit.
    /// </summary>
    public List<string> UnsupportedRevitVersions { get; set; } = [];

    /// <summary>
    /// Пакеты по версиям Revit.
    /// </summary>
    public List<RevitPackageInfo> RevitPackages { get; set; } = [];

    /// <summary>
    /// Полный список файлов пакета.
    /// </summary>
    public List<PackageFileEntry> Files { get; set; } = [];

    /// <summary>
    /// Признак миграционного релиза.
    /// </summary>
    public bool IsMigrationRelease { get; set; }

    /// <summary>
    /// Ссылка на информацию об изменениях.
    /// </summary>
    public string? ReleaseNotesUrl { get; set; }
}
