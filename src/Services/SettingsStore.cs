using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace RelayDesktopStreamer.Services;

/// <summary>Reads and writes settings.json, beside profiles.json.</summary>
public class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string? dataDirectory = null)
    {
        var dir = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RelayDesktopStreamer");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
    }

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public AppSettings Load()
    {
        if (!File.Exists(_path))
            return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SettingsStore] Couldn't read {_path}, using defaults: {ex.Message}");
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        // Written beside the old file first, as ProfileStore does, so a crash mid-write can't
        // leave an empty settings.json.
        string temporary = _path + ".tmp";
        File.WriteAllText(temporary, json);
        File.Move(temporary, _path, overwrite: true);
    }
}
