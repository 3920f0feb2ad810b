/*
 * A plain settings object with no logic: each default comes from its property initializer, so
 * anything that builds a new AppSettings gets these values until it assigns others. The properties
 * fall into groups (general, update, new-note defaults, appearance, hotkeys, notifications, app
 * lock, backup, online account, window places). Other code reads them from the loaded object; for
 * example, HotkeyService.ApplyFromSettings reads the five hotkey strings each time it runs.
 * Changing a default here changes what every fresh instance starts with.
 */
namespace StickyMemo.Models;

/// <summary>Everything the program keeps between runs; SettingsService stores it as JSON. A new instance holds the defaults.</summary>
public class AppSettings
{
    // General
    public bool AutoStart { get; set; }
    public bool RestoreOnStart { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    /// <summary>
    /// A number of days, the unit that DatabaseService.CleanupTrash takes.
    /// </summary>
    public int TrashRetentionDays { get; set; } = 30;
    public string Language { get; set; } = "ko";
    public bool GuideShown { get; set; }

    // Update
    public bool AutoUpdateEnabled { get; set; } = true;
    public bool AutoUpdateSilent { get; set; }
    /// <summary>
    /// Measured in hours.
    /// </summary>
    public int AutoUpdateIntervalHours { get; set; } = 24;
    /// <summary>
    /// Kept as text rather than a DateTime, and empty on a new instance.
    /// </summary>
    public string LastUpdateCheck { get; set; } = "";

    // New notes
    public string DefaultColor { get; set; } = "#FFF9C4";
    /// <summary>
    /// The starting font for new notes; Note uses the same font name as its own default.
    /// </summary>
    public string DefaultFontFamily { get; set; } = "맑은 고딕";
    /// <summary>
    /// These new-note defaults have the same values as the initializers on Note.
    /// </summary>
    public double DefaultFontSize { get; set; } = 14;
    public double DefaultOpacity { get; set; } = 1.0;
    public double DefaultWidth { get; set; } = 280;
    public double DefaultHeight { get; set; } = 320;
    public double FoldedWidth { get; set; } = 200;

    // Appearance and behaviour
    public string Theme { get; set; } = "light";
    public bool AnimationEnabled { get; set; } = true;
    public string AnimationStyle { get; set; } = "slide";
    public string AnimationSpeed { get; set; } = "normal";
    public bool MiniModeEnabled { get; set; }
    /// <summary>
    /// The mini-mode size, in the same units as DefaultWidth and DefaultHeight.
    /// </summary>
    public double MiniModeWidth { get; set; } = 60;
    public double MiniModeHeight { get; set; } = 60;
    public bool MiniModeAutoStack { get; set; } = true;
    public bool MiniModeHoverPreview { get; set; } = true;
    public bool MiniModeShowInitial { get; set; } = true;
    public string MagnetMiniLevel { get; set; } = "normal";
    public string MagnetFoldedLevel { get; set; } = "weak";
    /// <summary>
    /// A counter that starts at 3.
    /// </summary>
    public int LinkHoverHintsRemaining { get; set; } = 3;

    // Hotkeys
    public string HotkeyNewNote { get; set; } = "Ctrl+Shift+N";
    public string HotkeyNoteList { get; set; } = "Ctrl+Shift+L";
    public string HotkeyToggleAll { get; set; } = "Ctrl+Shift+S";
    public string HotkeySearch { get; set; } = "Ctrl+Shift+F";
    /// <summary>
    /// Uses the Win modifier, which HotkeyService maps to MOD_WIN.
    /// </summary>
    public string HotkeyClipboardNote { get; set; } = "Win+Shift+V";

    // Notifications: a sound is a built-in key, "custom:<file>", or "" for none
    public bool NotifySoundEnabled { get; set; } = true;
    public bool NotifyPreviewEnabled { get; set; } = true;
    public bool DndEnabled { get; set; }
    public bool DndScheduleEnabled { get; set; }
    /// <summary>
    /// Stored as "HH:mm" text. With the defaults the start is later in the day than the end.
    /// </summary>
    public string DndStart { get; set; } = "22:00";
    public string DndEnd { get; set; } = "08:00";
    public string SoundReceive { get; set; } = "winreceive";
    public string SoundSend { get; set; } = "";
    public string SoundCreate { get; set; } = "newmemo";
    public string SoundDelete { get; set; } = "win7trash";
    public string SoundClose { get; set; } = "memoclose";
    public string SoundReminder { get; set; } = "winreceive";

    // App lock ("" = no lock)
    public string AppLockHash { get; set; } = "";
    /// <summary>
    /// Kept beside AppLockHash; both start empty.
    /// </summary>
    public string AppLockSalt { get; set; } = "";

    // Backup
    public bool AutoBackup { get; set; }
    public string AutoBackupPath { get; set; } = "";
    /// <summary>
    /// Measured in hours, like AutoUpdateIntervalHours.
    /// </summary>
    public int AutoBackupIntervalHours { get; set; } = 24;
    /// <summary>
    /// Kept as text and empty on a new instance, like LastUpdateCheck.
    /// </summary>
    public string LastBackupTime { get; set; } = "";

    // Online
    public bool OnlineEnabled { get; set; }
    public string OnlineServerUrl { get; set; } = "https://memo.example";
    public string OnlineToken { get; set; } = "";
    public string OnlineUserId { get; set; } = "";
    public string OnlineNickname { get; set; } = "";
    public string OnlineFriendCode { get; set; } = "";
    public string OnlineEmail { get; set; } = "";
    public string LastSentFriendCode { get; set; } = "";
    /// <summary>
    /// Both collections start empty, so neither is null on a new instance.
    /// </summary>
    public List<string> FavoriteFriends { get; set; } = new();
    /// <summary>
    /// Maps a string key to a time; it starts empty.
    /// </summary>
    public Dictionary<string, DateTime> FriendLastSent { get; set; } = new();

    // Window places (a negative X or Y means none is stored yet)
    public double FriendsX { get; set; } = -1;
    public double FriendsY { get; set; } = -1;
    /// <summary>
    /// The size defaults apply even while FriendsX and FriendsY are still negative.
    /// </summary>
    public double FriendsWidth { get; set; } = 720;
    public double FriendsHeight { get; set; } = 640;
    public bool FriendsSidebarCollapsed { get; set; }
    public double NoteListX { get; set; } = -1;
    public double NoteListY { get; set; } = -1;
    public double NoteListWidth { get; set; } = 820;
    public double NoteListHeight { get; set; } = 560;
}
