/*
 * Holds one friend's display fields and two flags as plain settable properties, with no behavior.
 */
namespace StickyMemo.ViewModels;

public class FriendListItem
{
    public string Id { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string FriendCode { get; set; } = "";
    public bool IsOnline { get; set; }
    public bool IsRecent { get; set; }
}
