/*
 * Dialog for naming a category and picking its colour from a fixed set of round swatches. Both
 * public constructors share one private constructor that fills the name box, builds the swatches
 * and outlines the current colour. Confirm writes the trimmed name and chosen colour into the same
 * Category object it was given, so Result is that instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StickyMemo.Models;

namespace StickyMemo.Views;

/// <summary>Adds a category, or edits or deletes the one it is given (NoteListWindow).</summary>
public partial class CategoryDialog : Window
{
    /// <summary>
    /// Hex colour strings. Each becomes a swatch whose Tag holds the string that MarkColor compares
    /// with _color.
    /// </summary>
    private static readonly string[] Palette =
        { "#90A4AE", "#42A5F5", "#66BB6A", "#FFA726", "#AB47BC", "#EF5350", "#26A69A", "#FF7043", "#5C6BC0" };

    private readonly Category _category;
    /// <summary>
    /// Starts as the category's own colour, which may not be in Palette; in that case no swatch is
    /// outlined until one is clicked.
    /// </summary>
    private string _color;

    /// <summary>The added or edited category, set only when the dialog ends with true.</summary>
    public Category? Result { get; private set; }
    /// <summary>True when the user chose delete; Result is then the category to remove.</summary>
    public bool IsDeleted { get; private set; }

    public CategoryDialog() : this(new Category(), false) { }

    public CategoryDialog(Category category) : this(category, true) { }

    private CategoryDialog(Category category, bool edit)
    {
        InitializeComponent();
        _category = category;
        _color = category.Color;
        NameBox.Text = category.Name;
        if (edit)
        {
            TitleText.Text = "카테고리 편집";
            DeleteButton.Visibility = Visibility.Visible;
        }
        foreach (var c in Palette)
        {
            var swatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)),
                BorderBrush = (Brush)FindResource("PanelForeground"), Cursor = Cursors.Hand, Tag = c,
            };
            // C# foreach gives each iteration its own c, so each swatch sets its own colour.
            swatch.MouseLeftButtonUp += (_, _) => { _color = c; MarkColor(); };
            ColorPanel.Children.Add(swatch);
        }
        MarkColor();
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void MarkColor()
    {
        // Only the swatch whose Tag equals _color gets a 2-pixel outline; all others get 0.
        foreach (Border b in ColorPanel.Children)
            b.BorderThickness = new Thickness((string)b.Tag == _color ? 2 : 0);
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; Close(); }
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Confirm();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Cancel_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; DialogResult = false; Close(); }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Answering No leaves the dialog open with nothing changed.
        if (MessageBox.Show($"'{_category.Name}' 카테고리를 삭제할까요?", "StickyMemo",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsDeleted = true;
        Result = _category;
        // Delete also ends with true, so a caller has to check IsDeleted before treating Result as
        // a saved category.
        DialogResult = true;
        Close();
    }

    private void Confirm()
    {
        var name = NameBox.Text.Trim();
        // A blank or whitespace-only name keeps the dialog open and puts focus back in the box.
        if (name.Length == 0) { NameBox.Focus(); return; }
        _category.Name = name;
        _category.Color = _color;
        Result = _category;
        DialogResult = true;
        Close();
    }
}
