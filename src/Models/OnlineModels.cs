/*
 * Plain data classes for friends, friend requests, shared memos with their attachments, workspaces
 * and invites, with no behaviour of their own. Defaults come only from the initializers: strings
 * start empty, roles start as "member", and list properties start as empty lists, so a new
 * instance never holds a null list.
 */
namespace StickyMemo.Models;

// The memo server's JSON, read by OnlineService with camelCase names.

public class Friend
{
    public string Id { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string FriendCode { get; set; } = "";
    public bool IsOnline { get; set; }
    /// <summary>
    /// Nullable, so a friend can have no last-seen time at all.
    /// </summary>
    public DateTime? LastSeen { get; set; }
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Nullable, like LastSeen; null means no time is set.
    /// </summary>
    public DateTime? LastSentAt { get; set; }
    /// <summary>
    /// A plain count that starts at 0.
    /// </summary>
    public int UnreadCount { get; set; }
}

public class FriendRequest
{
    public string Nickname { get; set; } = "";
    public string FriendCode { get; set; } = "";
}

public class SharedAttachment
{
    /// <summary>
    /// The only nullable member here; FileUrl always has a string.
    /// </summary>
    public string? FileName { get; set; }
    public string FileUrl { get; set; } = "";
}

public class SharedMemo
{
    public string Id { get; set; } = "";
    public string SenderFriendCode { get; set; } = "";
    public string SenderNickname { get; set; } = "";
    public string? Title { get; set; }
    public string Content { get; set; } = "";
    public string? ContentRich { get; set; }
    public string Color { get; set; } = "#FFF9C4";
    public string FontFamily { get; set; } = "맑은 고딕";
    public double FontSize { get; set; } = 14;
    /// <summary>
    /// Nullable, unlike Note's Width and Height, so a memo can carry no size.
    /// </summary>
    public double? Width { get; set; }
    public double? Height { get; set; }
    /// <summary>
    /// Not nullable; left unset it holds default(DateTime).
    /// </summary>
    public DateTime SentAt { get; set; }
    /// <summary>
    /// Starts empty, so a memo with no attachments still has a list to enumerate.
    /// </summary>
    public List<SharedAttachment> Attachments { get; set; } = new();
}

public class Workspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public string Role { get; set; } = "member";
    /// <summary>
    /// A count that starts at 0.
    /// </summary>
    public int MemberCount { get; set; }
}

public class WorkspaceGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
}

public class WorkspaceMember
{
    /// <summary>
    /// Nullable, while Nickname and FriendCode always hold a string.
    /// </summary>
    public string? UserId { get; set; }
    public string Nickname { get; set; } = "";
    public string FriendCode { get; set; } = "";
    /// <summary>
    /// Nullable; null means no group is given.
    /// </summary>
    public string? GroupId { get; set; }
    public string Role { get; set; } = "member";
}

public class WorkspaceDetail
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts as "member", like the Role fields above.
    /// </summary>
    public string MyRole { get; set; } = "member";
    public List<WorkspaceGroup> Groups { get; set; } = new();
    public List<WorkspaceMember> Members { get; set; } = new();
}

public class CreatedInvite
{
    public string Code { get; set; } = "";
}

public class InviteInfo
{
    public string InviterNickname { get; set; } = "";
    /// <summary>
    /// Nullable, while InviterNickname always holds a string.
    /// </summary>
    public string? WorkspaceName { get; set; }
}
