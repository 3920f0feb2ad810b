/*
 * Shows the user's friends, pending friend requests, local friend folders and online workspaces in
 * one window, and turns them into a filtered, searched and sorted card list with a hand-built
 * sidebar, menus and small dialogs. RefreshAll pulls data from OnlineService and DatabaseService
 * into the list fields. UpdateUI then recounts the tabs, rebuilds the folder and workspace panels
 * and calls RebuildDisplayedFriends, which fills FriendList. The _selectedFilter string is the
 * state most handlers share: they set it, and _currentWorkspaceDetail for workspace views, before
 * calling UpdateUI, and the panels read it back to mark the active row. Sending memos and opening
 * a friend's archive leave the window through three events for the owner to handle, and the public
 * On… methods let the owner push live updates in.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using StickyMemo.Models;
using StickyMemo.Services;
using StickyMemo.Helpers;
using Clipboard = StickyMemo.Helpers.ClipboardHelper;

namespace StickyMemo.Views;

public partial class FriendsWindow : Window
{
    /// <summary>
    /// Raised with a single friend when a card is double-clicked, its quick-send button is pressed,
    /// Enter is pressed in the search box or on a selected card, or the card menu's send item is
    /// chosen. The handler receives the same Friend object the list shows, after that friend's
    /// unread count has been cleared on the click paths.
    /// </summary>
    public event Action<Friend>? SendMemoToFriend;
    /// <summary>
    /// Raised with a list built from a folder, a multi-selection, a whole workspace or one
    /// department. Every path that draws on workspace members leaves out the user's own friend
    /// code, and none of the paths raises it with an empty list: they return early or show a
    /// message instead.
    /// </summary>
    public event Action<List<Friend>>? SendMemoToFriends;
    /// <summary>
    /// Raised only from the card context menu's archive item, and only after the friend's unread
    /// count has been reset, so the card no longer shows unread memos once the archive opens.
    /// </summary>
    public event Action<Friend>? OpenFriendArchiveRequested;

    /// <summary>
    /// Replaced as a whole by RefreshAll and grown by OnFriendAccepted; unread counts and online
    /// state are changed in place on these objects, so the cards only show such changes after the
    /// list items are refreshed or rebuilt.
    /// </summary>
    private List<Friend> _allFriends = new();       // 전체 친구 (검색 전 baseline)
    /// <summary>
    /// A new list is built by RebuildDisplayedFriends on every rebuild and handed to
    /// FriendList.ItemsSource; the keyboard shortcuts and quick send read it to find the first or a
    /// matching card.
    /// </summary>
    private List<Friend> _displayedFriends = new(); // 필터/검색/정렬 적용된 현재 표시 목록
    /// <summary>
    /// Shown in RequestsPanel; OnFriendRequestReceived appends to it and RefreshAll replaces it
    /// with the server's list.
    /// </summary>
    private List<FriendRequest> _requests = new();
    /// <summary>
    /// Local folders from DatabaseService; after every folder save or delete the list is read back
    /// from the database instead of being patched in place.
    /// </summary>
    private List<FriendFolder> _folders = new();
    private List<Workspace> _workspaces = new();
    /// <summary>
    /// Also takes the value "recent", set by the recent-tab handlers. Folder, workspace and group
    /// ids are cut out of this string with Substring or Split, so the prefixes and colons must stay
    /// exactly as written.
    /// </summary>
    private string _selectedFilter = "all"; // "all" | "online" | "favorites" | "folder:<id>" | "workspace:<id>" | "group:<wsId>:<groupId>"
    private string _searchQuery = "";
    /// <summary>
    /// Holds the Tag string of the chosen SortCombo item; any value other than "online" or "code"
    /// sorts by nickname.
    /// </summary>
    private string _sortBy = "name"; // "name" | "online" | "code"
    /// <summary>
    /// Detail of the single workspace currently open in the sidebar; only that workspace shows its
    /// department tree, and the workspace and group filters read their member lists from it.
    /// </summary>
    private WorkspaceDetail? _currentWorkspaceDetail;
    // 사이드바 축소 상태
    private bool _sidebarCollapsed;
    // 친구 카드 드래그 상태
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Set while DoDragDrop runs so further mouse-move events during the drag do not start a second
    /// drag.
    /// </summary>
    private bool _isDragging;
    // Toast
    private DispatcherTimer? _toastHideTimer;

    /// <summary>
    /// InitializeComponent must run before any named element is touched; the saved size, position
    /// and sidebar state are all applied here, before the window is first shown, so it opens in its
    /// stored layout.
    /// </summary>
    public FriendsWindow()
    {
        InitializeComponent();

        // 저장된 계정 정보 표시
        var settings = SettingsService.Instance.Load();
        // Nickname and friend code come from the saved settings only; nothing in the constructor
        // asks the server.
        TxtMyNickname.Text = settings.OnlineNickname;
        TxtMyFriendCode.Text = settings.OnlineFriendCode;

        // 아바타 이니셜 (닉네임 첫 글자)
        if (settings.OnlineNickname.Length > 0)
        {
            // An empty nickname leaves the initial as it was set in the markup.
            TxtProfileInitial.Text = settings.OnlineNickname[0].ToString();
        }

        // Position window from settings
        Width = Math.Max(MinWidth, settings.FriendsWidth >= MinWidth ? settings.FriendsWidth : 720);
        Height = Math.Max(MinHeight, settings.FriendsHeight >= MinHeight ? settings.FriendsHeight : 640);

        var screen = SystemParameters.WorkArea;
        // A negative saved X or Y keeps the startup location given in the markup; otherwise the
        // saved corner is used, clamped into the work area.
        if (settings.FriendsX >= 0 && settings.FriendsY >= 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Clamping keeps the whole window on the work area: with a work area from 0 to 1920, a
            // width of 720 and a saved X of 1500, Min gives 1200 and Max keeps 1200, so the right
            // edge lands exactly at 1920. A saved X left of the work area is pulled back to its
            // left edge.
            Left = Math.Max(screen.Left, Math.Min(settings.FriendsX, screen.Right - Width));
            Top = Math.Max(screen.Top, Math.Min(settings.FriendsY, screen.Bottom - Height));
        }

        // Double-click is wired on the whole list, so its handler works from the current selection
        // rather than from the element under the pointer.
        FriendList.MouseDoubleClick += FriendList_DoubleClick;
        // The opening handler replaces this menu object every time it fires, so the contents of
        // this empty menu are never shown.
        FriendList.ContextMenu = new ContextMenu(); // 메뉴 내용은 ContextMenuOpening에서 동적으로 채움
        FriendList.ContextMenuOpening += FriendList_ContextMenuOpening;

        // 드래그 추가 — 카드를 폴더로 드래그
        FriendList.PreviewMouseLeftButtonDown += FriendList_PreviewMouseDown;
        // Mouse-down records the start point and mouse-move begins a drag only once the pointer
        // has moved past the threshold, so plain clicks still select cards.
        FriendList.PreviewMouseMove += FriendList_PreviewMouseMove;

        // 키보드 단축키
        PreviewKeyDown += Window_PreviewKeyDown;
        // Sort changes only rebuild the card list; none of the sidebar counts depend on the sort
        // order.
        SortCombo.SelectionChanged += SortCombo_SelectionChanged;
        // The collapsed state comes from settings here and is written back only in the Closing
        // handler.
        _sidebarCollapsed = settings.FriendsSidebarCollapsed;
        ApplySidebarState();

        // Data is loaded once the window has loaded, so it first appears with empty lists and is
        // filled when the server calls return.
        Loaded += async (_, _) =>
        {
            await RefreshAll();
        };

        // The subscription on the service singleton is removed again in Closing; without that the
        // service would keep a reference to the closed window and keep calling into it.
        OnlineService.Instance.MemoReceived += OnMemoReceivedForUnread;

        Closing += (_, _) =>
        {
            OnlineService.Instance.MemoReceived -= OnMemoReceivedForUnread;
            // Settings are loaded again rather than reusing the constructor's copy, so favorites,
            // recent-send times or other values saved while the window was open are not
            // overwritten with stale data.
            var settings = SettingsService.Instance.Load();
            settings.FriendsX = Left;
            settings.FriendsY = Top;
            // The size is floored at the minimum before saving, matching the check the constructor
            // applies when it reads the values back.
            settings.FriendsWidth = Math.Max(MinWidth, Width);
            settings.FriendsHeight = Math.Max(MinHeight, Height);
            settings.FriendsSidebarCollapsed = _sidebarCollapsed;
            SettingsService.Instance.Save(settings);
        };
    }

    // ===== Window chrome =====

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a left press starts the move, since DragMove requires the left mouse button to be
        // down.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ===== 사이드바 축소 =====

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // Used by the toggle button and by Ctrl+B; the new state takes effect at once but is saved
        // only when the window closes.
        _sidebarCollapsed = !_sidebarCollapsed;
        ApplySidebarState();
    }

    /// <summary>
    /// Collapsed mode hides the full sidebar, shows the narrow icon bar and shrinks the column to
    /// 48 pixels, against 200 when expanded; both widths are fixed here, so a column width set in
    /// markup is overwritten on every call.
    /// </summary>
    private void ApplySidebarState()
    {
        if (_sidebarCollapsed)
        {
            SidebarBorder.Visibility = Visibility.Collapsed;
            CollapsedIconBar.Visibility = Visibility.Visible;
            SidebarColumn.Width = new GridLength(48);
        }
        else
        {
            SidebarBorder.Visibility = Visibility.Visible;
            CollapsedIconBar.Visibility = Visibility.Collapsed;
            SidebarColumn.Width = new GridLength(200);
        }
    }

    /// <summary>사이드바의 접기 버튼 : 사이드바 축소.</summary>
    private void ToggleSidebar_Border_Collapse(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Sets the state outright instead of toggling, so a repeated click keeps the sidebar
        // collapsed.
        _sidebarCollapsed = true;
        ApplySidebarState();
    }

    /// <summary>축소 상태의 펼치기 버튼 : 다시 확장.</summary>
    private void ToggleSidebar_Border_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Always expands, whatever the current state, so a second click changes nothing.
        _sidebarCollapsed = false;
        ApplySidebarState();
    }

    // ===== 사이드바 필터 (상단 nav) =====

    private void FilterAll_IconClick(object sender, RoutedEventArgs e) => SetFilter("all");
    private void FilterOnline_IconClick(object sender, RoutedEventArgs e) => SetFilter("online");
    private void FilterFavorites_IconClick(object sender, RoutedEventArgs e) => SetFilter("favorites");
    private void FilterRecent_IconClick(object sender, RoutedEventArgs e) => SetFilter("recent");
    private void FilterFavorites_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SetFilter("favorites");
    private void FilterRecent_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SetFilter("recent");

    private void SetFilter(string filter)
    {
        // The filter is stored before the search is cleared, so the rebuild that ClearSearch
        // triggers through TextChanged already uses the new tab; UpdateUI then rebuilds again with
        // fresh counts and highlights.
        _selectedFilter = filter;
        if (!string.IsNullOrEmpty(SearchBox.Text)) ClearSearch();
        UpdateUI();
    }

    // ===== 친구 그룹 =====

    /// <summary>폴더 목록 드롭다운 (축소된 아이콘 바의 그룹 버튼).</summary>
    private void FilterFolder_IconClick(object sender, RoutedEventArgs e)
    {
        // Builds a fresh popup on every click, reading each folder's member count from the
        // database, so the counts are current each time the menu opens.
        var menu = new ContextMenu();
        if (_folders.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(친구 그룹 없음)", IsEnabled = false });
        }
        else
        {
            foreach (var f in _folders)
            {
                // Id and name are copied into locals that the handlers below capture; the name
                // copy is what the rename and delete prompts show for this folder.
                var folderId = f.Id;
                var folderName = f.Name;
                var memberCount = DatabaseService.Instance.GetFolderMemberCount(folderId);

                var item = new MenuItem
                {
                    Header = $"{f.Name}  ({memberCount})",
                    Icon = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = ParseBrush(f.Color) }
                };
                item.Click += (_, _) => SetFilter($"folder:{folderId}");

                var openOnly = new MenuItem { Header = "👁 이 그룹만 보기" };
                openOnly.Click += (_, _) => SetFilter($"folder:{folderId}");
                item.Items.Add(openOnly);

                var send = new MenuItem { Header = "📝 그룹 전체에 메모 보내기" };
                send.Click += (_, _) => SendMemoToFolder(folderId);
                item.Items.Add(send);

                item.Items.Add(new Separator());

                var rename = new MenuItem { Header = "✏️ 이름 변경" };
                rename.Click += (_, _) => RenameFolder(folderId, folderName);
                item.Items.Add(rename);

                var changeColor = new MenuItem { Header = "🎨 색상 변경" };
                // The same eight preset colors appear in every color menu in this window and in
                // PickRandomFolderColor.
                var colors = new[] { "#42A5F5", "#66BB6A", "#FFA726", "#AB47BC", "#EF5350", "#26A69A", "#FF7043", "#5C6BC0" };
                foreach (var c in colors)
                {
                    var ci = new MenuItem
                    {
                        Header = c,
                        Icon = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = ParseBrush(c) }
                    };
                    ci.Click += (_, _) =>
                    {
                        // The folder is looked up again at click time in the current _folders
                        // list, so a folder deleted while the menu was open is skipped.
                        var fld = _folders.FirstOrDefault(fa => fa.Id == folderId);
                        if (fld != null)
                        {
                            fld.Color = c;
                            DatabaseService.Instance.SaveFriendFolder(fld);
                            // Reloading after the save keeps _folders in the database's own order
                            // before UpdateUI rebuilds the sidebar.
                            _folders = DatabaseService.Instance.GetFriendFolders();
                            UpdateUI();
                        }
                    };
                    changeColor.Items.Add(ci);
                }
                item.Items.Add(changeColor);

                item.Items.Add(new Separator());

                var delete = new MenuItem { Header = "🗑 그룹 삭제" };
                delete.Click += (_, _) =>
                {
                    if (MessageBox.Show($"'{folderName}' 그룹을 삭제하시겠습니까?\n(그룹 안의 친구는 삭제되지 않습니다)",
                        "그룹 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Only the folder row is removed; the friends stay in the friend list. If
                        // the deleted folder was the active filter the view falls back to all
                        // friends, so RebuildDisplayedFriends is not asked for members of a folder
                        // that no longer exists.
                        DatabaseService.Instance.DeleteFriendFolder(folderId);
                        _folders = DatabaseService.Instance.GetFriendFolders();
                        if (_selectedFilter == $"folder:{folderId}") _selectedFilter = "all";
                        UpdateUI();
                    }
                };
                item.Items.Add(delete);

                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new Separator());
        var add = new MenuItem { Header = "＋ 새 친구 그룹 만들기" };
        // AddFolder_Click does not read its arguments, so null is passed for the mouse event args.
        add.Click += (_, _) => AddFolder_Click(sender, null);
        menu.Items.Add(add);

        // The popup is opened only when the sender is an element it can be placed under; otherwise
        // it is built but never shown.
        if (sender is FrameworkElement fe)
        {
            menu.PlacementTarget = fe;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void FilterWorkspace_IconClick(object sender, RoutedEventArgs e)
    {
        // Builds one entry per workspace from the cached _workspaces list; department entries are
        // added to each entry later by a background load.
        var menu = new ContextMenu();
        if (_workspaces.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(워크스페이스 없음)", IsEnabled = false });
        }
        else
        {
            foreach (var ws in _workspaces)
            {
                // MemberCount includes the user, so one is subtracted and the result floored at
                // zero: a workspace with 5 members shows 4, and 0 stays 0.
                var memberCount = Math.Max(0, ws.MemberCount - 1);
                var item = new MenuItem
                {
                    Header = $"🏢 {ws.Name}  ({memberCount}명)",
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Icon = new Border
                    {
                        Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                        Background = ParseBrush(ws.Color)
                    }
                };
                // Id, name and role are copied into locals so every handler below keeps the values
                // of its own workspace.
                var wsId = ws.Id;
                var wsName = ws.Name;
                var wsRole = ws.Role;

                item.Click += async (_, _) => await SelectWorkspace(wsId);

                var openItem = new MenuItem { Header = "👁 이 워크스페이스 열기" };
                openItem.Click += async (_, _) => await SelectWorkspace(wsId);
                item.Items.Add(openItem);

                var sendAll = new MenuItem { Header = "📝 워크스페이스 전체에 메모 보내기" };
                sendAll.Click += async (_, _) =>
                {
                    // Members are fetched fresh at click time instead of being taken from
                    // _currentWorkspaceDetail, which may belong to a different workspace.
                    var detail = await OnlineService.Instance.GetWorkspaceDetailAsync(wsId);
                    if (detail == null || detail.Members.Count == 0) return;
                    var myCode = SettingsService.Instance.Load().OnlineFriendCode;
                    // Recipients are built as new Friend objects from member fields only, so
                    // members who are not friends can receive a memo too.
                    var recipients = detail.Members
                        .Where(m => m.FriendCode != myCode)
                        .Select(m => new Friend { Id = m.UserId, Nickname = m.Nickname, FriendCode = m.FriendCode })
                        .ToList();
                    if (recipients.Count > 0) SendMemoToFriends?.Invoke(recipients);
                };
                item.Items.Add(sendAll);

                var invite = new MenuItem { Header = "🔗 초대 링크 만들기" };
                invite.Click += async (_, _) => await CreateInviteForWorkspace(wsId);
                item.Items.Add(invite);

                item.Items.Add(new Separator());

                var rename = new MenuItem { Header = "✏️ 이름 변경" };
                rename.Click += async (_, _) => await RenameWorkspaceFlow(wsId, wsName);
                item.Items.Add(rename);

                var changeColorW = new MenuItem { Header = "🎨 색상 변경" };
                foreach (var c in new[] { "#42A5F5", "#66BB6A", "#FFA726", "#AB47BC", "#EF5350", "#26A69A", "#FF7043", "#5C6BC0" })
                {
                    var ci = new MenuItem
                    {
                        Header = c,
                        Icon = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = ParseBrush(c) }
                    };
                    ci.Click += async (_, _) =>
                    {
                        // On success everything is reloaded through RefreshAll so the color dot in
                        // the sidebar and in this menu's next opening shows the new color; on
                        // failure the server's message is shown.
                        var (ok, msg) = await OnlineService.Instance.UpdateWorkspaceAsync(wsId, null, null, c);
                        if (ok) await RefreshAll();
                        else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    changeColorW.Items.Add(ci);
                }
                item.Items.Add(changeColorW);

                var addGroup = new MenuItem { Header = "➕ 부서 추가" };
                addGroup.Click += async (_, _) => await CreateGroupFlow(wsId);
                item.Items.Add(addGroup);

                item.Items.Add(new Separator());

                // Owners get a delete entry and every other role a leave entry; the entries above
                // this point are added for every role.
                if (wsRole == "owner")
                {
                    var del = new MenuItem { Header = "🗑 워크스페이스 삭제" };
                    del.Click += async (_, _) =>
                    {
                        if (MessageBox.Show($"'{ws.Name}' 워크스페이스를 삭제하시겠습니까?\n모든 멤버가 추방됩니다.",
                            "삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                        var (ok, msg) = await OnlineService.Instance.DeleteWorkspaceAsync(wsId);
                        MessageBox.Show(msg, "StickyMemo", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                        // Deleting or leaving the workspace being viewed resets the filter to all
                        // friends before RefreshAll, so the refresh does not try to load the
                        // detail of a workspace the user is no longer part of.
                        if (ok) { if (_selectedFilter == $"workspace:{wsId}") _selectedFilter = "all"; await RefreshAll(); }
                    };
                    item.Items.Add(del);
                }
                else
                {
                    var leave = new MenuItem { Header = "🚪 워크스페이스 떠나기" };
                    leave.Click += async (_, _) =>
                    {
                        if (MessageBox.Show($"'{ws.Name}' 워크스페이스를 떠나시겠습니까?",
                            "떠나기", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                        var (ok, msg) = await OnlineService.Instance.LeaveWorkspaceAsync(wsId);
                        MessageBox.Show(msg, "StickyMemo", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                        if (ok) { if (_selectedFilter == $"workspace:{wsId}") _selectedFilter = "all"; await RefreshAll(); }
                    };
                    item.Items.Add(leave);
                }

                // 부서 목록 (워크스페이스 상세 비동기 로드)
                _ = Task.Run(async () =>
                {
                    // Runs off the UI thread, one detail request per workspace every time the menu
                    // opens; a null detail adds no department entries.
                    var detail = await OnlineService.Instance.GetWorkspaceDetailAsync(wsId);
                    if (detail == null) return;
                    // Menu items may only be changed on the UI thread, so the department entries
                    // are appended through the dispatcher; they land at the end of the workspace's
                    // submenu and may appear after the menu is already open.
                    Dispatcher.Invoke(() =>
                    {
                        if (detail.Groups.Count > 0)
                        {
                            item.Items.Add(new Separator());
                            var gLabel = new MenuItem { Header = "📂 부서", IsEnabled = false, FontSize = 10 };
                            item.Items.Add(gLabel);
                            // Department counts leave out the user, matching the self-excluded
                            // count on the workspace entry itself.
                            var myCode = SettingsService.Instance.Load().OnlineFriendCode;
                            foreach (var grp in detail.Groups)
                            {
                                var memberCount = detail.Members.Count(m =>
                                    m.GroupId == grp.Id && m.FriendCode != myCode);
                                var grpItem = new MenuItem
                                {
                                    Header = $"{grp.Name}  ({memberCount}명)",
                                    Icon = new Border
                                    {
                                        Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                                        Background = ParseBrush(grp.Color)
                                    }
                                };
                                var gid = grp.Id;
                                var gname = grp.Name;
                                var openOnly = new MenuItem { Header = "👁 이 부서만 보기" };
                                // Opening a department sets the group filter; SelectGroup reuses
                                // the loaded detail when it already belongs to this workspace.
                                openOnly.Click += async (_, _) => await SelectGroup(wsId, gid);
                                grpItem.Items.Add(openOnly);
                                var sendGroup = new MenuItem { Header = "📝 부서 전체에 메모 보내기" };
                                sendGroup.Click += async (_, _) =>
                                {
                                    var d = await OnlineService.Instance.GetWorkspaceDetailAsync(wsId);
                                    if (d == null) return;
                                    var myCode = SettingsService.Instance.Load().OnlineFriendCode;
                                    // The detail is fetched again at click time so the recipient
                                    // list reflects the current department assignments, not those
                                    // from when the menu was built.
                                    var recipients = d.Members.Where(m => m.GroupId == gid && m.FriendCode != myCode)
                                        .Select(m => new Friend { Id = m.UserId, Nickname = m.Nickname, FriendCode = m.FriendCode }).ToList();
                                    if (recipients.Count > 0) SendMemoToFriends?.Invoke(recipients);
                                };
                                grpItem.Items.Add(sendGroup);
                                // Rename and delete entries for a department are built only for
                                // owners and admins, based on the role returned with this
                                // workspace's detail.
                                if (detail.MyRole == "owner" || detail.MyRole == "admin")
                                {
                                    grpItem.Items.Add(new Separator());
                                    var gRen = new MenuItem { Header = "✏️ 부서 이름 변경" };
                                    gRen.Click += async (_, _) =>
                                    {
                                        var newName = PromptText("부서 이름 변경", "새 이름", gname);
                                        if (string.IsNullOrWhiteSpace(newName)) return;
                                        // The trimmed name is sent; a cancelled prompt or blank
                                        // text returns before any request is made.
                                        var (ok, msg) = await OnlineService.Instance.UpdateWorkspaceGroupAsync(wsId, gid, newName.Trim(), null);
                                        if (ok) await RefreshAll();
                                        else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    };
                                    grpItem.Items.Add(gRen);
                                    var gDel = new MenuItem { Header = "🗑 부서 삭제" };
                                    gDel.Click += async (_, _) =>
                                    {
                                        if (MessageBox.Show($"'{gname}' 부서를 삭제하시겠습니까?\n(멤버는 유지됩니다)",
                                            "부서 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                                        var (ok, msg) = await OnlineService.Instance.DeleteWorkspaceGroupAsync(wsId, gid);
                                        if (ok) await RefreshAll();
                                        else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    };
                                    grpItem.Items.Add(gDel);
                                }
                                item.Items.Add(grpItem);
                            }
                        }
                    });
                });
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new Separator());
        var newWs = new MenuItem { Header = "➕ 새 워크스페이스 만들기" };
        newWs.Click += async (_, _) => await CreateWorkspaceFlow();
        menu.Items.Add(newWs);
        var joinWs = new MenuItem { Header = "📥 초대 코드로 가입" };
        joinWs.Click += async (_, _) => await AcceptInviteFlow();
        menu.Items.Add(joinWs);
        // As with the folder menu, the popup is only opened when it has an element to appear
        // under.
        if (sender is FrameworkElement fe)
        {
            menu.PlacementTarget = fe;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    /// <summary>이름 변경 다이얼로그.</summary>
    private async Task RenameWorkspaceFlow(string workspaceId, string currentName)
    {
        // A cancelled prompt, blank text or a name equal to the current one after trimming returns
        // without a request; the comparison is exact and case-sensitive.
        var input = PromptText("워크스페이스 이름 변경", "새 이름", currentName);
        if (string.IsNullOrWhiteSpace(input) || input.Trim() == currentName) return;
        var (ok, msg) = await OnlineService.Instance.UpdateWorkspaceAsync(workspaceId, name: input.Trim());
        if (ok) await RefreshAll();
        else MessageBox.Show(msg, "이름 변경 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Both icon-bar buttons route to the same handlers as the title bar; those handlers do not
    /// read their event args, so null is passed.
    /// </summary>
    private void CreateInvite_IconClick(object sender, RoutedEventArgs e) => CreateInvite_Click(sender, null!);
    private void AcceptInvite_IconClick(object sender, RoutedEventArgs e) => UnifiedCodeInput_Click(sender, null!);

    // ===== 키보드 단축키 =====

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl is read from the live keyboard state, so either Ctrl key counts and other modifiers
        // held at the same time do not block the shortcut.
        var ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
        // Esc : 선택 해제 (선택 중이면 선택 해제, 없으면 창 닫기)
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape first clears the selection and closes the window only on a second press.
            // In a search box with text it is left unhandled, so SearchBox_KeyDown clears the search.
            if (SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(SearchBox.Text))
                return;
            if (FriendList.SelectedItems.Count > 0)
                FriendList.UnselectAll();
            else
                Close();
            e.Handled = true;
            return;
        }
        // Ctrl+F : 검색창 포커스
        if (ctrl && e.Key == System.Windows.Input.Key.F)
        {
            // SelectAll lets the next keystroke replace the previous search text.
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        // Ctrl+B : 사이드바 토글
        if (ctrl && e.Key == System.Windows.Input.Key.B)
        {
            // Shares the toggle handler, so the shortcut and the button flip the same state that
            // is saved on close.
            ToggleSidebar_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Enter : 검색창 포커스면 첫 표시 친구에게 빠른 메모
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter in the search box sends to the first card in display order: with the name sort
            // and a search for "k", a favorite "Kim" comes before a non-favorite "Ako", so Kim
            // receives the memo.
            if (SearchBox.IsKeyboardFocusWithin && _displayedFriends.Count > 0)
            {
                SendMemoToFriend?.Invoke(_displayedFriends[0]);
                e.Handled = true;
                return;
            }
            // listbox 포커스 중이면 선택된 친구에게
            if (FriendList.IsKeyboardFocusWithin && FriendList.SelectedItem is Friend sel)
            {
                SendMemoToFriend?.Invoke(sel);
                e.Handled = true;
                return;
            }
        }
        // ↓ : 검색창에서 친구 리스트로 포커스 이동 후 첫 카드 선택
        if (e.Key == System.Windows.Input.Key.Down && SearchBox.IsKeyboardFocusWithin && _displayedFriends.Count > 0)
        {
            // Focusing the list alone does not put keyboard focus on a card, so the first card's
            // container is focused too; if no container has been generated for index 0, the null
            // check leaves focus on the list itself.
            FriendList.Focus();
            FriendList.SelectedIndex = 0;
            var container = FriendList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
            container?.Focus();
            e.Handled = true;
            return;
        }
        // F2 : 현재 폴더 이름 변경 (필터가 folder:*일 때만)
        if (e.Key == System.Windows.Input.Key.F2 && _selectedFilter.StartsWith("folder:"))
        {
            // The folder id is the text after the prefix, so "folder:abc" gives "abc"; if that
            // folder is no longer in _folders, F2 is left unhandled.
            var fid = _selectedFilter.Substring("folder:".Length);
            var fld = _folders.FirstOrDefault(f => f.Id == fid);
            if (fld != null)
            {
                RenameFolder(fld.Id, fld.Name);
                e.Handled = true;
            }
        }
    }

    // ===== 친구 카드 드래그 (폴더로 추가) =====

    private void FriendList_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The position is taken relative to the window (null argument), so the move handler
        // compares points in the same coordinate space.
        _dragStart = e.GetPosition(null);
        _isDragging = false;
    }

    private void FriendList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _isDragging) return;
        var pos = e.GetPosition(null);
        var diff = _dragStart - pos;
        // Both axes must stay under 8 pixels for the move to be ignored: a move of (5, 5) does
        // nothing, while (9, 0) starts a drag.
        if (Math.Abs(diff.X) < 8 && Math.Abs(diff.Y) < 8) return;

        // A drag starts only when the list already has a selected friend, so the dragged card is
        // the selected one rather than necessarily the one under the pointer.
        if (FriendList.SelectedItem is Friend friend)
        {
            _isDragging = true;
            var data = new System.Windows.DataObject();
            // Both formats are set: the dragged card's code and every selected code.
            data.SetData("FriendCode", friend.FriendCode);
            // 다중 선택 시 모두 전달
            var codes = FriendList.SelectedItems.OfType<Friend>().Select(f => f.FriendCode).ToArray();
            data.SetData("FriendCodes", codes);
            // DoDragDrop blocks until the drop completes or is cancelled, so the flag is cleared
            // only after the whole drag is over.
            System.Windows.DragDrop.DoDragDrop(FriendList, data, System.Windows.DragDropEffects.Copy);
            _isDragging = false;
        }
    }

    // ===== Data refresh =====

    private async Task RefreshAll()
    {
        // A failure at any step leaves the earlier fields updated and skips UpdateUI. The list on
        // screen keeps its previous state, and a toast tells of the failure.
        try
        {
            // The calls run one after another; the folder list is local and is read between the
            // server calls.
            _allFriends = await OnlineService.Instance.GetFriendsAsync();
            _requests = await OnlineService.Instance.GetFriendRequestsAsync();
            _folders = DatabaseService.Instance.GetFriendFolders();
            _workspaces = await OnlineService.Instance.GetMyWorkspacesAsync();
            // A workspace or department (group:{wsId}:{groupId}) filter reloads its workspace's
            // detail, so both views follow the server.
            var wsId = _selectedFilter.StartsWith("workspace:") ? _selectedFilter["workspace:".Length..]
                : _selectedFilter.StartsWith("group:") ? _selectedFilter["group:".Length..].Split(':')[0] : null;
            // Any other filter keeps whatever detail was loaded last, which BuildWorkspacePanel
            // ignores unless its workspace is active.
            if (wsId != null)
                _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(wsId);
            UpdateUI();
        }
        catch (Exception ex) { ShowToast("✗ " + ex.Message); }
    }

    /// <summary>
    /// Recomputes the tab counts, rebuilds both sidebar panels from scratch, shows or hides the
    /// request panel and finally rebuilds the card list; every handler on the old sidebar rows is
    /// dropped with them, so each call wires fresh ones.
    /// </summary>
    private void UpdateUI()
    {
        var onlineCount = _allFriends.Count(f => f.IsOnline);
        var settings = SettingsService.Instance.Load();
        // Counts are taken over all friends, not the displayed list, so they ignore the search
        // text and the current tab.
        var favCount = _allFriends.Count(f => settings.FavoriteFriends.Contains(f.FriendCode));
        // "Recent" means a memo sent within the last 7 days of local time, in the count and in the
        // recent tab's list alike.
        var recentCount = _allFriends.Count(f =>
            settings.FriendLastSent.TryGetValue(f.FriendCode, out var t) && (DateTime.Now - t).TotalDays < 7);

        TxtAllCount.Text = $"전체 ({_allFriends.Count})";
        TxtOnlineCount.Text = $"온라인 ({onlineCount})";
        TxtFavoritesCount.Text = $"즐겨찾기 ({favCount})";
        TxtRecentCount.Text = $"최근 대화 ({recentCount})";

        // 헤더 부제 — 온라인 친구 요약
        TxtTitleInfo.Text = onlineCount > 0 ? $"🟢 {onlineCount}명 온라인" : "";

        // Both panels read _selectedFilter to mark the active row, so callers must set the filter
        // before calling UpdateUI.
        BuildFolderPanel();
        BuildWorkspacePanel();

        // Friend requests
        if (_requests.Count > 0)
        {
            RequestsPanel.Visibility = Visibility.Visible;
            TxtRequestsHeader.Text = $"📨 받은 요청 ({_requests.Count})";
            // ItemsSource is cleared first so the list reads the request list again even when the
            // same list object is assigned and its contents changed in place.
            RequestsList.ItemsSource = null;
            RequestsList.ItemsSource = _requests;
        }
        else
        {
            RequestsPanel.Visibility = Visibility.Collapsed;
        }

        // Highlighting here covers only the four fixed tabs; folder and workspace rows pick their
        // own highlight while they are rebuilt.
        UpdateSidebarHighlight();
        RebuildDisplayedFriends();
    }

    /// <summary>사이드바 폴더 목록을 컴팩트 행으로 렌더 (테두리 카드 부재).</summary>
    private void BuildFolderPanel()
    {
        // Rows are built in _folders order, each with its member count from the database; each
        // brush falls back to a fixed color when the resource found is not a SolidColorBrush.
        FolderPanel.Children.Clear();
        var activeBg = FindResource("AccentLightBrush") as SolidColorBrush ?? new SolidColorBrush(Colors.LightBlue);
        var activeFg = FindResource("AccentForeground") as SolidColorBrush ?? new SolidColorBrush(Colors.Blue);
        var normalFg = FindResource("PanelForeground") as SolidColorBrush ?? new SolidColorBrush(Colors.Black);
        var subtextFg = FindResource("SubtextBrush") as SolidColorBrush ?? new SolidColorBrush(Colors.Gray);

        foreach (var f in _folders)
        {
            var folderId = f.Id;
            var folderName = f.Name;
            // A row is active only for its own exact folder filter; every other tab leaves all
            // folder rows plain.
            var isActive = _selectedFilter == $"folder:{folderId}";
            var memberCount = DatabaseService.Instance.GetFolderMemberCount(folderId);

            var row = new System.Windows.Controls.Border
            {
                Tag = folderId,
                Padding = new Thickness(11, 7, 6, 7),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = isActive ? activeBg : new SolidColorBrush(Colors.Transparent),
                AllowDrop = true,
                ToolTip = "클릭: 이 그룹만 보기 · 더블클릭: 이름 변경 · 우클릭: 더 많은 옵션"
            };

            // Drop-target and hover brushes are looked up once per row and captured by the
            // handlers below.
            var successLight = (FindResource("SuccessLightBrush") as Brush) ?? new SolidColorBrush(Colors.LightGreen);
            var hoverBg = (FindResource("HoverBackground") as Brush) ?? new SolidColorBrush(Colors.LightGray);

            row.MouseLeftButtonDown += (_, e) =>
            {
                // A double-click renames the folder; a single click's release applies the filter
                // through the button-up handler below.
                if (e.ClickCount >= 2)
                {
                    RenameFolder(folderId, folderName);
                    e.Handled = true;
                }
            };
            row.MouseLeftButtonUp += (_, e) =>
            {
                if (e.ClickCount == 1) SetFilter($"folder:{folderId}");
            };
            row.MouseRightButtonUp += (s, e) =>
            {
                // Right-click opens the folder menu and is marked handled so the event stops
                // bubbling up to the panel.
                ShowFolderContextMenu(folderId, folderName);
                e.Handled = true;
            };
            row.Drop += (s, e) =>
            {
                // After a drop the background goes back to the row's build-time state;
                // OnFolderDrop also calls UpdateUI, which rebuilds the whole panel.
                OnFolderDrop(folderId, e);
                ((Border)s).Background = isActive ? activeBg : new SolidColorBrush(Colors.Transparent);
            };
            row.DragEnter += (s, e) =>
            {
                // Only drags that carry friend codes light the row and allow a copy; other drags
                // are left to default handling.
                if (e.Data.GetDataPresent("FriendCode") || e.Data.GetDataPresent("FriendCodes"))
                {
                    ((Border)s).Background = successLight;
                    e.Effects = System.Windows.DragDropEffects.Copy;
                    e.Handled = true;
                }
            };
            row.DragOver += (s, e) =>
            {
                if (e.Data.GetDataPresent("FriendCode") || e.Data.GetDataPresent("FriendCodes"))
                {
                    e.Effects = System.Windows.DragDropEffects.Copy;
                    e.Handled = true;
                }
            };
            // Leaving the row without dropping restores the background chosen when the row was
            // built.
            row.DragLeave += (s, e) => ((Border)s).Background = isActive ? activeBg : new SolidColorBrush(Colors.Transparent);

            // Three columns: the name takes the remaining width, then the edit icon and the member
            // count each size to their content.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            System.Windows.Controls.Grid.SetColumn(leftPanel, 0);

            leftPanel.Children.Add(new System.Windows.Controls.Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = ParseBrush(f.Color),
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            leftPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = f.Name,
                FontSize = 11.5,
                Foreground = isActive ? activeFg : normalFg,
                FontWeight = isActive ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });

            grid.Children.Add(leftPanel);

            // The edit icon starts fully transparent and is made visible only while the pointer is
            // over the row.
            var editBtn = new System.Windows.Controls.TextBlock
            {
                Text = "✏️",
                FontSize = 11,
                Margin = new Thickness(4, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "이름 변경"
            };
            System.Windows.Controls.Grid.SetColumn(editBtn, 1);
            // Its press is marked handled so the row's own button-down handler, which checks for a
            // double-click, does not run for this press.
            editBtn.MouseLeftButtonDown += (_, e) =>
            {
                RenameFolder(folderId, folderName);
                e.Handled = true;
            };
            grid.Children.Add(editBtn);

            var countTb = new System.Windows.Controls.TextBlock
            {
                Text = memberCount.ToString(),
                FontSize = 9.5,
                Foreground = subtextFg,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(countTb, 2);
            grid.Children.Add(countTb);

            // Hover changes the background only for rows that were inactive at build time, so the
            // active highlight is never replaced.
            row.MouseEnter += (s, e) =>
            {
                if (!isActive) ((Border)s).Background = hoverBg;
                editBtn.Opacity = 1;
            };
            row.MouseLeave += (s, e) =>
            {
                if (!isActive) ((Border)s).Background = new SolidColorBrush(Colors.Transparent);
                editBtn.Opacity = 0;
            };

            row.Child = grid;
            FolderPanel.Children.Add(row);
        }
    }

    /// <summary>hex 문자열 → SolidColorBrush (실패 시 Gray).</summary>
    private static System.Windows.Media.SolidColorBrush ParseBrush(string hex)
    {
        try
        {
            // Any exception while parsing, such as a malformed hex string, yields gray instead, so
            // one bad stored color does not stop a panel or menu from being built.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            return new System.Windows.Media.SolidColorBrush(color);
        }
        catch
        {
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
        }
    }

    private Friend MapMemberToFriend(WorkspaceMember m)
    {
        // Online state and last-seen time come only from a matching entry in _allFriends; a member
        // who is not a friend is shown offline with no last-seen time.
        var existing = _allFriends.FirstOrDefault(f => f.FriendCode == m.FriendCode);
        // A new Friend is returned on every call, so flags set on it during a rebuild last only
        // until the next rebuild.
        return new Friend
        {
            Id = m.UserId,
            Nickname = m.Nickname,
            FriendCode = m.FriendCode,
            IsOnline = existing?.IsOnline ?? false,
            LastSeen = existing?.LastSeen
        };
    }

    /// <summary>사이드바 워크스페이스 섹션 빌드 — 워크스페이스 → 부서 트리.</summary>
    private void BuildWorkspacePanel()
    {
        // Rebuilt on every UpdateUI. A workspace expands to show its departments and add button
        // only when it is the active filter and its detail is the one held in
        // _currentWorkspaceDetail.
        WorkspacePanel.Children.Clear();
        var activeBg = FindResource("AccentLightBrush") as System.Windows.Media.SolidColorBrush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue);
        var activeFg = FindResource("AccentForeground") as System.Windows.Media.SolidColorBrush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
        var normalFg = FindResource("PanelForeground") as System.Windows.Media.SolidColorBrush
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
        var subtextFg = FindResource("SubtextBrush") as System.Windows.Media.SolidColorBrush
                        ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);

        // 워크스페이스 없음 안내
        if (_workspaces.Count == 0)
        {
            WorkspacePanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "(없음 — + 클릭)",
                FontSize = 10.5,
                Foreground = subtextFg,
                Margin = new Thickness(12, 4, 6, 4),
                Opacity = 0.6
            });
            // With no workspaces only the hint is shown and nothing else is added to the panel.
            return;
        }

        foreach (var ws in _workspaces)
        {
            var wsId = ws.Id;
            // Counts as active both for the workspace filter and for any of its department
            // filters; the row background, though, is highlighted only for the workspace filter
            // itself, so with a department selected the department row carries the highlight.
            var isWsActive = _selectedFilter == $"workspace:{wsId}" ||
                             _selectedFilter.StartsWith($"group:{wsId}:");

            // ─── 워크스페이스 행 ───
            var wsRow = new System.Windows.Controls.Border
            {
                Tag = wsId,
                Padding = new Thickness(12, 8, 6, 8),
                Margin = new Thickness(0, 2, 0, 0),
                CornerRadius = new CornerRadius(7),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = _selectedFilter == $"workspace:{wsId}" ? activeBg : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent)
            };
            // Left-click always reloads the detail through SelectWorkspace, even when this
            // workspace is already open.
            wsRow.MouseLeftButtonUp += async (_, _) => await SelectWorkspace(wsId);
            wsRow.MouseRightButtonUp += (s, e) =>
            {
                ShowWorkspaceContextMenu(ws);
                e.Handled = true;
            };
            // These hover handlers read _selectedFilter when the event fires, unlike folder rows,
            // which use the value captured at build time.
            wsRow.MouseEnter += (s, _) => { if (_selectedFilter != $"workspace:{wsId}") ((System.Windows.Controls.Border)s).Background = FindResource("HoverBackground") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray); };
            wsRow.MouseLeave += (s, _) => { if (_selectedFilter != $"workspace:{wsId}") ((System.Windows.Controls.Border)s).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent); };

            // Columns hold the arrow, dot and name; an empty spacer taking the remaining width;
            // the add button; and the member count.
            var wsGrid = new System.Windows.Controls.Grid();
            wsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            wsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            wsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            wsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var wsLeft = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            Grid.SetColumn(wsLeft, 0);

            // 펼치기/접기 화살표
            wsLeft.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = isWsActive ? "▾" : "▸",
                FontSize = 10,
                Foreground = subtextFg,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // 컬러 dot (워크스페이스 색)
            wsLeft.Children.Add(new System.Windows.Controls.Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
                Background = ParseBrush(ws.Color),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            wsLeft.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = ws.Name,
                FontSize = 12.5,
                Foreground = isWsActive ? activeFg : normalFg,
                FontWeight = isWsActive ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });

            wsGrid.Children.Add(wsLeft);

            // 부서 추가 버튼 — 활성 워크스페이스 행에서만 (owner/admin)
            var isWsExpanded = isWsActive && _currentWorkspaceDetail != null &&
                               _currentWorkspaceDetail.Id == wsId;
            // Both the filter and the loaded detail must match this workspace; if the detail load
            // returned null, the arrow points down but no department tree is shown.
            if (isWsExpanded)
            {
                // The add button is offered to owners and admins, using the role from the loaded
                // detail rather than the cached workspace list.
                var canAddGroup = _currentWorkspaceDetail!.MyRole == "owner" ||
                                  _currentWorkspaceDetail.MyRole == "admin";
                if (canAddGroup)
                {
                    var plusBtn = new System.Windows.Controls.Border
                    {
                        Padding = new Thickness(5, 2, 5, 2),
                        Margin = new Thickness(4, 0, 4, 0),
                        CornerRadius = new CornerRadius(3),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                        ToolTip = "부서 추가"
                    };
                    Grid.SetColumn(plusBtn, 2);
                    plusBtn.Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "＋",
                        FontSize = 13,
                        FontWeight = System.Windows.FontWeights.Bold,
                        Foreground = activeFg
                    };
                    plusBtn.MouseEnter += (s, _) => ((System.Windows.Controls.Border)s).Background = FindResource("HoverBackground") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                    plusBtn.MouseLeave += (s, _) => ((System.Windows.Controls.Border)s).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
                    plusBtn.MouseLeftButtonUp += async (_, e) =>
                    {
                        // Handled is set before the await so the workspace row's own button-up
                        // handler does not also reselect the workspace.
                        e.Handled = true;
                        await CreateGroupFlow(wsId);
                    };
                    wsGrid.Children.Add(plusBtn);
                }
            }

            // 멤버 수
            var memberCount = Math.Max(0, ws.MemberCount - 1);
            // Shows the same self-excluded count as the icon-bar menu, so a workspace of 3 members
            // displays 2.
            var countTb = new System.Windows.Controls.TextBlock
            {
                Text = memberCount.ToString() + "명",
                FontSize = 9.5,
                Foreground = subtextFg,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(countTb, 3);
            wsGrid.Children.Add(countTb);

            wsRow.Child = wsGrid;
            WorkspacePanel.Children.Add(wsRow);

            // ─── 펼쳐진 워크스페이스의 부서 트리 ───
            if (isWsExpanded)
            {
                // Department rows get their right-click menu only for owners and admins; plain
                // members can still click a row to filter by it.
                var canManageGroups = _currentWorkspaceDetail!.MyRole == "owner" ||
                                      _currentWorkspaceDetail.MyRole == "admin";

                // 부서 없음 안내
                if (_currentWorkspaceDetail.Groups.Count == 0)
                {
                    WorkspacePanel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = canManageGroups ? "위 ＋ 클릭으로 부서 추가" : "(부서 없음)",
                        FontSize = 10.5,
                        Foreground = subtextFg,
                        Margin = new Thickness(28, 4, 6, 4),
                        Opacity = 0.6
                    });
                }

                // Settings are loaded once for the user's code, which is left out of every
                // department count below.
                var mySetting = SettingsService.Instance.Load();
                var myCode = mySetting.OnlineFriendCode;
                foreach (var grp in _currentWorkspaceDetail.Groups)
                {
                    var gid = grp.Id;
                    var groupMemberCount = _currentWorkspaceDetail.Members.Count(m =>
                        m.GroupId == gid && m.FriendCode != myCode);
                    var isGroupActive = _selectedFilter == $"group:{wsId}:{gid}";
                    // The two leading spaces in the text add to the 28-pixel indent that nests
                    // departments under their workspace row.
                    var gItem = MakeSidebarItem(
                        text: $"  {grp.Name}",
                        count: groupMemberCount.ToString(),
                        isActive: isGroupActive,
                        activeBg, activeFg, normalFg, subtextFg,
                        leftIndent: 28,
                        onClick: async () => await SelectGroup(wsId, gid),
                        colorDot: ParseBrush(grp.Color)
                    );
                    // 부서 우클릭 — 멤버 발송 / 이름 변경 / 삭제
                    if (canManageGroups)
                    {
                        // The handler captures the WorkspaceGroup object from this rebuild, so its
                        // name and id are the values from when the row was built.
                        gItem.MouseRightButtonUp += (s, e) =>
                        {
                            ShowGroupContextMenu(wsId, grp);
                            e.Handled = true;
                        };
                    }
                    WorkspacePanel.Children.Add(gItem);
                }
            }
        }
    }

    /// <summary>컴팩트 사이드바 아이템 — 작은 텍스트 + 우측 count, 메인 목록 visual pollution 제로.</summary>
    private System.Windows.Controls.Border MakeSidebarItem(
        string text, string count,
        bool isActive,
        System.Windows.Media.SolidColorBrush activeBg,
        System.Windows.Media.SolidColorBrush activeFg,
        System.Windows.Media.SolidColorBrush normalFg,
        System.Windows.Media.SolidColorBrush subtextFg,
        double leftIndent,
        Func<Task> onClick,
        System.Windows.Media.SolidColorBrush? colorDot = null)
    {
        // Builds one clickable row for the workspace tree: an optional color dot, the text and a
        // right-aligned count, with the left padding setting the nesting depth.
        var item = new System.Windows.Controls.Border
        {
            Padding = new Thickness(leftIndent, 6, 6, 6),
            Margin = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        item.Background = isActive ? activeBg : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
        item.MouseLeftButtonUp += async (_, _) => await onClick();
        // The hover handlers compare against the value at build time, and the item is rebuilt on
        // every UpdateUI.
        item.MouseEnter += (s, _) => { if (!isActive) ((System.Windows.Controls.Border)s).Background = FindResource("HoverBackground") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray); };
        item.MouseLeave += (s, _) => { if (!isActive) ((System.Windows.Controls.Border)s).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent); };

        // The grid has a single cell; the text stack and the count share it, with the count pinned
        // to the right edge.
        var grid = new System.Windows.Controls.Grid();

        var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (colorDot != null)
        {
            // 워크스페이스/부서 색상 dot
            stack.Children.Add(new System.Windows.Controls.Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = colorDot,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = isActive ? activeFg : normalFg,
            FontWeight = isActive ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        });

        grid.Children.Add(stack);
        grid.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = count,
            FontSize = 9.5,
            Foreground = subtextFg,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        });

        item.Child = grid;
        return item;
    }

    // ===== 워크스페이스 / 부서 인터랙션 =====

    private async Task SelectWorkspace(string wsId)
    {
        // The filter is set and the search cleared before the await, so ClearSearch already
        // rebuilds the list once before the new detail arrives; UpdateUI after the await draws it
        // again with the fresh detail.
        _selectedFilter = $"workspace:{wsId}";
        if (!string.IsNullOrEmpty(SearchBox.Text)) ClearSearch();
        // The detail is always reloaded here, even for the workspace already open, so member and
        // role changes appear when a workspace is reselected.
        _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(wsId);
        UpdateUI();
    }

    private async Task SelectGroup(string wsId, string groupId)
    {
        _selectedFilter = $"group:{wsId}:{groupId}";
        if (!string.IsNullOrEmpty(SearchBox.Text)) ClearSearch();
        // Unlike SelectWorkspace, the detail is fetched only when the department belongs to a
        // different workspace, so switching between departments of the open workspace makes no
        // server call.
        if (_currentWorkspaceDetail?.Id != wsId)
            _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(wsId);
        UpdateUI();
    }

    /// <summary>부서 만들기 흐름.</summary>
    private async Task CreateGroupFlow(string workspaceId)
    {
        var input = PromptText("부서 만들기", "부서 이름 (예: 개발팀, 인사팀)", "");
        if (string.IsNullOrWhiteSpace(input)) return;
        // Each new department gets a random preset color; on success only the open detail is
        // reloaded, not the workspace list, which holds no department data.
        var (ok, msg, _) = await OnlineService.Instance.CreateWorkspaceGroupAsync(
            workspaceId, input.Trim(), PickRandomFolderColor());
        if (ok)
        {
            _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(workspaceId);
            UpdateUI();
        }
        else MessageBox.Show(msg, "부서 생성 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>부서 우클릭 — 메모 발송 / 이름 변경 / 삭제.</summary>
    private void ShowGroupContextMenu(string workspaceId, WorkspaceGroup grp)
    {
        // Opened by right-click on a department row, which only owners and admins get; it has no
        // placement target, so it appears at the pointer.
        var menu = new System.Windows.Controls.ContextMenu();
        var sendAll = new System.Windows.Controls.MenuItem { Header = "📝 이 부서 전체에 메모 보내기" };
        sendAll.Click += async (_, _) =>
        {
            // Members are fetched fresh at click time; those assigned to this department, minus
            // the user, become recipients, all marked offline.
            var detail = await OnlineService.Instance.GetWorkspaceDetailAsync(workspaceId);
            if (detail == null) return;
            var mySetting = SettingsService.Instance.Load();
            var myCode = mySetting.OnlineFriendCode;
            var recipients = detail.Members
                .Where(m => m.GroupId == grp.Id && m.FriendCode != myCode)
                .Select(m => new Friend
                {
                    Id = m.UserId,
                    Nickname = m.Nickname,
                    FriendCode = m.FriendCode,
                    IsOnline = false
                })
                .ToList();
            if (recipients.Count == 0)
            {
                MessageBox.Show("이 부서에 멤버가 없습니다.", "StickyMemo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SendMemoToFriends?.Invoke(recipients);
        };
        menu.Items.Add(sendAll);
        menu.Items.Add(new Separator());
        var rename = new System.Windows.Controls.MenuItem { Header = "✏️ 이름 변경" };
        rename.Click += async (_, _) =>
        {
            var input = PromptText("부서 이름 변경", "새 이름", grp.Name);
            if (string.IsNullOrWhiteSpace(input)) return;
            var (ok, msg) = await OnlineService.Instance.UpdateWorkspaceGroupAsync(workspaceId, grp.Id, input.Trim(), null);
            if (ok)
            {
                _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(workspaceId);
                UpdateUI();
            }
            else MessageBox.Show(msg, "수정 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        menu.Items.Add(rename);
        var del = new System.Windows.Controls.MenuItem { Header = "🗑 부서 삭제" };
        del.Click += async (_, _) =>
        {
            if (MessageBox.Show($"'{grp.Name}' 부서를 삭제하시겠습니까?\n(멤버는 삭제되지 않고 부서만 빠집니다)",
                "부서 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var (ok, msg) = await OnlineService.Instance.DeleteWorkspaceGroupAsync(workspaceId, grp.Id);
            if (ok)
            {
                // Deleting the department being viewed moves the filter up to its workspace, so
                // the list keeps showing that workspace's members.
                if (_selectedFilter == $"group:{workspaceId}:{grp.Id}")
                    _selectedFilter = $"workspace:{workspaceId}";
                _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(workspaceId);
                UpdateUI();
            }
            else MessageBox.Show(msg, "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        menu.Items.Add(del);
        menu.IsOpen = true;
    }

    /// <summary>워크스페이스 우클릭 — 초대 / 이름 변경 / 삭제.</summary>
    private void ShowWorkspaceContextMenu(Workspace ws)
    {
        // Right-click menu for a sidebar workspace row, using the role cached in _workspaces:
        // owners and admins get rename, color and add-department entries, owners get delete, and
        // every other role, admins included, gets leave.
        var menu = new System.Windows.Controls.ContextMenu();
        var sendAll = new System.Windows.Controls.MenuItem { Header = "📝 워크스페이스 전체에 메모 보내기" };
        sendAll.Click += async (_, _) =>
        {
            var detail = await OnlineService.Instance.GetWorkspaceDetailAsync(ws.Id);
            if (detail == null || detail.Members.Count == 0) return;
            // As on the other workspace send paths, the user's own code is excluded, and an
            // empty list sends nothing.
            var myCode = SettingsService.Instance.Load().OnlineFriendCode;
            // Members without a user id are skipped as well as the user, since the id is copied
            // into each Friend.
            var recipients = detail.Members
                .Where(m => m.UserId != null && m.FriendCode != myCode)
                .Select(m => new Friend
                {
                    Id = m.UserId!,
                    Nickname = m.Nickname,
                    FriendCode = m.FriendCode,
                    IsOnline = false
                })
                .ToList();
            if (recipients.Count > 0) SendMemoToFriends?.Invoke(recipients);
        };
        menu.Items.Add(sendAll);
        var invite = new System.Windows.Controls.MenuItem { Header = "🔗 이 워크스페이스로 초대 링크 만들기" };
        invite.Click += async (_, _) => await CreateInviteForWorkspace(ws.Id);
        menu.Items.Add(invite);
        menu.Items.Add(new Separator());
        if (ws.Role == "owner" || ws.Role == "admin")
        {
            var rename = new System.Windows.Controls.MenuItem { Header = "✏️ 이름 변경" };
            rename.Click += async (_, _) => await RenameWorkspaceFlow(ws.Id, ws.Name);
            menu.Items.Add(rename);
            var changeColorW = new System.Windows.Controls.MenuItem { Header = "🎨 색상 변경" };
            foreach (var c in new[] { "#42A5F5", "#66BB6A", "#FFA726", "#AB47BC", "#EF5350", "#26A69A", "#FF7043", "#5C6BC0" })
            {
                var ci = new System.Windows.Controls.MenuItem
                {
                    Header = c,
                    Icon = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = ParseBrush(c) }
                };
                ci.Click += async (_, _) =>
                {
                    var (ok, msg) = await OnlineService.Instance.UpdateWorkspaceAsync(ws.Id, color: c);
                    if (ok) await RefreshAll();
                    else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                };
                changeColorW.Items.Add(ci);
            }
            menu.Items.Add(changeColorW);
            var group = new System.Windows.Controls.MenuItem { Header = "➕ 부서 추가" };
            group.Click += async (_, _) => await CreateGroupFlow(ws.Id);
            menu.Items.Add(group);
            menu.Items.Add(new Separator());
        }
        if (ws.Role == "owner")
        {
            var del = new System.Windows.Controls.MenuItem { Header = "🗑 워크스페이스 삭제" };
            del.Click += async (_, _) =>
            {
                if (MessageBox.Show($"'{ws.Name}' 워크스페이스를 삭제하시겠습니까?\n모든 멤버가 추방됩니다.",
                    "삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                var (ok, msg) = await OnlineService.Instance.DeleteWorkspaceAsync(ws.Id);
                MessageBox.Show(msg, "StickyMemo", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                if (ok)
                {
                    if (_selectedFilter == $"workspace:{ws.Id}") _selectedFilter = "all";
                    await RefreshAll();
                }
            };
            menu.Items.Add(del);
        }
        else
        {
            var leave = new System.Windows.Controls.MenuItem { Header = "🚪 워크스페이스 떠나기" };
            leave.Click += async (_, _) =>
            {
                if (MessageBox.Show($"'{ws.Name}' 워크스페이스를 떠나시겠습니까?",
                    "떠나기", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                var (ok, msg) = await OnlineService.Instance.LeaveWorkspaceAsync(ws.Id);
                MessageBox.Show(msg, "StickyMemo", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                if (ok)
                {
                    if (_selectedFilter == $"workspace:{ws.Id}") _selectedFilter = "all";
                    await RefreshAll();
                }
            };
            menu.Items.Add(leave);
        }
        menu.IsOpen = true;
    }

    /// <summary>워크스페이스 섹션 + 버튼.</summary>
    private void WorkspaceMenu_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opened from the plus button of the workspace section with two entries: create a
        // workspace or join one by code.
        var menu = new System.Windows.Controls.ContextMenu();
        var newWs = new System.Windows.Controls.MenuItem { Header = "➕ 워크스페이스 만들기" };
        newWs.Click += async (_, _) => await CreateWorkspaceFlow();
        menu.Items.Add(newWs);
        var joinWs = new System.Windows.Controls.MenuItem { Header = "📥 코드로 가입" };
        joinWs.Click += async (_, _) => await AcceptInviteFlow();
        menu.Items.Add(joinWs);
        menu.IsOpen = true;
    }

    /// <summary>워크스페이스 만들기 흐름.</summary>
    private async Task CreateWorkspaceFlow()
    {
        var input = PromptText("워크스페이스 만들기", "이름 (회사·팀 이름)", "");
        if (string.IsNullOrWhiteSpace(input)) return;
        // New workspaces always get the first preset color.
        var (ok, msg, ws) = await OnlineService.Instance.CreateWorkspaceAsync(
            input.Trim(), null, "#42A5F5");
        if (ok && ws != null)
        {
            // RefreshAll runs first so _workspaces holds the new entry; only then is the filter
            // switched and its detail loaded, so the sidebar can expand the new workspace.
            await RefreshAll();
            // 새 워크스페이스 즉시 활성화 + 초대 코드 만들기 옵션
            _selectedFilter = $"workspace:{ws.Id}";
            _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(ws.Id);
            UpdateUI();
            // The invite question comes after the sidebar has been redrawn, so the new workspace
            // already shows as active behind the dialog.
            var resp = MessageBox.Show(
                $"'{ws.Name}' 생성 완료!\n바로 초대 링크를 만들까요?",
                "워크스페이스 생성",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resp == MessageBoxResult.Yes) await CreateInviteForWorkspace(ws.Id);
        }
        else MessageBox.Show(msg, "생성 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>특정 워크스페이스 컨텍스트로 초대 링크 생성.</summary>
    private async Task CreateInviteForWorkspace(string workspaceId)
    {
        // Workspace invites are of the "both" kind and last 168 hours, which is seven days;
        // friend-only invites elsewhere use the same lifetime and maxUses value.
        var (ok, msg, invite) = await OnlineService.Instance.CreateInviteAsync(
            "both", workspaceId: workspaceId, expiresInHours: 168, maxUses: 0);
        if (!ok || invite == null)
        {
            MessageBox.Show(msg, "초대 생성 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ShowInviteCreatedDialog(invite);
    }

    /// <summary>
    /// 초대 만들기: 워크스페이스가 있으면 → 컨텍스트 선택 메뉴 (친구 전용 / 각 워크스페이스).
    /// 없으면 → 친구 초대 다이얼로그 한 번에.
    /// </summary>
    private async void CreateInvite_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 워크스페이스 0개 → 친구 초대로 바로
        if (_workspaces.Count == 0)
        {
            // With no workspaces there is nothing to choose, so a friend-only invite is created at
            // once without a menu.
            var (ok, msg, invite) = await OnlineService.Instance.CreateInviteAsync("friend", expiresInHours: 168, maxUses: 0);
            if (!ok || invite == null) { MessageBox.Show(msg, "초대 생성 실패", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            ShowInviteCreatedDialog(invite);
            return;
        }
        // 워크스페이스 있음 → 컨텍스트 선택
        var menu = new System.Windows.Controls.ContextMenu();
        var friendOnly = new System.Windows.Controls.MenuItem { Header = "👤 친구 초대만" };
        friendOnly.Click += async (_, _) =>
        {
            var (ok, msg, invite) = await OnlineService.Instance.CreateInviteAsync("friend", expiresInHours: 168, maxUses: 0);
            if (ok && invite != null) ShowInviteCreatedDialog(invite);
            else MessageBox.Show(msg, "초대 생성 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        menu.Items.Add(friendOnly);
        menu.Items.Add(new Separator());
        // One entry per cached workspace, each creating a combined friend-and-workspace invite for
        // that workspace.
        foreach (var ws in _workspaces)
        {
            var item = new System.Windows.Controls.MenuItem { Header = $"🏢 {ws.Name} (친구 + 워크스페이스)" };
            var wsId = ws.Id;
            item.Click += async (_, _) => await CreateInviteForWorkspace(wsId);
            menu.Items.Add(item);
        }
        // Opened with no placement target, so it appears at the pointer; other buttons and menus
        // call this handler with null args, which it never reads.
        menu.IsOpen = true;
    }

    private void ShowInviteCreatedDialog(CreatedInvite invite)
    {
        // The link is the invite code appended to a fixed base path; the same string is shown in
        // the box and copied by the button.
        var url = $"https://memo.example/invite/{invite.Code}";
        var dlg = new Window
        {
            Title = "초대 링크 생성됨", Width = 420, Height = 250,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
            Background = (System.Windows.Media.Brush)FindResource("PanelBackground")
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20, 16, 20, 16) };

        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "🔗 초대 링크가 생성되었습니다",
            FontSize = 14, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)FindResource("PanelForeground"),
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "친구·동료에게 이 링크를 카카오톡, 문자, 이메일 등으로 공유하세요.",
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("SubtextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Read-only so the link can still be selected and copied by hand but not edited.
        var tb = new System.Windows.Controls.TextBox
        {
            Text = url, FontSize = 12, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Padding = new Thickness(10, 8, 10, 8), IsReadOnly = true,
            Background = (System.Windows.Media.Brush)FindResource("InputBackground"),
            Foreground = (System.Windows.Media.Brush)FindResource("PanelForeground"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("InputBorder")
        };
        panel.Children.Add(tb);

        var btnRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var copyBtn = new System.Windows.Controls.Button
        {
            Content = "📋 링크 복사",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 6, 0),
            Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12
        };
        copyBtn.Click += (_, _) =>
        {
            StickyMemo.Helpers.ClipboardHelper.TrySetText(url);
            // The button switches to a copied label and the accent-hover color until the timer
            // below restores it.
            copyBtn.Content = "✓ 복사됨";
            copyBtn.Background = (System.Windows.Media.Brush)FindResource("AccentHoverBrush");
            // Each click starts its own one-shot timer that restores the label after 1.5 seconds,
            // so quick repeated clicks each schedule their own restore.
            var revert = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            revert.Tick += (_, _) => { revert.Stop(); copyBtn.Content = "📋 링크 복사"; copyBtn.Background = (System.Windows.Media.Brush)FindResource("AccentBrush"); };
            revert.Start();
        };
        var closeBtn = new System.Windows.Controls.Button
        {
            Content = "닫기",
            Padding = new Thickness(14, 6, 14, 6),
            Background = (System.Windows.Media.Brush)FindResource("InputBackground"),
            Foreground = (System.Windows.Media.Brush)FindResource("PanelForeground"),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12
        };
        closeBtn.Click += (_, _) => dlg.Close();
        btnRow.Children.Add(copyBtn);
        btnRow.Children.Add(closeBtn);
        panel.Children.Add(btnRow);

        dlg.Content = panel;
        // ShowDialog blocks until the dialog closes, keeping the friends window disabled behind
        // it.
        dlg.ShowDialog();
    }

    /// <summary>초대 코드 수락.</summary>
    private async Task AcceptInviteFlow(string? prefilledCode = null)
    {
        // A code passed in from the unified input skips the prompt; either way it is trimmed and
        // upper-cased, so "abcd1234 " is looked up as "ABCD1234".
        var code = prefilledCode ?? PromptText("초대 코드 입력", "받은 초대 코드 (8자)", "");
        if (string.IsNullOrWhiteSpace(code)) return;
        code = code.Trim().ToUpperInvariant();

        // The invite is looked up before accepting so the user sees who invited them and which
        // workspace, if any; a null answer is reported as an invalid or expired code and nothing
        // is accepted.
        var info = await OnlineService.Instance.GetInviteInfoAsync(code);
        if (info == null)
        {
            MessageBox.Show("유효하지 않거나 만료된 초대 코드입니다.", "초대 코드", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var summary = $"초대한 사람: {info.InviterNickname}\n";
        if (!string.IsNullOrEmpty(info.WorkspaceName))
            summary += $"워크스페이스: {info.WorkspaceName}\n";
        summary += "\n수락하시겠습니까?";

        if (MessageBox.Show(summary, "초대 수락", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The two flags say whether a workspace membership and a friendship resulted; each adds
        // its own line to the success message before everything is reloaded.
        var (ok, msg, ws, fr) = await OnlineService.Instance.AcceptInviteAsync(code);
        if (ok)
        {
            var resultMsg = "수락 완료!";
            if (ws) resultMsg += "\n워크스페이스에 가입되었습니다.";
            if (fr) resultMsg += "\n친구로 추가되었습니다.";
            MessageBox.Show(resultMsg, "초대 수락", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAll();
        }
        else
            MessageBox.Show(msg, "수락 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ===== 사이드바 강조 동기화 =====

    private void UpdateSidebarHighlight()
    {
        var activeBg = FindResource("AccentLightBrush") as SolidColorBrush ?? new SolidColorBrush(Colors.LightBlue);
        var activeFg = FindResource("AccentForeground") as SolidColorBrush ?? new SolidColorBrush(Colors.Blue);
        var normalFg = FindResource("PanelForeground") as SolidColorBrush ?? new SolidColorBrush(Colors.Black);
        Brush inactive = new SolidColorBrush(Colors.Transparent);

        void Apply(System.Windows.Controls.Border b, System.Windows.Controls.TextBlock tb, string key)
        {
            // A tab is active only when the filter equals its key exactly, so folder, workspace
            // and group filters leave all four tabs plain.
            bool isActive = _selectedFilter == key;
            b.Background = isActive ? activeBg : inactive;
            tb.FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal;
            tb.Foreground = isActive ? activeFg : normalFg;
        }

        Apply(NavAll, TxtAllCount, "all");
        Apply(NavOnline, TxtOnlineCount, "online");
        Apply(NavFavorites, TxtFavoritesCount, "favorites");
        Apply(NavRecent, TxtRecentCount, "recent");
    }

    // ===== 리스트 렌더/필터/검색 =====

    /// <summary>현재 필터 + 검색 + 정렬에 맞춰 _displayedFriends 재계산 후 FriendList.ItemsSource 갱신.</summary>
    private void RebuildDisplayedFriends()
    {
        // Filter, search and sort are composed lazily and materialized once with ToList; settings
        // are read once so favorites and recent times stay consistent within one rebuild.
        var settings = SettingsService.Instance.Load();
        var favSet = settings.FavoriteFriends;
        var lastSent = settings.FriendLastSent;

        // Tabs start from the friend list; the workspace and group views replace the source with
        // workspace members, who need not be friends.
        IEnumerable<Friend> src = _allFriends;

        // 1. 탭별 1차 필터
        if (_selectedFilter == "online")
            src = src.Where(f => f.IsOnline);
        else if (_selectedFilter == "favorites")
            src = src.Where(f => favSet.Contains(f.FriendCode));
        else if (_selectedFilter == "recent")
            src = src.Where(f => lastSent.TryGetValue(f.FriendCode, out var t) && (DateTime.Now - t).TotalDays < 7)
                     .OrderByDescending(f => lastSent[f.FriendCode]);
        else if (_selectedFilter.StartsWith("folder:"))
        {
            // Folder membership is read from the database on every rebuild, and only friends
            // present in _allFriends whose code is in the folder are shown.
            var fid = _selectedFilter.Substring("folder:".Length);
            var memberCodes = new HashSet<string>(DatabaseService.Instance.GetFolderMembers(fid));
            src = src.Where(f => memberCodes.Contains(f.FriendCode));
        }
        else if (_selectedFilter.StartsWith("workspace:") && _currentWorkspaceDetail != null)
        {
            // 워크스페이스 멤버 (자기 자신 제외) → Friend로 매핑
            var myCode = settings.OnlineFriendCode;
            // Members are mapped to new Friend objects on each rebuild, taking online state from
            // the matching friend when there is one.
            src = _currentWorkspaceDetail.Members
                .Where(m => m.FriendCode != myCode)
                .Select(m => MapMemberToFriend(m));
        }
        else if (_selectedFilter.StartsWith("group:") && _currentWorkspaceDetail != null)
        {
            // 형식: group:{wsId}:{groupId}
            var parts = _selectedFilter.Substring("group:".Length).Split(':', 2);
            // Splitting with a limit of two keeps any further colons in the group id: "w1:g:2"
            // gives "w1" and "g:2".
            if (parts.Length == 2)
            {
                var groupId = parts[1];
                var myCode = settings.OnlineFriendCode;
                src = _currentWorkspaceDetail.Members
                    .Where(m => m.GroupId == groupId && m.FriendCode != myCode)
                    .Select(m => MapMemberToFriend(m));
            }
        }

        // 2. 검색 필터
        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            // The query is trimmed and matched as a case-insensitive substring of nickname or
            // friend code, so "memo-ab" finds a friend whose code is "MEMO-ABCD".
            var q = _searchQuery.Trim();
            src = src.Where(f =>
                f.Nickname.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                f.FriendCode.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // 3. 정렬 (최근 대화 탭은 항상 lastSent desc 우선)
        if (_selectedFilter != "recent")
        {
            // Favorites come first in every sort: the key is 0 for a favorite and 1 otherwise, so
            // with the name sort favorites Bo and Kim come before non-favorite Ann. The online
            // sort then puts online friends first, since true orders after false and the order is
            // descending.
            var favSort = (Func<Friend, int>)(f => favSet.Contains(f.FriendCode) ? 0 : 1);
            IOrderedEnumerable<Friend> sorted = _sortBy switch
            {
                "online" => src.OrderBy(favSort).ThenByDescending(f => f.IsOnline).ThenBy(f => f.Nickname),
                "code" => src.OrderBy(favSort).ThenBy(f => f.FriendCode),
                _ => src.OrderBy(favSort).ThenBy(f => f.Nickname),
            };
            src = sorted;
        }

        // The recent tab skips the sort and keeps its newest-first order from the filter step,
        // because the search filter's Where keeps element order.
        _displayedFriends = src.ToList();

        // 4. IsFavorite/LastSentAt 플래그 설정
        foreach (var f in _displayedFriends)
        {
            // These flags are written onto the shown objects for the card template; on the friend
            // tabs they are the shared _allFriends objects, so the values stay set between
            // rebuilds.
            f.IsFavorite = favSet.Contains(f.FriendCode);
            f.LastSentAt = lastSent.TryGetValue(f.FriendCode, out var t) ? t : (DateTime?)null;
        }

        FriendList.ItemsSource = null;
        FriendList.ItemsSource = _displayedFriends;

        // 빈 상태
        EmptyPanel.Visibility = _displayedFriends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each empty case sets emoji, title and subtitle and chooses which action buttons show;
        // search is checked first, so an empty search result always offers to clear the search
        // whatever the tab.
        if (_displayedFriends.Count == 0)
        {
            EmptyActions.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                EmptyEmoji.Text = "🔍";
                EmptyTitle.Text = "검색 결과 없음";
                EmptySubtitle.Text = $"'{_searchQuery}' 에 해당하는 친구가 없어요";
                EmptyActions.Visibility = Visibility.Visible;
                EmptyBtnAddCode.Content = "✕  검색 지우기";
                // The add-code button is reused as a clear-search button: both handlers are
                // removed before one is added, so repeated rebuilds never stack subscriptions, and
                // removing a handler that is not attached does nothing.
                EmptyBtnAddCode.Click -= EmptyAddCode_Click;
                EmptyBtnAddCode.Click -= EmptyClearSearch_Click;
                EmptyBtnAddCode.Click += EmptyClearSearch_Click;
                EmptyBtnInvite.Visibility = Visibility.Collapsed;
            }
            else if (_selectedFilter.StartsWith("folder:"))
            {
                EmptyEmoji.Text = "📁";
                EmptyTitle.Text = "이 그룹에 친구가 없습니다";
                EmptySubtitle.Text = "친구를 드래그해서 이 그룹으로 추가하세요";
                RestoreEmptyActionHandlers();
                EmptyActions.Visibility = Visibility.Collapsed;
            }
            else if (_selectedFilter.StartsWith("workspace:") || _selectedFilter.StartsWith("group:"))
            {
                EmptyEmoji.Text = "🏢";
                EmptyTitle.Text = "아직 멤버가 없습니다";
                EmptySubtitle.Text = "초대 링크를 공유해 팀원을 초대해보세요";
                RestoreEmptyActionHandlers();
                // Workspace and department views show only the invite button, since friend codes
                // do not add workspace members.
                EmptyActions.Visibility = Visibility.Visible;
                EmptyBtnAddCode.Visibility = Visibility.Collapsed;
                EmptyBtnInvite.Visibility = Visibility.Visible;
            }
            else if (_selectedFilter == "online")
            {
                EmptyEmoji.Text = "💤";
                EmptyTitle.Text = "지금 온라인인 친구가 없어요";
                EmptySubtitle.Text = "잠시 후 다시 확인해보세요";
                EmptyActions.Visibility = Visibility.Collapsed;
            }
            else if (_selectedFilter == "favorites")
            {
                EmptyEmoji.Text = "⭐";
                EmptyTitle.Text = "즐겨찾기한 친구가 없습니다";
                EmptySubtitle.Text = "친구 카드 우클릭 → ☆ 즐겨찾기 추가";
                EmptyActions.Visibility = Visibility.Collapsed;
            }
            else if (_selectedFilter == "recent")
            {
                EmptyEmoji.Text = "⏱";
                EmptyTitle.Text = "최근 7일 내 메모를 주고받은 친구가 없어요";
                EmptySubtitle.Text = "메모를 보내면 여기에 자동으로 나타납니다";
                EmptyActions.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyEmoji.Text = "👥";
                EmptyTitle.Text = "아직 친구가 없습니다";
                EmptySubtitle.Text = "친구코드나 초대 링크로 친구를 추가해보세요";
                RestoreEmptyActionHandlers();
                EmptyActions.Visibility = Visibility.Visible;
                EmptyBtnAddCode.Visibility = Visibility.Visible;
                EmptyBtnInvite.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>빈 상태 액션을 원래 핸들러로 되돌림.</summary>
    private void RestoreEmptyActionHandlers()
    {
        // Reverses the clear-search swap: label and handler go back to the add-code action, again
        // removing both first so the handler is attached at most once.
        EmptyBtnAddCode.Content = "➕ 친구코드 입력";
        EmptyBtnAddCode.Click -= EmptyClearSearch_Click;
        EmptyBtnAddCode.Click -= EmptyAddCode_Click;
        EmptyBtnAddCode.Click += EmptyAddCode_Click;
    }

    // ===== 사이드바 필터 =====

    private void EmptyClearSearch_Click(object sender, RoutedEventArgs e) => ClearSearch();

    private void FilterAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SetFilter("all");

    private void FilterOnline_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SetFilter("online");

    // ===== 그룹(폴더) =====

    private void AddFolder_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Null or blank dialog results stop here; the name is trimmed, and the current folder
        // count becomes the new folder's sort order, so with three folders the new one gets 3 and
        // sorts last.
        var dlgResult = ShowFolderCreateDialog();
        if (string.IsNullOrWhiteSpace(dlgResult)) return;
        var folder = new FriendFolder
        {
            Name = dlgResult.Trim(),
            Color = PickRandomFolderColor(),
            SortOrder = _folders.Count
        };
        DatabaseService.Instance.SaveFriendFolder(folder);
        _folders = DatabaseService.Instance.GetFriendFolders();
        // The view switches straight to the new folder, and SetFilter redraws the sidebar with it
        // highlighted.
        SetFilter($"folder:{folder.Id}");
    }

    /// <summary>새 그룹 다이얼로그 — 프리셋 칩 클릭 또는 직접 입력.</summary>
    private string? ShowFolderCreateDialog()
    {
        var dlg = new Window
        {
            Title = "새 그룹", Width = 380, Height = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
            Background = (System.Windows.Media.Brush)FindResource("PanelBackground")
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "어떤 그룹을 만들까요?",
            FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("PanelForeground"),
            Margin = new Thickness(0, 0, 0, 10)
        });

        // 프리셋 칩
        var chips = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        // A chosen preset becomes the folder name exactly as written, emoji included.
        var presets = new[] { "👨\u200D👩\u200D👧 가족", "💼 동료", "🎮 친구", "📂 프로젝트", "⭐ 즐겨찾기" };
        string? chipResult = null;
        foreach (var preset in presets)
        {
            var chip = new System.Windows.Controls.Border
            {
                Padding = new Thickness(11, 6, 11, 6),
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(14),
                Background = (System.Windows.Media.Brush)FindResource("ItemHoverLightBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("PanelBorder"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            chip.Child = new System.Windows.Controls.TextBlock { Text = preset, FontSize = 12 };
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // A chip closes the dialog at once with its preset; the text box is not read.
                chipResult = preset;
                dlg.DialogResult = true;
                dlg.Close();
            };
            chips.Children.Add(chip);
        }
        panel.Children.Add(chips);

        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "또는 직접 입력",
            FontSize = 10,
            Foreground = (System.Windows.Media.Brush)FindResource("SubtextBrush"),
            Margin = new Thickness(0, 0, 0, 4)
        });

        // 직접 입력 행
        var inputRow = new System.Windows.Controls.Grid();
        inputRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        var tb = new System.Windows.Controls.TextBox
        {
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            Background = (System.Windows.Media.Brush)FindResource("InputBackground"),
            Foreground = (System.Windows.Media.Brush)FindResource("PanelForeground"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("InputBorder")
        };
        System.Windows.Controls.Grid.SetColumn(tb, 0);
        inputRow.Children.Add(tb);
        var btn = new System.Windows.Controls.Button
        {
            Content = "만들기",
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(14, 6, 14, 6),
            Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12
        };
        System.Windows.Controls.Grid.SetColumn(btn, 1);
        btn.Click += (_, _) =>
        {
            // Blank input keeps the dialog open; typed text is returned untrimmed and the caller
            // trims it.
            if (string.IsNullOrWhiteSpace(tb.Text)) return;
            chipResult = tb.Text;
            dlg.DialogResult = true;
            dlg.Close();
        };
        tb.KeyDown += (_, ke) =>
        {
            // Enter raises the button's Click event, so typed text goes through the same blank
            // check as a click.
            if (ke.Key == System.Windows.Input.Key.Enter)
                btn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        };
        inputRow.Children.Add(btn);
        panel.Children.Add(inputRow);

        dlg.Content = panel;
        tb.Focus();
        // Closing the dialog any other way leaves DialogResult unset, and null is returned.
        return dlg.ShowDialog() == true ? chipResult : null;
    }

    /// <summary>무지개 8색 중 하나 무작위 선택 (그룹 만들기 시 색 분화용).</summary>
    private static string PickRandomFolderColor()
    {
        var pool = new[] { "#42A5F5", "#66BB6A", "#FFA726", "#AB47BC", "#EF5350",
                           "#26A69A", "#FF7043", "#5C6BC0" };
        // Next(8) returns 0 through 7, so every preset can be picked, and two folders may well get
        // the same color.
        return pool[System.Random.Shared.Next(pool.Length)];
    }

    /// <summary>
    /// Offers the same actions as the icon bar's folder submenu and opens at the pointer when a
    /// sidebar folder row is right-clicked.
    /// </summary>
    private void ShowFolderContextMenu(string folderId, string folderName)
    {
        var menu = new ContextMenu();

        // 폴더 전체에 메모 보내기
        var sendAll = new MenuItem { Header = "📝 그룹 전체에 메모 보내기" };
        sendAll.Click += (_, _) => SendMemoToFolder(folderId);
        menu.Items.Add(sendAll);

        menu.Items.Add(new Separator());

        // 이름 변경
        var rename = new MenuItem { Header = "✏️ 이름 변경 (F2·더블클릭)" };
        rename.Click += (_, _) => RenameFolder(folderId, folderName);
        menu.Items.Add(rename);

        // 색상 변경
        var changeColor = new MenuItem { Header = "🎨 색상 변경" };
        var colors = new[] { "#42A5F5", "#66BB6A", "#FFA726", "#AB47BC", "#EF5350", "#26A69A", "#FF7043", "#5C6BC0" };
        foreach (var c in colors)
        {
            var colorItem = new MenuItem
            {
                Header = c,
                Icon = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = ParseBrush(c) }
            };
            colorItem.Click += (_, _) =>
            {
                // As in the icon-bar menu, the folder is looked up again at click time, so a
                // folder deleted meanwhile is skipped.
                var fld = _folders.FirstOrDefault(f => f.Id == folderId);
                if (fld != null)
                {
                    fld.Color = c;
                    DatabaseService.Instance.SaveFriendFolder(fld);
                    _folders = DatabaseService.Instance.GetFriendFolders();
                    UpdateUI();
                }
            };
            changeColor.Items.Add(colorItem);
        }
        menu.Items.Add(changeColor);

        // 폴더 삭제
        var delete = new MenuItem { Header = "🗑 그룹 삭제" };
        delete.Click += (_, _) =>
        {
            if (MessageBox.Show($"'{folderName}' 그룹을 삭제하시겠습니까?\n(그룹 안의 친구는 삭제되지 않습니다)",
                "그룹 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                DatabaseService.Instance.DeleteFriendFolder(folderId);
                _folders = DatabaseService.Instance.GetFriendFolders();
                // Deleting the folder being viewed drops back to all friends before the redraw.
                if (_selectedFilter == $"folder:{folderId}")
                    _selectedFilter = "all";
                UpdateUI();
            }
        };
        menu.Items.Add(delete);

        menu.IsOpen = true;
    }

    private void RenameFolder(string folderId, string currentName)
    {
        // A cancelled prompt, blank text or an unchanged name after trimming returns without
        // saving; a folder removed meanwhile is skipped too.
        var input = PromptText("그룹 이름 변경", "새 이름", currentName);
        if (string.IsNullOrWhiteSpace(input) || input.Trim() == currentName) return;
        var folder = _folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null) return;
        folder.Name = input.Trim();
        DatabaseService.Instance.SaveFriendFolder(folder);
        _folders = DatabaseService.Instance.GetFriendFolders();
        UpdateUI();
    }

    private void SendMemoToFolder(string folderId)
    {
        // Only folder members still present in _allFriends are sent to, so stored codes of people
        // who are no longer friends drop out; an empty result shows a message instead of raising
        // the event.
        var memberCodes = new HashSet<string>(DatabaseService.Instance.GetFolderMembers(folderId));
        var memberFriends = _allFriends.Where(f => memberCodes.Contains(f.FriendCode)).ToList();
        if (memberFriends.Count == 0)
        {
            MessageBox.Show("그룹이 비어 있습니다.", "StickyMemo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SendMemoToFriends?.Invoke(memberFriends);
    }

    // ===== 검색 & 정렬 =====

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Every keystroke rebuilds the card list; the sidebar counts are not touched by the
        // search.
        _searchQuery = SearchBox.Text;
        var hasText = !string.IsNullOrEmpty(SearchBox.Text);
        SearchClearBtn.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        SearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        RebuildDisplayedFriends();
    }

    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        ClearSearch();
        SearchBox.Focus();
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && !string.IsNullOrEmpty(SearchBox.Text))
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    /// <summary>검색창 비우기 — TextChanged가 자동 발생하지만 _searchQuery는 동기화 필요.</summary>
    private void ClearSearch()
    {
        // If the box is already empty no TextChanged is raised, and the direct assignment still
        // clears the stored query.
        SearchBox.Text = "";
        _searchQuery = "";
    }

    private void SortCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Items without a string Tag are ignored and the current sort stays.
        if (SortCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            item.Tag is string tag)
        {
            _sortBy = tag;
            RebuildDisplayedFriends();
        }
    }

    // ===== 다중 선택 바 =====

    private void FriendList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var count = FriendList.SelectedItems.Count;
        // The bar appears only when two or more cards are selected, while the remove-from-folder
        // button shows for one or more selected cards in a folder view.
        SelectionBar.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        TxtSelCount.Text = $"{count}명 선택됨";

        // 그룹 컨텍스트에서만 그룹에서 떼기 버튼 노출
        BtnBulkRemoveFromFolder.Visibility =
            _selectedFilter.StartsWith("folder:") && count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    // ===== 안읽은 메모 / 미리보기 =====

    private void OnMemoReceivedForUnread(SharedMemo memo)
    {
        // 친구 목록 카드의 unread 표시
        Dispatcher.BeginInvoke(() =>
        {
            // Runs on the UI thread through the dispatcher; memos from senders not in the friend
            // list are ignored, and the count is kept only on the in-memory Friend object.
            var friend = _allFriends.FirstOrDefault(f => f.FriendCode == memo.SenderFriendCode);
            if (friend == null) return;
            friend.UnreadCount++;
            RefreshFriendCard();
        });
    }

    private void RefreshFriendCard()
    {
        // ItemsSource와 동일 컬렉션이라 PropertyChanged 없이 강제 갱신
        var sel = FriendList.SelectedItem;
        // Items.Refresh regenerates the cards, which can lose the selection, so the selected item
        // is put back afterwards.
        FriendList.Items.Refresh();
        if (sel != null) FriendList.SelectedItem = sel;
    }

    /// <summary>해당 친구의 안읽은 메모 수 초기화.</summary>
    public void ClearUnreadFor(string friendCode)
    {
        var f = _allFriends.FirstOrDefault(x => x.FriendCode == friendCode);
        // Does nothing for an unknown code or a count already at zero, so callers can clear before
        // every send without forcing a redraw.
        if (f == null || f.UnreadCount == 0) return;
        f.UnreadCount = 0;
        RefreshFriendCard();
    }

    // ===== 일괄 작업 =====

    private void BulkSend_Click(object sender, RoutedEventArgs e)
    {
        // OfType keeps only Friend entries from the selection, and an empty selection sends
        // nothing.
        var selected = FriendList.SelectedItems.OfType<Friend>().ToList();
        if (selected.Count == 0) return;
        SendMemoToFriends?.Invoke(selected);
    }

    private void BulkRemoveFromFolder_Click(object sender, RoutedEventArgs e)
    {
        // Guards against the button being used outside a folder view; the folder id comes from the
        // active filter, each selected code is removed in turn and the sidebar and list are
        // redrawn once at the end.
        if (!_selectedFilter.StartsWith("folder:")) return;
        var fid = _selectedFilter.Substring("folder:".Length);
        var selected = FriendList.SelectedItems.OfType<Friend>().ToList();
        foreach (var f in selected)
            DatabaseService.Instance.RemoveFriendFromFolder(fid, f.FriendCode);
        UpdateUI();
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e) => FriendList.UnselectAll();

    // ===== 그룹(폴더) 멤버 추가 드래그앤드롭 =====

    private void OnFolderDrop(string folderId, System.Windows.DragEventArgs e)
    {
        // Every selected friend is added, along with the dragged card itself.
        var codes = new HashSet<string>(e.Data.GetData("FriendCodes") as string[] ?? []);
        // The set drops duplicates, since the dragged card is the selected one and its code is
        // also among the selected codes: dragging Ann with Ann and Bo selected adds two
        // memberships, not three.
        if (e.Data.GetData("FriendCode") is string code) codes.Add(code);
        if (codes.Count == 0) return;
        foreach (var c in codes) DatabaseService.Instance.AddFriendToFolder(folderId, c);
        UpdateUI();
    }

    // ===== Friend actions =====

    /// <summary>제목줄 버튼 — 통합 코드 입력 다이얼로그 (친구코드/초대코드/초대링크 모두 처리).</summary>
    private void UnifiedCodeInput_TitleClick(object sender, RoutedEventArgs e) => UnifiedCodeInput_Click(sender, null!);
    private void CreateInvite_TitleClick(object sender, RoutedEventArgs e) => CreateInvite_Click(sender, null!);

    /// <summary>
    /// 통합 코드 입력 — 사용자가 친구코드/초대코드/초대링크 중 무엇이든 붙여넣기.
    /// 형식 판정: "MEMO-XXXX" → 친구코드. 8자 또는 "memo.example/invite/..." → 초대.
    /// </summary>
    private async void UnifiedCodeInput_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var input = PromptText(
            title: "친구 추가",
            label: "아래 중 무엇이든 붙여넣으세요:\n  • 친구 코드    (예: MEMO-ABCD)\n  • 초대 코드    (8자, 예: ABCD1234)\n  • 초대 링크    (https://memo.example/invite/...)",
            defaultValue: "");
        if (string.IsNullOrWhiteSpace(input)) return;
        // The raw input is reduced to a code first; anything that reduces to an empty string gets
        // a format warning and nothing is sent.
        var raw = ExtractCodeFromInput(input);
        if (string.IsNullOrEmpty(raw))
        {
            MessageBox.Show("인식할 수 없는 형식입니다. 친구코드/초대코드/초대링크를 붙여넣으세요.",
                "친구 추가", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 형식 판정: 친구코드는 "MEMO-" 시작. 초대코드는 8자 영숫자(MEMO- 없음).
        if (raw.StartsWith("MEMO-"))
        {
            // 친구코드 — 기존 SendFriendRequestAsync 호출
            var (ok, msg, _) = await OnlineService.Instance.SendFriendRequestAsync(raw);
            // The server's message is shown for success and failure alike, and data is reloaded
            // only after a successful request.
            MessageBox.Show(msg, "친구 추가", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (ok) await RefreshAll();
        }
        else if (raw.Length == 4)
        {
            // 사용자가 4자 친구코드(MEMO- 없이) 입력 — 자동 MEMO- prefix
            var prefixed = "MEMO-" + raw;
            // Four characters are treated as a bare friend code: "abcd" cleans to "ABCD" and is
            // sent as "MEMO-ABCD"; any other length, such as "ABCD1234", goes to the invite flow.
            var (ok, msg, _) = await OnlineService.Instance.SendFriendRequestAsync(prefixed);
            MessageBox.Show(msg, "친구 추가", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (ok) await RefreshAll();
        }
        else
        {
            // 초대코드 (8자 또는 invite/CODE에서 추출)
            await AcceptInviteFlow(raw);
        }
    }

    /// <summary>
    /// 사용자 입력(코드 또는 초대링크)에서 대문자 영숫자+하이픈만 추출.
    /// 1) "invite/" 경로 부분 우선 파싱  2) "MEMO-XXXX" 패턴 추출  3) 영숫자+하이픈만 (URL prefix edge 케이스)
    /// </summary>
    private static string ExtractCodeFromInput(string input)
    {
        // Blank input gives an empty string, which the caller reports as an unknown format.
        if (string.IsNullOrWhiteSpace(input)) return "";
        // The steps run in order and the first that matches wins; if neither pattern matches,
        // every character that is not a letter, digit or hyphen is dropped and the rest
        // upper-cased, so " ab-cd 12 " becomes "AB-CD12". Letters here include any Unicode letter.
        var s = input.Trim();
        // 1) "invite/" 뒤 코드
        var inviteMatch = System.Text.RegularExpressions.Regex.Match(s, @"invite/([A-Za-z0-9\-]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // An invite path wins over everything else: text containing "invite/xy12zw34" yields
        // "XY12ZW34", because the captured part stops at the first character that is not a letter,
        // digit or hyphen.
        if (inviteMatch.Success)
        {
            var c = inviteMatch.Groups[1].Value.ToUpperInvariant();
            int cut = c.IndexOfAny(new[] { '?', '#', '/' });
            if (cut > 0) c = c.Substring(0, cut);
            return c;
        }
        // 2) MEMO-XXXX 패턴
        var memoMatch = System.Text.RegularExpressions.Regex.Match(s, @"MEMO[-\s]?([A-Z0-9]{4})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // MEMO may be followed by a hyphen, one whitespace character or nothing, in any case, so
        // "memo abcd" and "MEMOabcd" both give "MEMO-ABCD"; an eight-character input starting with
        // MEMO and four letters or digits, such as "MEMO1234", is also read here as friend code
        // "MEMO-1234".
        if (memoMatch.Success) return "MEMO-" + memoMatch.Groups[1].Value.ToUpperInvariant();
        // 3) 영숫자+하이픈만 남기고 정리
        return new string(s.Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray()).ToUpperInvariant();
    }


    private async void AcceptRequest_Click(object sender, RoutedEventArgs e)
    {
        // The request code travels in the button's Tag; a button without a string Tag does
        // nothing.
        if (sender is Button btn && btn.Tag is string code)
        {
            // The list is refreshed either way; a failed accept leaves the request on screen and
            // says so.
            if (!await OnlineService.Instance.AcceptFriendRequestAsync(code))
                MessageBox.Show("친구 요청을 수락하지 못했습니다.", "수락 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshAll();
        }
    }

    private async void RejectRequest_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string code)
        {
            // The list is reloaded after the call, so the request leaves the panel once the server
            // no longer returns it.
            await OnlineService.Instance.RejectFriendRequestAsync(code);
            await RefreshAll();
        }
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        var settings = SettingsService.Instance.Load();
        var code = settings.OnlineFriendCode;
        // A blank friend code shows a warning toast and nothing is copied.
        if (string.IsNullOrWhiteSpace(code))
        {
            ShowToast("⚠ 친구코드가 아직 설정되지 않았습니다");
            return;
        }
        StickyMemo.Helpers.ClipboardHelper.TrySetText(code);
        ShowToast($"✓ 친구코드 복사됨 · {code}");
    }

    /// <summary>화면 하단 중앙에 fade in/out Toast 표시.</summary>
    private void ShowToast(string message)
    {
        if (Toast == null || ToastText == null) return;
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        // Stopping the previous timer and starting a new one restarts the 1.5-second countdown, so
        // each new message stays for its full time even if an earlier toast is still showing.
        _toastHideTimer?.Stop();

        // 나타나기
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = Toast.Opacity,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        // The fade-in starts from the current opacity, so a toast caught mid-fade-out brightens
        // from where it is instead of jumping.
        Toast.BeginAnimation(OpacityProperty, fadeIn);

        // 1500ms 후 사라지기
        _toastHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _toastHideTimer.Tick += (_, _) =>
        {
            _toastHideTimer?.Stop();
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = Toast.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300),
            };
            fadeOut.Completed += (_, _) =>
            {
                // Collapsing only when nearly transparent keeps the toast visible in the case
                // where a newer fade-in took over before this fade-out finished.
                if (Toast.Opacity < 0.05) Toast.Visibility = Visibility.Collapsed;
            };
            Toast.BeginAnimation(OpacityProperty, fadeOut);
        };
        _toastHideTimer.Start();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAll();

    /// <summary>
    /// 친구 리스트 카드 더블클릭 → 메모 빠른 보내기 (Quick Send).
    /// </summary>
    private void FriendList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Uses the selected card, which the first click of the double-click selected; the unread
        // count is cleared before the event is raised.
        if (FriendList.SelectedItem is Friend friend)
        {
            ClearUnreadFor(friend.FriendCode);
            SendMemoToFriend?.Invoke(friend);
        }
    }

    private void ToggleFavorite(string friendCode)
    {
        // Favorites are kept in settings by friend code and saved at once; UpdateUI then recounts
        // the tab and resorts the list, which moves favorites to the top.
        if (string.IsNullOrEmpty(friendCode)) return;
        var settings = SettingsService.Instance.Load();
        if (settings.FavoriteFriends.Contains(friendCode))
            settings.FavoriteFriends.Remove(friendCode);
        else
            settings.FavoriteFriends.Add(friendCode);
        SettingsService.Instance.Save(settings);
        UpdateUI();
    }

    private void EmptyAddCode_Click(object sender, RoutedEventArgs e) => UnifiedCodeInput_Click(sender, null!);

    /// <summary>빈 상태의 "🔗 초대 만들기" 버튼 — 워크스페이스 0개면 친구 초대, 있으면 컨텍스트 선택.</summary>
    private async void EmptyCreateInvite_Click(object sender, RoutedEventArgs e)
    {
        // Same friend-only path as CreateInvite_Click when there are no workspaces; otherwise that
        // handler's choice menu is opened.
        if (_workspaces.Count == 0)
        {
            var (ok, msg, invite) = await OnlineService.Instance.CreateInviteAsync("friend", expiresInHours: 168, maxUses: 0);
            if (!ok || invite == null) { MessageBox.Show(msg, "초대 생성 실패", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            ShowInviteCreatedDialog(invite);
        }
        else
        {
            CreateInvite_Click(sender, null!);
        }
    }

    /// <summary>
    /// 친구 카드의 quick-send 버튼 클릭 → 메모 보내기.
    /// </summary>
    private void QuickSendCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is string code)
        {
            // The friend list is searched first and the displayed list second, so in workspace
            // views a member who is not a friend can still be sent a memo.
            var friend = _allFriends.FirstOrDefault(f => f.FriendCode == code)
                         ?? _displayedFriends.FirstOrDefault(f => f.FriendCode == code);
            if (friend != null)
            {
                ClearUnreadFor(friend.FriendCode);
                SendMemoToFriend?.Invoke(friend);
            }
            // Handled is set whenever the sender carries a code, so the click does not go on to
            // the list item beneath, even when no friend was found.
            e.Handled = true;
        }
    }

    /// <summary>
    /// 빈 곳 우클릭 컨텍스트 메뉴 — 새 친구 추가 / 새 그룹 만들기 / 새로고침 / 정렬.
    /// FriendList.ContextMenuOpening에서 hit test로 친구 카드 vs 빈 곳을 판별.
    /// </summary>
    private ContextMenu BuildEmptyAreaContextMenu()
    {
        var menu = new ContextMenu();

        var addMenu = new MenuItem { Header = "➕  친구코드 / 초대코드 입력" };
        // The handlers called from this menu do not read their arguments, so null is passed for
        // both.
        addMenu.Click += (_, _) => UnifiedCodeInput_Click(null!, null!);
        menu.Items.Add(addMenu);

        var inviteMenu = new MenuItem { Header = "🔗  초대 링크 만들기" };
        inviteMenu.Click += (_, _) => CreateInvite_Click(null!, null!);
        menu.Items.Add(inviteMenu);

        menu.Items.Add(new Separator());

        var addFolder = new MenuItem { Header = "📁  새 그룹 만들기" };
        addFolder.Click += (_, _) => AddFolder_Click(null!, null!);
        menu.Items.Add(addFolder);

        var addWs = new MenuItem { Header = "🏢  새 워크스페이스 만들기" };
        addWs.Click += async (_, _) => await CreateWorkspaceFlow();
        menu.Items.Add(addWs);

        menu.Items.Add(new Separator());

        // 검색 비우기 (검색 모드일 때만 노출)
        if (!string.IsNullOrEmpty(_searchQuery))
        {
            var clearSearch = new MenuItem { Header = "✕  검색 지우기" };
            clearSearch.Click += (_, _) => ClearSearch();
            menu.Items.Add(clearSearch);
        }

        // Offered only when another tab or view is active.
        if (_selectedFilter != "all")
        {
            var showAll = new MenuItem { Header = "↺  전체 친구 보기" };
            showAll.Click += (_, _) => SetFilter("all");
            menu.Items.Add(showAll);
        }

        var refreshMenu = new MenuItem { Header = "🔄  새로고침" };
        refreshMenu.Click += async (_, _) => await RefreshAll();
        menu.Items.Add(refreshMenu);

        var sortMenu = new MenuItem { Header = "↕  정렬" };
        foreach (var (key, label) in new[] { ("name", "이름순"), ("online", "온라인 우선"), ("code", "코드순") })
        {
            // The current sort is marked with a check; the others get spaces so the labels line
            // up.
            var item = new MenuItem { Header = (_sortBy == key ? "✓  " : "     ") + label };
            item.Click += (_, _) =>
            {
                _sortBy = key;
                foreach (var it in SortCombo.Items)
                    if (it is System.Windows.Controls.ComboBoxItem cb && (cb.Tag as string) == key)
                    {
                        // Selecting the combo item raises SelectionChanged, which also sets
                        // _sortBy and rebuilds, so combo and menu stay in step; the rebuild below
                        // then runs a second time.
                        SortCombo.SelectedItem = cb;
                        break;
                    }
                RebuildDisplayedFriends();
            };
            sortMenu.Items.Add(item);
        }
        menu.Items.Add(sortMenu);

        return menu;
    }

    /// <summary>
    /// 컨텍스트 메뉴 열릴 때 — 마우스 hit-test로 카드를 찾아 카드/빈 곳 메뉴를 분리.
    /// </summary>
    private void FriendList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // 마우스 위치에서 ListBoxItem을 찾음
        var pos = System.Windows.Input.Mouse.GetPosition(FriendList);
        // The element hit at the pointer is walked up the visual tree until a ListBoxItem holding
        // a Friend is found; reaching the root without one means the click was on empty space.
        var hit = FriendList.InputHitTest(pos) as DependencyObject;
        Friend? friend = null;
        DependencyObject? cur = hit;
        while (cur != null)
        {
            if (cur is ListBoxItem lbi && lbi.Content is Friend f)
            {
                friend = f;
                break;
            }
            cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
        }

        // Empty space gets a general menu built anew, replacing whatever menu was set on the list
        // last time.
        if (friend == null)
        {
            // 빈 곳 — 새 메뉴로 교체
            FriendList.ContextMenu = BuildEmptyAreaContextMenu();
            return;
        }

        // 카드 위 — 선택되지 않았으면 선택
        if (FriendList.SelectedItems.Count == 0) FriendList.SelectedItem = friend;

        // The card is selected only if nothing else is, so an existing multi-selection survives a
        // right-click; every entry below acts on the clicked friend, not on the selection.
        var menu = new ContextMenu();

        var send = new MenuItem { Header = "📝 메모 보내기" };
        send.Click += (_, _) => { ClearUnreadFor(friend.FriendCode); SendMemoToFriend?.Invoke(friend); };
        menu.Items.Add(send);

        var archive = new MenuItem { Header = $"📚 {friend.Nickname}님과 주고받은 메모" };
        archive.Click += (_, _) => { ClearUnreadFor(friend.FriendCode); OpenFriendArchiveRequested?.Invoke(friend); };
        menu.Items.Add(archive);

        // Favorite state is read from settings at opening time, so the label matches the stored
        // list even if the card's flag is older.
        var isFav = SettingsService.Instance.Load().FavoriteFriends.Contains(friend.FriendCode);
        var toggleFav = new MenuItem { Header = isFav ? "⭐ 즐겨찾기 해제" : "☆ 즐겨찾기 추가" };
        toggleFav.Click += (_, _) => ToggleFavorite(friend.FriendCode);
        menu.Items.Add(toggleFav);

        menu.Items.Add(new Separator());

        var addFolder = new MenuItem { Header = "📁 그룹에 추가" };
        if (_folders.Count == 0)
        {
            var empty = new MenuItem { Header = "(그룹 없음 — 사이드바에서 + 클릭)", IsEnabled = false };
            addFolder.Items.Add(empty);
        }
        else
        {
            // The folders holding this friend are read once; each entry toggles membership,
            // removing the friend when the folder was checked at the time the menu was built.
            var inFolders = new HashSet<string>(DatabaseService.Instance.GetFoldersForFriend(friend.FriendCode));
            foreach (var folder in _folders)
            {
                var isIn = inFolders.Contains(folder.Id);
                var item = new MenuItem
                {
                    Header = (isIn ? "✓ " : "    ") + folder.Name,
                    Icon = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = ParseBrush(folder.Color) }
                };
                var fid = folder.Id;
                item.Click += (_, _) =>
                {
                    if (isIn)
                        DatabaseService.Instance.RemoveFriendFromFolder(fid, friend.FriendCode);
                    else
                        DatabaseService.Instance.AddFriendToFolder(fid, friend.FriendCode);
                    UpdateUI();
                };
                addFolder.Items.Add(item);
            }
        }
        menu.Items.Add(addFolder);

        var copy = new MenuItem { Header = "📋 친구코드 복사" };
        copy.Click += (_, _) => StickyMemo.Helpers.ClipboardHelper.TrySetText(friend.FriendCode);
        menu.Items.Add(copy);

        // 워크스페이스 멤버 관리 메뉴
        if ((_selectedFilter.StartsWith("workspace:") || _selectedFilter.StartsWith("group:")) && _currentWorkspaceDetail != null)
        {
            var detail = _currentWorkspaceDetail;
            // Management entries need a workspace or department view, an owner or admin role, the
            // friend listed in the loaded detail and the friend not being an owner; only owners
            // also get the role entries.
            var canManage = detail.MyRole == "owner" || detail.MyRole == "admin";
            var isOwner = detail.MyRole == "owner";
            var member = detail.Members.FirstOrDefault(m => m.FriendCode == friend.FriendCode);

            if (canManage && member != null && member.Role != "owner")
            {
                menu.Items.Add(new Separator());

                // 부서 배정
                var assignGroup = new MenuItem { Header = "🏷 부서 배정" };
                // The none entry sends a null group id and carries the check mark when the member
                // has no department.
                var noneItem = new MenuItem { Header = (member.GroupId == null ? "✓ " : "    ") + "(없음)" };
                noneItem.Click += async (_, _) =>
                {
                    var (ok, msg) = await OnlineService.Instance.AssignMemberGroupAsync(detail.Id, member.UserId, null);
                    if (ok)
                    {
                        // After a successful change only the open detail is reloaded before the
                        // redraw; the same pattern follows every action in this block.
                        _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(detail.Id);
                        UpdateUI();
                    }
                    else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                };
                assignGroup.Items.Add(noneItem);
                if (detail.Groups.Count > 0) assignGroup.Items.Add(new Separator());
                foreach (var grp in detail.Groups)
                {
                    var gid = grp.Id;
                    var gItem = new MenuItem
                    {
                        Header = (member.GroupId == gid ? "✓ " : "    ") + grp.Name,
                        Icon = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = ParseBrush(grp.Color) }
                    };
                    gItem.Click += async (_, _) =>
                    {
                        var (ok, msg) = await OnlineService.Instance.AssignMemberGroupAsync(detail.Id, member.UserId, gid);
                        if (ok)
                        {
                            _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(detail.Id);
                            UpdateUI();
                        }
                        else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    assignGroup.Items.Add(gItem);
                }
                menu.Items.Add(assignGroup);

                // 권한 변경 (owner만)
                if (isOwner)
                {
                    var roleMenu = new MenuItem { Header = "🔑 권한 변경" };
                    var adminItem = new MenuItem { Header = (member.Role == "admin" ? "✓ " : "    ") + "Admin (관리자)" };
                    adminItem.Click += async (_, _) =>
                    {
                        var (ok, msg) = await OnlineService.Instance.ChangeMemberRoleAsync(detail.Id, member.UserId, "admin");
                        if (ok)
                        {
                            _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(detail.Id);
                            UpdateUI();
                        }
                        else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    var memberItem = new MenuItem { Header = (member.Role == "member" ? "✓ " : "    ") + "Member (일반)" };
                    memberItem.Click += async (_, _) =>
                    {
                        var (ok, msg) = await OnlineService.Instance.ChangeMemberRoleAsync(detail.Id, member.UserId, "member");
                        if (ok)
                        {
                            _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(detail.Id);
                            UpdateUI();
                        }
                        else MessageBox.Show(msg, "실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    roleMenu.Items.Add(adminItem);
                    roleMenu.Items.Add(memberItem);
                    menu.Items.Add(roleMenu);
                }

                // 추방
                var kickItem = new MenuItem { Header = "🚪 워크스페이스에서 추방" };
                kickItem.Click += async (_, _) =>
                {
                    if (MessageBox.Show($"'{friend.Nickname}'님을 '{detail.Name}' 워크스페이스에서 추방하시겠습니까?",
                        "추방", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    var (ok, msg) = await OnlineService.Instance.KickMemberAsync(detail.Id, member.UserId);
                    if (ok)
                    {
                        _currentWorkspaceDetail = await OnlineService.Instance.GetWorkspaceDetailAsync(detail.Id);
                        UpdateUI();
                    }
                    else MessageBox.Show(msg, "추방 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                };
                menu.Items.Add(kickItem);
            }
        }

        menu.Items.Add(new Separator());

        var del = new MenuItem { Header = "❌ 친구 삭제" };
        del.Click += async (_, _) =>
        {
            if (MessageBox.Show($"'{friend.Nickname}'님을 친구에서 삭제하시겠습니까?",
                "친구 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Local folder memberships are removed only once the server has deleted the friend.
                if (await OnlineService.Instance.DeleteFriendAsync(friend.FriendCode))
                    DatabaseService.Instance.RemoveFriendFromAllFolders(friend.FriendCode);
                else MessageBox.Show("친구를 삭제하지 못했습니다.", "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The list is reloaded whether or not the delete succeeded.
                await RefreshAll();
            }
        };
        menu.Items.Add(del);

        var block = new MenuItem { Header = "🚫 차단" };
        block.Click += async (_, _) =>
        {
            if (MessageBox.Show($"'{friend.Nickname}'님을 차단하시겠습니까?\n차단 시 친구에서도 삭제됩니다.",
                "차단", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Blocking follows the same pattern: local folder memberships go only after the
                // server call succeeds, and the list is reloaded either way.
                if (await OnlineService.Instance.BlockUserAsync(friend.FriendCode))
                    DatabaseService.Instance.RemoveFriendFromAllFolders(friend.FriendCode);
                else MessageBox.Show("차단하지 못했습니다.", "차단 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                await RefreshAll();
            }
        };
        menu.Items.Add(block);

        FriendList.ContextMenu = menu;
    }

    // ===== 실시간 이벤트 핸들러 =====

    public void OnFriendRequestReceived(FriendRequest req)
    {
        // The request is appended and shown at once; the next RefreshAll replaces the list with
        // the server's copy.
        _requests.Add(req);
        UpdateUI();
    }

    public void OnFriendAccepted(Friend friend)
    {
        // A friend already listed under the same non-empty code is not added again; the redraw
        // runs either way.
        if (!_allFriends.Exists(f => f.FriendCode == friend.FriendCode && !string.IsNullOrEmpty(f.FriendCode)))
            _allFriends.Add(friend);
        UpdateUI();
    }

    public void OnFriendStatusChanged(Friend updated)
    {
        // The existing object is updated in place, so selection and unread counts survive; an
        // unknown code is ignored and nothing is redrawn.
        var idx = _allFriends.FindIndex(f => f.FriendCode == updated.FriendCode && !string.IsNullOrEmpty(f.FriendCode));
        if (idx >= 0)
        {
            _allFriends[idx].IsOnline = updated.IsOnline;
            _allFriends[idx].LastSeen = updated.LastSeen; // 오프라인 전환 시 LastSeen 갱신
            UpdateUI();
        }
    }

    // ===== 입력 다이얼로그 =====

    private string? PromptText(string title, string label, string defaultValue)
    {
        // Builds a modal one-line input that sizes its height to the content; Enter or the button
        // confirms and returns the raw text, and closing the window any other way returns null.
        // Callers trim the result themselves.
        var dlg = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
            Background = (System.Windows.Media.Brush)FindResource("PanelBackground")
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(18, 14, 18, 14) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label, FontSize = 11.5,
            Foreground = (System.Windows.Media.Brush)FindResource("SubtextBrush"),
            Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
            LineHeight = 18
        });
        var tb = new System.Windows.Controls.TextBox
        {
            Text = defaultValue, FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            Background = (System.Windows.Media.Brush)FindResource("InputBackground"),
            Foreground = (System.Windows.Media.Brush)FindResource("PanelForeground"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("InputBorder")
        };
        panel.Children.Add(tb);
        var btn = new System.Windows.Controls.Button
        {
            Content = "확인", Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(0, 7, 0, 7),
            Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12
        };
        btn.Click += (_, _) => { dlg.DialogResult = true; dlg.Close(); };
        tb.KeyDown += (_, ke) =>
        {
            if (ke.Key == System.Windows.Input.Key.Enter) { dlg.DialogResult = true; dlg.Close(); }
        };
        panel.Children.Add(btn);
        dlg.Content = panel;
        // The default text is selected before focus is set, so typing replaces it at once.
        tb.SelectAll();
        tb.Focus();
        return dlg.ShowDialog() == true ? tb.Text : null;
    }
}
