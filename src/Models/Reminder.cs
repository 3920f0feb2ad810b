/*
 * One note's reminder; DatabaseService.GetDueReminders returns it once RemindAt is at or before
 * the given time.
 */
namespace StickyMemo.Models;

public class Reminder
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string NoteId { get; set; } = "";
    public DateTime RemindAt { get; set; }
    /// <summary>"none", "daily", "weekly" or "monthly".</summary>
    public string RepeatType { get; set; } = "none";
}
