/*
 * Holds one note's content and state fields as observable properties, so each generated setter
 * raises change notifications through ObservableObject for bound views.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace StickyMemo.ViewModels;

/// <summary>
/// メモ 1 件分のデータを持つ ViewModel。
/// プロパティは source generator で生成する（[ObservableProperty] attribute）。
/// </summary>
public partial class NoteItemViewModel : ObservableObject
{
  // [ObservableProperty] により、フィールド名 _id / _title / ... から
  // 大文字始まりの Id / Title / ... プロパティが生成される
  [ObservableProperty] private string _id = "";
  [ObservableProperty] private string _title = "";
  [ObservableProperty] private string _preview = "";
  /// <summary>
  /// Unlike the other string fields, which start empty, Color starts with a fixed hex color value.
  /// </summary>
  [ObservableProperty] private string _color = "#FFF9C4";
  [ObservableProperty] private string _categoryName = "";
  [ObservableProperty] private string _categoryColor = "";
  /// <summary>
  /// With no initializer, this stays at default(DateTime) until assigned.
  /// </summary>
  [ObservableProperty] private DateTime _updatedAt;
  [ObservableProperty] private bool _isDeleted;
  [ObservableProperty] private bool _isArchived;
  [ObservableProperty] private bool _isPinned;
  [ObservableProperty] private bool _isLocked;
  [ObservableProperty] private bool _isFavorite;
  [ObservableProperty] private int _attachmentCount;
  [ObservableProperty] private bool _isEmpty;
}
