/*
 * Runs the note list window: a sidebar of fixed filters plus category entries built in code, quick
 * filter chips, a search box, a sort box and a ListBox of NoteItemViewModel rows whose actions
 * write straight to DatabaseService. Most handlers change state on the NoteListViewModel or in the
 * database and then call RefreshAll. RefreshAll reloads the view model, rebuilds the category
 * panel and menu only when their signature changes, rebinds the list and updates counts, buttons
 * and highlights. Opening, creating, changing and removing notes are reported outward through
 * events so the owner can open, update or close note windows. While the window is visible a timer
 * refreshes it every three seconds, and closing only hides it unless ForceClose was called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StickyMemo.Models;
using StickyMemo.Services;
using StickyMemo.ViewModels;

namespace StickyMemo.Views
{
    public partial class NoteListWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and bound as DataContext; every filter, sort, search and
        /// command goes through it. The null checks in the handlers cover calls that arrive before
        /// it is assigned, such as any raised while InitializeComponent runs.
        /// </summary>
        private NoteListViewModel _vm;
        /// <summary>
        /// Becomes true only after the view model exists and its events are wired. The search and
        /// sort handlers return early while it is false.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Mouse position, measured against the window root, at the last left press in the list. A
        /// drag starts only once the pointer has moved 10 or more pixels from it on either axis.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Three-second polling timer. It runs only while the window is visible and pauses its
        /// refresh while any item is selected.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        /// <summary>
        /// Filter-and-category string from which the sidebar panel and the category menu were last
        /// built. It is null until the first refresh, so that refresh always rebuilds both.
        /// </summary>
        private string? _lastCategorySignature;
        /// <summary>
        /// Set only by ForceClose so that OnClosing lets the window really close instead of hiding
        /// it.
        /// </summary>
        private bool _forceClose;

        /// <summary>
        /// Raised with the note to open. The constructor re-raises the view model's request here
        /// after recording whether the note was in the trash, in the archive or hidden.
        /// </summary>
        public event Action<Note>? OpenNoteRequested;
        public event Action? NewNoteRequested;
        /// <summary>
        /// Raised with the ids of notes this window moved to the trash, archived or deleted for
        /// good, so their open note windows can be closed.
        /// </summary>
        public event Action<List<string>>? NotesDeletedFromList;
        /// <summary>Raised with each note the list has just saved, so an open window can take it over.</summary>
        public event Action<Note>? NoteChangedFromList;

        /// <summary>
        /// Order matters: the view model is created and bound before the flag is set, the first
        /// full refresh waits for Loaded, and the saved position is applied before the window is
        /// first shown.
        /// </summary>
        public NoteListWindow()
        {
            InitializeComponent();

            _vm = new NoteListViewModel();
            DataContext = _vm;

            _vm.OpenNoteRequested += note =>
            {
                // State is read before the event is raised, so the toast describes where the note
                // was before any listener acts on it. Trash wins over archive, which wins over
                // hidden. A note with both DeletedAt and ArchivedAt set gets the trash toast, and
                // isHidden holds only for an invisible note that is in neither.
                bool isArchived = note.ArchivedAt.HasValue;
                bool isDeleted = note.DeletedAt.HasValue;
                bool isHidden = !note.IsVisible && !isArchived && !isDeleted;
                string nid = note.Id;
                OpenNoteRequested?.Invoke(note);
                if (isDeleted) ShowRestoredToast(nid, RestoreSource.Trash);
                else if (isArchived) ShowRestoredToast(nid, RestoreSource.Archive);
                else if (isHidden) ShowRestoredToast(nid, RestoreSource.Hidden);
            };
            _vm.NewNoteRequested += () => NewNoteRequested?.Invoke();

            _initialized = true;

            // The first population happens when the window is loaded, not in the constructor.
            Loaded += (_, _) => RefreshAll();

            BuildContextSubMenus();

            // 창 위치·크기 복원
            var appSettings = SettingsService.Instance.Load();
            // Position and size are restored together, and only when both saved coordinates are
            // zero or more. Example: X = -1 and Y = 200 restore nothing, so the XAML startup
            // location and size stay in effect.
            if (appSettings.NoteListX >= 0 && appSettings.NoteListY >= 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = appSettings.NoteListX; Top = appSettings.NoteListY;
                Width = appSettings.NoteListWidth; Height = appSettings.NoteListHeight;
            }

            // Polling lets changes made outside this window reach the list without anyone calling
            // RefreshAll.
            _refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _refreshTimer.Tick += (_, _) =>
            {
                // While any note is selected, the periodic refresh is skipped. Resetting
                // ItemsSource would drop the selection before a context-menu or bulk action.
                if (NoteListBox.SelectedItems.Count > 0) return;
                RefreshAll();
            };
            // Hiding the window, by Escape or by a cancelled close, stops polling. Showing it
            // again restarts the timer.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible) _refreshTimer.Start();
                else           _refreshTimer.Stop();
            };
        }

        // ─────────────────────────────────────────
        //  우클릭 컨텍스트 서브메뉴 구성
        // ─────────────────────────────────────────
        private void BuildContextSubMenus()
        {
            // 색상 서브메뉴
            var colors = new[] { ("#FFF9C4","노란"),("#F8BBD0","분홍"),("#B3E5FC","하늘"),
                                  ("#C8E6C9","연두"),("#E1BEE7","보라"),("#FFE0B2","주황"),
                                  ("#FFCCBC","코랄"),("#B2DFDB","민트"),("#D1C4E9","라벤더"),
                                  ("#FECDD2","피치"),("#F5F5F5","회색"),("#FFFFFF","흰") };
            // Twelve fixed swatches. Each item's handler captures its own hex and writes it to
            // every selected note through ApplyToSelected, which reloads, saves, reports and
            // refreshes.
            foreach (var (hex, label) in colors)
            {
                var mi = new MenuItem { Header = label };
                mi.Icon = new System.Windows.Controls.Border
                {
                    Width = 14, Height = 14,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    BorderBrush = new SolidColorBrush(Colors.LightGray),
                    BorderThickness = new Thickness(0.5)
                };
                mi.Click += (_, _) => ApplyToSelected(n => { n.Color = hex; n.UpdatedAt = DateTime.Now;
                    DatabaseService.Instance.SaveNote(n); });
                CtxColorMenu.Items.Add(mi);
            }

            // 카테고리 서브메뉴 (동적 갱신 필요 → Refresh 때 다시 빌드)
            RebuildCategoryMenu();
        }

        private void RebuildCategoryMenu()
        {
            // The menu is cleared first because it is rebuilt whenever the category signature
            // changes. Without the clear, entries would pile up.
            CtxCategoryMenu.Items.Clear();
            // The first entry sets CategoryId to null, which takes the selected notes out of any
            // category.
            var noneItem = new MenuItem { Header = "(없음)" };
            noneItem.Click += (_, _) => ApplyToSelected(n => { n.CategoryId = null; n.UpdatedAt = DateTime.Now;
                DatabaseService.Instance.SaveNote(n); });
            CtxCategoryMenu.Items.Add(noneItem);
            CtxCategoryMenu.Items.Add(new Separator());

            // Categories are read straight from the database here, not from the view model, so the
            // menu lists every stored category in the order GetCategories returns them.
            var cats = DatabaseService.Instance.GetCategories();
            foreach (var cat in cats)
            {
                var catId = cat.Id;
                var mi = new MenuItem { Header = cat.Name };
                // Small round swatch. cat.Color must be a string ColorConverter accepts, otherwise
                // ConvertFromString throws while the menu is being built.
                mi.Icon = new System.Windows.Controls.Border
                {
                    Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cat.Color))
                };
                mi.Click += (_, _) => ApplyToSelected(n => { n.CategoryId = catId; n.UpdatedAt = DateTime.Now;
                    DatabaseService.Instance.SaveNote(n); });
                CtxCategoryMenu.Items.Add(mi);
            }
        }

        /// <summary>
        /// Snapshots the selected ids first, because the closing RefreshAll rebinds ItemsSource and
        /// drops the selection. Each note is then reloaded from the database so the action works on
        /// the stored record rather than on the list row. Ids whose note no longer exists are
        /// skipped without a message. NoteChangedFromList is raised after each action, and one
        /// RefreshAll runs at the end. The action must call SaveNote itself, because this method
        /// never saves.
        /// </summary>
        private void ApplyToSelected(Action<Note> action)
        {
            var ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable
                .Select(System.Linq.Enumerable.Cast<NoteItemViewModel>(NoteListBox.SelectedItems), x => x.Id));
            foreach (var id in ids)
            {
                // The action receives the freshly loaded Note, not the NoteItemViewModel shown in
                // the list.
                var note = DatabaseService.Instance.GetNote(id);
                if (note != null) { action(note); NoteChangedFromList?.Invoke(note); }
            }
            RefreshAll();
        }

        // ─────────────────────────────────────────
        //  새로고침
        // ─────────────────────────────────────────
        public void RefreshAll()
        {
            // Guards calls that arrive before the constructor has assigned the view model.
            if (_vm == null) return;
            // Any exception in the steps below is swallowed. A failure part way through leaves the
            // later labels, buttons and highlights as they were before this refresh.
            try
            {
                // Everything below reads state produced by this call, so it must come first.
                _vm.Refresh();

                // 카테고리 변경 여부 체크 후 패널 + 메뉴 갱신: names, colours, counts and the
                // active filter all show in the panel. The field starts null, so the first
                // refresh always builds it.
                string catSignature = _vm.SelectedFilter + "|" + string.Join("|",
                    _vm.Categories.Select(c => $"{c.Id}:{c.Name}:{c.Color}:{c.Count}"));
                // Example: filter "all" and one category c1 named Work, coloured #FFF9C4 with 3
                // notes, gives "all|c1:Work:#FFF9C4:3". Moving a note into c1 changes the count to
                // 4, and so does selecting c1 as the filter, and either change triggers both
                // rebuilds.
                if (catSignature != _lastCategorySignature)
                {
                    _lastCategorySignature = catSignature;
                    RebuildCategoryPanel();
                    RebuildCategoryMenu();
                }
                // Rebound on every refresh. A new ItemsSource clears the current selection, which
                // is why the timer skips its refresh while items are selected.
                NoteListBox.ItemsSource = _vm.Notes;

                // 카운트
                TxtAllCount.Text = $"전체 ({_vm.TotalCount})";
                TxtFavoritesCount.Text = $"즐겨찾기 ({_vm.FavoriteCount})";
                TxtHiddenCount.Text = $"숨김 ({_vm.HiddenCount})";
                TxtTrashCount.Text = $"휴지통 ({_vm.TrashCount})";
                TxtArchivedCount.Text = $"아카이브 ({_vm.ArchivedCount})";
                // Empty when nothing is listed, otherwise the number of listed notes with a unit
                // suffix.
                TxtResultCount.Text = _vm.Notes.Count > 0 ? $"{_vm.Notes.Count}개" : "";

                // 친구 필터 배너
                UpdateFriendFilterBanner();

                // 휴지통 비우기 버튼 / 빈메모 정리 버튼 표시
                bool isTrash = _vm.SelectedFilter == "trash";
                // Emptying the trash is offered only inside the trash view and only when the trash
                // holds notes. The cleanup shortcut is offered from any view while empty notes
                // exist.
                BtnEmptyTrash.Visibility = isTrash && _vm.TrashCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                BtnCleanupEmpty.Visibility = _vm.EmptyCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                TxtCleanupEmpty.Text = $"🧹 빈 메모 정리 ({_vm.EmptyCount})";

                // 모두 삭제 버튼: 빈 메모 필터에서만 표시
                BtnDeleteAllEmpty.Visibility = (_vm.SelectedFilter == "empty" && _vm.Notes.Count > 0)
                    ? Visibility.Visible : Visibility.Collapsed;

                // 빠른 필터 칩 하이라이트
                UpdateChipVisuals();

                // 컨텍스트 메뉴 항목 표시 상태
                CtxRestore.Visibility = isTrash ? Visibility.Visible : Visibility.Collapsed;
                CtxPermDelete.Visibility = isTrash ? Visibility.Visible : Visibility.Collapsed;

                // 결과 없을 때
                EmptyState.Visibility = _vm.Notes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // The empty-state panel and the list are never visible together: exactly one of
                // them shows.
                NoteListBox.Visibility = _vm.Notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_vm.Notes.Count == 0)
                {
                    // Trash and archive get their own wording. Every other filter, including chip
                    // combinations that match nothing, uses the generic title. The suggestion to
                    // create a note is left out only in the trash.
                    EmptyTitle.Text = isTrash ? "휴지통이 비어있습니다" :
                                      _vm.SelectedFilter == "archived" ? "아카이브가 비어있습니다" : "메모가 없습니다";
                    EmptySubtitle.Text = isTrash ? "" : "새 메모를 만들어 보세요";
                }

                UpdateSidebarHighlight();
            }
            catch (Exception) { /* ViewModel·UI 초기화 순서 문제 시 무시 */ }
        }

        // ─────────────────────────────────────────
        //  카테고리 패널 동적 생성
        // ─────────────────────────────────────────
        private void RebuildCategoryPanel()
        {
            // Rebuilt from scratch. The handlers attached below belong to the discarded borders,
            // so they do not accumulate across rebuilds.
            CategoryPanel.Children.Clear();

            // AppTheme 색상 리소스에서 브러시 획득
            var accentLight    = FindResource("AccentLightBrush") as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue);
            var accentFg       = FindResource("AccentForeground") as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
            var panelFg        = FindResource("PanelForeground")  as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            var subtext        = FindResource("SubtextBrush")     as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);

            foreach (var cat in _vm.Categories)
            {
                // Category ids share SelectedFilter with fixed names such as "all" and "trash", so
                // a category counts as active when its id is the current filter.
                bool isActive = _vm.SelectedFilter == cat.Id;

                // Tag carries the category id. The click, right-click edit, drop and drag-leave
                // handlers read it back from the sender.
                var border = new System.Windows.Controls.Border
                {
                    Tag = cat.Id,
                    Padding = new Thickness(11, 7, 11, 7),
                    Margin = new Thickness(0, 1, 0, 1),
                    CornerRadius = new CornerRadius(7),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    AllowDrop = true,
                    Background = isActive ? accentLight : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                    ToolTip = "우클릭으로 수정"
                };
                border.MouseLeftButtonUp += FilterCategory_Click;
                border.MouseRightButtonUp += EditCategory_Click;
                border.Drop += Category_Drop;
                border.DragEnter += Nav_DragEnter;
                border.DragLeave += Nav_DragLeave;
                border.MouseEnter += (s, _) =>
                {
                    // The current filter is checked when the mouse moves, not when the border was
                    // built, so the active entry keeps its accent while hovered.
                    if (_vm.SelectedFilter != cat.Id)
                        ((System.Windows.Controls.Border)s).Background = FindResource("ItemHoverBrush") as System.Windows.Media.SolidColorBrush;
                };
                border.MouseLeave += (s, _) =>
                {
                    if (_vm.SelectedFilter != cat.Id)
                        ((System.Windows.Controls.Border)s).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
                };

                // Both children share one Grid cell: the swatch-and-name stack sits on the left,
                // and the count is right-aligned over the same row.
                var grid = new Grid();
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                sp.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 8, Height = 8, CornerRadius = new System.Windows.CornerRadius(4),
                    Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cat.Color)),
                    Margin = new Thickness(0, 0, 9, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                sp.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = cat.Name,
                    FontSize = 12,
                    Foreground = isActive ? accentFg : panelFg,
                    FontWeight = isActive ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                grid.Children.Add(sp);
                grid.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = cat.Count.ToString(),
                    FontSize = 9.5,
                    Foreground = subtext,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });

                border.Child = grid;
                CategoryPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Five fixed nav entries. Each gets the accent background and coloured count text only
        /// when SelectedFilter equals its name. A category filter leaves all five plain, and only
        /// the all entry turns Bold rather than SemiBold.
        /// </summary>
        private void UpdateSidebarHighlight()
        {
            // AppTheme 색상 리소스에서 브러시 획득
            var accentLight = FindResource("AccentLightBrush")  as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightBlue);
            var accentFg    = FindResource("AccentForeground")  as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
            var panelFg     = FindResource("PanelForeground")   as System.Windows.Media.SolidColorBrush  ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            var transparent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);

            NavAll.Background = (_vm.SelectedFilter == "all") ? accentLight : transparent;
            TxtAllCount.FontWeight   = (_vm.SelectedFilter == "all") ? FontWeights.Bold : FontWeights.Normal;
            TxtAllCount.Foreground   = (_vm.SelectedFilter == "all") ? accentFg : panelFg;

            NavFavorites.Background = (_vm.SelectedFilter == "favorites") ? accentLight : transparent;
            TxtFavoritesCount.FontWeight = (_vm.SelectedFilter == "favorites") ? FontWeights.SemiBold : FontWeights.Normal;
            TxtFavoritesCount.Foreground = (_vm.SelectedFilter == "favorites") ? accentFg : panelFg;

            NavHidden.Background = (_vm.SelectedFilter == "hidden") ? accentLight : transparent;
            TxtHiddenCount.FontWeight = (_vm.SelectedFilter == "hidden") ? FontWeights.SemiBold : FontWeights.Normal;
            TxtHiddenCount.Foreground = (_vm.SelectedFilter == "hidden") ? accentFg : panelFg;

            NavArchive.Background = (_vm.SelectedFilter == "archived") ? accentLight : transparent;
            TxtArchivedCount.FontWeight = (_vm.SelectedFilter == "archived") ? FontWeights.SemiBold : FontWeights.Normal;
            TxtArchivedCount.Foreground = (_vm.SelectedFilter == "archived") ? accentFg : panelFg;

            NavTrash.Background = (_vm.SelectedFilter == "trash") ? accentLight : transparent;
            TxtTrashCount.FontWeight = (_vm.SelectedFilter == "trash") ? FontWeights.SemiBold : FontWeights.Normal;
            TxtTrashCount.Foreground = (_vm.SelectedFilter == "trash") ? accentFg : panelFg;
        }

        // ─────────────────────────────────────────
        //  사이드바 이벤트
        // ─────────────────────────────────────────
        private void UpdateChipVisuals()
        {
            if (_vm == null) return;
            // Active chips use the accent background; inactive ones use the light hover brush.
            var activeBg   = FindResource("AccentBrush")        as System.Windows.Media.SolidColorBrush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DodgerBlue);
            var inactiveBg = FindResource("ItemHoverLightBrush") as System.Windows.Media.SolidColorBrush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);

            SetChip(ChipToday,        _vm.ChipToday,        activeBg, inactiveBg);
            SetChip(ChipThisWeek,     _vm.ChipThisWeek,     activeBg, inactiveBg);
            SetChip(ChipPinned,       _vm.ChipPinned,       activeBg, inactiveBg);
            SetChip(ChipLocked,       _vm.ChipLocked,       activeBg, inactiveBg);
            SetChip(ChipHasAttachment, _vm.ChipHasAttachment, activeBg, inactiveBg);

            // The clear chip appears only while at least one chip is on.
            bool anyActive = _vm.ChipToday || _vm.ChipThisWeek || _vm.ChipPinned
                          || _vm.ChipLocked || _vm.ChipHasAttachment;
            ChipClear.Visibility = anyActive ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Active chips get white text on the active background, inactive ones subtext-coloured
        /// text. The text colour changes only when the chip's child is a TextBlock.
        /// </summary>
        private void SetChip(System.Windows.Controls.Border chip, bool active,
                              System.Windows.Media.Brush activeBg, System.Windows.Media.Brush inactiveBg)
        {
            chip.Background = active ? activeBg : inactiveBg;
            if (chip.Child is System.Windows.Controls.TextBlock tb)
                tb.Foreground = active
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                    : (FindResource("SubtextBrush") as System.Windows.Media.Brush ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray));
        }

        /// <summary>
        /// Each chip toggles its own view-model flag and refreshes. None of them touches
        /// SelectedFilter, so chips combine with each other and with the sidebar filter.
        /// </summary>
        private void ChipToday_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            _vm.ChipToday = !_vm.ChipToday;
            RefreshAll();
        }
        private void ChipThisWeek_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            _vm.ChipThisWeek = !_vm.ChipThisWeek;
            RefreshAll();
        }
        private void ChipPinned_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            _vm.ChipPinned = !_vm.ChipPinned;
            RefreshAll();
        }
        private void ChipLocked_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            _vm.ChipLocked = !_vm.ChipLocked;
            RefreshAll();
        }
        private void ChipAttachment_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            _vm.ChipHasAttachment = !_vm.ChipHasAttachment;
            RefreshAll();
        }
        private void ChipClear_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            // A chained assignment sets all five flags to false in one statement, followed by a
            // single refresh.
            _vm.ChipToday = _vm.ChipThisWeek = _vm.ChipPinned
                          = _vm.ChipLocked = _vm.ChipHasAttachment = false;
            RefreshAll();
        }

        /// <summary>
        /// Drop-target highlight while a note is dragged over a sidebar border. The cast expects
        /// the resource to be a SolidColorBrush.
        /// </summary>
        private void Nav_DragEnter(object sender, DragEventArgs e)
        {
            if (sender is System.Windows.Controls.Border b)
                b.Background = (System.Windows.Media.SolidColorBrush)FindResource("SuccessLightBrush");
        }

        private void Nav_DragLeave(object sender, DragEventArgs e)
        {
            // On leave, the active filter's border gets its highlight back; any other turns
            // transparent.
            if (sender is System.Windows.Controls.Border b)
            {
                // Maps the "__all__" tag to the "all" filter name so that entry compares the same
                // way categories do with their ids. Example: with SelectedFilter "c1", leaving the
                // c1 border restores the accent, and leaving any other border makes it
                // transparent.
                string? filter = b.Tag as string == "__all__" ? "all" : b.Tag as string;
                b.Background = _vm.SelectedFilter == filter
                    ? (System.Windows.Media.Brush)FindResource("AccentLightBrush")
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            }
        }

        /// <summary>
        /// The fixed filter handlers each set one filter name and refresh. These names are the
        /// strings RefreshAll and UpdateSidebarHighlight compare against.
        /// </summary>
        private void FilterAll_Click(object sender, MouseButtonEventArgs e)
        { if (_vm == null) return; _vm.SelectedFilter = "all"; RefreshAll(); }
        private void FilterCategory_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            // Only elements whose Tag is a string react, and that tag becomes the filter
            // unchanged.
            if (sender is FrameworkElement el && el.Tag is string catId)
            { _vm.SelectedFilter = catId; RefreshAll(); }
        }
        private void FilterTrash_Click(object sender, MouseButtonEventArgs e)
        { if (_vm == null) return; _vm.SelectedFilter = "trash"; RefreshAll(); }
        private void FilterArchived_Click(object sender, MouseButtonEventArgs e)
        { if (_vm == null) return; _vm.SelectedFilter = "archived"; RefreshAll(); }
        private void FilterFavorites_Click(object sender, MouseButtonEventArgs e)
        { if (_vm == null) return; _vm.SelectedFilter = "favorites"; RefreshAll(); }
        private void FilterHidden_Click(object sender, MouseButtonEventArgs e)
        { if (_vm == null) return; _vm.SelectedFilter = "hidden"; RefreshAll(); }

        private void EmptyTrash_Click(object sender, MouseButtonEventArgs e)
        {
            var result = MessageBox.Show("휴지통의 모든 메모를 영구 삭제합니다.\n계속하시겠습니까?",
                "StickyMemo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // The view model's command runs only after Yes. RefreshAll then updates the counts and
            // whether this button stays visible.
            if (result == MessageBoxResult.Yes) { _vm?.EmptyTrashCommand.Execute(null); RefreshAll(); }
        }

        private void CleanupEmpty_Click(object sender, MouseButtonEventArgs e)
        {
            // 사이드바의 "🧹 빈 메모 정리" — 목록을 빈 메모 필터로 전환해서 확인/정리
            if (_vm == null) return;
            // Only switches the view to empty notes. Nothing is moved until DeleteAllEmpty_Click
            // runs.
            _vm.SelectedFilter = "empty";
            RefreshAll();
        }

        private void DeleteAllEmpty_Click(object sender, RoutedEventArgs e)
        {
            // Works on the empty notes the database reports, not on the list's rows or selection.
            // After Yes, each id goes to the trash through SoftDeleteNote, and the same id list is
            // passed on so the matching windows close.
            var ids = DatabaseService.Instance.GetEmptyNoteIds();
            if (ids.Count == 0)
            {
                MessageBox.Show("정리할 빈 메모가 없습니다.", "StickyMemo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                $"빈 메모 {ids.Count}개를 모두 휴지통으로 보냅니다.\n계속하시겠습니까?",
                "StickyMemo — 빈 메모 전체 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            foreach (var id in ids)
                DatabaseService.Instance.SoftDeleteNote(id);

            NotesDeletedFromList?.Invoke(ids);  // 열린 창 닫기
            RefreshAll();
        }

        private void NewNote_Click(object sender, MouseButtonEventArgs e)
            => NewNoteRequested?.Invoke();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lighter than RefreshAll: only the list, result label and empty state are updated.
            // Sidebar counts, chips and the friend banner wait for the next full refresh.
            if (_vm == null || !_initialized) return;
            _vm.SearchQuery = SearchBox.Text;
            _vm.Refresh();
            NoteListBox.ItemsSource = _vm.Notes;
            // Example: a query with 3 hits shows "3" followed by the result suffix, and a blank
            // query clears the label.
            TxtResultCount.Text = string.IsNullOrWhiteSpace(SearchBox.Text) ? "" : $"{_vm.Notes.Count}개 결과";
            EmptyState.Visibility = _vm.Notes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoteListBox.Visibility = _vm.Notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null || !_initialized) return;
            // The sort key is the selected ComboBoxItem's Tag. An item without a string Tag
            // changes nothing.
            if (SortCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                _vm.SortBy = tag;
                _vm.Refresh();
                NoteListBox.ItemsSource = _vm.Notes;
            }
        }

        // ─────────────────────────────────────────
        //  목록 이벤트
        // ─────────────────────────────────────────
        private void NoteListBox_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens only SelectedItem, which with several notes selected is the first one that was
            // selected.
            if (NoteListBox.SelectedItem is NoteItemViewModel vm)
                _vm?.OpenNoteCommand.Execute(vm);
        }

        private void NoteListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int count = NoteListBox.SelectedItems.Count;
            // The bulk bar appears only when two or more notes are selected; a single note is
            // handled through the context menu.
            SelectionBar.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
            TxtSelCount.Text = $"{count}개 선택됨";
        }

        private void NoteListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The move handler measures against the same root, so the difference between the two
            // points is meaningful.
            _dragStartPoint = e.GetPosition(null);
        }

        private void NoteListBox_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            var diff = _dragStartPoint - pos;
            // Example: a press at (100,100) and a current position of (105,108) differ by less
            // than 10 on both axes, so nothing happens. At (100,112) the Y difference is 12 and
            // the drag begins.
            if (System.Math.Abs(diff.X) < 10 &&
                System.Math.Abs(diff.Y) < 10) return;

            // Only SelectedItem is put in the data, so dragging a multi-selection moves one note.
            // DoDragDrop returns only when the drag ends.
            if (NoteListBox.SelectedItem is NoteItemViewModel vm)
            {
                var data = new System.Windows.DataObject("NoteId", vm.Id);
                System.Windows.DragDrop.DoDragDrop(NoteListBox, data,
                    System.Windows.DragDropEffects.Move);
            }
        }

        private void Category_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Drags that do not carry a "NoteId" string, such as files, are ignored.
            if (!e.Data.GetDataPresent("NoteId")) return;
            var noteId = e.Data.GetData("NoteId") as string;
            if (noteId == null) return;

            string? catId = null;
            // A target without a string Tag, or tagged "__all__", clears the note's category
            // instead of setting one.
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string tag && tag != "__all__")
                catId = tag;

            var note = DatabaseService.Instance.GetNote(noteId);
            if (note != null)
            {
                note.CategoryId = catId;
                note.UpdatedAt  = DateTime.Now;
                DatabaseService.Instance.SaveNote(note);
                NoteChangedFromList?.Invoke(note);
                RefreshAll();

                // Name shown in the title: the all label when the category was cleared, the
                // category's name when it is found, otherwise an empty string.
                string catName = catId != null
                    ? DatabaseService.Instance.GetCategories().FirstOrDefault(c => c.Id == catId)?.Name ?? ""
                    : "전체";

                Title = $"StickyMemo — '{note.Title}' → {catName} 이동됨";
                // Each drop starts its own two-second one-shot timer, which puts the plain title
                // back.
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                t.Tick += (_, _) => { Title = "StickyMemo"; t.Stop(); };
                t.Start();
            }
        }

        // ─────────────────────────────────────────
        //  토스트 ("꺼냈다" + 되돌리기)
        // ─────────────────────────────────────────
        public enum RestoreSource { Archive, Trash, Hidden }
        /// <summary>
        /// Raised by the toast's undo button with the note id and the place it came from, so a
        /// listener can put the note back.
        /// </summary>
        public event Action<string, RestoreSource>? UndoRestoreRequested;
        /// <summary>
        /// Id the visible toast can undo. It becomes null once the toast expires or is used, and
        /// then ToastUndo_Click does nothing.
        /// </summary>
        private string?   _toastNoteId;
        private RestoreSource _toastSource;
        /// <summary>
        /// Only the latest toast's timer is kept. A new toast stops the old timer so it cannot hide
        /// the new bar early.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _toastTimer;

        /// <summary>
        /// A new toast replaces any toast already showing, together with its undo target, and hides
        /// itself after ten seconds.
        /// </summary>
        private void ShowRestoredToast(string noteId, RestoreSource source)
        {
            _toastNoteId = noteId;
            _toastSource = source;
            // The discard arm covers values outside the three named sources.
            ToastText.Text = source switch
            {
                RestoreSource.Archive => "📦 → 📝 아카이브에서 꺼냈습니다",
                RestoreSource.Trash   => "🗑 → 📝 휴지통에서 꺼냈습니다",
                RestoreSource.Hidden  => "🙈 → 📝 숨김에서 꺼냈습니다",
                _ => "📝 꺼냈습니다"
            };
            ToastBar.Visibility = Visibility.Visible;
            ToastBar.Opacity    = 1.0;
            _toastTimer?.Stop();
            _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer?.Stop();
                ToastBar.Visibility = Visibility.Collapsed;
                _toastNoteId = null;
            };
            _toastTimer.Start();
        }

        private void ToastUndo_Click(object sender, RoutedEventArgs e)
        {
            // The id and source are copied and the toast cleared before the event is raised, so a
            // second click or a late timer tick finds nothing to undo.
            if (_toastNoteId == null) return;
            var noteId = _toastNoteId;
            var src    = _toastSource;
            _toastTimer?.Stop();
            ToastBar.Visibility = Visibility.Collapsed;
            _toastNoteId = null;
            UndoRestoreRequested?.Invoke(noteId, src);
            RefreshAll();
        }

        private void Ctx_Open_Click(object sender, RoutedEventArgs e)
        {
            if (NoteListBox.SelectedItem is NoteItemViewModel vm)
                _vm?.OpenNoteCommand.Execute(vm);
        }

        /// <summary>
        /// Flips each selected note on its own, so a mixed selection swaps states rather than every
        /// note becoming a favourite.
        /// </summary>
        private void Ctx_ToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            ApplyToSelected(n => {
                n.IsFavorite = !n.IsFavorite;
                n.UpdatedAt  = DateTime.Now;
                DatabaseService.Instance.SaveNote(n);
            });
        }

        // 창 전체 키보드 단축키 (PreviewKeyDown으로 먼저 잡음)
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The preview event arrives before the focused control sees the key, so setting
            // Handled stops the key there. Whether the search box has focus decides if Ctrl+A and
            // Delete act on the list or stay as text editing.
            bool searchFocused = SearchBox.IsKeyboardFocusWithin;
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control)
                        == System.Windows.Input.ModifierKeys.Control;

            // Escape: 선택 해제, 선택 없으면 창 숨기기
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape first clears a selection; only a press with nothing selected hides the
                // window.
                if (NoteListBox.SelectedItems.Count > 0) NoteListBox.UnselectAll();
                else Hide();
                e.Handled = true;
                return;
            }

            // Ctrl+F: 검색창 포커스
            if (ctrl && e.Key == System.Windows.Input.Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }

            // Ctrl+A: 목록 포커스일 때만 전체 선택
            if (ctrl && e.Key == System.Windows.Input.Key.A && !searchFocused)
            {
                NoteListBox.SelectAll();
                e.Handled = true;
                return;
            }

            // Ctrl+N: 새 메모
            if (ctrl && e.Key == System.Windows.Input.Key.N)
            {
                NewNoteRequested?.Invoke();
                e.Handled = true;
                return;
            }

            // Delete: 선택된 메모 삭제 (검색창 포커스 시엔 일반 입력)
            if (e.Key == System.Windows.Input.Key.Delete && !searchFocused
                && NoteListBox.SelectedItems.Count > 0)
            {
                // Same soft delete as the context menu, which reads the selection itself. The key
                // event args are passed as the RoutedEventArgs it takes.
                Ctx_Delete_Click(sender, e);
                e.Handled = true;
            }
        }

        private void Ctx_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            foreach (NoteItemViewModel vm in NoteListBox.SelectedItems)
            {
                var note = DatabaseService.Instance.GetNote(vm.Id);
                if (note == null) continue;
                // Only the listed fields are copied; favourite, archive and any other state start
                // at whatever a new Note has. The copy is offset 30 to the right of and below the
                // original. No event is raised, so nothing opens the copy.
                var dup = new Note
                {
                    Title = note.Title, Content = note.Content, ContentRich = note.ContentRich, ContentType = note.ContentType,
                    Color = note.Color, Opacity = note.Opacity, FontFamily = note.FontFamily, FontSize = note.FontSize,
                    CategoryId = note.CategoryId, Width = note.Width, Height = note.Height,
                    PosX = note.PosX + 30, PosY = note.PosY + 30
                };
                DatabaseService.Instance.SaveNote(dup);
            }
            RefreshAll();
        }

        private void Ctx_Archive_Click(object sender, RoutedEventArgs e)
        {
            // Archiving also hides the note on screen: its open window closes, as on delete.
            var ids = new List<string>();
            // The lambda runs synchronously inside ApplyToSelected, so ids is complete before the
            // event below, although the list has already been refreshed by then.
            ApplyToSelected(n => { n.ArchivedAt = DateTime.Now; n.IsVisible = false; n.UpdatedAt = DateTime.Now;
                DatabaseService.Instance.SaveNote(n); ids.Add(n.Id); });
            NotesDeletedFromList?.Invoke(ids);  // 열린 창 닫기
        }

        private void Ctx_Delete_Click(object sender, RoutedEventArgs e)
        {
            // Ids are collected before any deletion, because the refresh at the end rebinds the
            // list and clears the selection.
            var ids = System.Linq.Enumerable
                .Select(System.Linq.Enumerable.Cast<NoteItemViewModel>(NoteListBox.SelectedItems), x => x.Id).ToList();
            // With nothing selected, no database call, event or refresh happens.
            if (ids.Count == 0) return;
            foreach (var id in ids) DatabaseService.Instance.SoftDeleteNote(id);
            NotesDeletedFromList?.Invoke(ids);  // 열린 창 닫기
            RefreshAll();
        }

        private void Ctx_Restore_Click(object sender, RoutedEventArgs e)
        {
            // Takes each selected note out of the trash. No window event is raised, so no note
            // window is opened for it.
            foreach (var id in System.Linq.Enumerable
                .Select(System.Linq.Enumerable.Cast<NoteItemViewModel>(NoteListBox.SelectedItems), x => x.Id).ToList())
                DatabaseService.Instance.RestoreNote(id);
            RefreshAll();
        }

        private void Ctx_PermDelete_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation comes before the selection is read; any answer other than Yes leaves
            // everything unchanged.
            var result = MessageBox.Show("선택한 메모를 영구 삭제합니다.\n되돌릴 수 없습니다.",
                "StickyMemo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            var ids = System.Linq.Enumerable
                .Select(System.Linq.Enumerable.Cast<NoteItemViewModel>(NoteListBox.SelectedItems), x => x.Id).ToList();
            if (ids.Count == 0) return;
            foreach (var id in ids) DatabaseService.Instance.PermanentDeleteNote(id);
            NotesDeletedFromList?.Invoke(ids);  // 열린 창 닫기
            RefreshAll();
        }

        // ─────────────────────────────────────────
        //  벌크 버튼 (SelectionBar 내부)
        // ─────────────────────────────────────────
        private void BulkDelete_Click(object sender, RoutedEventArgs e)
            => Ctx_Delete_Click(sender, e);

        /// <summary>
        /// The bulk bar buttons reuse the context-menu handlers, which act on the same selection.
        /// </summary>
        private void BulkArchive_Click(object sender, RoutedEventArgs e)
            => Ctx_Archive_Click(sender, e);

        /// <summary>
        /// Builds a new ContextMenu on every click, with eight of the twelve colours. It is not
        /// attached to any element and is opened at once.
        /// </summary>
        private void BulkColor_Click(object sender, RoutedEventArgs e)
        {
            // 색상 서브메뉴와 유사한 메뉴 표시
            var colorMenu = new System.Windows.Controls.ContextMenu();
            var colors = new[] { ("#FFF9C4","노란"),("#F8BBD0","분홍"),("#B3E5FC","하늘"),
                                  ("#C8E6C9","연두"),("#E1BEE7","보라"),("#FFE0B2","주황"),
                                  ("#B2DFDB","민트"),("#FFFFFF","흰") };
            foreach (var (hex, label) in colors)
            {
                var mi = new MenuItem { Header = label };
                mi.Icon = new System.Windows.Controls.Border
                {
                    Width = 14, Height = 14,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))
                };
                mi.Click += (_, _) => ApplyToSelected(n => { n.Color = hex; n.UpdatedAt = DateTime.Now;
                    DatabaseService.Instance.SaveNote(n); });
                colorMenu.Items.Add(mi);
            }
            // Each item applies its colour through ApplyToSelected, the same path the context
            // submenu uses.
            colorMenu.IsOpen = true;
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
            => NoteListBox.UnselectAll();

        // ─────────────────────────────────────────
        //  카테고리 관리
        // ─────────────────────────────────────────
        private void AddCategory_Click(object sender, MouseButtonEventArgs e)
        {
            var dlg = new CategoryDialog();
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                DatabaseService.Instance.SaveCategory(dlg.Result);
                RefreshAll();
            }
        }

        /// <summary>
        /// Opened by a right-click on a category border, with the stored category. Whether the
        /// dialog saves or deletes, the filter falls back to "all" so the list does not stay on a
        /// category that may be gone.
        /// </summary>
        private void EditCategory_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement el && el.Tag is string catId)
            {
                var cat = DatabaseService.Instance.GetCategories().FirstOrDefault(c => c.Id == catId);
                if (cat == null) return;
                var dlg = new CategoryDialog(cat);
                if (dlg.ShowDialog() == true && dlg.Result != null)
                {
                    if (dlg.IsDeleted)
                        DatabaseService.Instance.DeleteCategory(dlg.Result.Id);
                    else
                        DatabaseService.Instance.SaveCategory(dlg.Result);
                    _vm.SelectedFilter = "all";
                    RefreshAll();
                }
            }
        }
        // ─────────────────────────────────────────
        public void ForceClose(){ _forceClose=true; Close(); }
        /// <summary>
        /// Position and size are saved on every close attempt, including the ones that only hide
        /// the window. Unless ForceClose set the flag, the close is cancelled and the window
        /// hidden, so this same instance and its view-model state are reused when it is shown
        /// again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            var s = SettingsService.Instance.Load();
            s.NoteListX=Left; s.NoteListY=Top; s.NoteListWidth=Width; s.NoteListHeight=Height;
            SettingsService.Instance.Save(s);

            if (!_forceClose)
            {
                e.Cancel = true;
                Hide();
            }
        }

        // ─────────────────────────────────────────
        //  친구 필터 진입
        // ─────────────────────────────────────────
        public void ShowForFriend(string friendCode, string nickname)
        {
            // The friend filter runs over all notes, so the sidebar filter goes back to "all" and
            // the search is cleared first.
            if (_vm == null) return;
            // 친구 필터는 모든 사전 필터(카테고리·휴지통·아카이브·숨김) 무시 → 전체 대상으로 조회
            _vm.SelectedFilter = "all";
            _vm.SearchQuery = "";
            // Both friend values are set before RefreshAll, so the refresh applies them and the
            // banner picks them up.
            _vm.FriendNicknameFilter = nickname;
            _vm.FriendCodeFilter = friendCode;
            RefreshAll();
            Show();
            Activate();
            // Show and Activate do not undo minimising, so a minimised window is restored
            // explicitly.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        }

        /// <summary>친구 필터가 활성화되면 배너를 표시하고 닉네임을 갱신.</summary>
        private void UpdateFriendFilterBanner()
        {
            if (_vm == null) return;
            // The code alone decides whether the banner shows; a nickname without a code shows
            // nothing.
            bool isFiltered = !string.IsNullOrWhiteSpace(_vm.FriendCodeFilter);
            FriendFilterBanner.Visibility = isFiltered ? Visibility.Visible : Visibility.Collapsed;
            if (isFiltered)
            {
                // 닉네임이 비어있으면 친구 코드로 폴백
                string displayName = string.IsNullOrWhiteSpace(_vm.FriendNicknameFilter)
                    ? _vm.FriendCodeFilter
                    : _vm.FriendNicknameFilter;
                // The count is taken from the notes produced by the current refresh, so it matches
                // the list.
                TxtFriendFilterLabel.Text = $"{displayName}님과 주고받은 메모  ·  {_vm.Notes.Count}개";
            }
        }

        /// <summary>
        /// Clears both values and refreshes. The sidebar filter stays where ShowForFriend or later
        /// clicks left it.
        /// </summary>
        private void ClearFriendFilter_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            _vm.FriendNicknameFilter = "";
            _vm.FriendCodeFilter = "";
            RefreshAll();
        }
    }
}
