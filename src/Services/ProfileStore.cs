using RelayDesktopStreamer.Models;
using System.IO;
using System.Text.Json;

namespace RelayDesktopStreamer.Services;

public class ProfileStore
{
    private readonly string _path;

    public ProfileStore(string? dataDirectory = null)
    {
        var dir = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RelayDesktopStreamer");
        // Runs in the constructor, so a data folder that can't be created throws before Load or
        // Save is ever called.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "profiles.json");
    }

    public List<StreamProfile> Load()
    {
        // No file is not an error: it gives an empty list and nothing is quarantined.
        if (!File.Exists(_path))
            return new List<StreamProfile>();
        try
        {
            var json = File.ReadAllText(_path);
            var loaded = JsonSerializer.Deserialize<List<StreamProfile>>(json) ?? new();
            // A hand-edited file, or one written by an older version, can carry values that
            // can't be allowed to reach the pipeline, so each profile is sanitized.
            List<StreamProfile> profiles = [];
            foreach (var profile in loaded)
            {
                // A JSON null entry in the array is skipped rather than sanitized.
                if (profile is null) continue;
                profile.Sanitize();
                profiles.Add(profile);
            }
            return profiles;
        }
        catch (Exception)
        {
            // A corrupt file must not take the app down at startup - but it can't just be
            // ignored either, or the next Save() overwrites it and every profile is gone. Set
            // it aside first; the user can still recover it, and the app starts usable.
            Quarantine();
            return new List<StreamProfile>();
        }
    }

    /// <summary>
    /// Moves a file that couldn't be read aside, so the next Save() doesn't overwrite it.
    /// </summary>
    private void Quarantine()
    {
        if (!File.Exists(_path)) return;
        // The UTC timestamp down to the second keeps earlier quarantined copies from being
        // overwritten.
        var copy = $"{_path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
        try { File.Move(_path, copy); }
        catch { /* best effort - leaving it in place is no worse than not moving it */ }
    }

    public void Save(IReadOnlyList<StreamProfile> profiles)
    {
        var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
        // Write the new file beside the old one and only then move it over, so a full disk or a
        // crash mid-write can't leave an empty or partial profiles.json behind.
        string temporary = _path + ".tmp";
        File.WriteAllText(temporary, json);
        // Move-over replaces the old file in one step; if it throws, the temporary file stays
        // behind and the old file is untouched.
        File.Move(temporary, _path, overwrite: true);
    }
}
