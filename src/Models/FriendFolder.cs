/*
 * A named friend group; members live in friend_folder_members, keyed by friend code.
 */
namespace StickyMemo.Models;

public class FriendFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#42A5F5";
    public int SortOrder { get; set; }
}
