/*
 * Lets the user write a memo to one friend and send it through the online service. Send_Click
 * builds a note from the two text boxes and the default color, then awaits the send. On success it
 * stores a hidden local record, remembers the friend code in settings, and sets Sent before
 * closing so the opener can check it.
 */
using System.Windows;
using System.Windows.Input;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Views;

public partial class QuickSendWindow : Window
{
    private readonly Friend _friend;
    public bool Sent { get; private set; }

    public QuickSendWindow(Friend friend)
    {
        InitializeComponent();
        _friend = friend;
        TxtTitle.Text = friend.Nickname + "에게 보내기";
        TxtBtnLabel.Text = friend.Nickname + "에게 보내기";

        Loaded += (_, _) => TxtMemoContent.Focus();
        // Escape closes the window. Only Ctrl+Enter with no other modifier sends, and only while
        // the button is enabled, so a send already in flight is not repeated. Plain Enter is left
        // to the text box.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            { if (BtnSend.IsEnabled) Send_Click(null!, null!); e.Handled = true; }
        };
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.ChangedButton == MouseButton.Left) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var content = TxtMemoContent.Text.Trim();
        if (string.IsNullOrEmpty(content)) { TxtMemoContent.Focus(); return; }

        // The button stays disabled until the await finishes; the failure branch re-enables it and
        // restores its label.
        BtnSend.IsEnabled = false;
        TxtBtnLabel.Text = "전송 중...";

        var note = new Note
        {
            Title   = TxtMemoTitle.Text.Trim(),
            Content = content,
            Color   = SettingsService.Instance.Load().DefaultColor,
        };

        var (ok, err) = await OnlineService.Instance.SendMemoAsync(_friend.FriendCode, note);
        if (ok)
        {
            // 보낸 메모: 지정 색상 그대로, sent mark in content, hidden from local wall.
            var local = new Note
            {
                Title     = note.Title,
                Content   = $"✈ {_friend.Nickname}에게 보냄 {DateTime.Now:HH:mm}\n────────────────────\n{content}",
                Color     = note.Color,
                IsVisible = false,
            };
            DatabaseService.Instance.SaveNote(local);
            // Settings are loaded again here so that only the last-sent code changes before
            // saving.
            var s = SettingsService.Instance.Load(); s.LastSentFriendCode = _friend.FriendCode; SettingsService.Instance.Save(s);
            Sent = true;
            Close();
        }
        else
        {
            MessageBox.Show(err, "전송 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            BtnSend.IsEnabled = true;
            TxtBtnLabel.Text = _friend.Nickname + "에게 보내기";
        }
    }
}
