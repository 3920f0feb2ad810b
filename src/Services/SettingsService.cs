using System.Text.Json;
using StickyMemo.Models;

namespace StickyMemo.Services;

/// <summary>
/// Keeps AppSettings in settings.json in the program's data folder. Load hands out a fresh copy
/// each time, so a caller may change it and Save it without touching anyone else's copy.
/// </summary>
public class SettingsService
{
    public static SettingsService Instance { get; } = new();

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly object _lock = new();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StickyMemo", "settings.json");
    private string? _json;

    public AppSettings Load()
    {
        lock (_lock)
        {
            _json ??= ReadFile();
            return JsonSerializer.Deserialize<AppSettings>(_json, JsonOpts) ?? new AppSettings();
        }
    }

    public void Reload()
    {
        lock (_lock) _json = ReadFile();
    }

    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            _json = JsonSerializer.Serialize(settings, JsonOpts);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, _json);
        }
    }

    /// <summary>Adds the program to, or removes it from, the current user's Run key.</summary>
    public void UpdateAutoStart(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (key == null) return;
        var exe = Environment.ProcessPath;
        if (enabled && !string.IsNullOrEmpty(exe))
            key.SetValue("StickyMemo", $"\"{exe}\"");
        else
            key.DeleteValue("StickyMemo", false);
    }

    /// <summary>The stored settings as JSON, or the defaults' when the file is missing or unreadable.</summary>
    private string ReadFile()
    {
        try
        {
            var json = File.ReadAllText(_path);
            if (JsonSerializer.Deserialize<AppSettings>(json, JsonOpts) != null) return json;
        }
        catch (Exception) { }
        return JsonSerializer.Serialize(new AppSettings(), JsonOpts);
    }
}
