using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StickyMemo.ViewModels;
using StickyMemo.Services;
using StickyMemo.Models;

namespace StickyMemo.Views
{
    public partial class StickyNoteWindow : Window
    {
        /// <summary>
        /// Returns true when the colour's weighted luma (0.299 R + 0.587 G + 0.114 B) falls below
        /// 55% of full scale. For example, #808080 gives 128 / 255 ≈ 0.50, so it counts as dark.
        /// Any string ColorConverter cannot parse counts as light.
        /// </summary>
        private static bool IsColorDark(string hex)
        {
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                double luma = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                return luma / 255 < 0.55;
            }
            catch { return false; }
        }

        // ═══════════ 간편모드 드래그 ═══════════

        /// <summary>
        /// 간편모드 접힘 상태에서 TitleBar에 달린 핸들러.
        /// 짧은 클릭은 Window 레벨 MiniMode_PreviewMouseDown에서 처리하도록 놔두고,
        /// 4px 이상 드래그 시에만 이동. 실제 드래그는 기존 로직 재사용.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 버튼 위 클릭은 간편모드여도 드래그 시작하지 않음 (버튼 Click 살림)
            if (IsDescendantOfButton(e.OriginalSource as DependencyObject)) return;

            // In mini mode a folded note only arms drag tracking here. A double click does not
            // enter title editing, and a plain click toggles the fold in the mouse-up handler once
            // the 4px threshold was never crossed.
            if (_miniModeEnabled && _vm.IsFolded)
            {
                ExitAllTitleEditMode();
                // The press point is kept in screen space so later offsets do not depend on where
                // the window has moved meanwhile.
                _dragStartScreenPt = PointToScreen(e.GetPosition(this));
                _dragStartWindowPt = new Point(Left, Top);
                _isTrackingDrag = true;
                _hasMovedPastThreshold = false;
                // Capturing the title bar keeps MouseMove and MouseUp arriving even after the
                // pointer leaves the bar during a fast drag.
                TitleBar.CaptureMouse();
                e.Handled = true;
                return;
            }

            // A double click enters title editing instead of a drag. Tracking is cleared so the
            // following mouse-up does nothing.
            if (e.ClickCount == 2)
            {
                EnterTitleEditMode();
                _isTrackingDrag = false;
                e.Handled = true;
                return;
            }

            // Any other memo's title edit ends when a drag starts here, which keeps at most one
            // title in edit mode.
            ExitAllTitleEditMode();

            // Record the screen position of the mouse at the moment of press,
            // and the window's position at that moment. During MouseMove we
            // compute offsets in SCREEN space directly so the mouse tip and
            // the window always stay locked together — no coordinate-space drift.
            _dragStartScreenPt = PointToScreen(e.GetPosition(this));
            _dragStartWindowPt = new Point(Left, Top);
            _isTrackingDrag = true;
            _hasMovedPastThreshold = false;
            TitleBar.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>Put the title textbox into single-click-free editable mode so
        /// it accepts its first click as "select all" instead of "click here".
        /// Also ensures only one memo has title editing active at a time.</summary>
        public void EnterTitleEditMode()
        {
            // Exit any other memo that has title editing active
            if (_currentlyEditingMemo is not null && _currentlyEditingMemo != this)
            {
                // Only one memo at a time may hold title editing, so the previous owner is
                // switched back to read-only first.
                _currentlyEditingMemo.ExitTitleEditMode();
            }

            _currentlyEditingMemo = this;
            // The title box is hit-test invisible while read-only, so clicks on it reach the title
            // bar and start a drag. It becomes clickable only while editing.
            TitleTextBox.IsHitTestVisible = true;
            TitleTextBox.Focus();
            TitleTextBox.SelectAll();
        }

        /// <summary>Revert title to read-only mode (after editing or Escape).</summary>
        public void ExitTitleEditMode()
        {
            TitleTextBox.IsHitTestVisible = false;
            if (_currentlyEditingMemo == this)
                _currentlyEditingMemo = null;
        }

        /// <summary>Exit title editing mode on ALL memos (called from ViewModel).</summary>
        public static void ExitAllTitleEditMode()
        {
            // _currentlyEditingMemo is shared across all windows, so this ends editing on
            // whichever memo owns it, or does nothing when none does.
            _currentlyEditingMemo?.ExitTitleEditMode();
        }

        private void TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            // Only moves while a press started by this window is still held. A stale tracking flag
            // with the button already up is ignored.
            if (!_isTrackingDrag || e.LeftButton != MouseButtonState.Pressed) return;

            Point currentScreen = PointToScreen(e.GetPosition(this));
            double screenDx = currentScreen.X - _dragStartScreenPt.X;
            double screenDy = currentScreen.Y - _dragStartScreenPt.Y;

            if (!_hasMovedPastThreshold)
            {
                // Movement under 4px on both axes still counts as a click. For example, dx = 3 and
                // dy = -2 leaves the window in place, while dx = 4 starts the move.
                if (System.Math.Abs(screenDx) < DragThresholdPx && System.Math.Abs(screenDy) < DragThresholdPx)
                    return;
                // Once crossed, the threshold stays crossed for the rest of the drag, so small
                // moves later still follow the pointer.
                _hasMovedPastThreshold = true;
            }

            // Compute new window top-left strictly in screen space, seeded by
            // the window's origin at mouse-down time. This avoids any drift
            // between the captured mouse and the dragged window.
            double newLeft = _dragStartWindowPt.X + screenDx;
            double newTop  = _dragStartWindowPt.Y + screenDy;

            if (_vm.IsFolded)
            {
                // Snapping runs before the clamp, so the final position always stays within the
                // monitor's work area even when a snap target lies partly off-screen.
                ComputeFoldedSnap(ref newLeft, ref newTop, hardSnap: false);
            }
            ClampToWorkArea(ref newLeft, ref newTop);

            Left = newLeft;
            Top = newTop;
        }

        // ─── 멀티모니터 work-area clamp ───
        // 창 중심이 속한 모니터의 WorkingArea 를 기준으로 최소 간직량(24px)만큼
        // 화면 안에 붙잡아둠. 화면 바깥 빈 바탕으로 완전히 날아가면 메모 영영 회수 불가.
        private const double MinVisibleMargin = 24.0;
        /// <summary>
        /// Picks the monitor containing the point and returns its working area, which excludes the
        /// taskbar. The Forms API works in device pixels, so the point goes in and the area comes
        /// back through this window's DPI scale, truncated to integers on the way in.
        /// </summary>
        private Rect GetWorkAreaAt(double x, double y)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var wa = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)(x * dpi.DpiScaleX), (int)(y * dpi.DpiScaleY))).WorkingArea;
            return new Rect(wa.Left / dpi.DpiScaleX, wa.Top / dpi.DpiScaleY, wa.Width / dpi.DpiScaleX, wa.Height / dpi.DpiScaleY);
        }
        private void ClampToWorkArea(ref double left, ref double top)
        {
            // The monitor is chosen by the window's centre, so a note straddling two screens is
            // held to the one that holds most of it.
            var wa = GetWorkAreaAt(left + Width / 2, top + Height / 2);
            // top 이 모니터 상단 밖(음수)으로 나가기 전에 clamp
            if (top < wa.Top) top = wa.Top;
            // 하단도 마찬가지
            if (top > wa.Bottom - MinVisibleMargin) top = wa.Bottom - MinVisibleMargin;
            // 좌우 clamp: 창 오른쪽이 모니터 왼쪽 밖, 창 왼쪽이 모니터 오른쪽 밖으로 나가는 것 방지
            if (left + Width < wa.Left + MinVisibleMargin) left = wa.Left + MinVisibleMargin - Width;
            // At least 24px of the note stays inside the work area on each side. For example, with
            // the work area right edge at 1920, Left is capped at 1896. The top edge is held fully
            // inside, so the title bar stays reachable.
            if (left > wa.Right - MinVisibleMargin) left = wa.Right - MinVisibleMargin;
        }

        private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isTrackingDrag) return;

            // Read before the flag is reset, because it decides between toggling and snapping
            // below.
            bool wasDrag = _hasMovedPastThreshold;

            TitleBar.ReleaseMouseCapture();
            _isTrackingDrag = false;

            // 간편모드에서 단순 클릭(드래그 없음) → 토글
            if (_miniModeEnabled && _vm.IsFolded && !wasDrag)
            {
                // In mini mode a folded note has no separate expand button to click, so a plain
                // click without a drag unfolds it here.
                _vm.ToggleFoldCommand.Execute(null);
            }

            // 접힘 상태에서 실제 드래그가 있었으면 마지막 스냅 한 번 적용
            if (_vm.IsFolded && wasDrag)
            {
                // The live move pulls softly (hardSnap: false). This final call snaps hard to
                // settle the resting position after a real drag.
                ApplyMagneticSnap();
            }

            e.Handled = true;
        }

        // ═══════════ Magnetic snap ═══════════
        private void ApplyMagneticSnap()
        {
            double newLeft = Left;
            double newTop  = Top;
            ComputeFoldedSnap(ref newLeft, ref newTop, hardSnap: true);
            Left = newLeft;
            Top = newTop;
        }

        // ═══════════ 간편모드 좌클릭 브릿지 ═══════════
        // TitleBar 의 MouseLeftButtonDown 과 별개로, 윈도우 전체 영역에 걸쳐 걸 수 있는 핸들러.
        // 간편모드 접힘 상태에서 좌클릭 = 펼치기, 4px 이상 드래그 = 창 이동.
        private void MiniMode_PreviewRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click only gets special handling for a folded note in mini mode. Otherwise the
            // normal ContextMenu assignments apply.
            if (!_miniModeEnabled || !_vm.IsFolded) return;

            // 접힘 상태는 버튼이 TitleBar 밖에 있어서 TitleBar.ContextMenu 가 발화 안 됨.
            // 명시적으로 _foldedMenu 를 열어줌.
            if (_foldedMenu is null) return;
            // Placing the menu at the mouse pointer relative to the window makes it open where the
            // user clicked, whichever element got the click.
            _foldedMenu.PlacementTarget = this;
            _foldedMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            _foldedMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Arms drag tracking from anywhere on the folded mini note. Handling the event stops child
        /// buttons from receiving their own clicks, so the mouse-up handler does the toggling.
        /// </summary>
        private void MiniMode_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_miniModeEnabled || !_vm.IsFolded) return;

            ExitAllTitleEditMode();
            _dragStartScreenPt = PointToScreen(e.GetPosition(this));
            _dragStartWindowPt = new Point(Left, Top);
            _isTrackingDrag = true;
            _hasMovedPastThreshold = false;
            // The capture is on the whole window, not the title bar, because in this state the
            // click may land anywhere on the note.
            CaptureMouse();
            e.Handled = true;
        }

        private void MiniMode_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_miniModeEnabled || !_vm.IsFolded || !_isTrackingDrag) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point cur = PointToScreen(e.GetPosition(this));
            double dx = cur.X - _dragStartScreenPt.X;
            double dy = cur.Y - _dragStartScreenPt.Y;

            if (!_hasMovedPastThreshold)
            {
                // Uses the same 4px click-versus-drag threshold as the title-bar path.
                if (Math.Abs(dx) < DragThresholdPx && Math.Abs(dy) < DragThresholdPx) return;
                _hasMovedPastThreshold = true;
            }

            double newLeft = _dragStartWindowPt.X + dx;
            double newTop = _dragStartWindowPt.Y + dy;
            // Unlike the title-bar drag, no snapping happens during the move here. The snap is
            // applied only once, on release.
            ClampToWorkArea(ref newLeft, ref newTop);
            Left = newLeft;
            Top = newTop;
        }

        private void MiniMode_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // If the note unfolded or mini mode turned off during the press, the capture and
            // tracking flag are not released here. TitleBar_MouseLeftButtonUp then handles them,
            // and only when its own handler fires.
            if (!_miniModeEnabled || !_vm.IsFolded) return;

            if (!_isTrackingDrag) return;

            bool wasDrag = _hasMovedPastThreshold;
            ReleaseMouseCapture();
            _isTrackingDrag = false;

            if (!wasDrag)
            {
                // 단순 클릭 → 토글 (PreviewMouseDown 에서 이벤트가 Handled 되면 버튼 Click 이 살지
                // 못하므로 여기서 명시적으로 Toggle 호출)
                _vm.ToggleFoldCommand.Execute(null);
            }
            else
            {
                ApplyMagneticSnap();
            }
            e.Handled = true;
        }

        /// <summary>
        /// 간편모드에서 다른 folded 메모 근처에서 드래그 릴리스 시 스냅 (±10px).
        /// </summary>
        private void ApplyMiniModeSnap()
        {
            // The 10px tolerance covers both the alignment test and the gap test. A note must be
            // aligned with a folded neighbour and almost touching it to snap.
            const double THRESHOLD = 10.0;
            StickyNoteWindow? target = null;
            double bestD = double.MaxValue;
            string side = "";

            // Only other visible notes that are also folded count as snap targets.
            var others = System.Windows.Application.Current.Windows
                .OfType<StickyNoteWindow>()
                .Where(w => w != this && w.IsVisible && w._vm.IsFolded);

            foreach (var o in others)
            {
                double dxL = Math.Abs(Left - o.Left);
                double dyT = Math.Abs(Top - o.Top);

                // 수직 정렬이면서 상하 접착 → 아래에 붙일 후보
                if (dxL <= THRESHOLD)
                {
                    // Distance between my top edge and the neighbour's bottom edge. A match places
                    // me directly below it.
                    double d = Math.Abs(Top - (o.Top + o.Height)); // 내 상단이 o 하단에 접하는 소스
                    if (d <= THRESHOLD && d < bestD) { bestD = d; target = o; side = "below"; }
                    double d2 = Math.Abs(Top + Height - o.Top);    // 내 하단이 o 상단에 닿는 소스
                    if (d2 <= THRESHOLD && d2 < bestD) { bestD = d2; target = o; side = "above"; }
                }
                // 수평 정렬이면서 좌우 접착 → 오른쪽에 붙일 후보
                if (dyT <= THRESHOLD)
                {
                    // Distance between my left edge and the neighbour's right edge. A match places
                    // me directly to its right.
                    double d = Math.Abs(Left - (o.Left + o.Width));  // 내 좌측이 o 우측에 접하는 소스
                    if (d <= THRESHOLD && d < bestD) { bestD = d; target = o; side = "right"; }
                    double d2 = Math.Abs(Left + Width - o.Left);    // 내 우측이 o 좌측에 닿는 소스
                    if (d2 <= THRESHOLD && d2 < bestD) { bestD = d2; target = o; side = "left"; }
                }
            }

            // No neighbour came within 10px, so the position is left unchanged.
            if (target is null) return;

            // Snapping copies the neighbour's other coordinate too, so stacked or side-by-side
            // notes line up exactly.
            switch (side)
            {
                case "below":
                    Top = target.Top + target.Height;
                    Left = target.Left;
                    break;
                case "above":
                    Top = target.Top - Height;
                    Left = target.Left;
                    break;
                case "right":
                    Left = target.Left + target.Width;
                    Top = target.Top;
                    break;
                case "left":
                    Left = target.Left - Width;
                    Top = target.Top;
                    break;
            }
        }

        /// <summary>Walk the visual + logical tree to see if source is a button or inside one.</summary>
        private static bool IsDescendantOfButton(DependencyObject? source)
        {
            while (source is not null)
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase)
                    return true;
                // Falls back to the logical parent for elements such as Run or popup content that
                // have no visual parent. The walk stops once both parents are null.
                source = VisualTreeHelper.GetParent(source) ?? System.Windows.LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        private void TitleTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus ends editing in the same way as ExitTitleEditMode, so clicking
            // elsewhere or tabbing out returns the title to read-only.
            TitleTextBox.IsHitTestVisible = false;
            if (_currentlyEditingMemo == this)
                _currentlyEditingMemo = null;
        }

        /// <summary>
        /// Window-level preview click fallback.
        /// When the TitleTextBox is in edit mode and the user clicks anywhere in
        /// the memo AND NOT inside the TitleTextBox, put focus back on the main
        /// body so typing continues to reach the memo.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only act if this memo is the one being edited
            if (_currentlyEditingMemo != this)
                return;

            // Did the click land inside the TitleTextBox?
            if (TitleTextBox.IsMouseOver)
                return;

            // A click in the body hands focus to the content box. Each fallback runs only when the
            // previous one did not leave keyboard focus there.
            if (ContentTextBox.IsMouseOver)
            {
                TitleTextBox.IsHitTestVisible = false;
                _currentlyEditingMemo = null;
                ContentTextBox.Focus();
                if (!ContentTextBox.IsKeyboardFocused)
                    System.Windows.Input.Keyboard.Focus(ContentTextBox);
                if (!ContentTextBox.IsKeyboardFocused)
                    System.Windows.Input.FocusManager.SetFocusedElement(this, ContentTextBox);
                return;
            }

            // A click anywhere else in the memo drops keyboard focus entirely, so no control keeps
            // receiving typed text.
            ExitTitleEditMode();
            System.Windows.Input.Keyboard.ClearFocus();
        }

        /// <summary>Walk the logical + visual tree to see if source is target itself or inside it.</summary>
        private static bool IsAncestorOrSelf(DependencyObject? source, DependencyObject target)
        {
            DependencyObject? current = source;
            while (current is not null)
            {
                if (ReferenceEquals(current, target))
                    return true;
                DependencyObject? parent = VisualTreeHelper.GetParent(current);
                if (parent is null)
                    parent = System.Windows.LogicalTreeHelper.GetParent(current);
                // Guards against a parent lookup that returns the same node, which would otherwise
                // loop forever.
                if (ReferenceEquals(parent, current))
                    break; // Avoid infinite loop at root
                current = parent;
            }
            return false;
        }

        // ═══════════ Ctrl+V Image Paste ═══════════

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Locked memo: block the shortcuts that would modify content (image paste, timestamp)
            if (_vm.Model.IsLocked && (e.Key == Key.V || e.Key == Key.D) && Keyboard.Modifiers == ModifierKeys.Control)
                return;

            // Ctrl+V with image in clipboard → paste as attachment
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && ContentTextBox.IsFocused)
            {
                // Only image clipboard contents are taken over here. Text paste falls through to
                // the TextBox's own Ctrl+V handling.
                if (Clipboard.ContainsImage())
                {
                    PasteClipboardImage();
                    e.Handled = true;
                    return;
                }
            }

            // Ctrl+D → insert timestamp
            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                var now   = DateTime.Now;
                var stamp = now.ToString("yyyy-MM-dd HH:mm");
                // With the caret in the body, the stamp goes at the caret. Otherwise it is
                // appended on a new line at the end.
                if (ContentTextBox.IsKeyboardFocusWithin)
                {
                    InsertTextAtCaret(stamp);
                }
                else
                {
                    // 포커스 밖에서 실행되므로 명시적으로 끝줄 시작부에 줄바꿈 + 스탬프를 붙임
                    AppendPlainText("\n" + stamp);
                }
                e.Handled = true;
                return;
            }

            // Ctrl+S → send memo
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Sending is left to whoever subscribes to the event. With no subscriber the
                // shortcut is still consumed.
                SendMemoRequested?.Invoke(this);
                e.Handled = true;
                return;
            }

            // Ctrl+F → find bar
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleFindBar();
                e.Handled = true;
                return;
            }

            // Escape (in FindBar) → close find bar
            if (e.Key == Key.Escape && FindBar.Visibility == Visibility.Visible)
            {
                FindBar.Visibility = Visibility.Collapsed;
                ContentTextBox.Focus();
                e.Handled = true;
                return;
            }

            // F3 / Shift+F3
            if (e.Key == Key.F3)
            {
                // Shift+F3 steps backwards and any other F3 steps forwards. Both do nothing when
                // there are no matches.
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                    FindPrev();
                else
                    FindNext();
                e.Handled = true;
                return;
            }
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+ScrollWheel → adjust font size
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Each wheel notch changes the size by one point whatever the delta's size, and
                // the result is clamped to 9–36. For example, 36 + 1 stays at 36.
                double delta = e.Delta > 0 ? 1 : -1;
                double newSize = Math.Clamp(_vm.FontSize + delta, 9.0, 36.0);
                _vm.FontSize = newSize;
                e.Handled = true;
            }
        }

        // ═══════════ Find Bar ═══════════

        private void ToggleFindBar()
        {
            if (FindBar.Visibility == Visibility.Visible)
            {
                FindBar.Visibility = Visibility.Collapsed;
                ContentTextBox.Focus();
            }
            else
            {
                FindBar.Visibility = Visibility.Visible;
                FindTextBox.Focus();
                FindTextBox.SelectAll();
            }
        }

        private void FindTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string keyword = FindTextBox.Text;
            _findPositions.Clear();
            _findIndex = -1;

            if (string.IsNullOrEmpty(keyword))
            {
                FindCount.Text = "";
                return;
            }

            string content = GetPlainText();
            int pos = 0;
            // Matching ignores case and does not overlap. Searching "aa" in "aaaa" finds offsets 0
            // and 2, because each search resumes after the previous match.
            while ((pos = content.IndexOf(keyword, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                _findPositions.Add(pos);
                // The keyword is non-empty at this point, so pos always advances and the loop
                // ends.
                pos += keyword.Length;
            }

            // Shows the total match count here. HighlightFind then replaces it with a position
            // such as "1/3".
            FindCount.Text = _findPositions.Count > 0
                ? $"{_findPositions.Count}개"
                : "없음";

            if (_findPositions.Count > 0)
            {
                _findIndex = 0;
                // Focus stays in the find box while typing; the note shows the match as an
                // inactive selection.
                HighlightFind(focusNote: false);
            }
        }

        private void FindNext_Click(object sender, RoutedEventArgs e)
        {
            FindNext();
        }

        private void FindPrev_Click(object sender, RoutedEventArgs e)
        {
            FindPrev();
        }

        private void FindNext()
        {
            if (_findPositions.Count == 0) return;
            // Wraps from the last match back to the first. For example, with 3 matches the index
            // goes 2 → 0.
            _findIndex = (_findIndex + 1) % _findPositions.Count;
            HighlightFind();
        }

        private void FindPrev()
        {
            if (_findPositions.Count == 0) return;
            // Adding Count before the modulo keeps the result non-negative when going back from
            // the first match. For example, (0 - 1 + 3) % 3 = 2.
            _findIndex = (_findIndex - 1 + _findPositions.Count) % _findPositions.Count;
            HighlightFind();
        }

        private void HighlightFind(bool focusNote = true)
        {
            int start = _findPositions[_findIndex];
            // Uses the keyword length, assuming the matched text in the content has the same
            // length as the keyword.
            int length = FindTextBox.Text.Length;

            if (focusNote) ContentTextBox.Focus();
            SelectPlainRange(start, length);

            FindCount.Text = $"{_findIndex + 1}/{_findPositions.Count}";
        }

        // ═══════════ Window Lock ═══════════

        private void BtnLock_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.Model.IsLocked)
            {
                var dlg = new LockDialog(false);
                if (dlg.ShowDialog() == true)
                {
                    // Unlocking requires the entered password to hash to the stored value. On
                    // success the hash is cleared along with the flag, so the note can be locked
                    // again later with a new password.
                    if (VerifyHash(_vm.Model.LockHash, dlg.Password))
                    {
                        _vm.Model.IsLocked = false;
                        _vm.Model.LockHash = null;
                        _vm.SaveToDb();
                        ContentTextBox.IsReadOnly = false;
                        UpdateLockIcon();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("비밀번호가 틀렸습니다.", "StickyMemo");
                    }
                }
            }
            else
            {
                var dlg = new LockDialog(true);
                // An empty password never locks the note.
                if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.Password))
                {
                    _vm.Model.IsLocked = true;
                    _vm.Model.LockHash = SimpleHash(dlg.Password);
                    _vm.SaveToDb();
                    ContentTextBox.IsReadOnly = true;
                    UpdateLockIcon();
                }
            }
        }

        private void UpdateLockIcon()
        {
            bool locked = _vm.Model.IsLocked;

            LockIcon.Text = locked ? "\uE72E" : "\uE785"; // Lock / Unlock
            // Keeps the content box's read-only state in step with the lock flag whenever the icon
            // is refreshed.
            ContentTextBox.IsReadOnly = locked;

            // Lock button hidden when folded
            BtnLock.Visibility = _vm.IsFolded ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string SimpleHash(string input)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // UTF-8 encodes the password, and the 32-byte SHA-256 digest is stored as a
            // 44-character Base64 string.
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            return Convert.ToBase64String(bytes);
        }

        private static bool VerifyHash(string? hash, string input)
        {
            // A null stored hash never equals a computed hash, so a locked note with no hash
            // cannot be unlocked.
            return hash == SimpleHash(input);
        }

        /// <summary>
        /// 상태에 맞춰 우클릭 메뉴를 지정.
        /// 1) 펼침이면 TitleBar 에 _unfoldedMenu, 접힘이면 _foldedMenu
        /// 2) 본문에는 항상 _contentMenu
        /// 3) 간편모드 접힘이면 RootBorder 전체에 _foldedMenu
        /// </summary>
        private void ApplyContextMenu()
        {
            // 1) TitleBar 메뉴: 접힘이면 _foldedMenu, 펼침이면 _unfoldedMenu
            TitleBar.ContextMenu = _vm.IsFolded ? _foldedMenu : _unfoldedMenu;
            // The body keeps its own menu in every state.
            ContentTextBox.ContextMenu = _contentMenu;

            // 2) 간편모드: RootBorder 전체에 접힘 메뉴 (본문/타이틀 위치 무관)
            if (_vm.IsFolded && _miniModeEnabled)
            {
                // In mini mode the folded menu covers the whole border, because the title bar and
                // its buttons are collapsed in this state.
                RootBorder.ContextMenu = _foldedMenu; // unfolded menu on mini mode is N/A
                
                return;
            }

            // 3) 간편모드가 아니면 RootBorder 메뉴는 쓰지 않음 (null 로 초기화)
            RootBorder.ContextMenu = null;
        }

        // ═══════════ 간편모드 외관 전환 ═══════════

        /// <summary>
        /// 간편모드 상태에 맞춰 RootBorder/타이틀바/본문의 UI를 전환.
        /// 펼침이면 각 컨트롤 복원, 접힘+간편모드면 미니 스타일 적용.
        /// 접힘+비간편모드면 기존 폴드 스타일만 유지(원래 동작).
        /// </summary>
        public void ApplyMiniModeAppearance()
        {
            if (!_vm.IsFolded)
            {
                // 펼침 상태: 일반 스타일로 복원
                TitleTextBox.Visibility = Visibility.Visible;
                TitleButtons.Visibility = Visibility.Visible;
                MiniModeOverlay.Visibility = Visibility.Collapsed;

                MinWidth = 100;
                // Unfolded height may not shrink below the folded height.
                MinHeight = FoldedHeight;
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;
                ResizeMode = ResizeMode.CanResizeWithGrip;
                RootBorder.CornerRadius = new CornerRadius(8);
                RootBorder.BorderThickness = new Thickness(1);
                RootBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 2, Opacity = 0.22
                };
                RefreshAttachmentStrip();
            }
            else if (_miniModeEnabled)
            {
                // 간편모드 접힘: 풀 본문은 숨기고 미니 스타일로
                TitleTextBox.Visibility  = Visibility.Collapsed;
                FoldedInfo.Visibility    = Visibility.Collapsed;
                TitleButtons.Visibility  = Visibility.Collapsed;
                AttachmentBar.Visibility = Visibility.Collapsed;

                // Min and Max are set equal, pinning the mini size in both directions so the note
                // cannot be resized.
                MinWidth = _miniModeWidth;
                MinHeight = _miniModeHeight;
                MaxWidth = _miniModeWidth;
                MaxHeight = _miniModeHeight;
                Height = _miniModeHeight;
                Width = _miniModeWidth;
                ResizeMode = ResizeMode.NoResize;
                RootBorder.CornerRadius = new CornerRadius(10);
                RootBorder.BorderThickness = new Thickness(0);
                RootBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 3, Opacity = 0.32, Color = System.Windows.Media.Colors.Black
                };
                MiniModeOverlay.Visibility = Visibility.Visible;

                // Initial fontsize ~42% of height, capped for readability
                double initSize = Math.Max(12, Math.Min(24, _miniModeHeight * 0.42));
                MiniInitial.FontSize = initSize;
                if (_miniModeShowInitial)
                {
                    string title = _vm.Title ?? "";
                    string content = _vm.Content ?? "";
                    // Prefers the first title character, then the first non-blank content
                    // character, and otherwise shows a memo emoji.
                    string letter = title.Length > 0 ? title[0].ToString()
                                  : content.Length > 0 ? (content.Trim().Length > 0 ? content.Trim()[0].ToString() : "📝")
                                  : "📝";
                    MiniInitial.Text = letter;
                    MiniInitial.Visibility = Visibility.Visible;
                }
                else
                {
                    MiniInitial.Visibility = Visibility.Collapsed;
                }
                try
                {
                    var noteColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_vm.Color);
                    double luma = (noteColor.R * 0.299 + noteColor.G * 0.587 + noteColor.B * 0.114);
                    // Uses a fixed luma cutoff of 150 out of 255, separate from IsColorDark. Light
                    // notes get near-black text and darker ones get near-white text. An unparsable
                    // colour leaves the foreground unchanged.
                    MiniInitial.Foreground = new System.Windows.Media.SolidColorBrush(
                        luma > 150 ? System.Windows.Media.Color.FromArgb(0xD8, 0x10, 0x10, 0x20)
                                   : System.Windows.Media.Color.FromArgb(0xE8, 0xFF, 0xFF, 0xFF));
                }
                catch { }
                MiniPinBadge.Visibility  = _vm.IsPinned ? Visibility.Visible : Visibility.Collapsed;
                MiniLockBadge.Visibility = _vm.Model.IsLocked ? Visibility.Visible : Visibility.Collapsed;

                if (_miniModeHoverPreview)
                {
                    string first = _vm.Title?.Length > 0 ? _vm.Title + "\n" : "";
                    // The preview keeps the first 200 characters of the content plus an ellipsis.
                    // Shorter content is shown whole.
                    string rest = _vm.Content?.Length > 200 ? _vm.Content[..200] + "..." : _vm.Content ?? "";
                    string body = first + rest;
                    ToolTip = string.IsNullOrWhiteSpace(body) ? "(빈 메모)" : body;
                }
            }
            else
            {
                // 간편모드 OFF인데 폴드는 유지: 원래 폴드 스타일
                TitleTextBox.Visibility = Visibility.Visible;
                TitleButtons.Visibility = Visibility.Visible;
                MiniModeOverlay.Visibility = Visibility.Collapsed;
                RootBorder.CornerRadius = new CornerRadius(8);
                RootBorder.BorderThickness = new Thickness(1);
                RootBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 2, Opacity = 0.22
                };
                // 폴드 상태는 항상 상수 FoldedHeight 높이, 너비는 설정의 FoldedWidth.
                var s = StickyMemo.Services.SettingsService.Instance.Load();
                MinWidth = 100;
                MinHeight = FoldedHeight;
                MaxWidth = double.PositiveInfinity;
                // Max and current height are pinned to FoldedHeight, so the folded strip cannot
                // grow, while its width stays free above 100.
                MaxHeight = FoldedHeight;
                Height = FoldedHeight;
                Width = s.FoldedWidth;
                ResizeMode = ResizeMode.NoResize;

                UpdateFoldedTooltip();
            }

            ApplyFoldedTitleStyle();
        }

        private void BuildBothMenus()
        {
            BuildUnfoldedMenu();
            BuildFoldedMenu();
            BuildContentMenu();
        }
    }
}
