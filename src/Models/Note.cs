/*
 * One row of the notes table, with one property per column, read and written by DatabaseService. A
 * new instance gets a fresh Guid id and has CreatedAt and UpdatedAt set to the local time at
 * construction.
 */
namespace StickyMemo.Models;

public class Note
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string? ContentRich { get; set; }
    public string ContentType { get; set; } = "text";
    public string Color { get; set; } = "#FFF9C4";
    public double Opacity { get; set; } = 1.0;
    public string FontFamily { get; set; } = "맑은 고딕";
    public double FontSize { get; set; } = 14;
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double Width { get; set; } = 280;
    public double Height { get; set; } = 320;
    public bool IsFolded { get; set; }
    public bool IsPinned { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public string? LockHash { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsSent { get; set; }
    public string? CategoryId { get; set; }
    public string? TargetFriendCode { get; set; }
    public string? TargetFriendName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// A non-null DeletedAt puts the note in the trash, whatever ArchivedAt holds.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Set while DeletedAt is null, the note counts as archived. When both are null the note is
    /// active, visible or hidden.
    /// </summary>
    public DateTime? ArchivedAt { get; set; }
}
