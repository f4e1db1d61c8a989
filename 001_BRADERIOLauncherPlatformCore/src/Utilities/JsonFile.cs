using System.Text.Json;

namespace BRADERIO.Launcher.Platform.Core.Utilities;

/// <summary>
/// Property names are read ignoring case, so the camelCase of setup.json and latest.json binds.
/// </summary>
public static class JsonFile
{
    internal static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options)!;

    public static void Write<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
}
