/*
 * Holds the single JSON setup shared by manifest and install-state files, with helpers to save and
 * load them.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Zalvovik.Release.Core;

public static class ManifestJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Creates the parent folder first and overwrites any existing file.
    /// </summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }

    public static T Load<T>(string path)
    {
        var json = File.ReadAllText(path);
        var value = JsonSerializer.Deserialize<T>(json, Options);
        // JSON whose content is the literal null deserializes to null, and that case is turned
        // into an exception here. Malformed JSON already throws inside Deserialize.
        if (value is null)
            throw new InvalidDataException($"Файл {path} не содержит корректный JSON.");
        return value;
    }
}
