namespace StickyMemo.Models;

/// <summary>A note to be sent to a friend at a later time; Status is "pending", "sent", "failed" or "cancelled".</summary>
public class ScheduledSend
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string NoteId { get; set; } = "";
    public string FriendCode { get; set; } = "";
    public string FriendName { get; set; } = "";
    public DateTime SendAt { get; set; }
    public string Status { get; set; } = "pending";
    public string? ErrorMessage { get; set; }
}
