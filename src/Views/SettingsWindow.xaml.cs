/*
 * Settings dialog that shows one content panel at a time from a left-hand list of nine entries,
 * fills the controls from the stored AppSettings and writes them back through PersistSettings on
 * Apply or Save, raising events so the host can react. The online-account, app-lock, reset,
 * nickname and restore actions skip that step: each loads, changes and saves the settings (or
 * database file) at once. Shared state is small: _activeNav drives highlighting and the 30-second
 * friends poll, _backupPath holds the chosen folder until it is persisted, _initialLanguage
 * decides whether LanguageChanged fires, and _eventRows links each sound event to its combo box.
 * Backup and restore move the database file through a temporary folder as a zip holding a single
 * "stickymemo.db".
 */
using Microsoft.Win32;
using StickyMemo.Models;
using StickyMemo.Services;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

using System.Windows.Input;

namespace StickyMemo.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Folder for automatic backups, kept in a field because it comes from a folder dialog, not a
    /// bound control; empty shows as "-" and is written back as is.
    /// </summary>
    private string _backupPath = "";
    /// <summary>
    /// Entry whose panel is visible; null until the first ShowPanel or after an unknown id. The
    /// hover handlers and the friends timer compare against its Id.
    /// </summary>
    private NavItem? _activeNav;
    /// <summary>
    /// Filled once by BuildNavigation; its order is the order of the entries in the navigation
    /// column.
    /// </summary>
    private readonly List<NavItem> _navItems = new();

    /// <summary>
    /// Raised after every persisted change, and also after login, logout, rename and reset.
    /// HotkeysChanged and LanguageChanged below fire from PersistSettings only when those values
    /// actually differ.
    /// </summary>
    public event Action? SettingsChanged;
    public event Action? OpenFriendsRequested;
    public event Action? UpdateRequested;
    public event Action? HotkeysChanged;
    public event Action? LanguageChanged;
    /// <summary>
    /// Polls the friends data while the friends tab is open; stopped when the window closes.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _friendsRefreshTimer;
    /// <summary>
    /// Replaced wholesale on each refresh; here only its count and its online count are read.
    /// </summary>
    private List<Friend> _allFriends = new();
    /// <summary>
    /// Language as loaded (or as last applied), so PersistSettings can tell whether it changed;
    /// "ko" holds only until LoadSettings overwrites it.
    /// </summary>
    private string _initialLanguage = "ko";

    /// <summary>
    /// InitializeComponent must run first because BuildNavigation and the loaders use the named
    /// XAML controls. The slider handlers are attached before LoadSettings, so assigning the stored
    /// values refreshes the labels (ValueChanged fires only when a value really changes).
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
        BuildNavigation();

        // The casts truncate: a font size of 14.7 shows "14pt", an opacity of 0.856 shows "85%".
        SliderFontSize.ValueChanged += (_, _) =>
            TxtFontSize.Text = $"{(int)SliderFontSize.Value}pt";
        SliderOpacity.ValueChanged += (_, _) =>
            TxtOpacity.Text = $"{(int)(SliderOpacity.Value * 100)}%";
        SliderWidth.ValueChanged += (_, _) =>
            TxtWidth.Text = $"{(int)SliderWidth.Value}px";
        SliderHeight.ValueChanged += (_, _) =>
            TxtHeight.Text = $"{(int)SliderHeight.Value}px";
        SliderFoldedWidth.ValueChanged += (_, _) =>
            TxtFoldedWidth.Text = $"{(int)SliderFoldedWidth.Value}px";

        LoadSettings();
        LoadStats();
        LoadVersionInfo();
        LoadFriendsPanel();

        // Starts on the general panel; every other panel is collapsed here.
        ShowPanel("general");

        // 친구 탭 주기적 갱신 (친구/요청 오면 바로 반영)
        _friendsRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // DispatcherTimer ticks on the UI thread. Only the friends tab refreshes, and any
        // exception is swallowed so the timer keeps running.
        _friendsRefreshTimer.Tick += async (_, _) =>
        {
            if (_activeNav?.Id == "friends")
            {
                try { await RefreshFriendsListAsync(); } catch { }
            }
        };
        _friendsRefreshTimer.Start();
        // Stops the ticks once the window is closed, so no refresh runs against a closed window.
        Closed += (_, _) => _friendsRefreshTimer?.Stop();
    }

    /// <summary>
    /// Lets the host open this window directly on the friends tab.
    /// </summary>
    public void ShowFriendsTab() => ShowPanel("friends");

    // ═══════════════════════════════════════════
    //  네비게이션
    // ═══════════════════════════════════════════

    private class NavItem
    {
        public string Id = "";
        public string Icon = "";
        public string LabelKey = "";
        /// <summary>
        /// Content panel from the XAML that ShowPanel shows or collapses; Border and LabelBlock are
        /// set by BuildNavigation.
        /// </summary>
        public StackPanel? Panel;
        public Border? Border;
        public TextBlock? LabelBlock;
    }

    /// <summary>
    /// Registers the nine entries, then builds one clickable Border per entry, holding an icon and
    /// a label. The Id strings are the keys ShowPanel matches, so "general" and "friends" used
    /// elsewhere must stay as they are. Label text is translated once, when built.
    /// </summary>
    private void BuildNavigation()
    {
        _navItems.Add(new() { Id = "general", Icon = "📋", LabelKey = "Settings.Nav.General", Panel = PanelGeneral });
        _navItems.Add(new() { Id = "appearance", Icon = "🎨", LabelKey = "Settings.Nav.Appearance", Panel = PanelAppearance });
        _navItems.Add(new() { Id = "behavior", Icon = "⚡", LabelKey = "Settings.Nav.Behavior", Panel = PanelBehavior });
        _navItems.Add(new() { Id = "hotkey", Icon = "⌨", LabelKey = "Settings.Nav.Hotkey", Panel = PanelHotkey });
        _navItems.Add(new() { Id = "notification", Icon = "🔔", LabelKey = "Settings.Nav.Notification", Panel = PanelNotification });
        _navItems.Add(new() { Id = "friends", Icon = "🌐", LabelKey = "Settings.Nav.Friends", Panel = PanelFriends });
        _navItems.Add(new() { Id = "backup", Icon = "💾", LabelKey = "Settings.Nav.Backup", Panel = PanelBackup });
        _navItems.Add(new() { Id = "update", Icon = "🔄", LabelKey = "Settings.Nav.Update", Panel = PanelUpdate });
        _navItems.Add(new() { Id = "about", Icon = "ℹ", LabelKey = "Settings.Nav.About", Panel = PanelAbout });

        foreach (var item in _navItems)
        {
            var border = new Border
            {
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(7),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                Tag = item.Id,
            };
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            stack.Children.Add(new TextBlock
            {
                Text = item.Icon, FontSize = 14,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var label = new TextBlock
            {
                Text = LocalizationService.T(item.LabelKey),
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            stack.Children.Add(label);
            border.Child = stack;
            item.LabelBlock = label;

            // The foreach variable is fresh on each pass, so every Border's handler opens its own
            // entry's panel.
            border.MouseLeftButtonUp += (_, _) => ShowPanel(item.Id);
            // Hover colours only inactive entries, so the active entry keeps its accent
            // background.
            border.MouseEnter += (s, _) =>
            {
                if (_activeNav?.Id != item.Id)
                    ((Border)s!).Background = (System.Windows.Media.Brush)FindResource("HoverBackground");
            };
            border.MouseLeave += (s, _) =>
            {
                if (_activeNav?.Id != item.Id)
                    ((Border)s!).Background = System.Windows.Media.Brushes.Transparent;
            };
            item.Border = border;
            NavPanel.Children.Add(border);
        }
    }

    /// <summary>
    /// Shows the panel whose Id matches and collapses all others, then recolours every entry: the
    /// match gets the accent background and foreground, the rest transparent with panel text. An
    /// unknown id leaves every panel collapsed and nothing highlighted.
    /// </summary>
    private void ShowPanel(string id)
    {
        _activeNav = _navItems.FirstOrDefault(x => x.Id == id);
        foreach (var item in _navItems)
        {
            if (item.Panel is not null)
                item.Panel.Visibility = item.Id == id ? Visibility.Visible : Visibility.Collapsed;

            if (item.Border is not null)
            {
                bool active = item.Id == id;
                item.Border.Background = active
                    ? (System.Windows.Media.Brush)FindResource("AccentLightBrush")
                    : System.Windows.Media.Brushes.Transparent;
                // The Child is the StackPanel built in BuildNavigation; both the icon and the
                // label TextBlocks are recoloured.
                if (item.Border.Child is StackPanel sp)
                {
                    foreach (var child in sp.Children.OfType<TextBlock>())
                        child.Foreground = active
                            ? (System.Windows.Media.Brush)FindResource("AccentForeground")
                            : (System.Windows.Media.Brush)FindResource("PanelForeground");
                }
            }
        }
    }

    // ═══════════════════════════════════════════
    //  설정 로드
    // ═══════════════════════════════════════════

    private void LoadSettings()
    {
        // Reads a fresh copy of the settings. Combo boxes are selected by matching item Tag
        // strings; when no item matches, the combo keeps whatever selection it already had.
        var s = SettingsService.Instance.Load();
        _initialLanguage = s.Language;

        ChkAutoStart.IsChecked = s.AutoStart;
        ChkRestore.IsChecked = s.RestoreOnStart;
        ChkMinimizeToTray.IsChecked = s.MinimizeToTray;
        ChkAutoUpdate.IsChecked = s.AutoUpdateEnabled;
        SliderFontSize.Value = s.DefaultFontSize;
        SliderOpacity.Value = s.DefaultOpacity;
        SliderWidth.Value = s.DefaultWidth;
        SliderHeight.Value = s.DefaultHeight;

        TxtDbPath.Text = "DB: " + DatabaseService.Instance.DbPath;

        ChkAutoBackup.IsChecked = s.AutoBackup;
        _backupPath = s.AutoBackupPath;
        // The path line is followed by the last backup time on a second line, formatted yyyy-MM-dd
        // HH:mm, only when the stored text parses as a date.
        TxtBackupPath.Text = string.IsNullOrEmpty(_backupPath) ? "-" : _backupPath;
        if (!string.IsNullOrEmpty(s.LastBackupTime) && DateTime.TryParse(s.LastBackupTime, out var bt))
            TxtBackupPath.Text += $"\n{bt:yyyy-MM-dd HH:mm}";

        foreach (ComboBoxItem item in CmbDefaultColor.Items)
            if (item.Tag as string == s.DefaultColor) { CmbDefaultColor.SelectedItem = item; break; }
        foreach (ComboBoxItem item in CmbDefaultFont.Items)
            if (item.Tag as string == s.DefaultFontFamily) { CmbDefaultFont.SelectedItem = item; break; }
        // The stored number is compared as text, so 30 must match an item tagged "30".
        foreach (ComboBoxItem item in CmbTrashDays.Items)
            if (item.Tag as string == s.TrashRetentionDays.ToString()) { CmbTrashDays.SelectedItem = item; break; }
        foreach (ComboBoxItem item in CmbLanguage.Items)
            if (item.Tag as string == s.Language) { CmbLanguage.SelectedItem = item; break; }

        // Any theme other than "dark" or "system" selects light.
        switch (s.Theme)
        {
            case "dark": RdoDark.IsChecked = true; break;
            case "system": RdoSystem.IsChecked = true; break;
            default: RdoLight.IsChecked = true; break;
        }

        SliderFoldedWidth.Value = s.FoldedWidth;
        ChkAnimation.IsChecked = s.AnimationEnabled;

        foreach (ComboBoxItem item in CmbAnimStyle.Items)
            if (item.Tag as string == s.AnimationStyle) { CmbAnimStyle.SelectedItem = item; break; }
        foreach (ComboBoxItem item in CmbAnimSpeed.Items)
            if (item.Tag as string == s.AnimationSpeed) { CmbAnimSpeed.SelectedItem = item; break; }

        if (s.MiniModeEnabled)
            RdoMiniMode.IsChecked = true;
        else
            RdoNormalSize.IsChecked = true;

        ChkMiniShowInitial.IsChecked = s.MiniModeShowInitial;

        foreach (ComboBoxItem item in CmbMagnetMini.Items)
            if (item.Tag as string == s.MagnetMiniLevel) { CmbMagnetMini.SelectedItem = item; break; }
        foreach (ComboBoxItem item in CmbMagnetFolded.Items)
            if (item.Tag as string == s.MagnetFoldedLevel) { CmbMagnetFolded.SelectedItem = item; break; }

        HkNewNote.Text = s.HotkeyNewNote;
        HkNoteList.Text = s.HotkeyNoteList;
        HkToggleAll.Text = s.HotkeyToggleAll;
        HkSearch.Text = s.HotkeySearch;
        HkClipboard.Text = s.HotkeyClipboardNote;
        ChkNotifySound.IsChecked = s.NotifySoundEnabled;
        ChkNotifyPreview.IsChecked = s.NotifyPreviewEnabled;
        ChkDnd.IsChecked = s.DndEnabled;
        ChkDndSchedule.IsChecked = s.DndScheduleEnabled;
        TxtDndStart.Text = s.DndStart;
        TxtDndEnd.Text = s.DndEnd;
        // Rebuilds the six sound rows from the stored keys; it clears them first, so a second
        // LoadSettings (after reset) does not duplicate them.
        BuildEventSoundRows(s);

        UpdateLockStatus(s);
    }

    /// <summary>
    /// The lock counts as set whenever a hash is stored; the clear button is enabled only then.
    /// </summary>
    private void UpdateLockStatus(AppSettings s)
    {
        var on = !string.IsNullOrEmpty(s.AppLockHash);
        TxtLockStatus.Text = on ? "🔒" : "○";
        BtnClearLock.IsEnabled = on;
    }

    /// <summary>
    /// Shows counts from the database plus the file size. Under 1048576 bytes the size is in KB,
    /// else in MB, one decimal: 524288 bytes gives "512.0 KB", 3145728 gives "3.0 MB". A missing
    /// file shows "0.0 KB".
    /// </summary>
    private void LoadStats()
    {
        var db = DatabaseService.Instance;
        int noteCount = db.GetNoteCount(null, false);
        int trashCount = db.GetTrashCount();
        int archivedCount = db.GetArchivedCount();
        int categoryCount = db.GetCategories().Count;
        string path = db.DbPath;
        long bytes = File.Exists(path) ? new FileInfo(path).Length : 0;
        string size = bytes < 1048576 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / 1048576.0:F1} MB";
        TxtStats.Text = $"📝 {noteCount}  |  📦 {archivedCount}  |  🗑 {trashCount}  |  " +
                        $"🏷 {categoryCount}  |  💾 {size}";
    }

    private void LoadVersionInfo()
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        string v = $"v{ver.Major}.{ver.Minor}.{ver.Build}";
        TxtCurrentVersion.Text = v;
        TxtAboutVersion.Text = "StickyMemo " + v;
    }

    // ═══════════════════════════════════════════
    //  친구/온라인 설정
    // ═══════════════════════════════════════════

    private async void LoadFriendsPanel()
    {
        // Being logged in needs both the enabled flag and a non-empty token; otherwise only the
        // logged-out panel shows and no network call is made. Called again after login and logout
        // to redraw from the stored values.
        var s = SettingsService.Instance.Load();
        bool loggedIn = s.OnlineEnabled && !string.IsNullOrEmpty(s.OnlineToken);

        PanelLoggedOut.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        PanelLoggedIn.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!loggedIn) return;

        TxtMyNick.Text = s.OnlineNickname;
        TxtMyCode.Text = s.OnlineFriendCode;
        TxtMyEmail.Text = s.OnlineEmail;
        // The initial is the first character of the nickname; an empty nickname leaves the
        // previous initial in place.
        if (s.OnlineNickname.Length > 0)
            TxtMyInitial.Text = s.OnlineNickname[0].ToString();

        // Points the shared OnlineService at the stored server and token before any call below.
        OnlineService.Instance.Configure(s.OnlineServerUrl, s.OnlineToken);
        // Fire-and-forget: the heartbeat is not awaited and its result is not checked here.
        _ = OnlineService.Instance.HeartbeatAsync();
        await RefreshFriendsListAsync();
    }

    /// <summary>
    /// Fetches friends, then requests, one after the other. With pending requests the stats text
    /// shows friends and pending, else friends and online; for example 5 friends, 2 online, 0
    /// pending formats "Stats" with 5 and 2. Any failure leaves the previous text and badge
    /// unchanged.
    /// </summary>
    private async Task RefreshFriendsListAsync()
    {
        try
        {
            _allFriends = await OnlineService.Instance.GetFriendsAsync();
            var requests = await OnlineService.Instance.GetFriendRequestsAsync();
            int friends = _allFriends.Count;
            int online = _allFriends.Count(f => f.IsOnline);
            int pending = requests.Count;

            TxtFriendStats.Text = pending > 0
                ? string.Format(LocalizationService.T("Settings.Friends.StatsWithRequest"), friends, pending)
                : string.Format(LocalizationService.T("Settings.Friends.Stats"), friends, online);

            // The badge is visible only while at least one request is pending.
            if (pending > 0)
            {
                BadgeRequests.Visibility = Visibility.Visible;
                TxtBadgeRequests.Text = pending.ToString();
            }
            else
            {
                BadgeRequests.Visibility = Visibility.Collapsed;
            }

        }
        catch { }
    }

    private void OpenFriendsWindow_Click(object sender, RoutedEventArgs e)
    {
        // The host opens the friends window; this window only raises the event.
        OpenFriendsRequested?.Invoke();
    }

    private async void RenameMe_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Instance.Load();
        var dialog = new TextPromptDialog(LocalizationService.T("Settings.Friends.RenamePrompt"), s.OnlineNickname) { Owner = this };
        if (!(dialog.ShowDialog() ?? false)) return;
        var newNick = (dialog.Value ?? "").Trim();
        // Nicknames must be 1 to 20 characters after trimming. An empty one is dropped; a longer
        // one, like a failed call below, is told.
        if (string.IsNullOrEmpty(newNick)) return;
        if (newNick.Length > 20) { ShowToast("✗ " + LocalizationService.T("Settings.Friends.RenamePrompt")); return; }

        // The server is updated first; the local nickname is saved and shown only when that call
        // succeeds.
        bool ok = await OnlineService.Instance.UpdateNicknameAsync(newNick);
        if (ok)
        {
            s.OnlineNickname = newNick;
            SettingsService.Instance.Save(s);
            TxtMyNick.Text = newNick;
            if (newNick.Length > 0) TxtMyInitial.Text = newNick[0].ToString();
            ShowToast("✓");
            SettingsChanged?.Invoke();
        }
        else ShowToast("✗");
    }

    /// <summary>
    /// Modal login; on success the panel is rebuilt from the settings reread by LoadFriendsPanel.
    /// </summary>
    private void OnlineConnect_Click(object sender, RoutedEventArgs e)
    {
        var loginWindow = new LoginWindow { Owner = this };
        loginWindow.ShowDialog();
        if (loginWindow.Success)
        {
            LoadFriendsPanel();
            SettingsChanged?.Invoke();
        }
    }

    private void OnlineDisconnect_Click(object sender, RoutedEventArgs e)
    {
        if (WpfMessageBox.Show(LocalizationService.T("Confirm.Logout"),
            LocalizationService.T("App.Name"), WpfMessageBoxButton.YesNo,
            WpfMessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Clears the account fields but keeps the server address, then saves at once, and
        // LoadFriendsPanel shows the logged-out panel.
        var s = SettingsService.Instance.Load();
        s.OnlineEnabled = false;
        s.OnlineToken = "";
        s.OnlineUserId = "";
        s.OnlineNickname = "";
        s.OnlineFriendCode = "";
        s.OnlineEmail = "";
        SettingsService.Instance.Save(s);
        LoadFriendsPanel();
        SettingsChanged?.Invoke();
    }

    private void CopyMyCode_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Instance.Load();
        // The toast appears only when the clipboard write reports success.
        if (Helpers.ClipboardHelper.TrySetText(s.OnlineFriendCode))
            ShowToast(LocalizationService.T("Msg.Copied"));
    }

    /// <summary>
    /// Overlays a short message at the top right of the root Grid, spanning all its rows. Timeline:
    /// fade in over 150 ms, hold until 1500 ms, fade out over 400 ms, removed at about 1.9 s. It
    /// ignores hit tests, so clicks reach the controls beneath it. When Content is not a Grid,
    /// nothing is shown.
    /// </summary>
    private void ShowToast(string message)
    {
        var toast = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 20, 0),
            Child = new TextBlock
            {
                Text = message,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12, FontWeight = FontWeights.SemiBold,
            },
            Opacity = 0,
            IsHitTestVisible = false,
        };

        if (Content is System.Windows.Controls.Grid root)
        {
            // A Grid with no row definitions still has one implicit row, hence the span of 1.
            Grid.SetRowSpan(toast, root.RowDefinitions.Count > 0 ? root.RowDefinitions.Count : 1);
            root.Children.Add(toast);

            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(150));
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(
                1, 0, TimeSpan.FromMilliseconds(400))
            { BeginTime = TimeSpan.FromMilliseconds(1500) };
            fadeOut.Completed += (_, _) =>
            {
                try { root.Children.Remove(toast); } catch { }
            };

            toast.BeginAnimation(OpacityProperty, fadeIn);
            // Composed onto the fade-in, which it overrides only once its own 1.5 s delay is over.
            toast.BeginAnimation(OpacityProperty, fadeOut, System.Windows.Media.Animation.HandoffBehavior.Compose);
        }
    }

    // ═══════════════════════════════════════════
    //  단축키 캡처
    // ═══════════════════════════════════════════

    private void Hk_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Captures a key combination into a hotkey text box. Every key is marked handled so
        // nothing is typed; Escape just drops focus and leaves the text.
        if (sender is not System.Windows.Controls.TextBox tb) return;
        e.Handled = true;

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            System.Windows.Input.Keyboard.ClearFocus();
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; Alt+F arrives
        // as System with SystemKey F.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

        // A modifier pressed alone is ignored, so the box waits for the main key.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl or
                   System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift or
                   System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt or
                   System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
            return;

        // Modifiers are always written in the order Ctrl, Shift, Alt, Win, whatever order they
        // were pressed in: Shift then Ctrl then N gives "Ctrl+Shift+N".
        var mods = System.Windows.Input.Keyboard.Modifiers;
        var parts = new List<string>();
        if (mods.HasFlag(System.Windows.Input.ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(System.Windows.Input.ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(System.Windows.Input.ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(System.Windows.Input.ModifierKeys.Windows)) parts.Add("Win");

        // A key without any modifier is rejected, so a plain letter cannot become a hotkey.
        if (parts.Count == 0) return;

        parts.Add(KeyName(key));
        tb.Text = string.Join("+", parts);
    }

    /// <summary>
    /// Turns a key into the text used in hotkey strings, using the contiguous ranges of the Key
    /// enum: D7 gives '0' + 7 = "7", NumPad3 gives "Num3", letters and F1 to F24 keep their names,
    /// Return becomes "Enter", and unlisted keys fall back to the enum name.
    /// </summary>
    private static string KeyName(System.Windows.Input.Key key)
    {
        if (key >= System.Windows.Input.Key.A && key <= System.Windows.Input.Key.Z)
            return key.ToString();
        if (key >= System.Windows.Input.Key.D0 && key <= System.Windows.Input.Key.D9)
            return ((char)('0' + (key - System.Windows.Input.Key.D0))).ToString();
        if (key >= System.Windows.Input.Key.NumPad0 && key <= System.Windows.Input.Key.NumPad9)
            return "Num" + (key - System.Windows.Input.Key.NumPad0);
        if (key >= System.Windows.Input.Key.F1 && key <= System.Windows.Input.Key.F24)
            return key.ToString();

        return key switch
        {
            System.Windows.Input.Key.Space => "Space",
            System.Windows.Input.Key.Return => "Enter",
            System.Windows.Input.Key.Tab => "Tab",
            System.Windows.Input.Key.Up => "Up",
            System.Windows.Input.Key.Down => "Down",
            System.Windows.Input.Key.Left => "Left",
            System.Windows.Input.Key.Right => "Right",
            System.Windows.Input.Key.Home => "Home",
            System.Windows.Input.Key.End => "End",
            System.Windows.Input.Key.PageUp => "PgUp",
            System.Windows.Input.Key.PageDown => "PgDn",
            System.Windows.Input.Key.Insert => "Ins",
            System.Windows.Input.Key.Delete => "Del",
            _ => key.ToString()
        };
    }

    /// <summary>
    /// Only resets the text boxes; the defaults are stored on Apply or Save.
    /// </summary>
    private void HotkeyRestoreDefaults_Click(object sender, RoutedEventArgs e)
    {
        HkNewNote.Text = "Ctrl+Shift+N";
        HkNoteList.Text = "Ctrl+Shift+L";
        HkToggleAll.Text = "Ctrl+Shift+S";
        HkSearch.Text = "Ctrl+Shift+F";
        HkClipboard.Text = "Win+Shift+V";
    }

    // ═══════════════════════════════════════════
    //  알림 이벤트별 사운드
    // ═══════════════════════════════════════════

    private record SoundEventRow(SoundEvent Event, string LabelKey, System.Windows.Controls.ComboBox Combo);
    /// <summary>
    /// One row per sound event, in display order; read by PersistSettings, AddCustomSound_Click and
    /// TestSound_Click.
    /// </summary>
    private readonly List<SoundEventRow> _eventRows = new();

    /// <summary>
    /// Builds a label, a sound combo and a play button for each of six events, seeded with the
    /// stored sound key.
    /// </summary>
    private void BuildEventSoundRows(AppSettings s)
    {
        EventSoundsPanel.Children.Clear();
        _eventRows.Clear();

        var events = new (SoundEvent Ev, string LabelKey, string Key)[]
        {
            (SoundEvent.Receive,  "Settings.Notification.Event.Receive",  s.SoundReceive),
            (SoundEvent.Send,     "Settings.Notification.Event.Send",     s.SoundSend),
            (SoundEvent.Create,   "Settings.Notification.Event.Create",   s.SoundCreate),
            (SoundEvent.Delete,   "Settings.Notification.Event.Delete",   s.SoundDelete),
            (SoundEvent.Close,    "Settings.Notification.Event.Close",    s.SoundClose),
            (SoundEvent.Reminder, "Settings.Notification.Event.Reminder", s.SoundReminder),
        };

        bool first = true;
        foreach (var (ev, lbl, current) in events)
        {
            // Rows after the first get an 8-pixel gap above.
            var row = new Grid { Margin = new Thickness(0, first ? 0 : 8, 0, 0) };
            first = false;
            // Fixed 140-pixel label column, combo filling the rest, button sized to content.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("LabelForeground"),
            };
            // A resource reference, so the label follows the "Str." resource if the string
            // resources are replaced.
            title.SetResourceReference(TextBlock.TextProperty, "Str." + lbl);
            Grid.SetColumn(title, 0);
            row.Children.Add(title);

            var combo = new System.Windows.Controls.ComboBox { Padding = new Thickness(6, 4, 6, 4), FontSize = 11.5, MinWidth = 180 };
            PopulateSoundCombo(combo, current);
            combo.SelectionChanged += (_, _) =>
            {
                // Selections made before the window has loaded, such as the initial one, do not
                // play a sound.
                if (!IsLoaded) return;
                var t = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
                if (!string.IsNullOrEmpty(t)) NotificationService.Instance.TestSound(t);
            };
            Grid.SetColumn(combo, 1);
            row.Children.Add(combo);

            var playBtn = new WpfButton
            {
                Content = "▶",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 11,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = (System.Windows.Media.Brush)FindResource("AccentLightBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("AccentForeground"),
            };
            playBtn.Click += (_, _) =>
            {
                // The "none" entry has an empty Tag, so it plays nothing.
                var t = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
                if (!string.IsNullOrEmpty(t)) NotificationService.Instance.TestSound(t);
            };
            Grid.SetColumn(playBtn, 2);
            row.Children.Add(playBtn);

            EventSoundsPanel.Children.Add(row);
            _eventRows.Add(new SoundEventRow(ev, lbl, combo));
        }
    }

    /// <summary>
    /// Fills a combo with a "none" entry tagged "", the built-in sounds, and, when custom files
    /// exist, a disabled header followed by each file tagged "custom:" plus its path. It then
    /// selects the item whose Tag equals currentKey, null counting as "", or else index 0.
    /// </summary>
    private void PopulateSoundCombo(System.Windows.Controls.ComboBox combo, string? currentKey)
    {
        combo.Items.Clear();

        var none = new ComboBoxItem { Tag = "" };
        none.SetResourceReference(ContentControl.ContentProperty, "Str.Settings.Notification.SoundNone");
        combo.Items.Add(none);

        foreach (var key in NotificationService.BuiltInSounds)
        {
            // Keys without a fixed label are shown with their first letter upper-cased: "chime"
            // becomes "Chime".
            string label = key switch
            {
                "winreceive" => "📩 Windows Notify",
                "win7trash" => "🗑 Windows 7 Trash",
                "newmemo" => "📝 New Memo",
                "memoclose" => "✖\uFE0F Memo Close",
                _ => char.ToUpper(key[0]) + key.Substring(1),
            };
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        }

        var custom = NotificationService.ListCustomSounds();
        if (custom.Count > 0)
        {
            var hdr = new ComboBoxItem { IsEnabled = false, FontStyle = FontStyles.Italic,
                                         Foreground = (System.Windows.Media.Brush)FindResource("SubtextBrush") };
            hdr.SetResourceReference(ContentControl.ContentProperty, "Str.Settings.Notification.CustomGroupHeader");
            combo.Items.Add(hdr);
            foreach (var file in custom)
                combo.Items.Add(new ComboBoxItem { Content = "🎵 " + Path.GetFileNameWithoutExtension(file), Tag = "custom:" + file, ToolTip = file });
        }

        // The header has no Tag, which also compares as "", but the "none" entry comes first and
        // returns before it.
        foreach (ComboBoxItem item in combo.Items)
            if (((item.Tag as string) ?? "") == (currentKey ?? ""))
            { combo.SelectedItem = item; return; }
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Imports the chosen file as a custom sound; an empty result means nothing was imported and
    /// nothing changes.
    /// </summary>
    private void AddCustomSound_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = LocalizationService.T("Settings.Notification.SoundFilter"),
            Multiselect = false,
            CheckFileExists = true,
        };
        if (!(dlg.ShowDialog() ?? false)) return;

        var path = NotificationService.ImportCustomSound(dlg.FileName);
        if (string.IsNullOrEmpty(path)) return;

        // Refills every row, passing its current Tag, so the new file appears everywhere while
        // each row keeps its choice.
        foreach (var row in _eventRows)
        {
            var cur = ((row.Combo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
            PopulateSoundCombo(row.Combo, cur);
        }

        // Plays the imported path right away.
        NotificationService.Instance.TestSound(path);
        ShowToast(LocalizationService.T("Msg.Copied"));
    }

    private void OpenSoundsFolder_Click(object sender, RoutedEventArgs e)
    {
        // Opens the custom sounds folder through the shell; a failure is ignored.
        try { Process.Start(new ProcessStartInfo { FileName = NotificationService.CustomSoundsFolder, UseShellExecute = true }); }
        catch { }
    }

    private void TestSound_Click(object sender, RoutedEventArgs e)
    {
        // Previews the first row's choice, which is the Receive event.
        if (_eventRows.Count == 0) return;
        var key = (_eventRows[0].Combo.SelectedItem as ComboBoxItem)?.Tag as string;
        if (!string.IsNullOrEmpty(key)) NotificationService.Instance.TestSound(key);
    }

    // ═══════════════════════════════════════════
    //  앱 잠금
    // ═══════════════════════════════════════════

    private void SetLock_Click(object sender, RoutedEventArgs e)
    {
        // Asks for a new password; only a confirmed dialog proceeds, and its Password is then
        // taken as set. The hash and salt are saved at once, without Apply.
        var dlg = new LockDialog(isNewLock: true) { Owner = this };
        if (!(dlg.ShowDialog() ?? false)) return;

        var s = SettingsService.Instance.Load();
        var (hash, salt) = LockService.Hash(dlg.Password!);
        s.AppLockHash = hash;
        s.AppLockSalt = salt;
        SettingsService.Instance.Save(s);
        UpdateLockStatus(s);
    }

    private void ClearLock_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no lock is set; otherwise the entered password must verify against
        // the stored hash and salt before both are cleared and saved.
        var s = SettingsService.Instance.Load();
        if (string.IsNullOrEmpty(s.AppLockHash)) return;

        var dlg = new LockDialog(isNewLock: false) { Owner = this };
        if (!(dlg.ShowDialog() ?? false)) return;

        if (!LockService.Verify(dlg.Password!, s.AppLockHash, s.AppLockSalt))
        {
            WpfMessageBox.Show(LocalizationService.T("Lock.Wrong"),
                LocalizationService.T("App.Name"),
                WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            return;
        }

        s.AppLockHash = "";
        s.AppLockSalt = "";
        SettingsService.Instance.Save(s);
        UpdateLockStatus(s);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Stores the settings and keeps the window open; Save_Click below stores and closes.
        PersistSettings();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        PersistSettings();
        Close();
    }

    private void PersistSettings()
    {
        // Starts from the stored settings and overwrites only what this window shows, so the
        // account and lock fields are kept. A combo with no selection leaves its stored value; the
        // literal fallbacks apply only when a Tag is not a string.
        var s = SettingsService.Instance.Load();
        s.AutoStart = ChkAutoStart.IsChecked ?? false;
        s.RestoreOnStart = ChkRestore.IsChecked ?? false;
        s.MinimizeToTray = ChkMinimizeToTray.IsChecked ?? false;
        s.AutoUpdateEnabled = ChkAutoUpdate.IsChecked ?? false;
        s.DefaultFontSize = (int)SliderFontSize.Value;
        s.DefaultOpacity = SliderOpacity.Value;
        s.DefaultWidth = (int)SliderWidth.Value;
        s.DefaultHeight = (int)SliderHeight.Value;
        s.AutoBackup = ChkAutoBackup.IsChecked ?? false;
        s.AutoBackupPath = _backupPath;
        if (CmbDefaultColor.SelectedItem is ComboBoxItem ci) s.DefaultColor = ci.Tag as string ?? "#FFEF3C";
        if (CmbDefaultFont.SelectedItem is ComboBoxItem fi) s.DefaultFontFamily = fi.Tag as string ?? "맑은 고딕";
        // Trash item Tags must be integer strings such as "30".
        if (CmbTrashDays.SelectedItem is ComboBoxItem di) s.TrashRetentionDays = int.Parse(di.Tag as string ?? "30");
        if (CmbLanguage.SelectedItem is ComboBoxItem li) s.Language = li.Tag as string ?? "ko";

        s.Theme = RdoDark.IsChecked == true ? "dark" :
                  RdoSystem.IsChecked == true ? "system" : "light";

        s.FoldedWidth = (int)SliderFoldedWidth.Value;
        s.AnimationEnabled = ChkAnimation.IsChecked ?? false;

        if (CmbAnimStyle.SelectedItem is ComboBoxItem asi) s.AnimationStyle = asi.Tag as string ?? "slide";
        if (CmbAnimSpeed.SelectedItem is ComboBoxItem asp) s.AnimationSpeed = asp.Tag as string ?? "fast";

        s.MiniModeEnabled = RdoMiniMode.IsChecked ?? false;
        s.MiniModeShowInitial = ChkMiniShowInitial.IsChecked ?? false;

        if (CmbMagnetMini.SelectedItem is ComboBoxItem mml) s.MagnetMiniLevel = mml.Tag as string ?? "normal";
        if (CmbMagnetFolded.SelectedItem is ComboBoxItem mfl) s.MagnetFoldedLevel = mfl.Tag as string ?? "weak";

        // Computed before the fields are overwritten below; after the assignments every comparison
        // would be equal.
        bool hkChanged = s.HotkeyNewNote != HkNewNote.Text
            || s.HotkeyNoteList != HkNoteList.Text
            || s.HotkeyToggleAll != HkToggleAll.Text
            || s.HotkeySearch != HkSearch.Text
            || s.HotkeyClipboardNote != HkClipboard.Text;

        s.HotkeyNewNote = HkNewNote.Text;
        s.HotkeyNoteList = HkNoteList.Text;
        s.HotkeyToggleAll = HkToggleAll.Text;
        s.HotkeySearch = HkSearch.Text;
        s.HotkeyClipboardNote = HkClipboard.Text;
        s.NotifySoundEnabled = ChkNotifySound.IsChecked ?? false;
        s.NotifyPreviewEnabled = ChkNotifyPreview.IsChecked ?? false;
        s.DndEnabled = ChkDnd.IsChecked ?? false;
        s.DndScheduleEnabled = ChkDndSchedule.IsChecked ?? false;
        s.DndStart = TxtDndStart.Text.Trim();
        s.DndEnd = TxtDndEnd.Text.Trim();

        // Each row writes its selected Tag to its event's field; "" stores no sound.
        foreach (var row in _eventRows)
        {
            var tag = ((row.Combo.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
            switch (row.Event)
            {
                case SoundEvent.Receive: s.SoundReceive = tag; break;
                case SoundEvent.Send: s.SoundSend = tag; break;
                case SoundEvent.Close: s.SoundClose = tag; break;
                case SoundEvent.Delete: s.SoundDelete = tag; break;
                case SoundEvent.Create: s.SoundCreate = tag; break;
                case SoundEvent.Reminder: s.SoundReminder = tag; break;
            }
        }

        // Saved first, then auto-start is synced, then the events fire, so handlers see the new
        // settings.
        SettingsService.Instance.Save(s);
        SettingsService.Instance.UpdateAutoStart(s.AutoStart);
        if (hkChanged) HotkeysChanged?.Invoke();
        if (s.Language != _initialLanguage)
        {
            LanguageChanged?.Invoke();
            // Updating the baseline stops a later Apply from raising LanguageChanged again for the
            // same language.
            _initialLanguage = s.Language;
        }
        SettingsChanged?.Invoke();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Opens the link with the shell's default handler; the event is marked handled only
            // when that succeeds.
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
            e.Handled = true;
        }
        catch { }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (WpfMessageBox.Show(LocalizationService.T("Confirm.Reset"), LocalizationService.T("App.Name"),
            WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Saves a fresh AppSettings, so every stored field returns to its default, except the
        // online account, the app lock and the per-user records (favourite friends, send history,
        // the guide seen). Auto-start is then synced to the default value.
        var old = SettingsService.Instance.Load();
        // The kept fields are copied into the new object; everything else takes the AppSettings
        // defaults.
        var s = new AppSettings
        {
            OnlineEnabled = old.OnlineEnabled, OnlineServerUrl = old.OnlineServerUrl, OnlineToken = old.OnlineToken,
            OnlineUserId = old.OnlineUserId, OnlineNickname = old.OnlineNickname,
            OnlineFriendCode = old.OnlineFriendCode, OnlineEmail = old.OnlineEmail,
            AppLockHash = old.AppLockHash, AppLockSalt = old.AppLockSalt,
            LastSentFriendCode = old.LastSentFriendCode, FavoriteFriends = old.FavoriteFriends,
            FriendLastSent = old.FriendLastSent, GuideShown = old.GuideShown,
        };
        SettingsService.Instance.Save(s);
        SettingsService.Instance.UpdateAutoStart(s.AutoStart);
        _backupPath = "";
        // Reloads every control, rebuilds the sound rows and refreshes the stats from the freshly
        // saved settings.
        LoadSettings();
        LoadStats();
        SettingsChanged?.Invoke();
        WpfMessageBox.Show(LocalizationService.T("Info.ResetDone"), LocalizationService.T("App.Name"),
            WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
    }

    private void SelectBackupPath_Click(object sender, RoutedEventArgs e)
    {
        // Windows Forms folder dialog, opened on the current folder when there is one. On OK the
        // path replaces the text, dropping the last-backup line; it is saved only on Apply or
        // Save.
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = LocalizationService.T("Settings.Backup.Title"),
            UseDescriptionForTitle = true,
        };
        if (!string.IsNullOrEmpty(_backupPath)) dlg.SelectedPath = _backupPath;
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _backupPath = dlg.SelectedPath;
            TxtBackupPath.Text = _backupPath;
        }
    }

    /// <summary>
    /// The button is disabled during the check and download and restored in the finally block
    /// whatever happens.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        BtnCheckUpdate.Content = "...";
        TxtUpdateStatus.Text = LocalizationService.T("Common.Loading");
        try
        {
            var s = SettingsService.Instance.Load();
            // The update service is pointed at the stored server before the check.
            UpdateService.Instance.Configure(s.OnlineServerUrl);
            var (available, version, notes) = await UpdateService.Instance.CheckForUpdateAsync();
            if (available)
            {
                TxtUpdateStatus.Text = "v" + version + " - " + notes;
                if (WpfMessageBox.Show("v" + version + "\n" + notes,
                    LocalizationService.T("App.Name"),
                    WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    BtnCheckUpdate.Content = "0%";
                    TxtUpdateStatus.Text = "0%";
                    // Progress updates are posted through the Dispatcher, so the labels are
                    // touched on the UI thread whichever thread raises the event.
                    Action<int> onProgress = percent =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            TxtUpdateStatus.Text = $"{percent}%";
                            BtnCheckUpdate.Content = $"{percent}%";
                        });
                    };

                    // The service is shared, so the handler is removed once this download ends.
                    UpdateService.Instance.DownloadProgress += onProgress;
                    bool ok = await UpdateService.Instance.DownloadAndApplyUpdateAsync();
                    UpdateService.Instance.DownloadProgress -= onProgress;
                    if (ok)
                    {
                        TxtUpdateStatus.Text = "✓";
                        // The host handles what follows a successful download.
                        UpdateRequested?.Invoke();
                    }
                    else
                    {
                        TxtUpdateStatus.Text = "✗";
                    }
                }
            }
            else
            {
                // Up to date: shows the current version with a tick.
                TxtUpdateStatus.Text = "✓ v" + UpdateService.Instance.GetCurrentVersionString();
            }
        }
        catch (Exception ex)
        {
            // Any exception from the check or the download is shown as its message.
            TxtUpdateStatus.Text = "✗ " + ex.Message;
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
            BtnCheckUpdate.Content = LocalizationService.T("Settings.Update.Title");
        }
    }

    /// <summary>
    /// Builds a zip holding only "stickymemo.db" at its root, the layout Restore_Click expects. The
    /// default file name carries the current time in yyyyMMdd_HHmmss form.
    /// </summary>
    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"StickyMemo_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            Filter = "ZIP files (*.zip)|*.zip"
        };

        if (dlg.ShowDialog() == true)
        {
            try
            {
                var dbPath = DatabaseService.Instance.DbPath;
                var backupDir = Path.Combine(Path.GetTempPath(), "StickyMemoBackup");
                // The temporary folder is emptied first so no leftover file enters the archive.
                if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
                Directory.CreateDirectory(backupDir);
                File.Copy(dbPath, Path.Combine(backupDir, "stickymemo.db"), true);
                // ZipFile.CreateFromDirectory throws when the target exists, so an overwrite
                // chosen in the dialog deletes the old file first.
                if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
                System.IO.Compression.ZipFile.CreateFromDirectory(backupDir, dlg.FileName);
                Directory.Delete(backupDir, true);
                WpfMessageBox.Show("✓", LocalizationService.T("App.Name"),
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show("✗ " + ex.Message, LocalizationService.T("App.Name"),
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Restores from a zip after a Yes to the warning prompt; any exception is shown as its
        // message.
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ZIP files (*.zip)|*.zip" };
        if (dlg.ShowDialog() == true)
        {
            if (WpfMessageBox.Show("⚠", LocalizationService.T("App.Name"),
                WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                var restoreDir = Path.Combine(Path.GetTempPath(), "StickyMemoRestore");
                // ExtractToDirectory throws on files that already exist, so an earlier extraction
                // is removed first.
                if (Directory.Exists(restoreDir)) Directory.Delete(restoreDir, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(dlg.FileName, restoreDir);
                var restored = Path.Combine(restoreDir, "stickymemo.db");
                // An archive without "stickymemo.db" at its root changes nothing.
                if (File.Exists(restored))
                {
                    // Overwrites the live database file, then restarts at once, so no open note
                    // writes its old state over the restored rows.
                    File.Copy(restored, DatabaseService.Instance.DbPath, true);
                    Directory.Delete(restoreDir, true);
                    (System.Windows.Application.Current as App)?.RestartApp();
                }
                else
                {
                    WpfMessageBox.Show("✗ 백업에 stickymemo.db가 없습니다.", LocalizationService.T("App.Name"),
                        WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show("✗ " + ex.Message, LocalizationService.T("App.Name"),
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }
    }
}
