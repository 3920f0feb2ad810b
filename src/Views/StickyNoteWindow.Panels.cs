/*
 * Shows, adds and removes a note's attachments, and builds the context menu used while the note is
 * folded. Each note's attachments are files in a per-note folder under local application data.
 * Image pick, file attach and clipboard paste all copy or save into that folder through
 * GetAttachmentsFolder, then insert a reference into the body, then call RefreshAttachmentStrip.
 * That call rebuilds the tile strip from the folder's current contents, so the disk is the only
 * state the strip reads. Every editing entry point returns early when the note is locked.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using StickyMemo.ViewModels;

namespace StickyMemo.Views;

/// <summary>
/// 첨부 스트립(미리보기 썸네일) + 이미지/파일 삽입 + 접힌 상태 메뉴
/// </summary>
public partial class StickyNoteWindow
{
    /// <summary>첨부 스트립 갱신 — 이미지는 썸네일 미리보기, 파일은 확장자 아이콘</summary>
    public void RefreshAttachmentStrip()
    {
        // The strip is rebuilt from scratch on every call, so the old tiles are dropped before the
        // folder is read again.
        AttachmentList.Items.Clear();
        // This path matches GetAttachmentsFolder but does not create the folder. A note that never
        // had attachments leaves no empty directory behind.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StickyMemo", "attachments", _vm.Model.Id);
        // A missing folder and an empty folder both collapse the bar, and both return before the
        // bar is made visible at the end.
        if (!Directory.Exists(folder)) { AttachmentBar.Visibility = Visibility.Collapsed; return; }
        var files = Directory.GetFiles(folder);
        if (files.Length == 0) { AttachmentBar.Visibility = Visibility.Collapsed; return; }

        foreach (var path in files)
        {
            // The extension is lowercased so "PHOTO.JPG" still matches the image list below.
            var ext = Path.GetExtension(path).ToLower();
            bool isImg = ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";

            var tile = new Border
            {
                Width = 56, Height = 56,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 5, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ClipToBounds = true,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(24, 0, 0, 0)),
                ToolTip = Path.GetFileName(path)
            };

            if (isImg)
            {
                // 이미지: 실제 썸네일 미리보기
                try
                {
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(path);
                    // Decoding at 112 pixels wide gives twice the 56-pixel tile width, instead of
                    // decoding the full-size image.
                    bi.DecodePixelWidth = 112; // 썸네일용 디코드 (메모리 절약)
                    // With OnLoad the file is read completely during EndInit, so the tile does not
                    // keep the file open. Deleting it from the menu can then still succeed.
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    // Freezing makes the bitmap read-only after loading, and it stays usable as a
                    // shared image source.
                    bi.Freeze();
                    tile.Child = new System.Windows.Controls.Image
                    {
                        Source = bi,
                        Stretch = System.Windows.Media.Stretch.UniformToFill
                    };
                }
                catch
                {
                    // 로드 실패 시 아이콘으로 폴백
                    tile.Child = new TextBlock
                    {
                        Text = "📷", FontSize = 20,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                }
            }
            else
            {
                // 일반 파일: 확장자 표시
                var stack = new StackPanel
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                stack.Children.Add(new TextBlock
                {
                    Text = "📄", FontSize = 18,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
                // The label shows the extension without its dot, uppercased: "report.pdf" shows
                // "PDF". A file with no extension gets an empty label.
                stack.Children.Add(new TextBlock
                {
                    Text = ext.TrimStart('.').ToUpper(), FontSize = 8, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Opacity = 0.6
                });
                tile.Child = stack;
            }

            // A left click opens the file with the shell's default program. Any failure is
            // swallowed, so a missing or unassociated file does nothing.
            tile.MouseLeftButtonUp += (_, _) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
                catch { }
            };

            // 우클릭 컨텍스트 메뉴 (새 ContextMenu 인스턴스로 부모 트리 문제 회피)
            var ctx = new System.Windows.Controls.ContextMenu();
            // Resource references, rather than fixed brushes, let the menu follow theme changes.
            ctx.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "MenuBackground");
            ctx.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MenuForeground");

            // Only image tiles get the insert item and its separator, so file tiles start directly
            // with Delete.
            if (isImg)
            {
                var insertMi = new MenuItem { Header = "📥 본문에 삽입" };
                insertMi.Click += (_, _) => InsertImageIntoBody(path);
                ctx.Items.Add(insertMi);
                ctx.Items.Add(new Separator());
            }

            // Each lambda in this loop captures its own path, because the foreach variable is
            // fresh on every iteration.
            var deleteMi = new MenuItem { Header = Services.LocalizationService.T("Ctx.Delete") };
            deleteMi.Click += (_, _) =>
            {
                // A failed delete is ignored, but the strip is still rebuilt from disk. A file
                // that could not be deleted simply reappears.
                try { File.Delete(path); } catch { }
                RefreshAttachmentStrip();
            };
            ctx.Items.Add(deleteMi);

            var openFolder = new MenuItem { Header = Services.LocalizationService.T("Ctx.OpenFolder") };
            openFolder.Click += (_, _) =>
            {
                // This opens the note's attachment folder itself, not the single file.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true }); }
                catch { }
            };
            ctx.Items.Add(openFolder);

            tile.ContextMenu = ctx;
            AttachmentList.Items.Add(tile);
        }

        AttachmentBar.Visibility = Visibility.Visible;
    }

    /// <summary>커서 위치에 텍스트 삽입</summary>
    private void InsertAtCaret(string text)
    {
        // A locked note ignores the insert entirely, even though callers may already have copied a
        // file.
        if (_vm.Model.IsLocked) return;
        InsertTextAtCaret(text);
        // Focus goes back to the text box so typing continues at the inserted text.
        ContentTextBox.Focus();
    }

    /// <summary>이 메모의 첨부 폴더 경로</summary>
    private string GetAttachmentsFolder()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StickyMemo", "attachments", _vm.Model.Id);
        // CreateDirectory does nothing when the folder already exists, so calling this before
        // every write is harmless.
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>이미지 파일 선택 → 첨부 폴더로 복사 → 본문에 이미지 삽입</summary>
    private void InsertImageFromFile()
    {
        if (_vm.Model.IsLocked) return;
        var dlg = new OpenFileDialog
        {
            Filter = "이미지 파일|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|모든 파일|*.*",
            Title = "이미지 삽입"
        };
        // The copy, the body insert and the refresh only happen when the dialog returns true;
        // cancelling leaves everything unchanged.
        if (dlg.ShowDialog() == true)
        {
            var copied = CopyToAttachments(dlg.FileName);
            // The body refers to the copy inside the note's folder, not to the file the user
            // picked.
            InsertImageIntoBody(copied);
            RefreshAttachmentStrip();
        }
    }

    /// <summary>일반 파일 첨부 → 첨부 폴더로 복사 → [📄 파일명] 삽입</summary>
    private void InsertFileAttachment()
    {
        if (_vm.Model.IsLocked) return;
        var dlg = new OpenFileDialog { Title = "파일 첨부" };
        if (dlg.ShowDialog() == true)
        {
            var copied = CopyToAttachments(dlg.FileName);
            // The marker uses the copy's name, so a renamed copy such as "a_142305.png" appears
            // under that name. The blank lines around it put it on its own line.
            InsertAtCaret($"\n[📄 {Path.GetFileName(copied)}]\n");
            RefreshAttachmentStrip();
        }
    }

    /// <summary>파일을 첨부 폴더로 복사하고 복사본 경로 반환</summary>
    private string CopyToAttachments(string sourcePath)
    {
        var dir = GetAttachmentsFolder();
        var fileName = Path.GetFileName(sourcePath);
        var dest = Path.Combine(dir, fileName);
        // On a name clash the copy gets a time-of-day suffix, e.g. "a.png" becomes "a_142305.png"
        // at 14:23:05, and a further clash in that second a counter: "a_142305_2.png".
        if (File.Exists(dest))
        {
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            var stem = $"{name}_{DateTime.Now:HHmmss}";
            dest = Path.Combine(dir, stem + ext);
            for (int n = 2; File.Exists(dest); n++)
                dest = Path.Combine(dir, $"{stem}_{n}{ext}");
        }
        // File.Copy is called without overwrite, which is why a free name is found above first.
        // Copy errors are not caught here, so they reach the caller before any insert or refresh
        // runs.
        File.Copy(sourcePath, dest);
        return dest;
    }

    /// <summary>클립보드 이미지를 첨부 폴더에 저장하고 본문에 삽입</summary>
    private void PasteClipboardImage()
    {
        if (_vm.Model.IsLocked) return;
        // ContainsImage only reports a format, and GetImage can still return null. That case
        // returns silently, without the message below.
        if (System.Windows.Clipboard.ContainsImage())
        {
            var bmp = System.Windows.Clipboard.GetImage();
            if (bmp == null) return;

            var dir = GetAttachmentsFolder();
            // The date and seconds in the name keep separate pastes apart, and a second paste in
            // the same second gets a counter: "clipboard_20250101_142305_2.png".
            var fileName = $"clipboard_{DateTime.Now:yyyyMMdd_HHmmss}";
            var dest = Path.Combine(dir, fileName + ".png");
            // The counter starts at 2 because the plain name counts as the first.
            for (int n = 2; File.Exists(dest); n++)
                dest = Path.Combine(dir, $"{fileName}_{n}.png");

            // 비트맵 → PNG 파일 저장
            using (var stream = new FileStream(dest, FileMode.Create))
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                encoder.Save(stream);
            }

            // The using block has closed the stream by this point, so the PNG is fully written
            // before it is inserted and before the strip reads it.
            InsertImageIntoBody(dest);
            RefreshAttachmentStrip();
        }
        else
        {
            // 이미지가 없으면 안내 메시지 표시
            System.Windows.MessageBox.Show("클립보드에 이미지가 없습니다.", "StickyMemo");
        }
    }

    /// <summary>트래핑된 Ctrl+V — 클립보드에 이미지가 있으면 자동 첨부, 없으면 기본 붙여넣기</summary>
    private void PasteWithImageDetect()
    {
        if (_vm.Model.IsLocked) return;
        // If there is no image, the text box's own paste runs, so ordinary text pasting is
        // unchanged.
        if (System.Windows.Clipboard.ContainsImage())
            PasteClipboardImage();
        else
            ContentTextBox.Paste();
    }

    /// <summary>선택 영역(또는 빈 곳)에 하이퍼링크 삽입</summary>
    private void InsertLink()
    {
        if (_vm.Model.IsLocked) return;
        InsertLinkAtSelection();
    }

    // ==================== 접힌 상태 컨텍스트 메뉴 ====================

    private void BuildFoldedMenu()
    {
        // A new menu is built on each call and kept in _foldedMenu. Items that depend on settings
        // or the database show their state as of the last build.
        var menu = new ContextMenu { Padding = new Thickness(4) };
        menu.SetResourceReference(ContextMenu.BackgroundProperty, "MenuBackground");
        menu.SetResourceReference(ContextMenu.ForegroundProperty, "MenuForeground");
        menu.SetResourceReference(ContextMenu.BorderBrushProperty, "MenuBorder");

        var unfoldItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.Unfold") };
        unfoldItem.FontWeight = FontWeights.Medium;
        // Unfold goes through the view model's fold toggle, the same command path as a normal fold
        // change.
        unfoldItem.Click += (_, _) => _vm.ToggleFoldCommand.Execute(null);
        menu.Items.Add(unfoldItem);

        var titleItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.EditTitle") };
        titleItem.Click += (_, _) => EnterTitleEditMode();
        menu.Items.Add(titleItem);

        menu.Items.Add(new Separator());

        var colorMenu = BuildColorSubmenu();
        var categoryMenu = BuildCategorySubmenu();
        menu.Items.Add(colorMenu);
        menu.Items.Add(categoryMenu);

        menu.Items.Add(new Separator());

        var duplicateItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.Duplicate") };
        duplicateItem.Click += (_, _) => _vm.DuplicateCommand.Execute(null);
        menu.Items.Add(duplicateItem);

        var hideItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.Hide") };
        // The view model is told first, and then the window fades out; Archive below uses the same
        // order.
        hideItem.Click += (_, _) => { _vm.RequestHide(); FadeOutAndClose(); };
        menu.Items.Add(hideItem);

        var archiveItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.Archive") };
        archiveItem.Click += (_, _) => { _vm.ArchiveCommand.Execute(null); FadeOutAndClose(); };
        menu.Items.Add(archiveItem);

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.Delete") };
        deleteItem.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        deleteItem.Click += (_, _) =>
        {
            // The sound plays before the delete request, so it starts while the window is still
            // fading out.
            Services.NotificationService.Instance.Play(Services.SoundEvent.Delete);
            _vm.RequestDelete(); FadeOutAndClose();
        };
        menu.Items.Add(deleteItem);

        // ── 보내기 메뉴 (Quick Send) ──
        var settings = Services.SettingsService.Instance.Load();
        // The send item only appears when online mode is on and a token is stored.
        if (settings.OnlineEnabled && !string.IsNullOrEmpty(settings.OnlineToken))
        {
            menu.Items.Add(new Separator());

            // With a stored target friend, the localized format string gets the name as its
            // argument; otherwise a generic label is used.
            var targetName = !string.IsNullOrEmpty(_vm.Model.TargetFriendName)
                ? string.Format(Services.LocalizationService.T("Ctx.SendToFriendName"), _vm.Model.TargetFriendName)
                : Services.LocalizationService.T("Ctx.SendToFriend");

            // InputGestureText only displays "Ctrl+S" beside the item; it does not bind the key.
            var sendItem = new MenuItem { Header = targetName, InputGestureText = "Ctrl+S" };
            // The null-conditional call means the click does nothing when no handler is attached
            // to SendMemoRequested.
            sendItem.Click += (_, _) => SendMemoRequested?.Invoke(this);
            menu.Items.Add(sendItem);
        }

        _foldedMenu = menu;
    }

    private MenuItem BuildColorSubmenu()
    {
        var colorMenu = new MenuItem { Header = Services.LocalizationService.T("Ctx.ColorChange") };
        // There are twelve hex and name pairs. The hex string is both parsed for the swatch and
        // stored as the note colour.
        var colors = new[]
        {
            ("#FFF9C4", "노란색"), ("#F8BBD0", "분홍색"), ("#B3E5FC", "하늘색"),
            ("#C8E6C9", "연두색"), ("#E1BEE7", "보라색"), ("#FFE0B2", "주황색"),
            ("#FFCCBC", "코랄"), ("#B2DFDB", "민트"), ("#D1C4E9", "라벤더"),
            ("#FECDD2", "피치"), ("#F5F5F5", "회색"), ("#FFFFFF", "흰색"),
        };
        foreach (var (c, name) in colors)
        {
            var item = new MenuItem { Header = name };
            item.Icon = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c)),
                BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#66000000")),
                BorderThickness = new Thickness(1)
            };
            // The view model receives the hex string itself, for example "#B3E5FC" for the
            // sky-blue entry.
            item.Click += (_, _) => _vm.Color = c;
            colorMenu.Items.Add(item);
        }
        return colorMenu;
    }

    private MenuItem BuildCategorySubmenu()
    {
        var categoryMenu = new MenuItem { Header = Services.LocalizationService.T("Ctx.Category") };

        var noneItem = new MenuItem { Header = Services.LocalizationService.T("Ctx.CategoryNone") };
        // Clearing the category sets the id to null and empties the label, so the label does not
        // keep the old name.
        noneItem.Click += (_, _) => { _vm.CategoryId = null; CategoryLabel.Text = ""; };
        categoryMenu.Items.Add(noneItem);

        categoryMenu.Items.Add(new Separator());

        // Categories are read from the database when the submenu is built, so ones added later
        // appear only after a rebuild.
        var categories = Services.DatabaseService.Instance.GetCategories();
        foreach (var cat in categories)
        {
            var catItem = new MenuItem { Header = cat.Name };
            catItem.Icon = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cat.Color))
            };
            // The id and name are copied into locals captured by the click handler, which sets the
            // view model and the label together.
            var id = cat.Id; var name = cat.Name;
            catItem.Click += (_, _) => { _vm.CategoryId = id; CategoryLabel.Text = name; };
            categoryMenu.Items.Add(catItem);
        }

        return categoryMenu;
    }
}
