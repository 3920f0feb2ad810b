/*
 * A note category, saved by DatabaseService and listed by SortOrder, then Name.
 */
namespace StickyMemo.Models;

public class Category
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#90A4AE";
    public int SortOrder { get; set; }
}
