using System.Text.Json;

namespace TalneRo.Infrastructure.Storage;

/// <summary>
/// Keeps one object in a JSON file. Load never returns null: a missing, empty or unreadable file
/// gives a new object. Save rewrites the whole file and creates its folder.
/// </summary>
public class JsonFileStore<T>(string filePath) where T : class, new()
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public T Load()
    {
        try
        {
            return File.Exists(filePath)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(filePath), JsonOptions) ?? new T()
                : new T();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new T();
        }
    }

    public void Save(T value)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(filePath, JsonSerializer.Serialize(value, JsonOptions));
    }
}
