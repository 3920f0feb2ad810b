using System.Windows;
using StickyMemo.Models;
using StickyMemo.Services;
using StickyMemo.ViewModels;
using StickyMemo.Views;

namespace StickyMemo;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Static so it stays referenced for the life of the process; it is created owned in OnStartup
    /// and only released and disposed in OnExit.
    /// </summary>
    private static System.Threading.Mutex? _mutex;
    /// <summary>
    /// Tray icon that shows every balloon in the app; all balloon clicks go to the single
    /// BalloonTipClicked handler in SetupTray.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private HotkeyService? _hotkeyService;
    private NoteListWindow? _noteListWindow;
    /// <summary>
    /// One window per note Id; OpenNoteWindow checks it before creating a window. Adds and removes
    /// are done under _openNotesLock, and the delete, hide and Closed handlers all remove the
    /// window, so a window can be removed more than once without harm.
    /// </summary>
    private readonly List<StickyNoteWindow> _openNotes = [];
    private readonly object _openNotesLock = new();
    /// <summary>
    /// Zero-size, never-visible window that exists only to own a window handle, which SetupHotkeys
    /// passes to HotkeyService.Register.
    /// </summary>
    private System.Windows.Window? _hiddenWindow;
    /// <summary>
    /// Recreated on each SetupAutoBackup call; ShowSettings stops the old one first so two timers
    /// never tick together.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _autoBackupTimer;
    /// <summary>
    /// Last note a reminder opened; it is never cleared, so later balloon clicks with no other
    /// pending action reopen it.
    /// </summary>
    private Models.Note? _lastReminderNote;
    private Views.FriendsWindow? _friendsWindow;
    private Views.SettingsWindow? _settingsWindow;
    /// <summary>
    /// Decides whether ToggleAllNotes hides or shows next; it is set only by HideAllNotes and
    /// ShowAllNotes.
    /// </summary>
    private bool _allVisible = true;
    /// <summary>
    /// Version from the last update check, shown in the confirmation prompt when the update balloon
    /// is clicked.
    /// </summary>
    private string _updateVersion = "";
    /// <summary>
    /// Resolved theme, "light" or "dark", never "system"; ApplyTheme writes it and the title bar
    /// and tray menu theming read it.
    /// </summary>
    private string _currentTheme = "light";
    /// <summary>
    /// Set by CreateReceivedNote and cleared once a balloon click reopens it.
    /// </summary>
    private Models.Note? _lastReceivedNote;
    /// <summary>
    /// Tells the balloon click handler that the latest friend balloon was about requests, so a
    /// click opens the friends view.
    /// </summary>
    private bool _pendingFriendRequestBalloon;
    /// <summary>
    /// Count shown in the tray Friends label. SyncPendingFriendRequestsAsync sets it from the
    /// server, a pushed request adds one, and opening the friends window resets it to zero.
    /// </summary>
    private int _pendingFriendRequestCount;
    /// <summary>
    /// Highest priority in the balloon click handler; it is cleared on the first click so the
    /// update prompt appears only once per check.
    /// </summary>
    private bool _updateAvailable;
    private System.Windows.Forms.ContextMenuStrip? _trayMenu;
    private System.Windows.Threading.DispatcherTimer? _cleanupTimer;
    /// <summary>
    /// Keeps the four OnlineService event handlers subscribed at most once, however many times
    /// InitializeOnlineService runs.
    /// </summary>
    private bool _onlineInitialized;
    /// <summary>
    /// Created on the first signed-in InitializeOnlineService call and reused after that; it is
    /// stopped on sign-out and on exit.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pollTimer;
    /// <summary>
    /// Re-entry guard so a poll tick and an InitializeOnlineService call cannot fetch and create
    /// the same pending memos at the same time.
    /// </summary>
    private bool _isPolling;
    /// <summary>
    /// Group-send recipients keyed by the Id of the note written for them. OnSendMemoToFriends
    /// fills it and ShowSendMemoDialog uses and removes the entry.
    /// </summary>
    private readonly Dictionary<string, List<Models.Friend>> _pendingBulkSendTargets = new();

    /// <summary>
    /// Platform DWM call that ApplyTitleBarTheme uses to switch native title bars between dark and
    /// light.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Setup order matters here: the single-instance check comes before anything touches the
    /// database, the theme comes before the lock dialog, and the hidden window exists before
    /// hotkeys are registered.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Marking dispatcher exceptions as handled keeps the UI thread running after an error in
        // any UI handler instead of ending the process.
        DispatcherUnhandledException += (s, args) =>
        {
            args.Handled = true;
        };
        // The AppDomain handler only subscribes and does nothing; unobserved task exceptions are
        // marked observed so faulted fire-and-forget tasks cause no later error.
        AppDomain.CurrentDomain.UnhandledException += (s, args) => { };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) => { args.SetObserved(); };

        // The Local\ prefix limits the mutex to the current session, and the user name gives each
        // user their own instance; the pipe name uses the same suffix.
        var mutexName = "Local\\StickyMemo_SingleInstance_" + Environment.UserName;
        // initiallyOwned is true, so when createdNew comes back true this process owns the mutex;
        // false means another process already holds the name.
        _mutex = new System.Threading.Mutex(true, mutexName, out bool createdNew);

        // This is a second launch: it forwards its first argument to the running instance and
        // shows an "already running" message only when there was nothing to forward or the pipe
        // could not be reached.
        if (!createdNew)
        {
            // A stickymemo:// link opened while the app runs is handed to the running instance.
            if (!ForwardUrlSchemeArgs(e.Args))
                System.Windows.MessageBox.Show("StickyMemo가 이미 실행 중입니다.", "StickyMemo",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Shutdown only queues the exit, so the return is what keeps the rest of startup from
            // running in the second instance.
            Shutdown();
            return;
        }

        base.OnStartup(e);
        // Done after base.OnStartup and only in the single running instance, so a second launch
        // never touches update files.
        UpdateService.CleanupOldFiles();

        // Re-registers the stickymemo: URL protocol under the current user on every start, so the
        // command always points at wherever this executable now lives. Any registry failure is
        // ignored.
        try
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // An empty path skips registration rather than writing a command with no program.
            var mainModule = currentProcess.MainModule?.FileName ?? "";
            if (!string.IsNullOrEmpty(mainModule))
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\stickymemo");
                key?.SetValue("", "URL:StickyMemo Protocol");
                // An empty "URL Protocol" value is what makes the shell treat this key as a URL
                // protocol handler.
                key?.SetValue("URL Protocol", "");
                using var iconKey = key?.CreateSubKey("DefaultIcon");
                iconKey?.SetValue("", mainModule + ",0");
                using var cmdKey = key?.CreateSubKey(@"shell\open\command");
                // The quoted %1 passes the whole link as the first argument, which arrives in
                // e.Args and reaches HandleUrlSchemeArgs, or is forwarded by ForwardUrlSchemeArgs.
                cmdKey?.SetValue("", $"\"{mainModule}\" \"%1\"");
            }
        }
        catch { }

        Helpers.IconGenerator.EnsureIconExists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico"));
        // The database must be initialized before the cleanup calls below and before any note is
        // loaded.
        Services.DatabaseService.Instance.Initialize();
        var startSettings = SettingsService.Instance.Load();
        DatabaseService.Instance.CleanupTrash(startSettings.TrashRetentionDays);
        // Received-memo Ids older than the given number of days are dropped; this is the record
        // IsMemoReceived and MarkMemoReceived use to avoid duplicates.
        DatabaseService.Instance.CleanupOldReceivedMemoIds(30);

        // The daily cleanup reloads settings on each tick, so a changed retention period applies
        // without a restart; errors are ignored so the timer keeps running.
        _cleanupTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _cleanupTimer.Tick += (_, _) =>
        {
            try
            {
                var settings = SettingsService.Instance.Load();
                DatabaseService.Instance.CleanupTrash(settings.TrashRetentionDays);
                DatabaseService.Instance.CleanupOldReceivedMemoIds(30);
            }
            catch (Exception) { }
        };
        _cleanupTimer.Start();

        // Language is applied before any window or menu text is built; ApplyTheme later calls
        // Reapply because it clears the merged dictionaries.
        Services.LocalizationService.Instance.Apply(startSettings.Language);

        // The theme is applied before the lock dialog so it is themed too. _trayMenu is still null
        // here, so ApplyTheme skips the tray, and SetupTray themes it itself.
        ApplyTheme(startSettings.Theme);

        // If the lock is on and the dialog is cancelled or fails three times, the app exits before
        // any tray, hotkey or note window exists.
        if (LockService.IsEnabled() && !PromptAppUnlock(startSettings))
        {
            Shutdown();
            return;
        }

        // Lets the "system" theme follow Windows; OnExit unsubscribes because SystemEvents is
        // static and would keep this App referenced.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnSystemThemeChanged;

        // Show followed by Hide forces the window handle to be created without the window ever
        // being seen, which hotkey registration needs.
        _hiddenWindow = new Window { Width = 0, Height = 0, WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false };
        _hiddenWindow.Show();
        _hiddenWindow.Hide();

        // The tray must exist before the reminder, scheduled-send and backup setup, because their
        // callbacks report through _trayIcon balloons.
        SetupTray();
        SetupHotkeys();
        SetupReminders();
        SetupScheduledSends();
        SetupAutoBackup(startSettings);
        ApplyAnimationSettings(startSettings);
        // These are static settings on StickyNoteWindow, so they must be set before RestoreNotes
        // creates the first window.
        StickyNoteWindow.ConfigureMiniMode(
            startSettings.MiniModeEnabled,
            startSettings.MiniModeWidth,
            startSettings.MiniModeHeight,
            startSettings.MiniModeAutoStack,
            startSettings.MiniModeHoverPreview,
            startSettings.MiniModeShowInitial);
        StickyNoteWindow.ConfigureMagnet(startSettings.MagnetMiniLevel, startSettings.MagnetFoldedLevel);

        if (startSettings.RestoreOnStart)
            RestoreNotes();

        // An async void call: startup goes on once it reaches its first await, so restoring notes
        // and the later steps do not wait for the network.
        InitializeOnlineService(startSettings);

        // The pipe listener starts before this launch's own arguments are handled, so links
        // forwarded by later launches are caught from the start.
        ListenForUrlSchemeArgs();
        HandleUrlSchemeArgs(e.Args);

        // Fire-and-forget; CheckAndPromptUpdate rate-limits itself by LastUpdateCheck and reports
        // only through balloons.
        if (startSettings.AutoUpdateEnabled)
            CheckAndPromptUpdate(startSettings);

        if (!startSettings.GuideShown)
        {
            // ApplicationIdle priority shows the guide only after startup work and note windows
            // are done. GuideShown is saved even if the guide throws, so a broken guide is not
            // retried on every start.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
            {
                try { new GuideWindow().ShowDialog(); }
                catch (Exception) { }
                // Settings are reloaded rather than reusing startupSettings, so values saved by
                // other code since startup are not overwritten.
                var s = SettingsService.Instance.Load();
                s.GuideShown = true;
                SettingsService.Instance.Save(s);
            });
        }
    }

    /// <summary>
    /// Starts a new copy of the executable through the shell and then shuts this one down; if the
    /// launch throws, the app still shuts down.
    /// </summary>
    internal void RestartApp()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true
                });
        }
        catch (Exception) { }
        Shutdown();
    }

    /// <summary>
    /// Allows three attempts. Cancelling or closing the dialog fails at once, a wrong password
    /// shows a warning and loops, and the third wrong password returns false.
    /// </summary>
    private bool PromptAppUnlock(AppSettings settings)
    {
        for (int i = 0; i < 3; i++)
        {
            var dlg = new LockDialog(false);
            if (dlg.ShowDialog() != true) return false;
            if (LockService.Verify(dlg.Password, settings.AppLockHash, settings.AppLockSalt)) return true;
            System.Windows.MessageBox.Show(Services.LocalizationService.T("Lock.Wrong"), Services.LocalizationService.T("Lock.Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        return false;
    }

    private void ApplyAnimationSettings(AppSettings settings)
    {
        // Maps the speed name to milliseconds: "slow" gives 300, "normal" gives 180, and any other
        // value, including an unknown or null name, gives 120.
        double durationMs = settings.AnimationSpeed switch
        {
            "slow" => 300,
            "normal" => 180,
            _ => 120
        };
        StickyNoteWindow.ConfigureAnimation(settings.AnimationEnabled, settings.AnimationStyle, durationMs);
    }

    private void SetupAutoBackup(AppSettings settings)
    {
        // An interval of zero or less falls back to 24 hours for the timer. The timer is always
        // created but starts only when backup is on and a path is set.
        _autoBackupTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromHours(settings.AutoBackupIntervalHours > 0 ? settings.AutoBackupIntervalHours : 24)
        };
        _autoBackupTimer.Tick += (_, _) => RunAutoBackup();
        if (settings.AutoBackup && !string.IsNullOrEmpty(settings.AutoBackupPath))
        {
            // A missing or unparseable LastBackupTime becomes MinValue, so the first start with
            // backup enabled backs up at once.
            var lastBackup = DateTime.TryParse(settings.LastBackupTime, out var lb) ? lb : DateTime.MinValue;
            // Catches up on a missed backup at start. For example, with a 6-hour interval and a
            // last backup 8 hours ago, 8 >= 6 and it runs now. With an interval of 0 the
            // comparison is against zero, so it runs on every start.
            if (DateTime.Now - lastBackup >= TimeSpan.FromHours(settings.AutoBackupIntervalHours))
                RunAutoBackup();
            _autoBackupTimer.Start();
        }
    }

    /// <summary>
    /// Reloads settings on each run, so backup being turned off or the path being changed takes
    /// effect without recreating the timer. Any failure shows a warning balloon, and LastBackupTime
    /// is saved only after a full success.
    /// </summary>
    private void RunAutoBackup()
    {
        try
        {
            var settings = SettingsService.Instance.Load();
            if (!settings.AutoBackup || string.IsNullOrEmpty(settings.AutoBackupPath)) return;
            Directory.CreateDirectory(settings.AutoBackupPath);
            var backupFile = Path.Combine(settings.AutoBackupPath,
                $"StickyMemo_Auto_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            // The database file is copied into a fixed temp folder and that folder is zipped, so
            // the archive holds only the copy and not the open live file.
            var tempDir = Path.Combine(Path.GetTempPath(), "StickyMemoAutoBackup");
            // Clearing leftovers from an earlier failed run keeps stray files out of the new
            // archive.
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            var dbPath = Services.DatabaseService.Instance.DbPath;
            System.IO.File.Copy(dbPath, Path.Combine(tempDir, "stickymemo.db"), true);
            // ZipFile.CreateFromDirectory throws if the destination exists, and two backups in the
            // same second would share a name.
            if (File.Exists(backupFile)) File.Delete(backupFile);
            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, backupFile);
            Directory.Delete(tempDir, true);
            // The yyyyMMdd_HHmmss names sort by time as plain text, so descending order puts the
            // newest first and Skip(7) keeps the newest seven. With nine archives, the two oldest
            // are deleted.
            var oldBackups = Directory.GetFiles(settings.AutoBackupPath, "StickyMemo_Auto_*.zip")
                .OrderByDescending(f => f).Skip(7).ToList();
            foreach (var old in oldBackups) File.Delete(old);
            // The round-trip "o" format is what SetupAutoBackup parses on the next start to decide
            // whether a catch-up backup is due.
            settings.LastBackupTime = DateTime.Now.ToString("o");
            SettingsService.Instance.Save(settings);
        }
        catch (Exception ex)
        {
            _trayIcon?.ShowBalloonTip(5000, "StickyMemo", "자동 백업 실패: " + ex.Message, System.Windows.Forms.ToolTipIcon.Warning);
        }
    }

    private void SetupTray()
    {
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = CreateDefaultIcon(),
            Text = "StickyMemo",
            Visible = true
        };

        _trayMenu = new System.Windows.Forms.ContextMenuStrip();
        // No image column is reserved, because the menu items carry text only.
        _trayMenu.ShowImageMargin = false;

        // Items are built by BuildTrayMenuItems so RebuildTrayMenu can clear and rebuild the same
        // menu when language, login or mini mode changes.
        BuildTrayMenuItems();

        ApplyTrayMenuTheme();

        _trayIcon.ContextMenuStrip = _trayMenu;

        // Only a left click creates a note; a right click is left to the ContextMenuStrip.
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                Dispatcher.BeginInvoke(CreateNewNote);
        };

        // One handler serves every balloon. The flags decide what a click does, in this order:
        // update prompt, pending friend requests, last received note, last reminder note. A click
        // therefore acts on whichever flag is set, not necessarily on the balloon that was
        // clicked.
        _trayIcon.BalloonTipClicked += (_, _) => Dispatcher.BeginInvoke(async () =>
        {
            if (_updateAvailable)
            {
                // Cleared before the prompt, so a second click does not ask again and a "No"
                // answer is final until the next update check.
                _updateAvailable = false;
                if (System.Windows.MessageBox.Show("StickyMemo v" + _updateVersion + "(으)로 업데이트하시겠습니까?\n앱이 재시작됩니다.",
                    "업데이트", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    // On success the app restarts to apply the update; on failure it shows a
                    // warning and keeps running the current version.
                    var ok = await UpdateService.Instance.DownloadAndApplyUpdateAsync();
                    if (ok) RestartApp();
                    else System.Windows.MessageBox.Show("업데이트 다운로드에 실패했습니다.", "업데이트 실패",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            else if (_pendingFriendRequestBalloon)
            {
                _pendingFriendRequestBalloon = false;
                var loginCheck = SettingsService.Instance.Load();
                // Signed-in users go straight to the friends window; otherwise the settings window
                // opens on its friends tab so they can sign in.
                if (loginCheck.OnlineEnabled && !string.IsNullOrEmpty(loginCheck.OnlineToken))
                    ShowFriendsWindow();
                else
                    ShowSettingsToFriendsTab();
            }
            else if (_lastReceivedNote != null)
            {
                // Cleared after opening, so a later click falls through to the reminder note
                // instead of reopening the same received note.
                OpenNote(_lastReceivedNote);
                _lastReceivedNote = null;
            }
            else if (_lastReminderNote != null)
                OpenNote(_lastReminderNote);
        });
    }

    private System.Drawing.Icon CreateDefaultIcon()
    {
        return Helpers.IconGenerator.CreateTrayIcon();
    }

    private void SetupHotkeys()
    {
        // Hotkeys are registered against the hidden window's handle, so they work while no note
        // window exists.
        _hotkeyService = new HotkeyService();
        _hotkeyService.Register(_hiddenWindow!);

        // Every handler only queues the action on the dispatcher, so the UI work runs on the UI
        // thread whatever thread calls the handler.
        _hotkeyService.SetHandler(HotkeyService.HotkeyId.NewNote, () =>
            Dispatcher.BeginInvoke(CreateNewNote));

        _hotkeyService.SetHandler(HotkeyService.HotkeyId.NoteList, () =>
            Dispatcher.BeginInvoke(ToggleNoteList));

        _hotkeyService.SetHandler(HotkeyService.HotkeyId.ToggleAll, () =>
            Dispatcher.BeginInvoke(ToggleAllNotes));

        _hotkeyService.SetHandler(HotkeyService.HotkeyId.Search, () =>
            Dispatcher.BeginInvoke(ShowSearch));

        _hotkeyService.SetHandler(HotkeyService.HotkeyId.ClipboardNote, () =>
            Dispatcher.BeginInvoke(CreateFromClipboard));

        // Favorite slots 1 to 9 use hotkey ids 9011 to 9019; for example i = 0 gives id 9011 and
        // slot 1. The slot is copied into a new local each pass so every closure keeps its own
        // value.
        for (int i = 0; i < 9; i++)
        {
            int slot = i + 1;
            _hotkeyService.SetHandler((HotkeyService.HotkeyId)(9011 + i), () =>
                Dispatcher.BeginInvoke(() => OpenFavorite(slot)));
        }
    }

    private void SetupReminders()
    {
        // A null note means the reminder's note no longer exists. The balloon then shows that
        // message and nothing opens.
        ReminderService.Instance.ReminderTriggered += (reminder, note) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                NotificationService.Instance.Play(SoundEvent.Reminder);
                // A blank title falls back to the content, cut to 50 characters plus "..." when
                // longer; 80 characters of content show as the first 50 followed by "...".
                var noteTitle = note == null ? "설정해둔 메모가 삭제되어 열 수 없습니다."
                    : (string.IsNullOrWhiteSpace(note.Title) ? (note.Content.Length > 50 ? note.Content.Substring(0, 50) + "..." : note.Content) : note.Title);
                _trayIcon?.ShowBalloonTip(5000, "🔔 StickyMemo 알림",
                    noteTitle, System.Windows.Forms.ToolTipIcon.Info);
                if (note == null) return;

                // Stored so a click on this balloon reopens the note through the handler in
                // SetupTray.
                _lastReminderNote = note;
                OpenNote(note);

                // OpenNote may have created a new window, so it is looked up again to unfold,
                // activate and flash it.
                var noteWin = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
                if (noteWin != null)
                {
                    if (noteWin.ViewModel.IsFolded)
                        noteWin.ViewModel.IsFolded = false;
                    noteWin.Activate();
                    noteWin.PlayReminderFlash();
                }
            });
        };
        ReminderService.Instance.Start();
    }

    private void SetupScheduledSends()
    {
        // Reports the outcome of a scheduled send in a balloon; a failed send with no ErrorMessage
        // shows a generic error text.
        ScheduledSendService.Instance.ScheduledSendCompleted += (scheduled, success) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (success)
                {
                    NotificationService.Instance.Play(SoundEvent.Send);
                    _trayIcon?.ShowBalloonTip(5000, "⏰ 예약 전송 완료",
                        $"{scheduled.FriendName}에게 메모를 전송했습니다.", System.Windows.Forms.ToolTipIcon.Info);
                }
                else
                {
                    _trayIcon?.ShowBalloonTip(5000, "⏰ 예약 전송 실패",
                        $"{scheduled.FriendName}에게 전송 실패: {scheduled.ErrorMessage ?? "알 수 없는 오류"}", System.Windows.Forms.ToolTipIcon.Warning);
                }
            });
        };
        ScheduledSendService.Instance.Start();
    }

    /// <summary>
    /// Opens every visible note at startup. All windows are created and wired first and then shown,
    /// while BatchRestoreMode is on, and the fade-in is played once afterwards so they appear
    /// together.
    /// </summary>
    private void RestoreNotes()
    {
        var notes = DatabaseService.Instance.GetVisibleNotes();
        if (notes.Count == 0) return;

        StickyNoteWindow.BatchRestoreMode = true;
        var windows = new List<StickyNoteWindow>();

        foreach (var note in notes)
        {
            // Skips notes that already have a window, so running this again does not open
            // duplicates.
            if (_openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id) != null)
                continue;

            var vm = new NoteViewModel(note);
            var window = new StickyNoteWindow(vm);
            // The wiring here matches OpenNoteWindow so restored notes behave like newly opened
            // ones, but restored windows are not forced to the front.
            WireNoteWindow(window);

            // When a note's view model reports a new note, that note is opened through the normal
            // path.
            vm.NoteCreated += (Models.Note newNote) => OpenNoteWindow(newNote);

            // Delete and hide both take the window out of the list and close it; the Closed
            // handler removes it again, which has no effect once it is gone.
            vm.DeleteRequested += _ =>
            {
                lock (_openNotesLock) _openNotes.Remove(window);
                try { window.Close(); } catch { }
            };

            vm.HideRequested += _ =>
            {
                lock (_openNotesLock) _openNotes.Remove(window);
                try { window.Close(); } catch { }
            };

            window.Closed += (_, _) =>
            {
                lock (_openNotesLock) _openNotes.Remove(window);
            };

            // Added before Show, so a lookup by Id during showing already finds this window.
            lock (_openNotesLock) _openNotes.Add(window);
            windows.Add(window);
        }

        foreach (var window in windows)
            window.Show();

        // Loaded priority runs after the queued show and layout work, so the fade-in starts on
        // windows that are already laid out.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            StickyNoteWindow.BatchRestoreMode = false;
            foreach (var window in windows)
                window.PlayBatchFadeIn();
        });
    }

    /// <summary>
    /// A new note gets the default style and size and is centered in the work area with jitter.
    /// Random.Shared.Next(-50, 50) gives -50 to 49, so on a 1920-wide area with width 260 the left
    /// edge lands between 780 and 879.
    /// </summary>
    private void CreateNewNote()
    {
        var settings = SettingsService.Instance.Load();
        var note = new Models.Note
        {
            Color = settings.DefaultColor,
            FontFamily = settings.DefaultFontFamily,
            FontSize = settings.DefaultFontSize,
            Opacity = settings.DefaultOpacity,
            Width = settings.DefaultWidth,
            Height = settings.DefaultHeight,
            PosX = SystemParameters.WorkArea.Width / 2 - settings.DefaultWidth / 2 + Random.Shared.Next(-50, 50),
            PosY = SystemParameters.WorkArea.Height / 2 - settings.DefaultHeight / 2 + Random.Shared.Next(-50, 50)
        };

        // Saved before the window opens, so the window's view model starts from a stored record.
        DatabaseService.Instance.SaveNote(note);
        OpenNoteWindow(note);
        NotificationService.Instance.Play(SoundEvent.Create);
    }

    /// <summary>
    /// Builds the templates submenu. Dates inside the templates are fixed when the menu is built,
    /// not when an item is clicked, so they stay as of the last RebuildTrayMenu.
    /// </summary>
    private System.Windows.Forms.ToolStripMenuItem BuildTemplateMenu()
    {
        var templatesMenu = new System.Windows.Forms.ToolStripMenuItem(Services.LocalizationService.T("Tray.Templates"));

        var templates = new (string icon, string name, string title, string content, string color)[]
        {
            ("📋", "회의록", "회의록", $"📅 날짜: {DateTime.Now:yyyy-MM-dd}\n👥 참석자: \n\n📌 안건:\n1. \n\n✅ 결정사항:\n- \n\n📝 할 일:\n- [ ] ", "#B3E5FC"),
            ("✅", "할 일", "할 일 목록", "- [ ] \n- [ ] \n- [ ] \n- [ ] \n- [ ] ", "#C8E6C9"),
            ("📓", "일기", $"{DateTime.Now:yyyy-MM-dd} 일기", "오늘의 날씨: \n오늘의 기분: \n\n📝 오늘 한 일:\n\n💭 느낀 점:\n", "#E1BEE7"),
            ("💡", "아이디어", "아이디어", "💡 핵심 아이디어:\n\n🎯 목표:\n\n📋 필요한 것:\n- \n\n📝 메모:\n", "#FFF9C4"),
            ("📞", "통화 메모", "통화 메모", $"📅 {DateTime.Now:yyyy-MM-dd HH:mm}\n📞 상대방: \n📱 연락처: \n\n📝 내용:\n\n✅ 후속 조치:\n- ", "#FFE0B2"),
            ("📅", "주간 계획", $"주간 계획 ({DateTime.Now:MM/dd}~)", $"📅 월: \n📅 화: \n📅 수: \n📅 목: \n📅 금: \n📅 토: \n📅 일: \n\n🎯 이번 주 목표:\n- ", "#B3E5FC"),
            ("🛒", "쇼핑 리스트", "쇼핑 리스트", "🛒 마트\n- [ ] \n- [ ] \n- [ ] \n\n🏪 편의점\n- [ ] \n- [ ] \n\n💰 예산: ", "#FFCCBC"),
            ("📖", "독서 메모", "독서 메모", "📖 책 제목: \n✍️ 저자: \n📄 페이지: \n\n💬 인상 깊은 구절:\n\n📝 내 생각:\n\n⭐ 평점: /5", "#D1C4E9"),
            ("🏋️", "운동 기록", $"{DateTime.Now:MM/dd} 운동", "🏋️ 운동 종류: \n⏱️ 시간: 분\n\n📋 세트 기록:\n1. \n2. \n3. \n\n💪 컨디션: /10\n📝 메모: ", "#C8E6C9"),
            ("🎯", "목표 설정", "목표", "🎯 목표: \n📅 기한: \n\n📋 실행 계획:\n1. \n2. \n3. \n\n📊 진행 상황:\n[ ] 25%  [ ] 50%  [ ] 75%  [ ] 100%\n\n📝 메모: ", "#F8BBD0"),
            ("✈️", "여행 계획", "여행 계획", "✈️ 목적지: \n📅 기간: ~\n👥 인원: \n\n🏨 숙소:\n🚗 교통:\n\n📋 일정:\nDay 1: \nDay 2: \n\n🧳 준비물:\n- [ ] \n- [ ] \n\n💰 예산: ", "#B2DFDB"),
            ("🍳", "레시피", "레시피", "🍳 요리명: \n⏱️ 조리시간: 분\n👥 인분: \n\n📋 재료:\n- \n- \n- \n\n📝 만드는 법:\n1. \n2. \n3. \n\n💡 팁: ", "#FFE0B2"),
        };

        // Icon and name form the menu label; title, content and color go into the new note.
        foreach (var (icon, name, title, content, color) in templates)
        {
            templatesMenu.DropDownItems.Add($"{icon}  {name}", null, (_, _) =>
                Dispatcher.BeginInvoke(() => CreateNoteFromTemplate(title, content, color)));
        }

        return templatesMenu;
    }

    /// <summary>
    /// The note is at least 280 x 320 whatever the defaults are. The fixed offsets 140 and 160 are
    /// half of those minimums, so it is roughly centered, with Next(-40, 40) adding -40 to 39.
    /// Settings not set here use the Note defaults.
    /// </summary>
    private void CreateNoteFromTemplate(string title, string content, string color)
    {
        var settings = SettingsService.Instance.Load();
        var note = new Models.Note
        {
            Title = title,
            Content = content,
            Color = color,
            FontFamily = settings.DefaultFontFamily,
            FontSize = settings.DefaultFontSize,
            Width = System.Math.Max(settings.DefaultWidth, 280),
            Height = System.Math.Max(settings.DefaultHeight, 320),
            PosX = SystemParameters.WorkArea.Width / 2 - 140 + Random.Shared.Next(-40, 40),
            PosY = SystemParameters.WorkArea.Height / 2 - 160 + Random.Shared.Next(-40, 40)
        };

        DatabaseService.Instance.SaveNote(note);
        OpenNoteWindow(note);
    }

    /// <summary>
    /// Shows a note from outside its window (list, search, favorite, reminder, balloon). An open
    /// window is unfolded, raised and flashed. A note without one is brought back to visible,
    /// unfolded, unarchived and undeleted, moved onto the screen, saved and opened.
    /// </summary>
    private void OpenNote(Models.Note note)
    {
        var existingWindow = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        if (existingWindow != null)
        {
            if (existingWindow.ViewModel.IsFolded)
                existingWindow.ViewModel.ToggleFoldCommand.Execute(null);
            existingWindow.Show();
            existingWindow.Activate();
            // Topmost is set to true here and is not changed back in this method.
            existingWindow.Topmost = true;
            existingWindow.BringToFrontFlash();
            return;
        }

        // Clearing ArchivedAt and DeletedAt means opening a note from the archive or trash also
        // restores it there.
        note.IsVisible = true;
        if (note.IsFolded) note.IsFolded = false;
        if (note.ArchivedAt != null) note.ArchivedAt = null;
        if (note.DeletedAt != null) note.DeletedAt = null;

        var screen = SystemParameters.WorkArea;
        // Keeps a 30-pixel margin inside the work area. With a right edge of 1920, width 300 and
        // PosX 1800, 1800 + 300 > 1890, so PosX becomes 1590. The left clamp runs second, so a
        // note wider than the area minus 60 ends up at the left margin.
        if (note.PosX + note.Width > screen.Right - 30)
            note.PosX = screen.Right - note.Width - 30;
        if (note.PosX < screen.Left + 30)
            note.PosX = screen.Left + 30;
        if (note.PosY + note.Height > screen.Bottom - 30)
            note.PosY = screen.Bottom - note.Height - 30;
        if (note.PosY < screen.Top + 30)
            note.PosY = screen.Top + 30;

        // The restored flags and clamped position are saved before the window reads the note.
        DatabaseService.Instance.SaveNote(note);
        OpenNoteWindow(note);
        var restoredWin = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        restoredWin?.BringToFrontFlash();
    }

    /// <summary>
    /// Central opener that guarantees one window per note Id. An existing window is only shown and
    /// raised; a new one gets the same event wiring as in RestoreNotes, is added to _openNotes and
    /// is shown.
    /// </summary>
    private void OpenNoteWindow(Models.Note note)
    {
        var existing = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        if (existing != null)
        {
            existing.Show();
            ForceWindowToFront(existing);
            return;
        }

        var vm = new NoteViewModel(note);
        var window = new StickyNoteWindow(vm);
        WireNoteWindow(window);

        vm.NoteCreated += (Models.Note newNote) => OpenNoteWindow(newNote);

        // Deleting or hiding the note removes its window from the list and closes it; a Close that
        // throws is ignored.
        vm.DeleteRequested += _ =>
        {
            lock (_openNotesLock) _openNotes.Remove(window);
            try { window.Close(); } catch { }
        };

        vm.HideRequested += _ =>
        {
            lock (_openNotesLock) _openNotes.Remove(window);
            try { window.Close(); } catch { }
        };

        window.Closed += (_, _) =>
        {
            lock (_openNotesLock) _openNotes.Remove(window);
        };

        lock (_openNotesLock) _openNotes.Add(window);
        window.Show();
        ForceWindowToFront(window);
    }

    /// <summary>
    /// Makes the window topmost and focused for 400 ms so it comes above other applications, then
    /// sets Topmost back to the note's pin state, which is read before the change.
    /// </summary>
    private void ForceWindowToFront(StickyNoteWindow window)
    {
        try
        {
            var wasPinned = window.ViewModel.IsPinned;
            window.Topmost = true;
            window.Activate();
            try { window.Focus(); } catch { }
            var restoreTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            restoreTimer.Tick += (_, _) =>
            {
                // The timer stops itself on its first tick, so it fires only once.
                restoreTimer.Stop();
                // Restoring Topmost is wrapped because the window may already be closed when the
                // timer fires.
                try { window.Topmost = wasPinned; } catch { }
            };
            restoreTimer.Start();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Does nothing when the clipboard holds no text. The note opens at a fixed offset from the
    /// center with no jitter, and size and opacity use the Note defaults.
    /// </summary>
    private void CreateFromClipboard()
    {
        if (!System.Windows.Clipboard.ContainsText()) return;

        var text = System.Windows.Clipboard.GetText();
        var settings = SettingsService.Instance.Load();
        var note = new Models.Note
        {
            Content = text,
            Color = settings.DefaultColor,
            FontFamily = settings.DefaultFontFamily,
            FontSize = settings.DefaultFontSize,
            PosX = SystemParameters.WorkArea.Width / 2 - 130,
            PosY = SystemParameters.WorkArea.Height / 2 - 150
        };

        DatabaseService.Instance.SaveNote(note);
        OpenNoteWindow(note);
    }

    /// <summary>
    /// Opens every active note. Hidden ones are marked visible and saved, windows that are only
    /// hidden are shown again, and notes without a window are opened.
    /// </summary>
    private void ShowAllNotes()
    {
        var notes = DatabaseService.Instance.GetActiveNotes();
        foreach (var note in notes)
        {
            if (!note.IsVisible)
            {
                note.IsVisible = true;
                DatabaseService.Instance.SaveNote(note);
            }

            var existing = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
            if (existing != null)
                existing.Show();
            else
                OpenNoteWindow(note);
        }
        _allVisible = true;
    }

    /// <summary>
    /// Only hides the windows: they stay in _openNotes and their stored visibility does not change,
    /// so ShowAllNotes can bring them back. The list is copied so the loop is not affected if it
    /// changes.
    /// </summary>
    private void HideAllNotes()
    {
        var windows = _openNotes.ToList();
        foreach (var w in windows)
            w.Hide();
        _allVisible = false;
    }

    private void ToggleAllNotes()
    {
        if (_allVisible)
            HideAllNotes();
        else
            ShowAllNotes();
    }

    /// <summary>
    /// Lays unfolded visible notes on a grid with cells the size of the largest note. On a 1920 x
    /// 1040 area with a widest note of 300 and tallest of 320, there are (1880) / 310 = 6 columns
    /// and (1000) / 330 = 3 rows, so 18 cells. The 19th note wraps back to the first cell and sits
    /// on top of the first note.
    /// </summary>
    private void ArrangeGrid()
    {
        var visible = _openNotes.Where(w => w.IsVisible && !w.ViewModel.IsFolded).ToList();
        // With no note to arrange it returns without a balloon.
        if (visible.Count == 0) return;

        var screen = SystemParameters.WorkArea;
        double gap = 10;
        double maxW = visible.Max(w => w.Width);
        double maxH = visible.Max(w => w.Height);

        int colsPerRow = Math.Max(1, (int)((screen.Width - 40) / (maxW + gap)));
        int maxRows = Math.Max(1, (int)((screen.Height - 40) / (maxH + gap)));
        int itemsPerGroup = colsPerRow * maxRows;

        for (int i = 0; i < visible.Count; i++)
        {
            var w = visible[i];
            int idxInGroup = i % itemsPerGroup;
            int col = idxInGroup % colsPerRow;
            int row = idxInGroup / colsPerRow;
            w.Left = screen.Left + 20 + col * (maxW + gap);
            w.Top = screen.Top + 20 + row * (maxH + gap);
        }

        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"{visible.Count}개 메모를 격자 배치했습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Cascades notes 30 pixels lower each at the same left edge. When the next note would pass 10
    /// pixels above the bottom, a new column starts to the right, at the widest width of the
    /// previous column plus 20.
    /// </summary>
    private void ArrangeCascade()
    {
        var visible = _openNotes.Where(w => w.IsVisible && !w.ViewModel.IsFolded).ToList();
        if (visible.Count == 0) return;

        var screen = SystemParameters.WorkArea;
        double offset = 30;
        double startX = screen.Left + 30;
        double startY = screen.Top + 30;
        double colX = startX;
        double colY = startY;
        double maxW = visible[0].Width;

        foreach (var w in visible)
        {
            if (colY + w.Height > screen.Bottom - 10)
            {
                colX += maxW + 20;
                colY = startY;
                // The new column's widest width is reset to the note that starts it.
                maxW = w.Width;
            }
            w.Left = colX;
            w.Top = colY;
            maxW = Math.Max(maxW, w.Width);
            colY += offset;
        }

        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"{visible.Count}개 메모를 계단식 배치했습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Stacks folded notes flush to the right edge, top to bottom with 2-pixel gaps, in their
    /// current top-then-left order. When the next note would pass the bottom, a new column starts
    /// further left by the widest width so far plus 8.
    /// </summary>
    private void StackFoldedNotes()
    {
        var folded = _openNotes.Where(w => w.IsVisible && w.ViewModel.IsFolded).ToList();
        if (folded.Count == 0)
        {
            _trayIcon?.ShowBalloonTip(1500, "StickyMemo", "접힌 메모가 없습니다.", System.Windows.Forms.ToolTipIcon.Info);
            return;
        }

        var screen = SystemParameters.WorkArea;
        double startX = screen.Right - 4;
        double startY = screen.Top + 4;
        double maxW = folded[0].Width;

        folded = folded.OrderBy(w => w.Top).ThenBy(w => w.Left).ToList();

        foreach (var w in folded)
        {
            if (startY + w.Height > screen.Bottom - 4)
            {
                startX -= maxW + 8;
                startY = screen.Top + 4;
                maxW = w.Width;
            }
            // startX is the column's right edge, so each note's left edge is that edge minus its
            // own width, which right-aligns notes of different widths.
            w.Left = startX - w.Width;
            w.Top = startY;
            maxW = Math.Max(maxW, w.Width);
            startY += w.Height + 2;
        }

        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"{folded.Count}개 접힌 메모를 줄세웠습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Folds each visible unfolded note through its command, counts them, and reports "none to
    /// fold" when the count stays zero.
    /// </summary>
    private void FoldAllNotes()
    {
        int count = 0;
        foreach (var w in _openNotes.Where(w => w.IsVisible && !w.ViewModel.IsFolded))
        {
            w.ViewModel.ToggleFoldCommand.Execute(null);
            count++;
        }
        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", count > 0 ? $"{count}개 메모를 접었습니다." : "펼쳐진 메모가 없습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// The reverse of FoldAllNotes; only visible folded notes are toggled.
    /// </summary>
    private void UnfoldAllNotes()
    {
        int count = 0;
        foreach (var w in _openNotes.Where(w => w.IsVisible && w.ViewModel.IsFolded))
        {
            w.ViewModel.ToggleFoldCommand.Execute(null);
            count++;
        }
        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", count > 0 ? $"{count}개 메모를 펼쳤습니다." : "접힌 메모가 없습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Stacks folded notes from the chosen corner with a 4-pixel margin and 2-pixel gaps. Top
    /// corners fill downward and bottom corners fill upward, and columns move inward by the widest
    /// width so far plus 8.
    /// </summary>
    private void ArrangeFoldedCorner(Corner corner)
    {
        var folded = _openNotes.Where(w => w.IsVisible && w.ViewModel.IsFolded).OrderBy(w => w.Top).ThenBy(w => w.Left).ToList();
        if (folded.Count == 0)
        {
            _trayIcon?.ShowBalloonTip(1500, "StickyMemo", "접힌 메모가 없습니다.", System.Windows.Forms.ToolTipIcon.Info);
            return;
        }

        var screen = SystemParameters.WorkArea;
        bool fromLeft = corner is Corner.TopLeft or Corner.BottomLeft;
        bool fromTop = corner is Corner.TopLeft or Corner.TopRight;

        double startX = fromLeft ? screen.Left + 4 : screen.Right - 4;
        // For bottom corners startY is the bottom edge of the next note, so Top is startY minus
        // the height. In the bottom-right corner the first note's bottom sits 4 pixels above the
        // work-area bottom.
        double startY = fromTop ? screen.Top + 4 : screen.Bottom - 4;
        double maxW = folded[0].Width;

        foreach (var w in folded)
        {
            // A new column starts when the next note would pass the far margin in the direction of
            // filling.
            bool needsNewColumn = fromTop
                ? startY + w.Height > screen.Bottom - 4
                : startY - w.Height < screen.Top + 4;

            if (needsNewColumn)
            {
                startX += fromLeft ? maxW + 8 : -(maxW + 8);
                startY = fromTop ? screen.Top + 4 : screen.Bottom - 4;
                maxW = w.Width;
            }

            w.Left = fromLeft ? startX : startX - w.Width;
            w.Top = fromTop ? startY : startY - w.Height;
            maxW = Math.Max(maxW, w.Width);
            startY += fromTop ? w.Height + 2 : -(w.Height + 2);
        }

        // Any value other than the first three falls into the default, which is the bottom-right
        // label.
        string cornerName = corner switch
        {
            Corner.TopLeft => "좌측 상단",
            Corner.TopRight => "우측 상단",
            Corner.BottomLeft => "좌측 하단",
            _ => "우측 하단"
        };
        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"{folded.Count}개 접힌 메모를 {cornerName}에 배치했습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Lines up folded notes along the bottom from the left, ordered by their left edge. When a row
    /// would pass 12 pixels from the right edge, a new row starts higher by the tallest height so
    /// far plus 4.
    /// </summary>
    private void StackFoldedHorizontal()
    {
        var folded = _openNotes.Where(w => w.IsVisible && w.ViewModel.IsFolded).OrderBy(w => w.Left).ThenBy(w => w.Top).ToList();
        if (folded.Count == 0)
        {
            _trayIcon?.ShowBalloonTip(1500, "StickyMemo", "접힌 메모가 없습니다.", System.Windows.Forms.ToolTipIcon.Info);
            return;
        }

        var screen = SystemParameters.WorkArea;
        double startX = screen.Left + 12;
        double startY = screen.Bottom - 12;
        double maxH = folded[0].Height;

        foreach (var w in folded)
        {
            if (startX + w.Width > screen.Right - 12)
            {
                startX = screen.Left + 12;
                startY -= maxH + 4;
                maxH = w.Height;
            }
            w.Left = startX;
            w.Top = startY - w.Height;
            maxH = Math.Max(maxH, w.Height);
            startX += w.Width + 4;
        }

        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"{folded.Count}개 접힌 메모를 하단에 가로 배치했습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// The same corner stacking as ArrangeFoldedCorner, but for unfolded notes, with a 12-pixel
    /// margin and 8-pixel gaps. With no note to arrange it returns without a balloon.
    /// </summary>
    private void ArrangeCorner(Corner corner)
    {
        var visible = _openNotes.Where(w => w.IsVisible && !w.ViewModel.IsFolded).ToList();
        if (visible.Count == 0) return;

        var screen = SystemParameters.WorkArea;
        double gap = 12;
        bool fromLeft = corner is Corner.TopLeft or Corner.BottomLeft;
        bool fromTop = corner is Corner.TopLeft or Corner.TopRight;

        double startX = fromLeft ? screen.Left + gap : screen.Right - gap;
        double startY = fromTop ? screen.Top + gap : screen.Bottom - gap;
        double maxW = visible[0].Width;

        foreach (var w in visible)
        {
            bool needsNewColumn = fromTop
                ? startY + w.Height > screen.Bottom - gap
                : startY - w.Height < screen.Top + gap;

            if (needsNewColumn)
            {
                startX += fromLeft ? maxW + 8 : -(maxW + 8);
                startY = fromTop ? screen.Top + gap : screen.Bottom - gap;
                maxW = w.Width;
            }

            w.Left = fromLeft ? startX : startX - w.Width;
            w.Top = fromTop ? startY : startY - w.Height;
            maxW = Math.Max(maxW, w.Width);
            startY += fromTop ? w.Height + 8 : -(w.Height + 8);
        }

        string cornerName = corner switch
        {
            Corner.TopLeft => "좌측 상단",
            Corner.TopRight => "우측 상단",
            Corner.BottomLeft => "좌측 하단",
            Corner.BottomRight => "우측 하단",
            _ => "구석"
        };
        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"{visible.Count}개 메모를 {cornerName}에 배치했습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    private enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>
    /// Keeps one list window. Its events are wired only when it is created, and Closed sets the
    /// field to null so the next call builds and wires a new one. The list is refreshed and
    /// retitled on every show.
    /// </summary>
    private void ShowNoteList()
    {
        if (_noteListWindow == null)
        {
            _noteListWindow = new NoteListWindow();
            _noteListWindow.OpenNoteRequested += OpenNote;
            _noteListWindow.NewNoteRequested += CreateNewNote;
            _noteListWindow.NotesDeletedFromList += CloseDeletedNoteWindows;
            _noteListWindow.NoteChangedFromList += ApplyListChange;
            _noteListWindow.UndoRestoreRequested += UndoRestore;
            _noteListWindow.Closed += (_, _) => _noteListWindow = null;
        }

        _noteListWindow.RefreshAll();
        _noteListWindow.Show();
        _noteListWindow.Activate();
        ApplyTitleBarTheme(_noteListWindow, _currentTheme == "dark");
    }

    private void ToggleNoteList()
    {
        // Hides the list when it is visible and otherwise shows it, so the hotkey both opens and
        // dismisses it.
        if (_noteListWindow?.IsVisible is true)
            _noteListWindow.Hide();
        else
            ShowNoteList();
    }

    /// <summary>
    /// A new search window is made on each call; a selected note opens through OpenNote.
    /// </summary>
    private void ShowSearch()
    {
        var searchWindow = new SearchWindow();
        searchWindow.NoteSelected += OpenNote;
        searchWindow.Show();
        searchWindow.Activate();
    }

    /// <summary>
    /// Allows one settings window: a loaded one is only activated. Closed compares against the
    /// window it belongs to, so an older window closing cannot clear the field for a newer one.
    /// </summary>
    private void ShowSettings()
    {
        if (_settingsWindow != null && _settingsWindow.IsLoaded)
        {
            _settingsWindow.Activate();
            return;
        }
        var settingsWindow = new SettingsWindow();
        _settingsWindow = settingsWindow;
        settingsWindow.Closed += (_, _) =>
        {
            if (_settingsWindow == settingsWindow) _settingsWindow = null;
        };
        ApplyTitleBarTheme(settingsWindow, _currentTheme == "dark");
        // After a save, every setting-driven part is applied again: theme, animation, mini mode,
        // magnet, note sizes, folded layout, backup timer, note list, tray menu and the online
        // connection, which covers signing in and out from settings.
        settingsWindow.SettingsChanged += () =>
        {
            // Reload comes first so the Load calls below return what the settings window just
            // wrote.
            SettingsService.Instance.Reload();
            var newSettings = SettingsService.Instance.Load();
            ApplyTheme(newSettings.Theme);
            ApplyAnimationSettings(newSettings);
            StickyNoteWindow.ConfigureMiniMode(
                newSettings.MiniModeEnabled,
                newSettings.MiniModeWidth,
                newSettings.MiniModeHeight,
                newSettings.MiniModeAutoStack,
                newSettings.MiniModeHoverPreview,
                newSettings.MiniModeShowInitial);
            StickyNoteWindow.ConfigureMagnet(newSettings.MagnetMiniLevel, newSettings.MagnetFoldedLevel);
            foreach (var w in _openNotes.ToList())
            {
                w.ApplySettingsResize(newSettings.FoldedWidth, newSettings.DefaultWidth, newSettings.DefaultHeight);
                w.ApplyMiniModeAppearance();
            }
            AutoArrangeFoldedAfterResize();
            // The old timer is stopped before SetupAutoBackup makes a new one; otherwise both
            // would keep ticking.
            _autoBackupTimer?.Stop();
            SetupAutoBackup(newSettings);
            if (_noteListWindow?.IsVisible == true)
            {
                _noteListWindow.RefreshAll();
                ApplyTitleBarTheme(_noteListWindow, _currentTheme == "dark");
            }
            RebuildTrayMenu();
            InitializeOnlineService(newSettings);
        };
        settingsWindow.OpenFriendsRequested += () =>
        {
            var settingsCheck = SettingsService.Instance.Load();
            // Opens friends only when signed in; otherwise the request is ignored here.
            if (settingsCheck.OnlineEnabled && !string.IsNullOrEmpty(settingsCheck.OnlineToken))
                ShowFriendsWindow();
        };
        settingsWindow.UpdateRequested += () => RestartApp();
        settingsWindow.HotkeysChanged += () =>
        {
            try { _hotkeyService?.ApplyFromSettings(); } catch (Exception) { }
        };
        settingsWindow.LanguageChanged += () =>
        {
            // A language change asks whether to restart now; answering No keeps the current text
            // until the next start.
            var result = System.Windows.MessageBox.Show(
                Services.LocalizationService.T("Settings.General.LanguageHint") + "\n\n" + Services.LocalizationService.T("Restart.Now"),
                Services.LocalizationService.T("App.Name"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (result == System.Windows.MessageBoxResult.Yes)
                RestartApp();
        };
        settingsWindow.Show();
    }

    /// <summary>
    /// Opened through ShowSettings, so the friends tab gets the same SettingsChanged handling and
    /// the same single-window rule.
    /// </summary>
    private void ShowSettingsToFriendsTab()
    {
        // Opened and wired as from the tray, so changes saved there apply the same way.
        ShowSettings();
        _settingsWindow?.ShowFriendsTab();
    }

    /// <summary>
    /// Looks up the note Id for the slot. An empty slot, or a slot pointing to a note that no
    /// longer exists, does nothing.
    /// </summary>
    private void OpenFavorite(int slot)
    {
        var favs = DatabaseService.Instance.GetFavorites();
        if (favs.TryGetValue(slot, out var noteId))
        {
            var note = DatabaseService.Instance.GetNote(noteId);
            if (note != null)
                OpenNote(note);
        }
    }

    /// <summary>
    /// Arranges mini notes in a column-major grid on the chosen side, ordered by note Id. For
    /// example, 7 notes in 3 columns give maxRows = ceil(7 / 3) = 3, and the columns hold 3, 3 and
    /// 1 notes.
    /// </summary>
    private void ArrangeMiniMemos(bool rightSide, int columns)
    {
        // A columns value below 1 is treated as 1. Nothing happens when mini mode is off or no
        // note is folded.
        if (columns < 1) columns = 1;
        var settings = SettingsService.Instance.Load();
        if (!settings.MiniModeEnabled) return;
        var folded = _openNotes.Where(w => w.IsVisible && w.ViewModel.IsFolded).OrderBy(w => w.ViewModel.Model.Id).ToList();
        if (folded.Count == 0) return;

        var screen = SystemParameters.WorkArea;
        double miniW = settings.MiniModeWidth;
        double miniH = settings.MiniModeHeight;
        int maxRows = (int)Math.Ceiling((double)folded.Count / columns);
        double availH = screen.Height - 24;
        // Caps the rows at what fits in the work-area height with 2-pixel gaps. If the cap is
        // below the needed rows, the extra notes are clamped into the last column and overlap
        // notes already placed there.
        int maxRowPerCol = Math.Max(1, (int)((availH + 2) / (miniH + 2)));
        if (maxRows > maxRowPerCol) maxRows = maxRowPerCol;

        // On the right side the grid's total width, columns x width plus 2-pixel gaps, is taken
        // from the right margin, so the last column ends 12 pixels from the edge.
        double startX = rightSide ? screen.Right - 12 - (columns * miniW + (columns - 1) * 2) : screen.Left + 12;
        for (int i = 0; i < folded.Count; i++)
        {
            int col = i / maxRows;
            int row = i % maxRows;
            if (col >= columns) col = columns - 1;
            double x = startX + col * (miniW + 2);
            double y = screen.Top + 12 + row * (miniH + 2);
            folded[i].Left = x;
            folded[i].Top = y;
        }

        _trayIcon?.ShowBalloonTip(1500, "StickyMemo", $"미니 메모 {folded.Count}개를 {(rightSide ? "우측" : "좌측")} {columns}열로 정렬했습니다.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Flips mini mode and saves it, then updates the static configuration, every window's look,
    /// the folded layout and the tray menu, whose mini submenu depends on the flag.
    /// </summary>
    private void ToggleMiniMode()
    {
        var settings = SettingsService.Instance.Load();
        settings.MiniModeEnabled = !settings.MiniModeEnabled;
        SettingsService.Instance.Save(settings);
        StickyNoteWindow.ConfigureMiniMode(
            settings.MiniModeEnabled,
            settings.MiniModeWidth,
            settings.MiniModeHeight,
            settings.MiniModeAutoStack,
            settings.MiniModeHoverPreview,
            settings.MiniModeShowInitial);
        foreach (var w in _openNotes.ToList())
            w.ApplyMiniModeAppearance();
        AutoArrangeFoldedAfterResize();
        RebuildTrayMenu();
        _trayIcon?.ShowBalloonTip(2000, "StickyMemo",
            settings.MiniModeEnabled ? "미니 모드 활성화" : "미니 모드 비활성화",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Resizes every active note to the default width and height from settings. It also turns mini
    /// mode off, so the stored sizes and the open windows agree.
    /// </summary>
    private void ResizeAllNotes()
    {
        var settings = SettingsService.Instance.Load();
        var foldedW = settings.FoldedWidth;
        var unfoldedW = settings.DefaultWidth;
        var unfoldedH = settings.DefaultHeight;

        settings.MiniModeEnabled = false;
        SettingsService.Instance.Save(settings);
        StickyNoteWindow.ConfigureMiniMode(
            false,
            settings.MiniModeWidth,
            settings.MiniModeHeight,
            settings.MiniModeAutoStack,
            settings.MiniModeHoverPreview,
            settings.MiniModeShowInitial);

        // All active notes are written, including ones with no open window, so they open at the
        // new size later.
        var notes = DatabaseService.Instance.GetActiveNotes();
        foreach (var note in notes)
        {
            note.Width = unfoldedW;
            note.Height = unfoldedH;
            note.UpdatedAt = DateTime.Now;
            DatabaseService.Instance.SaveNote(note);
        }

        foreach (var w in _openNotes.ToList())
        {
            w.ApplySettingsResize(foldedW, unfoldedW, unfoldedH);
            w.ApplyMiniModeAppearance();
        }
        AutoArrangeFoldedAfterResize();
        RebuildTrayMenu();
        _trayIcon?.ShowBalloonTip(2000, "StickyMemo", $"모든 메모 크기를 {unfoldedW}x{unfoldedH}로 변경했습니다.",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Re-lays out folded notes after a size or mode change, ordered by Id with ordinal comparison.
    /// Mini notes fill columns from the top-right; normal folded notes use one or two columns
    /// there.
    /// </summary>
    private void AutoArrangeFoldedAfterResize()
    {
        var settings = SettingsService.Instance.Load();
        var screen = SystemParameters.WorkArea;
        var folded = _openNotes.Where(w => w.IsVisible && w.ViewModel.IsFolded).OrderBy(w => w.ViewModel.Model.Id, StringComparer.Ordinal).ToList();
        if (folded.Count == 0) return;

        if (settings.MiniModeEnabled)
        {
            double miniW = settings.MiniModeWidth;
            double miniH = settings.MiniModeHeight;
            // Mini mode uses only the top 40 percent of the height. On a 1040-high area with mini
            // height 40, (416 + 2) / 42 gives 9 rows, so 20 notes need 3 columns.
            double availH = screen.Height * 0.4;
            int maxRow = Math.Max(1, (int)((availH + 2) / (miniH + 2)));
            int columns = Math.Max(1, (int)Math.Ceiling((double)folded.Count / maxRow));
            double width = columns * miniW + (columns - 1) * 2;
            double startX = screen.Right - 12 - width;
            for (int i = 0; i < folded.Count; i++)
            {
                int col = i / maxRow;
                int row = i % maxRow;
                double x = startX + col * (miniW + 2);
                double y = screen.Top + 12 + row * (miniH + 2);
                folded[i].Left = x;
                folded[i].Top = y;
            }
        }
        else
        {
            double foldedW = settings.FoldedWidth;
            double availH = screen.Height - 24;
            // Folded notes are placed at a fixed 24-pixel height with 8-pixel spacing. On a
            // 1040-high area this gives (1016 + 2) / 32 = 31 rows, so 40 notes use 2 columns of
            // 20, and any count beyond two columns overlaps.
            int maxRow = Math.Max(1, (int)((availH + 2) / (24 + 8)));
            int columns = folded.Count <= maxRow ? 1 : 2;
            int maxPerCol = columns == 1 ? folded.Count : (int)Math.Ceiling(folded.Count / 2.0);
            double width = columns * foldedW + (columns - 1) * 2;
            double startX = screen.Right - 12 - width;
            for (int i = 0; i < folded.Count; i++)
            {
                int col = i / maxPerCol;
                int row = i % maxPerCol;
                if (col >= columns) col = columns - 1;
                double x = startX + col * (foldedW + 2);
                double y = screen.Top + 12 + row * (24 + 8);
                folded[i].Left = x;
                folded[i].Top = y;
            }
        }
    }

    /// <summary>
    /// Saves the three sizes as the new defaults, turns mini mode off, and resizes stored notes and
    /// open windows, as ResizeAllNotes does.
    /// </summary>
    private void ApplyPresetSize(double foldedW, double unfoldedW, double unfoldedH)
    {
        var settings = SettingsService.Instance.Load();
        settings.FoldedWidth = foldedW;
        settings.DefaultWidth = unfoldedW;
        settings.DefaultHeight = unfoldedH;
        settings.MiniModeEnabled = false;
        SettingsService.Instance.Save(settings);
        StickyNoteWindow.ConfigureMiniMode(
            false,
            settings.MiniModeWidth,
            settings.MiniModeHeight,
            settings.MiniModeAutoStack,
            settings.MiniModeHoverPreview,
            settings.MiniModeShowInitial);

        var notes = DatabaseService.Instance.GetActiveNotes();
        foreach (var note in notes)
        {
            note.Width = unfoldedW;
            note.Height = unfoldedH;
            note.UpdatedAt = DateTime.Now;
            DatabaseService.Instance.SaveNote(note);
        }

        foreach (var w in _openNotes.ToList())
        {
            w.ApplySettingsResize(foldedW, unfoldedW, unfoldedH);
            w.ApplyMiniModeAppearance();
        }
        AutoArrangeFoldedAfterResize();
        RebuildTrayMenu();
        // The label comes from the folded width: 160 or less is small, 200 or less is medium,
        // anything larger is large, matching the 160, 200 and 260 presets in the tray menu.
        string name = foldedW <= 160 ? "소형(S)" : foldedW <= 200 ? "중형(M)" : "대형(L)";
        _trayIcon?.ShowBalloonTip(2000, "StickyMemo", $"크기를 {name}로 변경하고 기본값에 저장했습니다.",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Resolves "system" through the AppsUseLightTheme value: 0 gives dark, and a missing value,
    /// another number or a read error gives light.
    /// </summary>
    private void ApplyTheme(string theme)
    {
        string effectiveTheme = theme;
        if (theme == "system")
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                var lightTheme = key?.GetValue("AppsUseLightTheme");
                effectiveTheme = lightTheme is int lt && lt == 0 ? "dark" : "light";
            }
            catch { effectiveTheme = "light"; }
        }

        _currentTheme = effectiveTheme;
        var themeDict = new ResourceDictionary
        {
            Source = new Uri(effectiveTheme == "dark"
                ? "Resources/Styles/DarkTheme.xaml"
                : "Resources/Styles/LightTheme.xaml", UriKind.Relative)
        };

        // Clearing removes every merged dictionary, so the theme and the note colors are added
        // again each time and localization is reapplied afterwards.
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(themeDict);

        var noteColors = new ResourceDictionary
        {
            Source = new Uri("Resources/Styles/NoteColors.xaml", UriKind.Relative)
        };
        Resources.MergedDictionaries.Add(noteColors);

        Services.LocalizationService.Instance.Reapply();

        bool isDark = effectiveTheme == "dark";
        var menuBg = isDark ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2D2D2D") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF");
        var menuFg = isDark ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E0E0E0") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#212121");
        var menuAccent = isDark ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3D3D3D") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E8F0FE");

        var bgBrush = new System.Windows.Media.SolidColorBrush(menuBg);
        var fgBrush = new System.Windows.Media.SolidColorBrush(menuFg);

        // Overriding the system color keys at application level makes standard menus and controls
        // that use system colors follow the chosen theme.
        Resources[SystemColors.MenuColorKey] = menuBg;
        Resources[SystemColors.MenuBrushKey] = bgBrush;
        Resources[SystemColors.MenuBarColorKey] = menuBg;
        Resources[SystemColors.MenuBarBrushKey] = bgBrush;
        Resources[SystemColors.MenuTextBrushKey] = fgBrush;
        Resources[SystemColors.ControlColorKey] = menuBg;
        Resources[SystemColors.ControlBrushKey] = bgBrush;
        Resources[SystemColors.ControlTextBrushKey] = fgBrush;
        Resources[SystemColors.HighlightBrushKey] = new System.Windows.Media.SolidColorBrush(menuAccent);
        Resources[SystemColors.HighlightTextBrushKey] = fgBrush;
        Resources[SystemColors.MenuHighlightBrushKey] = new System.Windows.Media.SolidColorBrush(menuAccent);

        // Title bars of every window already open are switched; windows opened later are handled
        // where they are shown.
        foreach (System.Windows.Window w in Windows)
            ApplyTitleBarTheme(w, isDark);

        ApplyTrayMenuTheme();
    }

    /// <summary>
    /// Returns early when the tray menu does not exist yet, as in the ApplyTheme call at startup.
    /// Items are colored one by one because they do not take the strip's colors once set.
    /// </summary>
    private void ApplyTrayMenuTheme()
    {
        if (_trayMenu == null) return;
        bool isDark = _currentTheme == "dark";
        var bg = isDark ? System.Drawing.Color.FromArgb(45, 45, 45) : System.Drawing.Color.FromArgb(255, 255, 255);
        var fg = isDark ? System.Drawing.Color.FromArgb(224, 224, 224) : System.Drawing.Color.FromArgb(33, 33, 33);
        var highlight = isDark ? System.Drawing.Color.FromArgb(65, 65, 65) : System.Drawing.Color.FromArgb(229, 242, 253);
        var border = isDark ? System.Drawing.Color.FromArgb(68, 68, 68) : System.Drawing.Color.FromArgb(224, 224, 224);

        _trayMenu.Renderer = new DarkMenuRenderer(bg, fg, highlight, border);
        _trayMenu.BackColor = bg;
        _trayMenu.ForeColor = fg;
        foreach (System.Windows.Forms.ToolStripItem item in _trayMenu.Items)
        {
            item.ForeColor = fg;
            item.BackColor = bg;
        }
    }

    /// <summary>
    /// Sets the native title bar through DWM. It applies right away when the window has a handle;
    /// otherwise it waits for SourceInitialized, and the handler removes itself so it runs only
    /// once.
    /// </summary>
    private void ApplyTitleBarTheme(System.Windows.Window window, bool dark)
    {
        void SetDwm(System.Windows.Window w)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                int value = dark ? 1 : 0;
                // Attribute 20 is tried first and attribute 19 is tried only when that call
                // returns nonzero; the value is 1 for dark and 0 for light.
                int result = DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int));
                if (result != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref value, sizeof(int));
            }
            catch { }
        }

        void OnSourceInitialized(object? sender, EventArgs e)
        {
            window.SourceInitialized -= OnSourceInitialized;
            SetDwm(window);
        }

        if (new System.Windows.Interop.WindowInteropHelper(window).Handle != IntPtr.Zero)
            SetDwm(window);
        else
            window.SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// The tray Exit path: each open note is saved and closed, then the timers and services are
    /// stopped. The socket disconnect waits up to 2 seconds, and Shutdown then runs OnExit, which
    /// repeats the disposal steps each inside its own try.
    /// </summary>
    private void ExitApp()
    {
        foreach (var w in _openNotes.ToList())
        {
            w.ViewModel.SaveToDb();
            w.Close();
        }
        _noteListWindow?.ForceClose();
        _autoBackupTimer?.Stop();
        _pollTimer?.Stop();
        _hotkeyService?.Dispose();
        ReminderService.Instance.Stop();
        ScheduledSendService.Instance.Stop();
        OnlineService.Instance.DisconnectSocketAsync().Wait(2000);
        OnlineService.Instance.Dispose();
        _trayIcon?.Dispose();
        DatabaseService.Instance.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Only General-category changes are acted on. The work is queued on the dispatcher and
    /// re-checks the saved theme, so it does nothing unless the theme is set to "system".
    /// </summary>
    private void OnSystemThemeChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs args)
    {
        if (args.Category == Microsoft.Win32.UserPreferenceCategory.General)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (SettingsService.Instance.Load().Theme == "system")
                    ApplyTheme("system");
            });
        }
    }

    /// <summary>
    /// Every step has its own try so one failure does not skip the rest. The mutex is released and
    /// disposed last, just before the base call.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        try { Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnSystemThemeChanged; } catch { }
        try { _autoBackupTimer?.Stop(); } catch { }
        try { _pollTimer?.Stop(); } catch { }
        try { _cleanupTimer?.Stop(); } catch { }
        // The disconnect gets 300 ms here, shorter than the 2 seconds in ExitApp, so exit is not
        // held up by the network.
        try { OnlineService.Instance.DisconnectSocketAsync().Wait(TimeSpan.FromMilliseconds(300)); } catch { }
        try { OnlineService.Instance.Dispose(); } catch { }
        try { DatabaseService.Instance.Dispose(); } catch { }
        try { _trayIcon?.Dispose(); } catch { }
        try { _mutex?.ReleaseMutex(); } catch { }
        try { _mutex?.Dispose(); } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// async void, started from OnStartup. The whole body is wrapped so no failure escapes, and an
    /// update is reported only by a balloon or a silent install.
    /// </summary>
    private async void CheckAndPromptUpdate(AppSettings settings)
    {
        try
        {
            if (!string.IsNullOrEmpty(settings.LastUpdateCheck) && DateTime.TryParse(settings.LastUpdateCheck, out var lastCheck))
            {
                // Skips the check when the last one was too recent. The interval is at least 1
                // hour, so a value of 0 means at most one check per hour.
                if ((DateTime.Now - lastCheck).TotalHours < Math.Max(1, settings.AutoUpdateIntervalHours))
                    return;
            }

            UpdateService.Instance.Configure(settings.OnlineServerUrl);
            var (hasUpdate, newVersion, releaseNotes) = await UpdateService.Instance.CheckForUpdateAsync();
            // The check time is saved whether or not an update exists, so the next start waits out
            // the interval.
            settings.LastUpdateCheck = DateTime.Now.ToString("o");
            SettingsService.Instance.Save(settings);

            if (!hasUpdate) return;
            _updateAvailable = true;
            _updateVersion = newVersion;

            // In silent mode the update is downloaded and applied with a "ready" balloon and no
            // prompt. Otherwise a balloon is shown, and clicking it runs the prompt in SetupTray.
            if (settings.AutoUpdateSilent)
            {
                Dispatcher.BeginInvoke(async () =>
                {
                    var ok = false;
                    try { ok = await UpdateService.Instance.DownloadAndApplyUpdateAsync(); } catch { }
                    if (ok)
                        _trayIcon?.ShowBalloonTip(4000, "StickyMemo",
                            $"✓ v{newVersion} " + Services.LocalizationService.T("Msg.UpdateReady"),
                            System.Windows.Forms.ToolTipIcon.None);
                });
            }
            else
            {
                Dispatcher.BeginInvoke(() =>
                {
                    _trayIcon?.ShowBalloonTip(5000, "StickyMemo",
                        string.Format(Services.LocalizationService.T("Msg.UpdateAvailable"), newVersion, releaseNotes),
                        System.Windows.Forms.ToolTipIcon.Info);
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Brings the online connection in line with the saved sign-in state. It is called at startup,
    /// after a settings save, and after a login from the friends window or an invite link.
    /// Configure runs before the first await, so callers that do not wait already see the new
    /// token.
    /// </summary>
    private async void InitializeOnlineService(AppSettings settings)
    {
        // Signed out or online turned off: the token is cleared, polling stops, and the event
        // handlers are removed and the socket closed only if they were set up earlier.
        if (!settings.OnlineEnabled || string.IsNullOrEmpty(settings.OnlineToken))
        {
            // Signed out: the service drops the token too, so nothing (scheduled sends included)
            // goes on as that account.
            OnlineService.Instance.Configure(settings.OnlineServerUrl, "");
            _pollTimer?.Stop();
            if (_onlineInitialized)
            {
                OnlineService.Instance.MemoReceived -= OnMemoReceived;
                OnlineService.Instance.FriendRequestReceived -= OnFriendRequestReceived;
                OnlineService.Instance.FriendAccepted -= OnFriendAccepted;
                OnlineService.Instance.FriendStatusChanged -= OnFriendStatusChanged;
                await OnlineService.Instance.DisconnectSocketAsync();
                _onlineInitialized = false;
            }
            return;
        }

        OnlineService.Instance.Configure(settings.OnlineServerUrl, settings.OnlineToken);

        if (!_onlineInitialized)
        {
            OnlineService.Instance.MemoReceived += OnMemoReceived;
            OnlineService.Instance.FriendRequestReceived += OnFriendRequestReceived;
            OnlineService.Instance.FriendAccepted += OnFriendAccepted;
            OnlineService.Instance.FriendStatusChanged += OnFriendStatusChanged;
            _onlineInitialized = true;
        }

        // A failed socket connect is ignored; polling every 10 seconds covers delivery until the
        // socket comes up.
        try { await OnlineService.Instance.ConnectSocketAsync(); } catch { }

        // Pending memos are pulled right away, so memos sent while the app was closed appear
        // without waiting for the first tick.
        await ReceivePendingMemos();
        // The heartbeat and the friend-request sync are not awaited, so the poll timer starts
        // without waiting for them.
        OnlineService.Instance.HeartbeatAsync();
        _ = SyncPendingFriendRequestsAsync();

        if (_pollTimer == null)
        {
            _pollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // Counts ticks while disconnected, so the heartbeat goes out every sixth tick, about
            // once a minute at 10 seconds, and on every tick when connected.
            int tickCount = 0;
            _pollTimer.Tick += async (_, _) =>
            {
                if (!OnlineService.Instance.IsLoggedIn) return;
                // Polling slows to 60 seconds while the socket is connected, because pushed memos
                // arrive through OnMemoReceived, and speeds up to 10 seconds when it is not.
                _pollTimer.Interval = OnlineService.Instance.IsConnected
                    ? TimeSpan.FromSeconds(60)
                    : TimeSpan.FromSeconds(10);
                try
                {
                    await ReceivePendingMemos();
                }
                catch (Exception) { }
                if (OnlineService.Instance.IsConnected || (++tickCount) >= 6)
                {
                    tickCount = 0;
                    OnlineService.Instance.HeartbeatAsync();
                }
            };
        }
        _pollTimer.Start();
    }

    /// <summary>
    /// Fetches memos waiting on the server and turns the new ones into notes. The _isPolling flag
    /// makes an overlapping call return at once, and finally clears it on every exit, including the
    /// early returns.
    /// </summary>
    private async Task ReceivePendingMemos()
    {
        if (_isPolling) return;
        _isPolling = true;
        try
        {
            List<Models.SharedMemo> pending;
            try
            {
                pending = await OnlineService.Instance.GetPendingMemosAsync();
            if (pending.Count == 0) return;

            var db = DatabaseService.Instance;
            // Memos whose Id is already recorded locally, for example one that also arrived by
            // socket push, are filtered out.
            var newMemos = pending.Where(m => !db.IsMemoReceived(m.Id)).ToList();

            if (newMemos.Count == 0) return;

            // Every pending Id is confirmed, including ones already recorded, so the server stops
            // returning them; the new ones are marked locally after the confirm.
            var confirmedIds = pending.Select(m => m.Id).ToList();
            await OnlineService.Instance.ConfirmReceivedBulkAsync(confirmedIds);
            foreach (var memo in newMemos)
                db.MarkMemoReceived(memo.Id);

            NotificationService.Instance.NotifyMemoReceived();
            if (NotificationService.Instance.ShouldShowPreview())
            {
                // One new memo names its sender in the balloon; several show only the count, such
                // as "+3".
                if (newMemos.Count == 1)
                {
                    _trayIcon?.ShowBalloonTip(3000, "StickyMemo",
                        $"📩 " + string.Format(Services.LocalizationService.T("Notify.MemoFrom"), newMemos[0].SenderNickname), System.Windows.Forms.ToolTipIcon.Info);
                }
                else
                {
                    _trayIcon?.ShowBalloonTip(3000, "StickyMemo",
                        $"📩 +{newMemos.Count}", System.Windows.Forms.ToolTipIcon.Info);
                }
            }

            foreach (var memo in newMemos)
            {
                // A failure creating one note does not stop the rest, and the 400 ms pause between
                // notes when there are several spaces out their windows and flashes.
                try { CreateReceivedNote(memo); } catch (Exception) { }
                if (newMemos.Count > 1) await Task.Delay(400);
            }
            }
            catch (Exception) { }
        }
        finally
        {
            _isPolling = false;
        }
    }

    /// <summary>
    /// Socket push path. The note is created only when MarkMemoReceived returns true, which is the
    /// same record the poll path checks; the confirm to the server is not awaited.
    /// </summary>
    private void OnMemoReceived(Models.SharedMemo memo)
    {
        if (!DatabaseService.Instance.MarkMemoReceived(memo.Id))
            return;
        NotificationService.Instance.NotifyMemoReceived();
        if (NotificationService.Instance.ShouldShowPreview())
        {
            _trayIcon?.ShowBalloonTip(3000, "StickyMemo",
                $"📩 " + string.Format(Services.LocalizationService.T("Notify.MemoFrom"), memo.SenderNickname),
                System.Windows.Forms.ToolTipIcon.Info);
        }
        CreateReceivedNote(memo);
        _ = OnlineService.Instance.ConfirmReceivedAsync(memo.Id);
    }

    /// <summary>
    /// Parses the rich body as a XAML FlowDocument and puts a grey header line plus a paragraph
    /// with a bottom border at its top, then writes it back out. If parsing fails or the result is
    /// not a FlowDocument, the input is returned unchanged.
    /// </summary>
    private string InjectReceivedHeaderIntoRich(string xaml, string headerText)
    {
        try
        {
            using var inputStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(xaml));
            if (System.Windows.Markup.XamlReader.Load(inputStream, new System.Windows.Markup.ParserContext(), true) is not System.Windows.Documents.FlowDocument doc)
                return xaml;
            var headerRun = new System.Windows.Documents.Run(headerText)
            {
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66)),
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            var headerPara = new System.Windows.Documents.Paragraph(headerRun)
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            };
            // This paragraph holds a single space, and its bottom border draws the line between
            // the header and the memo body.
            var bordered = new System.Windows.Documents.Paragraph()
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x90, 0x77, 0x77, 0x77)),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };
            bordered.Inlines.Add(new System.Windows.Documents.Run(" "));
            var first = doc.Blocks.FirstBlock;
            if (first != null)
            {
                // With existing blocks the header goes before the first one; an empty document
                // just gets both added.
                doc.Blocks.InsertBefore(first, headerPara);
                doc.Blocks.InsertAfter(headerPara, bordered);
            }
            else
            {
                doc.Blocks.Add(headerPara);
                doc.Blocks.Add(bordered);
            }

            using var outputStream = new System.IO.MemoryStream();
            System.Windows.Markup.XamlWriter.Save(doc, outputStream);
            return System.Text.Encoding.UTF8.GetString(outputStream.ToArray());
        }
        catch (Exception) { return xaml; }
    }

    /// <summary>
    /// Builds a local note from a received memo, saves it, opens and flashes it, and starts the
    /// attachment download. The sender becomes the note's target, so sending from it goes back
    /// through the TargetFriendCode branch of ShowSendMemoDialog.
    /// </summary>
    private void CreateReceivedNote(Models.SharedMemo memo)
    {
        var settings = SettingsService.Instance.Load();
        var screen = SystemParameters.WorkArea;

        // The sender's size is kept only when it is at least 100 wide and 80 high; smaller or
        // missing values use the local defaults.
        double noteWidth = memo.Width.HasValue && memo.Width.Value >= 100 ? memo.Width.Value : settings.DefaultWidth;
        double noteHeight = memo.Height.HasValue && memo.Height.Value >= 80 ? memo.Height.Value : settings.DefaultHeight;

        // Picks a random position with a 50-pixel margin (80 at the bottom). On a work area from 0
        // to 1920 with width 300, the left edge falls between 50 and 1570. Math.Max keeps the
        // range at least 1 when the note barely fits.
        double maxSafeLeft = Math.Max(screen.Left + 50, screen.Right - noteWidth - 50);
        double maxSafeTop = Math.Max(screen.Top + 50, screen.Bottom - noteHeight - 80);
        double safeX = (screen.Left + 50) + Random.Shared.NextDouble() * Math.Max(1, maxSafeLeft - (screen.Left + 50));
        double safeY = (screen.Top + 50) + Random.Shared.NextDouble() * Math.Max(1, maxSafeTop - (screen.Top + 50));

        var categoryId = EnsureReceivedCategory();

        string plainBody;
        string? richBody = null;
        string headerText = $"💌 {memo.SenderNickname}에게 받음 {memo.SentAt.ToLocalTime():HH:mm}";
        // With a rich body the header goes into the rich document and the plain content stays as
        // sent; without one, the header and a divider line are put in front of the plain text.
        if (!string.IsNullOrEmpty(memo.ContentRich))
        {
            plainBody = memo.Content;
            richBody = InjectReceivedHeaderIntoRich(memo.ContentRich, headerText);
        }
        else
        {
            plainBody = headerText + "\n────────────────────\n" + memo.Content;
        }

        var note = new Models.Note
        {
            Title = string.IsNullOrEmpty(memo.Title) ? $"💌 {memo.SenderNickname}" : memo.Title,
            Content = plainBody,
            ContentRich = richBody,
            Color = memo.Color,
            FontFamily = memo.FontFamily,
            FontSize = memo.FontSize,
            IsVisible = true,
            PosX = safeX,
            PosY = safeY,
            Width = noteWidth,
            Height = noteHeight,
            CategoryId = categoryId,
            TargetFriendCode = memo.SenderFriendCode,
            TargetFriendName = memo.SenderNickname,
        };

        DatabaseService.Instance.SaveNote(note);
        // Stored so a click on the "memo received" balloon opens this note.
        _lastReceivedNote = note;
        OpenNoteWindow(note);

        var win = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        if (win != null)
        {
            win.Topmost = true;
            win.Activate();
            win.PlayReceivedFlash();

            if (memo.Attachments.Count > 0)
            {
                var noteId = note.Id;
                // Attachments download on the thread pool. The window is looked up again by Id on
                // the UI thread afterwards, because it may have been closed in the meantime.
                _ = Task.Run(async () =>
                {
                    await OnlineService.Instance.DownloadAttachmentsAsync(noteId, memo.Attachments);
                    Dispatcher.BeginInvoke(() =>
                    {
                        var w = _openNotes.FirstOrDefault(x => x.ViewModel.Model.Id == noteId);
                        w?.RefreshAttachmentStrip();
                        w?.RemapBodyImagesToLocalAttachments();
                    });
                });
            }

            // Stays topmost for 500 ms so the new note shows above other applications, then
            // returns to its pinned state; the timer stops on its first tick.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                win.Topmost = win.ViewModel.IsPinned;
            };
            timer.Start();
        }
        // An open note list is refreshed so the received note appears under its category.
        _noteListWindow?.RefreshAll();
    }

    /// <summary>
    /// Creates the fixed "received" category the first time it is needed and returns its Id on
    /// every call.
    /// </summary>
    private string EnsureReceivedCategory()
    {
        const string catId = "received";
        var exists = DatabaseService.Instance.GetCategories()
            .Any(c => c.Id == catId);
        if (!exists)
        {
            DatabaseService.Instance.SaveCategory(new Models.Category
            {
                Id = catId,
                Name = "받은 메모",
                Color = "#42A5F5",
                SortOrder = 99
            });
        }
        return catId;
    }

    /// <summary>
    /// Asks the server for pending friend requests; a null result counts as zero. When the count
    /// equals the stored one nothing happens. Otherwise the tray menu is rebuilt, and a balloon is
    /// shown only when the new count is above zero.
    /// </summary>
    private async Task SyncPendingFriendRequestsAsync()
    {
        try
        {
            var requests = await OnlineService.Instance.GetFriendRequestsAsync();
            int count = requests?.Count ?? 0;
            if (count == _pendingFriendRequestCount) return;
            _pendingFriendRequestCount = count;

            await Dispatcher.BeginInvoke(() =>
            {
                RebuildTrayMenu();
                if (count > 0)
                {
                    _pendingFriendRequestBalloon = true;
                    _trayIcon?.ShowBalloonTip(5000, "StickyMemo",
                        $"👥 대기중인 친구 요청 {count}건이 있습니다. (클릭하여 열기)", System.Windows.Forms.ToolTipIcon.Info);
                }
            });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A pushed request marks the balloon as a friend-request balloon, adds one to the count,
    /// rebuilds the tray label, and passes the request to an open friends window.
    /// </summary>
    private void OnFriendRequestReceived(Models.FriendRequest req)
    {
        _pendingFriendRequestBalloon = true;
        _pendingFriendRequestCount++;
        RebuildTrayMenu();
        _trayIcon?.ShowBalloonTip(5000, "StickyMemo",
            $"👥 {req.Nickname}님이 친구 요청을 보냈습니다. (클릭하여 열기)", System.Windows.Forms.ToolTipIcon.Info);
        _friendsWindow?.OnFriendRequestReceived(req);
    }

    private void OnFriendAccepted(Models.Friend friend)
    {
        _trayIcon?.ShowBalloonTip(2000, "StickyMemo",
            $"✅ {friend.Nickname}님과 친구가 되었습니다!", System.Windows.Forms.ToolTipIcon.Info);
        _friendsWindow?.OnFriendAccepted(friend);
    }

    private void OnFriendStatusChanged(Models.Friend friend)
    {
        _friendsWindow?.OnFriendStatusChanged(friend);
    }

    /// <summary>
    /// If the user is not signed in, it shows the login dialog first and returns when login is
    /// cancelled or fails. Opening the window counts pending requests as seen, so the count and the
    /// tray badge reset to zero.
    /// </summary>
    private void ShowFriendsWindow()
    {
        var settings = SettingsService.Instance.Load();
        if (!settings.OnlineEnabled || string.IsNullOrEmpty(settings.OnlineToken))
        {
            var loginWindow = new Views.LoginWindow();
            loginWindow.ShowDialog();
            if (!loginWindow.Success) return;
            RebuildTrayMenu();
            var updatedSettings = SettingsService.Instance.Load();
            // After a login the online service is started with the new token, so the window works
            // with the signed-in account.
            InitializeOnlineService(updatedSettings);
        }
        if (_pendingFriendRequestCount > 0)
        {
            _pendingFriendRequestCount = 0;
            RebuildTrayMenu();
        }
        // Only one friends window exists; a loaded one is just activated.
        if (_friendsWindow != null && _friendsWindow.IsLoaded)
        {
            _friendsWindow.Activate();
            return;
        }
        try
        {
            _friendsWindow = new Views.FriendsWindow();
            _friendsWindow.SendMemoToFriend += OnSendMemoToFriend;
            _friendsWindow.SendMemoToFriends += OnSendMemoToFriends;
            _friendsWindow.OpenFriendArchiveRequested += OnOpenFriendArchive;
            // Closed removes this class's handlers and clears the field, so the next call builds a
            // new window.
            _friendsWindow.Closed += (_, _) =>
            {
                if (_friendsWindow != null)
                {
                    _friendsWindow.SendMemoToFriend -= OnSendMemoToFriend;
                    _friendsWindow.SendMemoToFriends -= OnSendMemoToFriends;
                    _friendsWindow.OpenFriendArchiveRequested -= OnOpenFriendArchive;
                }
                _friendsWindow = null;
            };
            _friendsWindow.Show();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"친구 창 열기 실패:\n{ex.Message}", "StickyMemo",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            _friendsWindow = null;
        }
    }

    /// <summary>
    /// Makes the note list if needed, with the same wiring as ShowNoteList, and shows it filtered
    /// to one friend's notes.
    /// </summary>
    private void OnOpenFriendArchive(Models.Friend friend)
    {
        if (_noteListWindow == null)
        {
            _noteListWindow = new NoteListWindow();
            _noteListWindow.OpenNoteRequested += OpenNote;
            _noteListWindow.NewNoteRequested += CreateNewNote;
            _noteListWindow.NotesDeletedFromList += CloseDeletedNoteWindows;
            _noteListWindow.NoteChangedFromList += ApplyListChange;
            _noteListWindow.UndoRestoreRequested += UndoRestore;
            _noteListWindow.Closed += (_, _) => _noteListWindow = null;
        }
        ApplyTitleBarTheme(_noteListWindow, _currentTheme == "dark");
        _noteListWindow.ShowForFriend(friend.FriendCode, friend.Nickname);
    }

    /// <summary>
    /// An empty list does nothing and a single friend uses the one-to-one path. For more, a blank
    /// note is opened, the friends are stored under its Id, and sending happens later when the user
    /// sends that note.
    /// </summary>
    private void OnSendMemoToFriends(List<Models.Friend> friends)
    {
        if (friends.Count == 0) return;
        if (friends.Count == 1)
        {
            OnSendMemoToFriend(friends[0]);
            return;
        }

        var settings = SettingsService.Instance.Load();
        var note = new Models.Note
        {
            Title = "",
            Content = "",
            Color = settings.DefaultColor,
            FontFamily = settings.DefaultFontFamily,
            FontSize = settings.DefaultFontSize,
            Width = settings.DefaultWidth,
            Height = settings.DefaultHeight,
            PosX = SystemParameters.WorkArea.Width / 2 - settings.DefaultWidth / 2,
            PosY = SystemParameters.WorkArea.Height / 2 - settings.DefaultHeight / 2,
            IsVisible = true,
        };
        DatabaseService.Instance.SaveNote(note);
        OpenNoteWindow(note);
        var win = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        if (win == null) return;
        // The window title shows the count and up to three nicknames; five friends give "→ 5명에게
        // (A, B, C...)".
        win.Title = $"→ {friends.Count}명에게 ({string.Join(", ", friends.Take(3).Select(f => f.Nickname))}{(friends.Count > 3 ? "..." : "")})";
        win.Activate();
        _pendingBulkSendTargets[note.Id] = friends;
        System.Windows.MessageBox.Show(
            $"{friends.Count}명에게 보낼 메모를 작성하세요.\n작성 후 Ctrl+S 또는 우클릭 → 보내기 를 누르면 모두에게 송신됩니다.",
            "그룹 송신 준비", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Per-user pipe name, matching the mutex, so links reach the instance of the same user.
    /// </summary>
    private static readonly string UrlSchemePipeName = "StickyMemo_UrlScheme_" + Environment.UserName;

    /// <summary>
    /// Sends only the first argument to the running instance. It returns false when there are no
    /// arguments or when connecting (up to 3 seconds) or writing fails, and the caller then shows
    /// the "already running" message.
    /// </summary>
    private static bool ForwardUrlSchemeArgs(string[] args)
    {
        if (args.Length == 0) return false;
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", UrlSchemePipeName, System.IO.Pipes.PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(args[0]);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Background loop that accepts one connection per new pipe instance, reads one line, and
    /// queues that line on the UI thread as a link to handle. After an error it waits 1 second and
    /// listens again; the loop runs until the process ends.
    /// </summary>
    private void ListenForUrlSchemeArgs()
    {
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new System.IO.Pipes.NamedPipeServerStream(UrlSchemePipeName, System.IO.Pipes.PipeDirection.In);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    var arg = await reader.ReadLineAsync();
                    if (!string.IsNullOrEmpty(arg))
                        _ = Dispatcher.BeginInvoke(() => HandleUrlSchemeArgs([arg]));
                }
                catch (Exception) { await Task.Delay(1000); }
            }
        });
    }

    private void HandleUrlSchemeArgs(string[] args)
    {
        if (args.Length == 0) return;
        var raw = args[0];
        const string scheme = "stickymemo://";
        if (!raw.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return;
        var payload = raw.Substring(scheme.Length).TrimEnd('/');
        if (payload.StartsWith("invite/", StringComparison.OrdinalIgnoreCase))
        {
            var code = payload.Substring("invite/".Length).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code)) return;
            // Runs at Loaded priority so an invite passed at launch waits until startup has
            // finished.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, async () =>
            {
                var settings = SettingsService.Instance.Load();
                // A signed-out user is asked to log in first; if login is cancelled or fails, the
                // invite is dropped.
                if (!settings.OnlineEnabled || string.IsNullOrEmpty(settings.OnlineToken))
                {
                    var loginWindow = new LoginWindow();
                    loginWindow.ShowDialog();
                    if (!loginWindow.Success) return;
                    RebuildTrayMenu();
                    InitializeOnlineService(SettingsService.Instance.Load());
                }
                // A null result means the code could not be used, and a warning is shown.
                var info = await OnlineService.Instance.GetInviteInfoAsync(code);
                if (info == null)
                {
                    System.Windows.MessageBox.Show("유효하지 않거나 만료된 초대 코드입니다.", "초대",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                string msg = $"초대한 사람: {info.InviterNickname}\n";
                if (!string.IsNullOrEmpty(info.WorkspaceName)) msg += $"워크스페이스: {info.WorkspaceName}\n";
                msg += "\n수락하시겠습니까?";
                if (System.Windows.MessageBox.Show(msg, "초대 수락", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    return;
                // On success the message lists what the invite added, a workspace and/or a friend;
                // on failure the server's error text is shown.
                var (success, error, wsAdded, friendAdded) = await OnlineService.Instance.AcceptInviteAsync(code);
                if (success)
                {
                    string done = "수락 완료!";
                    if (wsAdded) done += "\n워크스페이스에 가입되었습니다.";
                    if (friendAdded) done += "\n친구로 추가되었습니다.";
                    System.Windows.MessageBox.Show(done, "초대 수락",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(error, "수락 실패",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            });
        }
    }

    /// <summary>
    /// Opens a blank note addressed to one friend. The target is stored on the note, so
    /// ShowSendMemoDialog sends it straight to that friend without asking.
    /// </summary>
    private void OnSendMemoToFriend(Models.Friend friend)
    {
        var settings = SettingsService.Instance.Load();
        var note = new Models.Note
        {
            Title = "",
            Content = "",
            Color = settings.DefaultColor,
            FontFamily = settings.DefaultFontFamily,
            FontSize = settings.DefaultFontSize,
            Width = settings.DefaultWidth,
            Height = settings.DefaultHeight,
            PosX = SystemParameters.WorkArea.Width / 2 - settings.DefaultWidth / 2 + Random.Shared.Next(-50, 50),
            PosY = SystemParameters.WorkArea.Height / 2 - settings.DefaultHeight / 2 + Random.Shared.Next(-50, 50),
            IsVisible = true,
            TargetFriendCode = friend.FriendCode,
            TargetFriendName = friend.Nickname,
        };
        DatabaseService.Instance.SaveNote(note);
        OpenNoteWindow(note);
        var win = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        if (win != null)
        {
            win.Title = $"→ {friend.Nickname}";
            win.Activate();
        }
    }

    /// <summary>
    /// Handles a send request from a note window. It checks sign-in and non-empty content, then
    /// sends in this order: stored group targets, the note's own target friend if not yet sent,
    /// otherwise the friend picker dialog.
    /// </summary>
    private async void ShowSendMemoDialog(StickyNoteWindow noteWindow)
    {
        var settings = SettingsService.Instance.Load();
        if (!settings.OnlineEnabled || string.IsNullOrEmpty(settings.OnlineToken))
        {
            if (System.Windows.MessageBox.Show(
                    "친구에게 메모를 보내려면 온라인 연동이 필요합니다.\n지금 연동하시겠습니까?",
                    "온라인 연동 필요",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                ShowSettingsToFriendsTab();
            }
            return;
        }

        var note = noteWindow.ViewModel.Model;
        // Only the plain Content is checked; a blank note is refused before any network call.
        if (string.IsNullOrWhiteSpace(note.Content))
        {
            System.Windows.MessageBox.Show("메모 내용을 먼저 작성해주세요.",
                "StickyMemo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (_pendingBulkSendTargets.TryGetValue(note.Id, out var bulkTargets) && bulkTargets.Count > 0)
        {
            await SendToBulkTargets(noteWindow, bulkTargets);
            // The group entry is removed once SendToBulkTargets returns, whatever the outcome, so
            // a later send from this note takes the other branches.
            _pendingBulkSendTargets.Remove(note.Id);
            return;
        }

        // A note already marked as sent skips this branch and goes to the picker, so it is not
        // resent to the same friend without asking.
        if (!string.IsNullOrEmpty(note.TargetFriendCode) && !note.IsSent)
        {
            await SendDirectly(noteWindow, note.TargetFriendCode,
                note.TargetFriendName ?? "");
            return;
        }

        var friends = await OnlineService.Instance.GetFriendsAsync();
        if (friends.Count == 0)
        {
            System.Windows.MessageBox.Show("친구가 없습니다. 먼저 친구를 추가해주세요.",
                "StickyMemo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        var dlg = new SendMemoDialog(note) { Owner = noteWindow };
        dlg.ShowDialog();

        // An immediate send marks the note as sent and saves it. A scheduled send only shows a
        // confirmation with the time, such as "3/14 09:30", and leaves IsSent unchanged.
        if (dlg.Sent && dlg.SelectedFriend != null)
        {
            noteWindow.ShowSendComplete(dlg.SelectedFriend.Nickname);
            NotificationService.Instance.Play(SoundEvent.Send);
            note.IsSent = true;
            note.UpdatedAt = DateTime.Now;
            DatabaseService.Instance.SaveNote(note);
        }
        else if (dlg.Scheduled && dlg.ScheduledResult != null && dlg.SelectedFriend != null)
        {
            var sendAt = dlg.ScheduledResult.SendAt;
            var timeStr = sendAt.ToString("M/d HH:mm");
            noteWindow.ShowSendComplete(dlg.SelectedFriend.Nickname, dlg.SelectedFriend.Nickname + "에게 " + timeStr + " 전송 예약됨");
            NotificationService.Instance.Play(SoundEvent.Reminder);
        }
    }

    /// <summary>
    /// Sends the note to one friend with a progress overlay. On success it marks the note as sent
    /// and records the friend as last used and their send time; on failure it removes the overlay
    /// and shows the error.
    /// </summary>
    private async Task SendDirectly(StickyNoteWindow win, string friendCode, string friendName)
    {
        var note = win.ViewModel.Model;

        win.ShowSendOverlay($"{friendName}에게 전송 중...", "✈");
        var attachDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StickyMemo", "attachments", note.Id);
        // The progress text mentions attachment upload only when the note's local attachment
        // folder has files.
        if (Directory.Exists(attachDir) && Directory.GetFiles(attachDir).Length > 0)
            win.UpdateSendProgress($"{friendName}에게 전송 중...", "📎 첨부파일 업로드...");
        var (success, error) = await OnlineService.Instance.SendMemoAsync(friendCode, note);
        if (success)
        {
            note.IsSent = true;
            note.UpdatedAt = DateTime.Now;
            DatabaseService.Instance.SaveNote(note);
            var cfg = SettingsService.Instance.Load();
            cfg.LastSentFriendCode = friendCode;
            cfg.FriendLastSent[friendCode] = DateTime.Now;
            SettingsService.Instance.Save(cfg);
            win.ShowSendComplete(friendName);
            NotificationService.Instance.Play(SoundEvent.Send);
        }
        else
        {
            win.HideSendOverlay();
            System.Windows.MessageBox.Show(error, "전송 실패",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sends to each target one after another, updating the progress such as "2/5 name". If every
    /// send fails, the note stays unsent and the failures are listed. Otherwise the note is marked
    /// sent and the result shows as "3/5명", with failures listed separately.
    /// </summary>
    private async Task SendToBulkTargets(StickyNoteWindow win, List<Models.Friend> targets)
    {
        var note = win.ViewModel.Model;
        win.ShowSendOverlay($"{targets.Count}명에게 전송 중...", "✈");
        int success = 0, fail = 0;
        var failedNames = new List<string>();
        for (int i = 0; i < targets.Count; i++)
        {
            var t = targets[i];
            win.UpdateSendProgress($"{targets.Count}명에게 전송 중...", $"{i + 1}/{targets.Count} {t.Nickname}");
            var (ok, _) = await OnlineService.Instance.SendMemoAsync(t.FriendCode, note);
            if (ok) success++; else { fail++; failedNames.Add(t.Nickname); }
        }
        if (success == 0)
        {
            win.HideSendOverlay();
            System.Windows.MessageBox.Show($"{fail}명 전송 실패: {string.Join(", ", failedNames)}", "전송 실패",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        note.IsSent = true;
        note.UpdatedAt = DateTime.Now;
        DatabaseService.Instance.SaveNote(note);
        var cfg = SettingsService.Instance.Load();
        var now = DateTime.Now;
        // The send time is recorded for every target with a friend code, including ones whose send
        // failed.
        foreach (var t in targets)
            if (!string.IsNullOrEmpty(t.FriendCode))
                cfg.FriendLastSent[t.FriendCode] = now;
        SettingsService.Instance.Save(cfg);
        win.ShowSendComplete($"{success}/{targets.Count}명");
        NotificationService.Instance.Play(SoundEvent.Send);
        if (fail > 0)
            System.Windows.MessageBox.Show($"{fail}명 전송 실패: {string.Join(", ", failedNames)}",
                "일부 전송 실패", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Clears and rebuilds the whole menu, because labels depend on language, mini mode, sign-in
    /// state and the pending request count. The theme is applied again because the new items start
    /// with default colors.
    /// </summary>
    private void RebuildTrayMenu()
    {
        if (_trayMenu == null || _trayIcon == null) return;
        _trayMenu.Items.Clear();
        BuildTrayMenuItems();
        ApplyTrayMenuTheme();
    }

    /// <summary>
    /// The menu's content reflects state at build time, so callers rebuild it after changes to
    /// sign-in, mini mode or the pending request count.
    /// </summary>
    private void BuildTrayMenuItems()
    {
        if (_trayMenu == null) return;

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.NewNote"), null,
            (_, _) => Dispatcher.BeginInvoke(CreateNewNote));

        _trayMenu.Items.Add(BuildTemplateMenu());

        _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.NoteList"), null,
            (_, _) => Dispatcher.BeginInvoke(ShowNoteList));

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.Search"), null,
            (_, _) => Dispatcher.BeginInvoke(ShowSearch));

        _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.ShowAll"), null,
            (_, _) => Dispatcher.BeginInvoke(ShowAllNotes));

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.HideAll"), null,
            (_, _) => Dispatcher.BeginInvoke(HideAllNotes));

        _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Arrange commands for unfolded notes: grid, cascade, the four corners, and unfold all.
        var unfoldMenu = new System.Windows.Forms.ToolStripMenuItem(Services.LocalizationService.T("Tray.Unfolded"));
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.ArrangeGrid"), null,
            (_, _) => Dispatcher.BeginInvoke(ArrangeGrid));
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.ArrangeCascade"), null,
            (_, _) => Dispatcher.BeginInvoke(ArrangeCascade));
        unfoldMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.TopLeft"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeCorner(Corner.TopLeft)));
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.TopRight"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeCorner(Corner.TopRight)));
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.BottomLeft"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeCorner(Corner.BottomLeft)));
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.BottomRight"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeCorner(Corner.BottomRight)));
        unfoldMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        unfoldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.UnfoldAll"), null,
            (_, _) => Dispatcher.BeginInvoke(UnfoldAllNotes));
        _trayMenu.Items.Add(unfoldMenu);

        var foldMenu = new System.Windows.Forms.ToolStripMenuItem(Services.LocalizationService.T("Tray.Folded"));
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.StackVertical"), null,
            (_, _) => Dispatcher.BeginInvoke(StackFoldedNotes));
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.StackHorizontal"), null,
            (_, _) => Dispatcher.BeginInvoke(StackFoldedHorizontal));
        foldMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.TopLeft"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeFoldedCorner(Corner.TopLeft)));
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.TopRight"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeFoldedCorner(Corner.TopRight)));
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.BottomLeft"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeFoldedCorner(Corner.BottomLeft)));
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.BottomRight"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ArrangeFoldedCorner(Corner.BottomRight)));
        foldMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        foldMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.FoldAll"), null,
            (_, _) => Dispatcher.BeginInvoke(FoldAllNotes));
        // In mini mode the mini submenu with 1 to 5 columns per side takes the place of the
        // folded-notes submenu.
        if (SettingsService.Instance.Load().MiniModeEnabled)
        {
            var miniMenu = new System.Windows.Forms.ToolStripMenuItem(Services.LocalizationService.T("Tray.Mini"));
            for (int cols = 1; cols <= 5; cols++)
            {
                // Each closure gets its own copy of the column count; the loop variable itself
                // would not be copied per pass.
                int c = cols;
                miniMenu.DropDownItems.Add(string.Format(Services.LocalizationService.T("Tray.RightColumns"), c), null,
                    (_, _) => Dispatcher.BeginInvoke(() => ArrangeMiniMemos(rightSide: true, c)));
            }
            miniMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            for (int cols = 1; cols <= 5; cols++)
            {
                int c = cols;
                miniMenu.DropDownItems.Add(string.Format(Services.LocalizationService.T("Tray.LeftColumns"), c), null,
                    (_, _) => Dispatcher.BeginInvoke(() => ArrangeMiniMemos(rightSide: false, c)));
            }
            _trayMenu.Items.Add(miniMenu);
        }
        else
        {
            _trayMenu.Items.Add(foldMenu);
        }

        var sizeMenu = new System.Windows.Forms.ToolStripMenuItem(Services.LocalizationService.T("Tray.SizeMenu"));
        // Preset sizes as folded width, unfolded width and unfolded height: 160/220/260,
        // 200/280/320 and 260/360/440.
        sizeMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.SizeSmall"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ApplyPresetSize(160, 220, 260)));
        sizeMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.SizeMedium"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ApplyPresetSize(200, 280, 320)));
        sizeMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.SizeLarge"), null,
            (_, _) => Dispatcher.BeginInvoke(() => ApplyPresetSize(260, 360, 440)));
        sizeMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        sizeMenu.DropDownItems.Add(Services.LocalizationService.T("Tray.SizeBySettings"), null,
            (_, _) => Dispatcher.BeginInvoke(ResizeAllNotes));
        sizeMenu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        var miniToggle = new System.Windows.Forms.ToolStripMenuItem(Services.LocalizationService.T("Tray.MiniToggle"));
        miniToggle.Click += (_, _) => Dispatcher.BeginInvoke(ToggleMiniMode);
        var settings = SettingsService.Instance.Load();
        // The check mark shows the saved mini-mode state at build time; ToggleMiniMode rebuilds
        // the menu so it stays correct.
        miniToggle.Checked = settings.MiniModeEnabled;
        sizeMenu.DropDownItems.Add(miniToggle);
        _trayMenu.Items.Add(sizeMenu);

        _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var loginSettings = SettingsService.Instance.Load();
        // The sign-in state is fixed when the menu is built, so both the label and the click
        // action use it; after a login or logout the menu has to be rebuilt.
        bool isLoggedIn = loginSettings.OnlineEnabled && !string.IsNullOrEmpty(loginSettings.OnlineToken);
        string friendsLabel = isLoggedIn
            ? Services.LocalizationService.T("Tray.Friends") + (_pendingFriendRequestCount > 0 ? $"  🔴 ({_pendingFriendRequestCount})" : "")
            : Services.LocalizationService.T("Tray.FriendsNeedLogin");
        _trayMenu.Items.Add(
            friendsLabel, null,
            (_, _) => Dispatcher.BeginInvoke(() =>
            {
                if (isLoggedIn) ShowFriendsWindow(); else ShowSettingsToFriendsTab();
            }));

        _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.Settings"), null,
            (_, _) => Dispatcher.BeginInvoke(ShowSettings));

        _trayMenu.Items.Add(
            Services.LocalizationService.T("Tray.Exit"), null,
            (_, _) => Dispatcher.BeginInvoke(ExitApp));
    }

    /// <summary>
    /// Hooks the send request that every note window can raise, for both restored and newly opened
    /// windows.
    /// </summary>
    private void WireNoteWindow(StickyNoteWindow win)
    {
        win.SendMemoRequested += ShowSendMemoDialog;
    }

    /// <summary>
    /// Reverses a restore done from the list: the note goes back to the archive or trash with the
    /// current time, or is hidden again, and any open window for it is closed.
    /// </summary>
    private void UndoRestore(string noteId, NoteListWindow.RestoreSource source)
    {
        var note = DatabaseService.Instance.GetNote(noteId);
        if (note == null) return;
        switch (source)
        {
            case NoteListWindow.RestoreSource.Archive:
                note.ArchivedAt = DateTime.Now;
                note.IsVisible = false;
                break;
            case NoteListWindow.RestoreSource.Trash:
                note.DeletedAt = DateTime.Now;
                note.IsVisible = false;
                break;
            case NoteListWindow.RestoreSource.Hidden:
                note.IsVisible = false;
                break;
        }
        note.UpdatedAt = DateTime.Now;
        DatabaseService.Instance.SaveNote(note);

        StickyNoteWindow? win;
        // The lookup and the removal each take the lock; the window's Closed handler then finds
        // nothing left to remove.
        lock (_openNotesLock)
            win = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == noteId);
        if (win != null)
        {
            lock (_openNotesLock) _openNotes.Remove(win);
            win.Close();
        }
    }

    /// <summary>An open note takes the colour, category and favourite the list just saved, so its next save keeps them.</summary>
    private void ApplyListChange(Models.Note note)
    {
        // Only the color, category and favorite flag are copied; nothing happens when the note has
        // no open window.
        StickyNoteWindow? win;
        lock (_openNotesLock)
            win = _openNotes.FirstOrDefault(w => w.ViewModel.Model.Id == note.Id);
        if (win == null) return;
        win.ViewModel.Color = note.Color;
        win.ViewModel.CategoryId = note.CategoryId;
        win.ViewModel.Model.IsFavorite = note.IsFavorite;
    }

    /// <summary>
    /// Finds the windows of the deleted notes under the lock, then removes and closes each one; Ids
    /// with no open window are ignored.
    /// </summary>
    private void CloseDeletedNoteWindows(List<string> deletedIds)
    {
        List<StickyNoteWindow> toClose;
        lock (_openNotesLock)
            toClose = _openNotes.Where(w => deletedIds.Contains(w.ViewModel.Model.Id)).ToList();
        foreach (var win in toClose)
        {
            lock (_openNotesLock) _openNotes.Remove(win);
            win.Close();
        }
    }
}
