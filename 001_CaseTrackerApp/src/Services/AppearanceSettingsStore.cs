using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaseTracker.App.Services;

/// <summary>
/// Keeps appearance preferences in one JSON file under the given directory; loads fall back to
/// defaults and saves run one at a time.
/// </summary>
public sealed class AppearanceSettingsStore(string directory)
{
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    private string FilePath => Path.Combine(directory, "appearance.json");

    public async Task<AppearanceSettings> LoadAsync()
    {
        try
        {
            var json = await File.ReadAllTextAsync(FilePath);
            // A JSON literal null deserializes to null, so defaults are returned instead.
            return JsonSerializer.Deserialize(json, AppearanceJsonContext.Default.AppearanceSettings)
                ?? new();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return new();
        }
    }

    public async Task SaveAsync(AppearanceSettings settings)
    {
        // Serializes saves so two writers never share the same temporary file.
        await _saveLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(directory);
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(settings.Normalize(), AppearanceJsonContext.Default.AppearanceSettings));
            // Writing a temporary file then replacing the target means readers see either the old
            // or the new whole file.
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            _saveLock.Release();
        }
    }
}

/// <summary>
/// ThemeMode and ColorScheme are the picker indexes (0 follows the system, 0 merges no brand
/// palette); CaseListWidth is the width of the case list beside the case details.
/// </summary>
public sealed class AppearanceSettings
{
    public int ThemeMode { get; set; }
    public int ColorScheme { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    public double CaseListWidth { get; set; } = 420;

    /// <summary>Brings values outside their range, such as the -1 of a cleared picker, back to the
    /// defaults.</summary>
    public AppearanceSettings Normalize()
    {
        if (ThemeMode is < 0 or > 2) ThemeMode = 0;
        if (ColorScheme is < 0 or > 2) ColorScheme = 0;
        if (CaseListWidth is not (>= 280 and <= 900)) CaseListWidth = 420;
        return this;
    }
}

[JsonSerializable(typeof(AppearanceSettings))]
internal partial class AppearanceJsonContext : JsonSerializerContext;
