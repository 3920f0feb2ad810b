/*
 * Builds the full right-click menu for an unfolded note and runs the window-level actions it
 * offers: closing with an animation, exporting to a file, showing the category, and switching
 * between folded and unfolded geometry. Most menu clicks forward to the view model, to
 * DatabaseService or SettingsService. UpdateFoldState shares _unfoldedWidth, _unfoldedHeight and
 * _rightEdge across toggles, so unfolding restores the size and right edge that folding recorded.
 * The _closing and _isAnimating flags guard against overlapping close or fold work.
 * SavePositionToModel is the one place where this code pushes window geometry back into the view
 * model and the database.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using StickyMemo.Models;
using StickyMemo.Services;
using StickyMemo.ViewModels;

using System.IO;

namespace StickyMemo.Views;

public partial class StickyNoteWindow : Window
{
    /// <summary>
    /// 펼침 상태의 우클릭 컨텍스트 메뉴. 색/잠금/숨기기/서식/분류/
    /// 즐겨찾기/리마인더/내보내기/삭제 등 펼침에서만 쓰이는 전체 옵션.
    /// </summary>
    private void BuildUnfoldedMenu()
    {
        // The menu is built once and kept in _unfoldedMenu. Labels computed here, such as the lock
        // text, favorite checkmarks and scheduled-send rows, show the state at build time and stay
        // that way until the menu is built again.
        var menu = new ContextMenu();
        // 컨텍스트 메뉴에 부드러운 패딩 + 메뉴 배경/글자색 리소스로 다크/라이트 자동 전환
        menu.Padding = new Thickness(4);
        // SetResourceReference keeps a live resource lookup, so a theme switch recolors the menu
        // without rebuilding it. The delete item's FindResource below reads its brush only once.
        menu.SetResourceReference(ContextMenu.BackgroundProperty, "MenuBackground");
        menu.SetResourceReference(ContextMenu.ForegroundProperty, "MenuForeground");
        menu.SetResourceReference(ContextMenu.BorderBrushProperty, "MenuBorder");

        // 색상 서브메뉴 (기본 + 사용자 팔레트 + 새로 만들기)
        var colorSub = BuildColorSubmenu();
        menu.Items.Add(colorSub);

        // 투명도 서브메뉴
        var opacityItem = new MenuItem { Header = LocalizationService.T("Ctx.Opacity") };
        // Each percentage becomes a fraction for the view model, so 70 is stored as 0.7.
        foreach (var pct in new[] { 100, 90, 80, 70, 60, 50, 40 })
        {
            var item = new MenuItem { Header = $"{pct}%" };
            // The value is computed inside the loop body, so each click handler keeps its own
            // number.
            var val = pct / 100.0;
            item.Click += (_, _) => _vm.Opacity = val;
            opacityItem.Items.Add(item);
        }
        menu.Items.Add(opacityItem);

        // ── 글꼴 / 크기 (그룹화) ──
        var fontSub = new MenuItem { Header = LocalizationService.T("Ctx.Font") };
        foreach (var font in new[] { "맑은 고딕", "나눔고딕", "D2Coding", "Consolas", "Arial" })
        {
            var fItem = new MenuItem { Header = font, FontFamily = new System.Windows.Media.FontFamily(font) };
            // In C# the foreach variable is new on every pass, so each handler keeps the font it
            // was created with.
            fItem.Click += (_, _) => _vm.FontFamily = font;
            fontSub.Items.Add(fItem);
        }
        fontSub.Items.Add(new Separator());
        // 크기 서브메뉴
        var sizeSub = new MenuItem { Header = LocalizationService.T("Ctx.Size") };
        foreach (var sz in new[] { 10, 12, 13, 14, 16, 18, 20, 24 })
        {
            var sItem = new MenuItem { Header = $"{sz}pt" };
            sItem.Click += (_, _) => _vm.FontSize = sz;
            sizeSub.Items.Add(sItem);
        }
        fontSub.Items.Add(sizeSub);
        menu.Items.Add(fontSub);
        menu.Items.Add(new Separator());

        // 분류(그룹) 서브메뉴
        var catSub = BuildCategorySubmenu();
        menu.Items.Add(catSub);

        // Favorites submenu (Ctrl+Shift+1~9 slots)
        var favSub = new MenuItem { Header = LocalizationService.T("Ctx.Favorite") };
        // Favorites are read once, as a map from slot to note id. A slot whose id equals this
        // note's Id gets a trailing ✓. For example, if slot 3 holds this note, its header reads
        // "#3 (Ctrl+Shift+3) ✓".
        var favMap = DatabaseService.Instance.GetFavorites();
        for (int slot = 1; slot <= 9; slot++)
        {
            // A for-loop variable is shared across passes. Without this copy, every handler would
            // see the final value 10.
            var s = slot;
            bool isCurrentFav = favMap.TryGetValue(slot, out var fid) && fid == _vm.Model.Id;
            var item = new MenuItem { Header = $"#{slot} (Ctrl+Shift+{slot})" + (isCurrentFav ? " ✓" : "") };
            item.Click += (_, _) => DatabaseService.Instance.SetFavorite(s, _vm.Model.Id);
            favSub.Items.Add(item);
        }
        favSub.Items.Add(new Separator());
        var removeFavItem = new MenuItem { Header = LocalizationService.T("Ctx.RemoveFavorite") };
        removeFavItem.Click += (_, _) =>
        {
            // The favorites are read again at click time rather than reusing favMap, so slots
            // assigned after the menu was built are cleared too. Every slot that points at this
            // note is set to null.
            var currentFavs = DatabaseService.Instance.GetFavorites();
            foreach (var kv in currentFavs.Where(kv => kv.Value == _vm.Model.Id))
                DatabaseService.Instance.SetFavorite(kv.Key, null);
        };
        favSub.Items.Add(removeFavItem);
        menu.Items.Add(favSub);

        // Reminder
        var remindItem = new MenuItem { Header = LocalizationService.T("Ctx.Reminder") };
        remindItem.Click += (_, _) =>
        {
            var dialog = new ReminderDialog(_vm.Model.Id);
            // The reminder is saved only when the dialog returns true and has a Result.
            // Cancelling, or a null result, saves nothing.
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                DatabaseService.Instance.SaveReminder(dialog.Result);
            }
        };
        menu.Items.Add(remindItem);

        // ── 예약 전송 목록 (없으면 섹션 자체 생략) ──
        var schedSends = DatabaseService.Instance.GetScheduledSendsForNote(_vm.Model.Id);
        // The whole section is skipped when there are no scheduled sends. The count in the header
        // is fixed at build time, so a cancelled send stays listed until the menu is rebuilt.
        if (schedSends.Count > 0)
        {
            var schedSub = new MenuItem { Header = $"⏰ 예약 전송 {schedSends.Count}건" };
            foreach (var send in schedSends)
            {
                var row = new MenuItem { Header = $"{send.FriendName} — {send.SendAt:M/d HH:mm}  [취소]" };
                row.Click += (_, _) =>
                {
                    var r = MessageBox.Show(
                        $"{send.FriendName}에게 {send.SendAt:M/d HH:mm} 예약 전송을 취소하시겠습니까?",
                        "예약 전송 취소", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    // Only a Yes answer cancels, and it cancels by the send's Id. The friend name
                    // and time appear only in the text shown to the user.
                    if (r == MessageBoxResult.Yes)
                        DatabaseService.Instance.CancelScheduledSend(send.Id);
                };
                schedSub.Items.Add(row);
            }
            menu.Items.Add(schedSub);
        }
        menu.Items.Add(new Separator());

        // 날짜/시간 삽입 (Ctrl+D)
        var insertDtItem = new MenuItem { Header = LocalizationService.T("Ctx.InsertDateTime"), InputGestureText = "Ctrl+D" };
        insertDtItem.Click += (_, _) =>
        {
            // The timestamp is appended on a new line at the end of the document, not at the caret;
            // the content sync then carries it to the view model.
            AppendPlainText("\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        };
        menu.Items.Add(insertDtItem);

        // 메모 내 검색 (Ctrl+F)
        var findItem = new MenuItem { Header = LocalizationService.T("Ctx.Find"), InputGestureText = "Ctrl+F" };
        findItem.Click += (_, _) => ToggleFindBar();
        menu.Items.Add(findItem);
        menu.Items.Add(new Separator());

        // 잠금 토글
        var lockItem = new MenuItem
        {
            Header = _vm.Model.IsLocked ? LocalizationService.T("Ctx.Unlock") : LocalizationService.T("Ctx.Lock")
        };
        // This reuses the lock button handler and passes null for the sender and arguments, so
        // that handler must not read either of them.
        lockItem.Click += (_, _) => BtnLock_Click(null!, null!);
        menu.Items.Add(lockItem);

        // 항상 위
        var pinItem = new MenuItem { Header = LocalizationService.T("Ctx.AlwaysOnTop") };
        pinItem.Click += (_, _) => _vm.TogglePinCommand.Execute(null);
        menu.Items.Add(pinItem);

        // 복제
        var dupItem = new MenuItem { Header = LocalizationService.T("Ctx.Duplicate") };
        dupItem.Click += (_, _) => _vm.DuplicateCommand.Execute(null);
        menu.Items.Add(dupItem);

        // 내보내기 (txt, md)
        var exportSub = new MenuItem { Header = LocalizationService.T("Ctx.Export") };
        var exportTxt = new MenuItem { Header = LocalizationService.T("Ctx.ExportTxt") };
        exportTxt.Click += (_, _) => ExportAs("txt");
        exportSub.Items.Add(exportTxt);
        var exportMd = new MenuItem { Header = LocalizationService.T("Ctx.ExportMd") };
        exportMd.Click += (_, _) => ExportAs("md");
        exportSub.Items.Add(exportMd);
        menu.Items.Add(exportSub);

        menu.Items.Add(new Separator());
        var setDefaultSizeItem = new MenuItem { Header = LocalizationService.T("Ctx.SetDefaultSize") };
        setDefaultSizeItem.Click += (_, _) =>
        {
            // Settings are loaded fresh so only the size fields change. A folded note stores just
            // FoldedWidth, because its height is fixed. An unfolded note stores both DefaultWidth
            // and DefaultHeight.
            var s = SettingsService.Instance.Load();
            if (_vm.IsFolded) s.FoldedWidth = Width;
            else { s.DefaultWidth = Width; s.DefaultHeight = Height; }
            SettingsService.Instance.Save(s);
        };
        menu.Items.Add(setDefaultSizeItem);

        menu.Items.Add(new Separator());

        // ── 위험/가벼운 액션 분리 ──
        // 1) Hide (Non-destructive, standard)
        var hideItem = new MenuItem { Header = "🙈  숨기기" };
        // Hide and delete follow the same order: play the sound, send the request to the view
        // model, then fade the window out and close it. Only the sound and the request differ.
        hideItem.Click += (_, _) =>
        {
            NotificationService.Instance.Play(SoundEvent.Close);
            _vm.RequestHide();
            FadeOutAndClose();
        };
        menu.Items.Add(hideItem);

        // Archive option
        var archiveItem = new MenuItem { Header = LocalizationService.T("Ctx.Archive") };
        // Archiving runs the view model command first, then closes the window with the same fade.
        archiveItem.Click += (_, _) =>
        {
            _vm.ArchiveCommand.Execute(null);
            FadeOutAndClose();
        };
        menu.Items.Add(archiveItem);

        // 2) Delete (Destructive, red)
        // "닫기(숨기기)" + "삭제"가 무확인으로 나란히 있어 실수로 메모를 잃던 문제 —
        // 파괴적 옵션은 빨간 글씨로 구분. 소프트-삭제라 영구 손실은 아니나 명확히 표시.
        var deleteItem = new MenuItem
        {
            Header = LocalizationService.T("Ctx.Delete"),
            Foreground = (SolidColorBrush)FindResource("DangerBrush")
        };
        deleteItem.Click += (_, _) =>
        {
            NotificationService.Instance.Play(SoundEvent.Delete);
            _vm.RequestDelete();
            FadeOutAndClose();
        };
        menu.Items.Add(deleteItem);

        // 친구에게 보내기 — 온라인 사용자만 노출
        var online = SettingsService.Instance.Load();
        // The send item appears only when online mode is enabled and a token is present.
        // InputGestureText only displays "Ctrl+S" and does not bind the key.
        if (online.OnlineEnabled && !string.IsNullOrEmpty(online.OnlineToken))
        {
            menu.Items.Add(new Separator());
            var sendLabel = !string.IsNullOrEmpty(_vm.Model.TargetFriendName)
                ? string.Format(LocalizationService.T("Ctx.SendToFriendName"), _vm.Model.TargetFriendName)
                : LocalizationService.T("Ctx.SendToFriend");
            var sendFriendItem = new MenuItem
            {
                Header = sendLabel,
                InputGestureText = "Ctrl+S"
            };
            sendFriendItem.Click += (_, _) =>
            {
                // The null-conditional call means nothing happens when no one has subscribed to
                // SendMemoRequested.
                SendMemoRequested?.Invoke(this);
            };
            menu.Items.Add(sendFriendItem);
        }

        // MousePoint opens the menu at the cursor, and the offset moves it 10 px to the left of
        // that point.
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.HorizontalOffset = -10;

        _unfoldedMenu = menu;
    }

    /// Animates fade-out then closes the window. Adds slide or scale effect based on AnimStyle setting.
    private void FadeOutAndClose()
    {
        // Once _closing is set, later calls return at once. This stops repeated clicks from
        // starting extra fades or calling Close twice. Nothing here resets the flag.
        if (_closing) return;
        _closing = true;
        if (!_animEnabled)
        {
            // Any exception from changing ResizeMode is swallowed, so the close still goes ahead.
            try { ResizeMode = ResizeMode.NoResize; } catch { }
            Close();
            return;
        }
        // The close takes 70% of _animSpeed. For example, 300 ms gives 210 ms.
        var dur = TimeSpan.FromMilliseconds(_animSpeed * 0.7);
        try { ResizeMode = ResizeMode.NoResize; } catch { }

        // With the slide style, an existing TranslateTransform is reused, and any other transform
        // is replaced. Styles other than slide or scale get only the opacity fade below.
        if (_animStyle == "slide")
        {
            // Slide down + fade
            var slideOut = new System.Windows.Media.Animation.DoubleAnimation(0, 12, dur)
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() };
            var slideTf = RootBorder.RenderTransform as System.Windows.Media.TranslateTransform
                ?? new System.Windows.Media.TranslateTransform();
            RootBorder.RenderTransform = slideTf;
            slideTf.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideOut);
        }
        else if (_animStyle == "scale")
        {
            // Scale down + fade
            var scaleOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0.92, dur)
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() };
            // With the scale style, the origin is centred so the note shrinks toward its middle.
            // One animation from 1 to 0.92 drives both axes.
            var scaleTf = new System.Windows.Media.ScaleTransform(1, 1);
            RootBorder.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            RootBorder.RenderTransform = scaleTf;
            scaleTf.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleOut);
            scaleTf.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleOut);
        }
        // The fade starts from the window's current Opacity, not from 1, so a note that is already
        // translucent has no jump.
        var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, dur);
        fadeOut.Completed += (_, _) =>
        {
            try { Close(); } catch { }
        };
        BeginAnimation(OpacityProperty, fadeOut);
        // Safety net: if animation Completed is lost (window disposal, suppressed clock,
        // DispatcherTimer drop on focus loss), this guarantees the Window gets actually Closed.
        var safety = new System.Windows.Threading.DispatcherTimer { Interval = dur + TimeSpan.FromMilliseconds(250) };
        safety.Tick += (_, _) =>
        {
            safety.Stop();
            if (!this.IsLoaded) return; // already closed — nothing to do
            try { Close(); } catch { }
        };
        safety.Start();
    }

    /// <summary>
    /// Because the method is async void, any exception from the write must be caught inside it,
    /// which the try block does. The dialog runs on the UI thread and the write runs on the thread
    /// pool.
    /// </summary>
    private async void ExportAs(string format)
    {
        // The suggested name is the title, or "memo" when the title is blank. Any format other
        // than "txt" gets the Markdown filter.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = string.IsNullOrWhiteSpace(_vm.Title) ? "memo" : _vm.Title,
            Filter = format == "txt" ? "Text files (*.txt)|*.txt" : "Markdown files (*.md)|*.md"
        };
        if (dlg.ShowDialog() != true) return;
        var content = format == "md"
            ? $"# {_vm.Title}\n\n{_vm.Content}"
            : $"{_vm.Title}\n\n{_vm.Content}";
        var path = dlg.FileName;
        try
        {
            // File.WriteAllText replaces any existing file at the chosen path.
            await Task.Run(() => File.WriteAllText(path, content));
        }
        catch (Exception ex)
        {
            // A failed write is only reported in a warning box. Nothing is rethrown or retried.
            MessageBox.Show($"내보내기 실패: {ex.Message}", "StickyMemo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Category (group) handling
    private void LoadCategory()
    {
        // The label is empty when the note has no category, and also when its CategoryId matches
        // no stored category.
        if (_vm.CategoryId != null)
        {
            var cat = DatabaseService.Instance.GetCategories()
                .FirstOrDefault(c => c.Id == _vm.CategoryId);
            CategoryLabel.Text = cat?.Name ?? "";
        }
        else
        {
            CategoryLabel.Text = "";
        }
    }

    /// <summary>
    /// Call this again whenever IsPinned changes, because the glyph is read only here.
    /// </summary>
    private void UpdatePinIcon()
    {
        // Always show the pin icon - filled when pinned, outline when not
        PinIcon.Text = _vm.IsPinned ? "\uE840" : "\uE718"; // pin filled vs pin
    }

    private void UpdateFoldIcon()
    {
        FoldIcon.Text = _vm.IsFolded ? "\uE923" : "\uE738"; // unfold vs fold
    }

    /// <summary>
    /// Clears running animations, records the size to return to, works out the new left edge
    /// anchored to one side, clamps it into the work area, then applies the geometry at once or
    /// behind a body fade, and finally saves it.
    /// </summary>
    private void UpdateFoldState()
    {
        UpdateFoldIcon();
        var settings = SettingsService.Instance.Load();
        // Mini mode replaces both folded dimensions. Otherwise the width comes from settings and
        // the height from FoldedHeight.
        double foldedW = _miniModeEnabled ? _miniModeWidth : settings.FoldedWidth;
        double foldedH = _miniModeEnabled ? _miniModeHeight : FoldedHeight;
        // The work area is taken at the window's centre, so clamping uses the screen the note is
        // mostly on.
        var workRect = GetWorkAreaAt(Left + Width / 2.0, Top + Height / 2.0);
        var dur = TimeSpan.FromMilliseconds(_animSpeed * 0.8);
        var easeOut = new System.Windows.Media.Animation.PowerEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Power = 3 };

        // Passing null removes any held animation from an earlier toggle. Without this, the Left,
        // Width, Height and opacity values set below could be overridden.
        BeginAnimation(WidthProperty, null);
        BeginAnimation(HeightProperty, null);
        BeginAnimation(LeftProperty, null);
        RootBorder.BeginAnimation(OpacityProperty, null);
        _isAnimating = false;

        // ActualWidth and ActualHeight are 0 before the first layout, so the set Width and Height
        // are used instead.
        double currentWidth = ActualWidth > 0 ? ActualWidth : Width;
        double currentHeight = ActualHeight > 0 ? ActualHeight : Height;
        double currentLeft = Left;

        if (_vm.IsFolded)
        {
            // The unfolded size is recorded only when it is clearly larger than the folded size,
            // by more than 20 px in width or 10 px in height. For example, with foldedW 200, a
            // width of 210 is not recorded, so folding twice keeps the real unfolded size.
            if (currentWidth > foldedW + 20) _unfoldedWidth = currentWidth;
            if (currentHeight > foldedH + 10) _unfoldedHeight = currentHeight;

            double newLeft;
            // A note within FoldedHeight + 4 px of the work area's left edge keeps its left edge.
            // Any other note keeps its right edge. For example, Left 1000, width 300 and foldedW
            // 200 give newLeft 1100, so the right edge stays at 1300.
            if (currentLeft < workRect.Left + 4 + FoldedHeight)
                newLeft = currentLeft;
            else
                newLeft = currentLeft + currentWidth - foldedW;
            // _rightEdge is what a later unfold anchors to, so it is updated after every clamp.
            _rightEdge = newLeft + foldedW;
            if (newLeft + foldedW > workRect.Right - 4)
            {
                newLeft = workRect.Right - 4 - foldedW;
                _rightEdge = newLeft + foldedW;
            }
            // The left clamp runs last, so if the strip is wider than the work area, the 4 px left
            // margin wins.
            if (newLeft < workRect.Left + 4)
            {
                newLeft = workRect.Left + 4;
                _rightEdge = newLeft + foldedW;
            }

            ResizeMode = ResizeMode.NoResize;

            _isAnimating = true;
            if (_animEnabled && !_miniModeEnabled)
            {
                // The body fades out over 40% of the duration, the geometry changes while it is
                // invisible, and FadeBodyBackIn uses the remaining 60%. Mini mode always takes the
                // path with no animation.
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(RootBorder.Opacity, 0, TimeSpan.FromMilliseconds(dur.TotalMilliseconds * 0.4));
                fadeOut.Completed += (_, _) =>
                {
                    // MinWidth is cleared before Width shrinks, so the old minimum of 100 cannot
                    // block the folded width. Setting MinHeight and MaxHeight to the folded height
                    // stops any vertical resizing.
                    MinWidth = 0;
                    Left = newLeft;
                    Width = foldedW;
                    Height = foldedH;
                    MinHeight = foldedH;
                    MaxHeight = foldedH;
                    _isAnimating = false;
                    SavePositionToModel();
                    FadeBodyBackIn(dur);
                };
                RootBorder.BeginAnimation(OpacityProperty, fadeOut);
            }
            else
            {
                // On the path without animation, the minimum width is 20 in mini mode and 100
                // otherwise.
                MinWidth = _miniModeEnabled ? 20 : 100;
                Left = newLeft;
                Width = foldedW;
                Height = foldedH;
                MinHeight = foldedH;
                MaxHeight = foldedH;
                _isAnimating = false;
                SavePositionToModel();
            }
        }
        else
        {
            // The target size is chosen in order: the view model's stored size when it is above
            // 100 wide or 80 high, then the size recorded at fold time, then the settings default.
            // For example, with _vm.Width 0 and _unfoldedWidth 350, the width is 350.
            double targetW = _vm.Width > 100 ? _vm.Width :
                             (_unfoldedWidth > 100 ? _unfoldedWidth : settings.DefaultWidth);
            double targetH = _vm.Height > 80 ? _vm.Height :
                             (_unfoldedHeight > 80 ? _unfoldedHeight : settings.DefaultHeight);

            double targetLeft;
            if (currentLeft < workRect.Left + 4 + FoldedHeight)
                targetLeft = currentLeft;
            else
            {
                // _rightEdge is NaN when there has been no fold to record it. The current right
                // edge is then used instead. For example, with _rightEdge 1300 and targetW 300,
                // targetLeft is 1000.
                if (double.IsNaN(_rightEdge))
                    _rightEdge = currentLeft + currentWidth;
                targetLeft = _rightEdge - targetW;
            }
            _rightEdge = targetLeft + targetW;
            // The clamp order here is the reverse of the fold path. The right clamp runs last, so
            // a note wider than the work area keeps the right margin.
            if (targetLeft < workRect.Left + 4)
            {
                targetLeft = workRect.Left + 4;
                _rightEdge = targetLeft + targetW;
            }
            if (targetLeft + targetW > workRect.Right - 4)
            {
                targetLeft = workRect.Right - 4 - targetW;
                _rightEdge = targetLeft + targetW;
            }

            ResizeMode = ResizeMode.CanResizeWithGrip;
            // MinHeight is lowered to 0 so the folded height limits are gone before Height grows.
            // The 80 px minimum is set again only after the new size is applied.
            MinWidth = 100; MinHeight = 0;
            MaxWidth = double.PositiveInfinity; MaxHeight = double.PositiveInfinity;

            _isAnimating = true;
            if (_animEnabled && !_miniModeEnabled)
            {
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(RootBorder.Opacity, 0, TimeSpan.FromMilliseconds(dur.TotalMilliseconds * 0.4));
                fadeOut.Completed += (_, _) => {
                    Left = targetLeft;
                    Width = targetW;
                    Height = targetH;
                    MinWidth = 100;
                    MinHeight = 80;
                    _isAnimating = false;
                    SavePositionToModel();
                    FadeBodyBackIn(dur);
                };
                RootBorder.BeginAnimation(OpacityProperty, fadeOut);
            }
            else
            {
                Left = targetLeft;
                Width = targetW;
                Height = targetH;
                MinWidth = 100;
                MinHeight = 80;
                _isAnimating = false;
                SavePositionToModel();
            }
        }
    }

    /// <summary>
    /// Brings the body back from the fold fade-out over the rest of the fold time. The base value
    /// is set to the note's opacity and the fade-in stops when done, so no held animation
    /// overrides later opacity changes.
    /// </summary>
    private void FadeBodyBackIn(TimeSpan dur)
    {
        RootBorder.Opacity = _vm.Opacity;
        // This fade-in starts at 0 because the fold fade-out left the body at 0. With a 240 ms
        // duration, the fade-out takes 96 ms and the fade-in takes 144 ms.
        RootBorder.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
            0, _vm.Opacity, TimeSpan.FromMilliseconds(dur.TotalMilliseconds * 0.6)) { FillBehavior = FillBehavior.Stop });
    }

    private void SavePositionToModel()
    {
        // All geometry is written while saving is suppressed, then stored with one explicit
        // SaveToDb. A folded note keeps its unfolded Width and Height in the view model, and
        // unfolding reads them back as its first choice.
        _vm.SuppressSave(true);
        _vm.PosX = Left;
        _vm.PosY = Top;
        if (!_vm.IsFolded) { _vm.Width = Width; _vm.Height = Height; }
        _vm.SuppressSave(false);
        _vm.SaveToDb();
    }

    private void BtnFold_Click(object sender, RoutedEventArgs e)
    {
        // The fold state is changed only through the view model command, not by calling
        // UpdateFoldState here.
        _vm.ToggleFoldCommand.Execute(null);
    }
}
