/*
 * Checks that SettingsService round-trips saved values through its JSON file and falls back to
 * defaults when the file is missing or unreadable.
 */
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher.Tests;

public sealed class SettingsServiceTests
{
    [Fact]
    public void SavedSettingsLoadAgain_AndAMissingOrBrokenFileGivesTheDefaults()
    {
        // The application-data folder follows XDG_CONFIG_HOME here, so the user's own settings stay untouched.
        var configHome = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        // Nothing is saved in the new folder yet, so Load gives the defaults, with an empty
        // ServerUrl.
        Assert.Equal(string.Empty, new SettingsService().Load().ServerUrl);

        new SettingsService().Save(new AppSettings { ServerUrl = "https://localhost:5443", OfficeLabel = "教务处" });
        var loaded = new SettingsService().Load();
        Assert.Equal(("https://localhost:5443", "教务处"), (loaded.ServerUrl, loaded.OfficeLabel));

        // Single() also requires that Save wrote exactly one JSON file; after it is overwritten
        // with invalid JSON, Load must return defaults rather than throw.
        File.WriteAllText(Directory.GetFiles(configHome, "*.json", SearchOption.AllDirectories).Single(), "{ not json");
        Assert.Equal(string.Empty, new SettingsService().Load().OfficeLabel);
    }
}
