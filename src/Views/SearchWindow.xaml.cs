/*
 * Runs a note search on every keystroke and lists matches with a title, a one-line preview, color,
 * category name and date. Each query replaces _results, which backs the list. Keyboard and
 * double-click both go through OpenSelected, which reloads the full note by Id, raises
 * NoteSelected and closes the window. An empty query resets the window to its hint state.
 */
using System.Windows;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Views;

/// <summary>Global note search window.</summary>
public partial class SearchWindow : Window
{
    /// <summary>
    /// Raised with the freshly loaded note just before the window closes.
    /// </summary>
    public event Action<Note>? NoteSelected;

    private List<SearchResultItem> _results = [];

    public SearchWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            ResultList.ItemsSource = null;
            _results.Clear();
            TxtCount.Text = "";
            CountBadge.Visibility = Visibility.Collapsed;
            EmptyText.Text = "검색어를 입력하세요";
            EmptyHint.Visibility = Visibility.Visible;
            ResultList.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var db = DatabaseService.Instance;
            // Categories are fetched once per query and matched to each note by CategoryId in
            // memory.
            var notes = db.SearchNotes(query);
            var cats = db.GetCategories();

            _results = notes.Select(n =>
            {
                var cat = n.CategoryId != null ? cats.FirstOrDefault(c => c.Id == n.CategoryId) : null;
                // Blank titles get a placeholder. Content over 100 characters is cut to its first
                // 100 plus "...", so 150 characters become 103, and newlines are then turned into
                // spaces.
                return new SearchResultItem
                {
                    Id = n.Id,
                    Title = string.IsNullOrWhiteSpace(n.Title) ? "(제목 없음)" : n.Title,
                    Preview = n.Content.Length > 100
                        ? n.Content[..100].Replace("\n", " ") + "..."
                        : n.Content.Replace("\n", " "),
                    NoteColor = n.Color,
                    CategoryName = cat?.Name ?? "",
                    DateText = n.UpdatedAt.ToString("MM/dd HH:mm"),
                };
            }).ToList();

            ResultList.ItemsSource = _results;
            TxtCount.Text = $"{_results.Count}";
            CountBadge.Visibility = _results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            EmptyText.Text = "결과가 없습니다";
            EmptyHint.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ResultList.Visibility = _results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Preselecting the first match lets Enter open it without touching the list.
            if (_results.Count > 0) ResultList.SelectedIndex = 0;
        }
        catch { }
    }

    private void ResultList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => OpenSelected();

    private void OpenSelected()
    {
        if (ResultList.SelectedItem is SearchResultItem item)
        {
            var note = DatabaseService.Instance.GetNote(item.Id);
            // If the note no longer exists, nothing is raised and the window stays open.
            if (note != null) { NoteSelected?.Invoke(note); Close(); }
        }
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape) { Close(); return; }
        if (e.Key == System.Windows.Input.Key.Enter) { OpenSelected(); return; }
        // Up and Down move the selection one step, clamped to the first and last item, and are
        // marked handled only when the list has items.
        if (e.Key == System.Windows.Input.Key.Down)
        {
            if (ResultList.Items.Count > 0)
            { ResultList.SelectedIndex = Math.Min(ResultList.SelectedIndex + 1, ResultList.Items.Count - 1); e.Handled = true; }
        }
        else if (e.Key == System.Windows.Input.Key.Up)
        {
            if (ResultList.Items.Count > 0)
            { ResultList.SelectedIndex = Math.Max(ResultList.SelectedIndex - 1, 0); e.Handled = true; }
        }
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ClickCount == 1) DragMove(); }

    /// <summary>
    /// Handling the preview press stops it from bubbling to mouse handlers further up, such as the
    /// header drag.
    /// </summary>
    private void BtnClose_PreviewDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { e.Handled = true; Close(); }

    private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}

public class SearchResultItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Preview { get; set; } = "";
    /// <summary>
    /// Fallback color; search results always overwrite it with the note's own color.
    /// </summary>
    public string NoteColor { get; set; } = "#FFF9C4";
    public string CategoryName { get; set; } = "";
    public string DateText { get; set; } = "";
}
