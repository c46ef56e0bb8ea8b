namespace Zalvovik.Release.Core.Models;

/// <summary>
/// Файл пакета с контрольной суммой и размером.
/// </summary>
public sealed class PackageFileEntry
{
    /// <summary>
    /// Относительный путь внутри пакета.
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>
    /// SHA256 файла в нижнем регистре.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Размер файла в байтах.
    /// </summary>
    public long SizeBytes { get; set; }
}
