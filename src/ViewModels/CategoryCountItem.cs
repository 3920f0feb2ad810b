/*
 * Holds a category's Id, Name and Color strings, defaulting to empty, plus an integer count.
 */
namespace StickyMemo.ViewModels;

/// <summary>カテゴリの Id/Name/Color + 件数を持つ。</summary>
public class CategoryCountItem
{
  public int Count { get; set; }
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  public string Color { get; set; } = "";
}
