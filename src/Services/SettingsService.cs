using System.Text.Json;

namespace SmartClassroom.Teacher.Services;

public sealed class AppSettings
{
    public string ServerUrl { get; set; } = string.Empty;
    public string OfficeLabel { get; set; } = string.Empty;
}

/// <summary>
/// Keeps AppSettings as JSON under the user's application-data folder; a missing or unreadable
/// file gives the defaults.
/// </summary>
public sealed class SettingsService
{
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SmartClassroom.Teacher",
        "settings.json");

    public AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath)) ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
