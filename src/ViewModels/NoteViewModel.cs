/*
 * Wraps a Note model for binding: each observable property starts from the model's value, and its
 * change handler copies the new value back into the model and restarts a 500 ms timer, so a burst
 * of edits ends in a single write through DatabaseService. The hide, archive, delete and duplicate
 * actions change the model or the database directly and report to subscribers through events.
 * SuppressSave stops handlers from scheduling writes while still letting them update the model.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.ViewModels;

public partial class NoteViewModel : ObservableObject
{
    public Note Model { get; }
    private readonly DispatcherTimer _saveTimer;
    private bool _suppressSave;
    /// <summary>
    /// Height to restore after unfolding; it stays 300 until Height changes while unfolded or a
    /// fold records the current height.
    /// </summary>
    private double _unfoldedHeight = 300;

    public double UnfoldedHeight => _unfoldedHeight;

    public NoteViewModel(Note model)
    {
        Model = model;

        // Writing backing fields instead of properties skips the change handlers, so loading
        // neither schedules a save nor updates _unfoldedHeight, which stays 300 even when the note
        // is taller.
        _title = model.Title;
        _content = model.Content;
        _contentRich = model.ContentRich;
        _contentType = model.ContentType;
        _color = model.Color;
        _opacity = model.Opacity;
        _fontFamily = model.FontFamily;
        _fontSize = model.FontSize;
        _posX = model.PosX;
        _posY = model.PosY;
        _width = model.Width;
        _height = model.Height;
        _isFolded = model.IsFolded;
        _isPinned = model.IsPinned;
        _isVisible = model.IsVisible;
        _categoryId = model.CategoryId;

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Stopping inside Tick makes the timer fire once per burst of edits instead of every 500
        // ms.
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveToDb();
        };
    }

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _content;
    [ObservableProperty] private string? _contentRich;
    [ObservableProperty] private string _contentType;
    [ObservableProperty] private string _color;
    [ObservableProperty] private double _opacity;
    [ObservableProperty] private string _fontFamily;
    [ObservableProperty] private double _fontSize;
    [ObservableProperty] private double _posX;
    [ObservableProperty] private double _posY;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;
    [ObservableProperty] private bool _isFolded;
    [ObservableProperty] private bool _isPinned;
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string? _categoryId;
    [ObservableProperty] private bool _isEditing;

    public event Action<Note>? NoteCreated;

    public event Action<NoteViewModel>? DeleteRequested;
    public event Action<NoteViewModel>? HideRequested;

    public void RequestDelete()
    {
        // Stamps DeletedAt on the in-memory model, soft-deletes the row by id, then notifies
        // subscribers.
        Model.DeletedAt = DateTime.Now;
        DatabaseService.Instance.SoftDeleteNote(Model.Id);
        DeleteRequested?.Invoke(this);
    }

    public void RequestHide()
    {
        // Sets the model's flag as well as the property, and saves at once instead of through the
        // timer, unlike the Hide command, which schedules a save and raises no event.
        IsVisible = false;
        Model.IsVisible = false;
        SaveToDb();
        HideRequested?.Invoke(this);
    }

    [RelayCommand]
    private void ToggleFold() => IsFolded = !IsFolded;

    [RelayCommand]
    private void TogglePin() => IsPinned = !IsPinned;

    [RelayCommand]
    private void Hide()
    {
        IsVisible = false;
        Model.IsVisible = false;
        ScheduleSave();
    }

    [RelayCommand]
    private void SetColor(string color) => Color = color;

    [RelayCommand]
    private void Delete() => RequestDelete();

    [RelayCommand]
    private void Archive()
    {
        // Saves immediately and raises no event.
        Model.ArchivedAt = DateTime.Now;
        Model.IsVisible = false;
        IsVisible = false;
        SaveToDb();
    }

    [RelayCommand]
    private void Duplicate()
    {
        // The copy sits 30 units right and down from the original; fields not listed here take
        // Note's defaults. It is saved before NoteCreated fires, so subscribers receive a stored
        // note.
        var copy = new Note
        {
            Title = Model.Title,
            Content = Model.Content,
            ContentRich = Model.ContentRich,
            ContentType = Model.ContentType,
            Color = Model.Color,
            Opacity = Model.Opacity,
            FontFamily = Model.FontFamily,
            FontSize = Model.FontSize,
            PosX = Model.PosX + 30,
            PosY = Model.PosY + 30,
            Width = Model.Width,
            Height = Model.Height,
            CategoryId = Model.CategoryId,
        };
        DatabaseService.Instance.SaveNote(copy);
        NoteCreated?.Invoke(copy);
    }

    private void ScheduleSave()
    {
        // While suppressed, handlers still update Model but nothing is scheduled; a timer already
        // running still fires.
        if (_suppressSave) return;
        // Restarting the interval debounces: edits at 0, 200 and 400 ms lead to one save at about
        // 900 ms.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void SaveToDb()
    {
        Model.UpdatedAt = DateTime.Now;
        DatabaseService.Instance.SaveNote(Model);
    }

    public void SuppressSave(bool suppress) => _suppressSave = suppress;

    partial void OnTitleChanged(string value) { Model.Title = value; ScheduleSave(); }
    partial void OnContentChanged(string value) { Model.Content = value; ScheduleSave(); }
    partial void OnContentRichChanged(string? value) { Model.ContentRich = value; ScheduleSave(); }
    partial void OnColorChanged(string value) { Model.Color = value; ScheduleSave(); }
    partial void OnOpacityChanged(double value) { Model.Opacity = value; ScheduleSave(); }
    partial void OnFontFamilyChanged(string value) { Model.FontFamily = value; ScheduleSave(); }
    partial void OnFontSizeChanged(double value) { Model.FontSize = value; ScheduleSave(); }
    partial void OnPosXChanged(double value) { Model.PosX = value; ScheduleSave(); }
    partial void OnPosYChanged(double value) { Model.PosY = value; ScheduleSave(); }
    partial void OnWidthChanged(double value) { Model.Width = value; ScheduleSave(); }
    partial void OnHeightChanged(double value)
    {
        Model.Height = value;
        // Heights set while folded are not recorded, so the remembered unfolded height survives
        // the fold.
        if (!IsFolded) _unfoldedHeight = value;
        ScheduleSave();
    }
    partial void OnIsFoldedChanged(bool value)
    {
        Model.IsFolded = value;
        // Records the height at the moment of folding, before anything shrinks it; folding at 420
        // sets _unfoldedHeight to 420.
        if (value) _unfoldedHeight = Height;
        ScheduleSave();
    }
    partial void OnIsPinnedChanged(bool value) { Model.IsPinned = value; ScheduleSave(); }
    partial void OnCategoryIdChanged(string? value) { Model.CategoryId = value; ScheduleSave(); }
}
