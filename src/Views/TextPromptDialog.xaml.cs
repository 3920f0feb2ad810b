/*
 * A draggable text-input window with a title and a prefilled, fully selected text box. Enter or OK
 * stores the text in Value and closes with a true dialog result; Escape or either cancel handler
 * closes with false.
 */
using System.Windows;
using System.Windows.Input;
using StickyMemo.Services;

namespace StickyMemo.Views;

/// <summary>OS 프롬프트/입력 창 우회용 자체 창 입력창 (폴더 이름·개인정보 비번·접근 비번 입력).</summary>
public partial class TextPromptDialog : Window
{
    /// <summary>
    /// Stays null unless Confirm runs, so read it only after a true dialog result.
    /// </summary>
    public string Value { get; private set; }

    public TextPromptDialog(string title, string initial = "")
    {
        InitializeComponent();
        TitleText.Text = title;
        InputBox.Text = initial;
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; Close(); }
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Confirm();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();
    /// <summary>
    /// Marked handled so the mouse press does not bubble further.
    /// </summary>
    private void Cancel_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; DialogResult = false; Close(); }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirm()
    {
        Value = InputBox.Text;
        DialogResult = true;
        Close();
    }
}
