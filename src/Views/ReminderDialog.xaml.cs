/*
 * Builds a Reminder for one note from a date picker, an hour list, a five-minute list and a repeat
 * choice. Every control change reruns UpdatePreview, which shows the chosen time in Korean date
 * format plus the time left and the repeat label. Preset buttons compute a target, round it up and
 * push it back into the same controls. Save_Click turns the controls into Result and sets
 * DialogResult; cancelling leaves Result null.
 */
using System.Windows;
using System.Windows.Input;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Views;

public partial class ReminderDialog : Window
{
    private readonly string _noteId;
    public Reminder? Result { get; private set; }

    public ReminderDialog(string noteId)
    {
        InitializeComponent();
        _noteId = noteId;

        // Hour & minute dropdowns
        for (int h = 0; h < 24; h++) HourCombo.Items.Add(h.ToString("D2"));
        // Minute entries step by five, so an item's index times five is its minute; for example,
        // index 9 is 45.
        for (int m = 0; m < 60; m += 5) MinuteCombo.Items.Add(m.ToString("D2"));

        // Default: current time, minute rounded down to 5
        HourCombo.SelectedIndex = DateTime.Now.Hour;
        // Integer division floors the minute: at 10:47, 47 / 5 = 9 selects 45.
        MinuteCombo.SelectedIndex = DateTime.Now.Minute / 5;

        ReminderDate.SelectedDate = DateTime.Today;
        ReminderDate.SelectedDateChanged += (_, _) => UpdatePreview();
        HourCombo.SelectionChanged += (_, _) => UpdatePreview();
        MinuteCombo.SelectionChanged += (_, _) => UpdatePreview();
        RepeatCombo.SelectionChanged += (_, _) => UpdatePreview();

        Loaded += (_, _) => UpdatePreview();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ClickCount == 1) DragMove(); }

    private void Preset_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;

        var now = DateTime.Now;
        DateTime target;
        switch (tag)
        {
            case "5m": target = now.AddMinutes(5); break;
            case "15m": target = now.AddMinutes(15); break;
            case "30m": target = now.AddMinutes(30); break;
            case "1h": target = now.AddHours(1); break;
            case "3h": target = now.AddHours(3); break;
            case "tomorrow9": target = DateTime.Today.AddDays(1).AddHours(9); break;
            case "nextmon9": target = NextMonday().AddHours(9); break;
            default: target = now.AddMinutes(5); break;
        }

        // Presets round up to the 5-minute grid, so one never rings before the time it names:
        // "5m" at 10:03 lands on 10:10, at 10:04:50 on 10:10, and 23:58 on the next day's 00:00.
        long grid = TimeSpan.FromMinutes(5).Ticks;
        target = new DateTime((target.Ticks + grid - 1) / grid * grid);
        ReminderDate.SelectedDate = target.Date;
        HourCombo.SelectedIndex = target.Hour;
        MinuteCombo.SelectedIndex = target.Minute / 5;
        UpdatePreview();
    }

    private static DateTime NextMonday()
    {
        // Counting starts from tomorrow, so when today is a Monday the result is the Monday seven
        // days ahead.
        var d = DateTime.Today.AddDays(1);
        while (d.DayOfWeek != DayOfWeek.Monday) d = d.AddDays(1);
        return d;
    }

    private DateTime GetSelectedDateTime()
    {
        var date = ReminderDate.SelectedDate ?? DateTime.Today;
        // SelectedIndex is -1 when nothing is chosen, and Math.Max turns that into hour or minute
        // 0.
        int hour = Math.Max(0, HourCombo.SelectedIndex);
        int minute = Math.Max(0, MinuteCombo.SelectedIndex) * 5;
        return new DateTime(date.Year, date.Month, date.Day, hour, minute, 0);
    }

    private void UpdatePreview()
    {
        // Skips the update while the preview element is not available.
        if (PreviewText == null) return;

        var target = GetSelectedDateTime();
        var now = DateTime.Now;
        var diff = target - now;

        string relative;
        // A negative gap is flagged as past. Otherwise values are truncated: a gap of 6 min 40 s
        // reads 6 minutes, 2 h 35 m reads 2 hours 35 minutes, and 30 hours reads 1 day.
        if (diff.TotalSeconds < 0) relative = "⚠ 과거 시각 선택됨";
        else if (diff.TotalMinutes < 1) relative = "잠시 후";
        else if (diff.TotalMinutes < 60) relative = $"{(int)diff.TotalMinutes}분 후";
        else if (diff.TotalHours < 24)
            relative = $"{(int)diff.TotalHours}시간 {(int)(diff.TotalMinutes % 60)}분 후";
        else relative = $"{(int)diff.TotalDays}일 후";

        string abs = target.ToString("M월 d일 (ddd) HH:mm",
            new System.Globalization.CultureInfo("ko-KR"));

        // The label stays empty for "none", for no selection and for an unknown tag.
        string repeat = "";
        if (RepeatCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            item.Tag is string r && r != "none")
        {
            repeat = r switch
            {
                "daily" => " · 매일 반복",
                "weekly" => " · 매주 반복",
                "monthly" => " · 매월 반복",
                _ => ""
            };
        }

        PreviewText.Text = $"{abs} ({relative}){repeat}";
    }

    private void Save_Click(object sender, MouseButtonEventArgs e)
    {
        var target = GetSelectedDateTime();
        // "none" is used when no repeat item is selected; otherwise the item's tag passes through
        // unchanged.
        string repeat = "none";
        if (RepeatCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string r)
            repeat = r;

        Result = new Reminder
        {
            NoteId = _noteId,
            RemindAt = target,
            RepeatType = repeat
        };
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        // The press is marked handled so it does not also reach parent mouse handlers.
        // DialogResult is never set here, so Result stays null.
        e.Handled = true;
        Close();
    }
}
