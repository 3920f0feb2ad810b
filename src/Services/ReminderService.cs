using StickyMemo.Models;

namespace StickyMemo.Services;

/// <summary>
/// Checks for due reminders every 30 seconds and raises ReminderTriggered for each, on the timer's
/// thread, with its note (null when the note is gone or in the trash). A repeating reminder moves
/// on to its next time after now; a one-off is removed.
/// </summary>
public class ReminderService
{
    public static ReminderService Instance { get; } = new();

    public event Action<Reminder, Note?>? ReminderTriggered;

    private readonly object _lock = new();
    private Timer? _timer;

    public void Start() => _timer ??= new Timer(_ => CheckDue(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void CheckDue()
    {
        // A slow tick must not overlap the next one, or a reminder could fire twice.
        if (!Monitor.TryEnter(_lock)) return;
        try
        {
            var db = DatabaseService.Instance;
            var now = DateTime.Now;
            foreach (var reminder in db.GetDueReminders(now))
            {
                var note = db.GetNote(reminder.NoteId);
                if (reminder.RepeatType is "daily" or "weekly" or "monthly")
                {
                    while (reminder.RemindAt <= now)
                        reminder.RemindAt = reminder.RepeatType switch
                        {
                            "daily" => reminder.RemindAt.AddDays(1),
                            "weekly" => reminder.RemindAt.AddDays(7),
                            _ => reminder.RemindAt.AddMonths(1),
                        };
                    db.SaveReminder(reminder);
                }
                else
                    db.DeleteReminder(reminder.Id);
                ReminderTriggered?.Invoke(reminder, note?.DeletedAt == null ? note : null);
            }
        }
        catch (Exception) { }
        finally { Monitor.Exit(_lock); }
    }
}
