/*
 * Backs a note list screen with data from the DatabaseService singleton. Refresh reloads the
 * sidebar counts and per-category totals, caches the category list, then calls LoadNotes.
 * LoadNotes picks a base set from SelectedFilter and narrows it in turn by friend code, search
 * text, the smart chips and attachments. It then sorts the result and rebuilds Notes as
 * NoteItemViewModel rows. Changing any filter, sort or chip property reruns only LoadNotes, so the
 * counts update only through Refresh. Opening and creating notes are passed to the host through
 * events.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.ViewModels
{
    public partial class NoteListViewModel : ObservableObject
    {
        [ObservableProperty] private string _searchQuery = "";
        /// <summary>
        /// Recognised values are "trash", "archived", "favorites", "hidden", "empty" and "all"; any
        /// other string is treated as a category Id.
        /// </summary>
        [ObservableProperty] private string _selectedFilter = "all";
        /// <summary>
        /// "created", "title" and "color" pick their own ordering; any other value sorts by
        /// UpdatedAt, newest first.
        /// </summary>
        [ObservableProperty] private string _sortBy = "updated";
        [ObservableProperty] private string _friendCodeFilter = "";
        [ObservableProperty] private string _friendNicknameFilter = "";
        [ObservableProperty] private ObservableCollection<NoteItemViewModel> _notes = new();
        [ObservableProperty] private ObservableCollection<CategoryCountItem> _categories = new();

        [ObservableProperty] private int _totalCount;
        [ObservableProperty] private int _trashCount;
        [ObservableProperty] private int _archivedCount;
        [ObservableProperty] private int _favoriteCount;
        [ObservableProperty] private int _emptyCount;
        [ObservableProperty] private int _thisWeekCount;
        [ObservableProperty] private int _hiddenCount;

        [ObservableProperty] private bool _chipToday;
        [ObservableProperty] private bool _chipThisWeek;
        [ObservableProperty] private bool _chipHasAttachment;
        [ObservableProperty] private bool _chipLocked;
        [ObservableProperty] private bool _chipPinned;

        /// <summary>
        /// Filled by Refresh and reused by LoadNotes to resolve category names; it stays null until
        /// Refresh has run once.
        /// </summary>
        private System.Collections.Generic.List<Category>? _cachedCategories;

        public event Action<Note>? OpenNoteRequested;
        public event Action? NewNoteRequested;

        public void Refresh()
        {
            var db = DatabaseService.Instance;
            TotalCount = db.GetNoteCount(null, false);
            TrashCount = db.GetTrashCount();
            ArchivedCount = db.GetArchivedCount();
            FavoriteCount = db.GetFavoriteCount();
            EmptyCount = db.GetEmptyNoteCount();
            HiddenCount = db.GetHiddenCount();

            // This is a rolling seven-day window, not a calendar week. At Friday 15:00 it counts
            // notes updated since the previous Friday 15:00.
            var weekAgo = DateTime.Now.AddDays(-7);
            var active = db.GetActiveNotes();
            ThisWeekCount = active.Count(n => n.UpdatedAt >= weekAgo);

            _cachedCategories = db.GetCategories();
            // Notes without a category are left out, and categories with no notes get 0 through
            // GetValueOrDefault below.
            var catCounts = active.Where(n => n.CategoryId != null)
                .GroupBy(n => n.CategoryId!)
                .ToDictionary(g => g.Key, g => g.Count());

            // The same collection instance is cleared and refilled, so existing bindings keep
            // working.
            Categories.Clear();
            foreach (var cat in _cachedCategories)
            {
                Categories.Add(new CategoryCountItem
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    Color = cat.Color,
                    Count = catCounts.GetValueOrDefault(cat.Id, 0)
                });
            }

            // Runs last so that LoadNotes can use the categories just cached.
            LoadNotes();
        }

        private void LoadNotes()
        {
            var db = DatabaseService.Instance;

            // The fallback branch treats the filter as a category Id: a filter of "work" keeps
            // only active notes whose CategoryId is "work".
            var filtered = SelectedFilter switch
            {
                "trash" => db.GetTrashNotes(),
                "archived" => db.GetArchivedNotes(),
                "favorites" => db.GetFavoriteNotes(),
                "hidden" => db.GetHiddenNotes(),
                "empty" => db.GetEmptyNoteIds().Select(id => db.GetNote(id)).Where(n => n != null).Cast<Note>().ToList(),
                "all" => db.GetActiveNotes(),
                _ => db.GetActiveNotes().Where(n => n.CategoryId == SelectedFilter).ToList(),
            };

            // 친구 노트 필터 (코드)
            if (!string.IsNullOrWhiteSpace(FriendCodeFilter))
            {
                // The code is matched exactly and case-sensitively, without trimming.
                var fc = FriendCodeFilter;
                filtered = filtered
                    .Where(n => !string.IsNullOrEmpty(n.TargetFriendCode) && n.TargetFriendCode == fc)
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // Trimmed so stray spaces do not block a match. A note is kept if its Title or
                // Content contains the query, ignoring case.
                var q = SearchQuery.Trim();
                filtered = filtered.Where(n =>
                    (!string.IsNullOrEmpty(n.Title) && n.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(n.Content) && n.Content.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                ).ToList();
            }

            // 스마트 칩 필터 (AND 조건)
            if (ChipToday)
            {
                // The chips combine as AND, so each one only narrows the list further. Today
                // compares calendar dates, not a 24-hour span.
                var today = DateTime.Today;
                filtered = filtered.Where(n => n.UpdatedAt.Date == today).ToList();
            }
            if (ChipThisWeek)
            {
                var weekAgo = DateTime.Now.AddDays(-7);
                filtered = filtered.Where(n => n.UpdatedAt >= weekAgo).ToList();
            }
            if (ChipPinned)
                filtered = filtered.Where(n => n.IsPinned).ToList();
            if (ChipLocked)
                filtered = filtered.Where(n => n.IsLocked).ToList();

            // 첨부 카운트 (첨부 칩 및 뱃지용)
            var noteIds = filtered.Select(n => n.Id).ToList();
            // Counts are fetched only for notes that passed the filters so far. They are used both
            // by the attachment chip and by the per-row badge; an id missing from the result
            // counts as zero.
            var attachCounts = db.GetAttachmentCounts(noteIds);
            if (ChipHasAttachment)
                filtered = filtered.Where(n => attachCounts.TryGetValue(n.Id, out var c) && c > 0).ToList();

            filtered = SortBy switch
            {
                "created" => filtered.OrderByDescending(n => n.CreatedAt).ToList(),
                "title" => filtered.OrderBy(n => n.Title).ToList(),
                "color" => filtered.OrderBy(n => n.Color).ThenByDescending(n => n.UpdatedAt).ToList(),
                _ => filtered.OrderByDescending(n => n.UpdatedAt).ToList(),
            };

            Notes.Clear();
            // Fallback for when LoadNotes runs before any Refresh has cached the categories.
            var cats = _cachedCategories ?? db.GetCategories();
            var catLookup = cats.ToDictionary(c => c.Id, c => c);
            foreach (var n in filtered)
            {
                var cat = n.CategoryId != null && catLookup.TryGetValue(n.CategoryId, out var c) ? c : null;
                attachCounts.TryGetValue(n.Id, out var attCount);
                // A row is marked empty only when the title and content are blank and it has no
                // attachments.
                var isEmpty = string.IsNullOrWhiteSpace(n.Title) && string.IsNullOrWhiteSpace(n.Content) && attCount == 0;
                Notes.Add(new NoteItemViewModel
                {
                    Id = n.Id,
                    Title = string.IsNullOrWhiteSpace(n.Title) ? "(제목 없음)" : n.Title,
                    Preview = BuildPreview(n.Content, SearchQuery.Trim()),
                    Color = n.Color,
                    CategoryName = cat?.Name ?? "",
                    CategoryColor = cat?.Color ?? "Transparent",
                    UpdatedAt = n.UpdatedAt,
                    IsDeleted = n.DeletedAt != null,
                    IsArchived = n.ArchivedAt != null,
                    IsPinned = n.IsPinned,
                    IsLocked = n.IsLocked,
                    IsFavorite = n.IsFavorite,
                    AttachmentCount = attCount,
                    IsEmpty = isEmpty,
                });
            }
        }

        /// <summary>
        /// Returns up to 80 characters of content. With a matching query, the window starts 20
        /// characters before the match: for a match at 100 in 200 characters, it covers 80–160 and
        /// gets "..." on both ends. Near the end, it is shifted back: a match at 190 gives 170–200,
        /// which is widened to 120–200. With no query or no match, it returns the first 80
        /// characters.
        /// </summary>
        private static string BuildPreview(string content, string query)
        {
            if (string.IsNullOrEmpty(content)) return "";
            if (!string.IsNullOrWhiteSpace(query))
            {
                var idx = content.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    int start = Math.Max(0, idx - 20);
                    int end = Math.Min(content.Length, start + 80);
                    if (end - start < 80 && start > 0) start = Math.Max(0, end - 80);
                    var snippet = content.Substring(start, end - start);
                    if (start > 0) snippet = "..." + snippet;
                    if (end < content.Length) snippet += "...";
                    return snippet;
                }
            }
            return content.Length <= 80 ? content : content[..80] + "...";
        }

        [RelayCommand]
        private void OpenNote(NoteItemViewModel item)
        {
            // The command parameter can be null when nothing is bound or selected.
            if (item == null) return;
            var note = DatabaseService.Instance.GetNote(item.Id);
            // The note may have been removed since the list was built; in that case, no event is
            // raised.
            if (note != null) OpenNoteRequested?.Invoke(note);
        }

        [RelayCommand]
        private void CreateNote()
        {
            NewNoteRequested?.Invoke();
        }

        [RelayCommand]
        private void RestoreNote(NoteItemViewModel item)
        {
            if (item == null) return;
            DatabaseService.Instance.RestoreNote(item.Id);
            // Refresh, not LoadNotes, so the trash and total counts also update.
            Refresh();
        }

        [RelayCommand]
        private void PermanentDelete(NoteItemViewModel item)
        {
            if (item == null) return;
            DatabaseService.Instance.PermanentDeleteNote(item.Id);
            Refresh();
        }

        [RelayCommand]
        private void EmptyTrash()
        {
            var trash = DatabaseService.Instance.GetTrashNotes();
            // Deletes one note at a time, making a separate call for each trashed note.
            foreach (var n in trash) DatabaseService.Instance.PermanentDeleteNote(n.Id);
            Refresh();
        }

        [RelayCommand]
        private void SetFilter(string filter)
        {
            // The generated setter calls OnSelectedFilterChanged, which reloads the list; setting
            // the same value again causes no reload.
            SelectedFilter = filter;
        }

        [RelayCommand]
        private void ClearFriendFilter()
        {
            FriendNicknameFilter = "";
            // Clearing the code triggers the reload through OnFriendCodeFilterChanged when it had
            // a value.
            FriendCodeFilter = "";
        }

        /// <summary>
        /// These hooks rebuild only Notes; the counts and categories stay as the last Refresh left
        /// them.
        /// </summary>
        partial void OnSearchQueryChanged(string value) => LoadNotes();
        partial void OnSelectedFilterChanged(string value) => LoadNotes();
        partial void OnSortByChanged(string value) => LoadNotes();
        partial void OnFriendCodeFilterChanged(string value) => LoadNotes();
        partial void OnChipTodayChanged(bool value) => LoadNotes();
        partial void OnChipThisWeekChanged(bool value) => LoadNotes();
        partial void OnChipHasAttachmentChanged(bool value) => LoadNotes();
        partial void OnChipLockedChanged(bool value) => LoadNotes();
        partial void OnChipPinnedChanged(bool value) => LoadNotes();
    }
}
