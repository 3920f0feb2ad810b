/*
 * Dialog with the friends list from OnlineService, preselecting the last friend sent to, plus a
 * date, hour and five-minute slot for scheduling. The send path either saves a ScheduledSend to
 * the database or awaits OnlineService and, on success, records the friend in the settings. Sent
 * and Scheduled tell the caller which path ran; SelectedFriend is set on both.
 */
using System.Windows;
using System.Windows.Input;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Views;

/// <summary>
/// Picks a friend for a note and sends it now, or stores a pending ScheduledSend that
/// ScheduledSendService sends at the chosen time (App.ShowSendMemoDialog).
/// </summary>
public partial class SendMemoDialog : Window
{
    private readonly Note _note;

    public bool Sent { get; private set; }
    public bool Scheduled { get; private set; }
    public Friend? SelectedFriend { get; private set; }
    public ScheduledSend? ScheduledResult { get; private set; }

    public SendMemoDialog(Note note)
    {
        InitializeComponent();
        _note = note;

        for (int h = 0; h < 24; h++) HourCombo.Items.Add(h.ToString("D2"));
        // Index i means minute i*5, as in ReminderDialog.
        for (int m = 0; m < 60; m += 5) MinuteCombo.Items.Add(m.ToString("D2"));
        // The default time is the hour after now, at minute 00. At 14:20 it is today 15:00; at
        // 23:40 it rolls over to tomorrow 00:00.
        var next = DateTime.Now.AddHours(1);
        ScheduleDate.SelectedDate = next.Date;
        HourCombo.SelectedIndex = next.Hour;
        MinuteCombo.SelectedIndex = 0;

        // Friends load after the window shows. The selection falls back to the first friend when
        // the last code is not in the list, and stays empty when the list is empty.
        Loaded += async (_, _) =>
        {
            var friends = await OnlineService.Instance.GetFriendsAsync();
            FriendList.ItemsSource = friends;
            var last = SettingsService.Instance.Load().LastSentFriendCode;
            FriendList.SelectedItem = friends.FirstOrDefault(f => f.FriendCode == last) ?? friends.FirstOrDefault();
        };
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; Close(); }
    }

    /// <summary>
    /// A double-click sends at once, with the same checks as the button.
    /// </summary>
    private void FriendList_DoubleClick(object sender, MouseButtonEventArgs e) => Send_Click(sender, e);

    private void Cancel_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; DialogResult = false; Close(); }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // With no friend selected nothing happens and the dialog stays open.
        if (FriendList.SelectedItem is not Friend friend) return;
        SelectedFriend = friend;

        if (ChkSchedule.IsChecked == true)
        {
            // SendAt is the date plus the hour index plus the minute index × 5; hour index 9 with
            // minute index 6 gives 09:30. Max(0, …) turns an unselected combo (-1) into 0. A time
            // already past counts as due on the service's next tick.
            var date = ScheduleDate.SelectedDate ?? DateTime.Today;
            ScheduledResult = new ScheduledSend
            {
                NoteId = _note.Id,
                FriendCode = friend.FriendCode,
                FriendName = friend.Nickname,
                SendAt = date.AddHours(Math.Max(0, HourCombo.SelectedIndex))
                             .AddMinutes(Math.Max(0, MinuteCombo.SelectedIndex) * 5),
            };
            DatabaseService.Instance.SaveScheduledSend(ScheduledResult);
            Scheduled = true;
        }
        else
        {
            // Disabled while the request runs so a second click cannot send twice.
            SendButton.IsEnabled = false;
            var (success, error) = await OnlineService.Instance.SendMemoAsync(friend.FriendCode, _note);
            SendButton.IsEnabled = true;
            // On failure the dialog stays open with the returned message, so the user can retry or
            // cancel.
            if (!success)
            {
                MessageBox.Show(error, "전송 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Sent = true;
            // Recorded as App.SendDirectly does, for the next preselection and the friends list.
            var cfg = SettingsService.Instance.Load();
            cfg.LastSentFriendCode = friend.FriendCode;
            cfg.FriendLastSent[friend.FriendCode] = DateTime.Now;
            SettingsService.Instance.Save(cfg);
        }
        DialogResult = true;
        Close();
    }
}
