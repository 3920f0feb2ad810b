namespace StickyMemo.Services;

public enum SoundEvent { Receive, Send, Create, Delete, Close, Reminder }

/// <summary>
/// Plays the sound AppSettings names for each event: a built-in key (a sound from Windows' Media
/// folder), "custom:&lt;file&gt;" (a file in CustomSoundsFolder) or "" for none.
/// </summary>
public class NotificationService
{
    public static NotificationService Instance { get; } = new();

    private static readonly Dictionary<string, string> BuiltIn = new()
    {
        ["winreceive"] = "Windows Notify.wav",
        ["win7trash"] = "Windows Recycle.wav",
        ["newmemo"] = "Windows Balloon.wav",
        ["memoclose"] = "Windows Minimize.wav",
    };

    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".m4a", ".aac", ".wma", ".ogg", ".flac"];

    // Kept in a field so a playing sound isn't collected before it ends.
    private System.Windows.Media.MediaPlayer? _player;

    public static IEnumerable<string> BuiltInSounds => BuiltIn.Keys;

    public static string CustomSoundsFolder
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StickyMemo", "sounds");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static List<string> ListCustomSounds() =>
        Directory.GetFiles(CustomSoundsFolder)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Copies a sound file into CustomSoundsFolder; returns the copy's path, or null when it fails.</summary>
    public static string? ImportCustomSound(string sourcePath)
    {
        try
        {
            var dest = Path.Combine(CustomSoundsFolder, Path.GetFileName(sourcePath));
            File.Copy(sourcePath, dest, true);
            return dest;
        }
        catch (Exception) { return null; }
    }

    public void Play(SoundEvent ev)
    {
        var s = SettingsService.Instance.Load();
        if (!s.NotifySoundEnabled || IsDoNotDisturb(s)) return;
        PlayKey(ev switch
        {
            SoundEvent.Receive => s.SoundReceive,
            SoundEvent.Send => s.SoundSend,
            SoundEvent.Create => s.SoundCreate,
            SoundEvent.Delete => s.SoundDelete,
            SoundEvent.Close => s.SoundClose,
            _ => s.SoundReminder,
        });
    }

    /// <summary>Plays a built-in key, "custom:&lt;file&gt;" or a file path, whatever the settings say.</summary>
    public void TestSound(string key) => PlayKey(key);

    public void NotifyMemoReceived() => Play(SoundEvent.Receive);

    public bool ShouldShowPreview()
    {
        var s = SettingsService.Instance.Load();
        return s.NotifyPreviewEnabled && !IsDoNotDisturb(s);
    }

    private static bool IsDoNotDisturb(Models.AppSettings s)
    {
        if (s.DndEnabled) return true;
        if (!s.DndScheduleEnabled || !TimeSpan.TryParse(s.DndStart, out var start) || !TimeSpan.TryParse(s.DndEnd, out var end))
            return false;
        var now = DateTime.Now.TimeOfDay;
        // A range such as 22:00–08:00 runs past midnight.
        return start <= end ? now >= start && now < end : now >= start || now < end;
    }

    private void PlayKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        var path = BuiltIn.TryGetValue(key, out var file)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", file)
            : key.StartsWith("custom:") ? key["custom:".Length..] : key;
        if (!File.Exists(path)) return;
        try
        {
            if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                new System.Media.SoundPlayer(path).Play();
                return;
            }
            _player?.Close();
            _player = new System.Windows.Media.MediaPlayer();
            _player.Open(new Uri(path));
            _player.Play();
        }
        catch (Exception) { }
    }
}
