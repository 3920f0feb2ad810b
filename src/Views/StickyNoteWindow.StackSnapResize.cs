/*
 * Manages a note window's geometry and its overlap with other note windows: public calls to flash
 * a note to the front and to resize it from bulk or settings changes, size and move handlers that
 * write geometry to the view model and save it, and a stack badge with a popup for notes that
 * overlap. Overlap is recomputed across every open StickyNoteWindow, and a static timer shared by
 * all windows debounces the refresh. Folded notes get magnetic snapping toward each other, edge
 * resizing goes through a window message hook, and dropped files or text are appended to the note.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using StickyMemo.ViewModels;
using StickyMemo.Services;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Interop;

namespace StickyMemo.Views
{
    public partial class StickyNoteWindow : Window
    {
        #region Public APIs

        /// <summary>
        /// The original border is captured only when no flash is running, so nested flashes keep
        /// the true original. A non-null _frontFlashBrush means a flash is in progress, and its
        /// reference identifies the newest flash.
        /// </summary>
        private (System.Windows.Media.Brush Brush, Thickness Thickness) _frontFlashOriginal;
        private System.Windows.Media.Brush? _frontFlashBrush;

        /// <summary>
        /// Forces the window topmost and activates it, then pulses a 3-unit border whose brush
        /// opacity animates. When the animation completes, Topmost goes back to the pin state
        /// rather than to the value Topmost had before the call.
        /// </summary>
        public void BringToFrontFlash()
        {
            // The pin state is read before Topmost is forced, because Topmost is restored from it
            // and not from the current Topmost value.
            bool originalTopmost = _vm.IsPinned;
            Topmost = true;
            Activate();

            // 최소 테두리 깜빡임만 제공. A flash started while another runs keeps the first one's
            // originals, and only the latest flash restores them.
            if (_frontFlashBrush == null) _frontFlashOriginal = (RootBorder.BorderBrush, RootBorder.BorderThickness);
            var (originalBrush, originalThickness) = _frontFlashOriginal;
            // Each flash gets its own brush, and the Completed handler compares it by reference to
            // tell the newest flash from older ones.
            var flashBrush = _frontFlashBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1976D2")!);
            RootBorder.BorderBrush = flashBrush;
            RootBorder.BorderThickness = new Thickness(3);

            // Each leg lasts 220 ms and AutoReverse adds a return leg, so three repeats give 3 ×
            // (220 + 220) = 1320 ms before Completed fires.
            var fadeAnim = new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(220))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3)
            };
            fadeAnim.Completed += (_, __) =>
            {
                // An older flash that completes after a newer one started leaves the border alone,
                // so the newer flash's color is not cut short.
                if (_frontFlashBrush == flashBrush)
                {
                    _frontFlashBrush = null;
                    RootBorder.BorderBrush = originalBrush;
                    RootBorder.BorderThickness = originalThickness;
                }
                // Every completion resets Topmost, including one from an older flash that no
                // longer owns the border.
                Topmost = originalTopmost;
            };
            // Only the brush's opacity animates, so the note's content stays fully opaque during
            // the flash.
            flashBrush.BeginAnimation(System.Windows.Media.Brush.OpacityProperty, fadeAnim);
        }

        /// <summary>
        /// Stores the new size in the view model and in the unfolded-size cache. A folded note
        /// keeps its current on-screen size, and only the cached unfolded size changes.
        /// </summary>
        public void ApplyBulkResize(double width, double height)
        {
            // Both assignments sit inside one SuppressSave(true)/(false) pair, and SaveToDb is not
            // called here.
            _vm.SuppressSave(true);
            _vm.Width = width;
            _vm.Height = height;
            _vm.SuppressSave(false);

            _unfoldedWidth = width;
            _unfoldedHeight = height;
            if (_vm.IsFolded) return;

            // Setting Width and Height raises SizeChanged. Unless an animation is running,
            // Window_SizeChanged writes the same values back and calls SaveToDb.
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Stops running animations, stores the unfolded size, then resizes the window and keeps
        /// the edge that belongs to the horizontal third of the work area its center is in, clamped
        /// into the work area.
        /// </summary>
        public void ApplySettingsResize(double foldedWidth, double unfoldedWidth, double unfoldedHeight)
        {
            // An active animation would override the local values set below, so Width, Height,
            // Left and Top animations are all removed first.
            BeginAnimation(WidthProperty, null);
            BeginAnimation(HeightProperty, null);
            BeginAnimation(LeftProperty, null);
            BeginAnimation(TopProperty, null);

            _unfoldedWidth = unfoldedWidth;
            _unfoldedHeight = unfoldedHeight;

            _vm.SuppressSave(true);
            _vm.Width = unfoldedWidth;
            _vm.Height = unfoldedHeight;
            _vm.SuppressSave(false);

            // The work area is the one found at the window's center before the resize.
            var wa = GetWorkAreaAt(Left + Width / 2, Top + Height / 2);
            double centerX = Left + Width / 2;
            double waLeft = wa.Left;
            double waWidth = wa.Right - wa.Left;
            double zoneLeft = waLeft + waWidth / 3.0;
            double zoneRight = waLeft + waWidth * 2.0 / 3.0;

            double targetWidth = _vm.IsFolded ? foldedWidth : unfoldedWidth;
            double currentWidth = Width;
            double newLeft;
            // Example: work area 0–1920 gives zones 640 and 1280. A window at Left 1500 with width
            // 300 has its center at 1650, which is in the right third. With a target width of 200,
            // newLeft = 1500 + 300 − 200 = 1600, so the right edge stays at 1800.
            if (centerX < zoneLeft)
            {
                newLeft = Left;
            }
            else if (centerX > zoneRight)
            {
                newLeft = Left + currentWidth - targetWidth;
            }
            else
            {
                newLeft = centerX - targetWidth / 2;
            }
            // The right edge is clamped first and then the left edge, each with a 4-unit margin.
            // If the target is wider than the work area minus 8, the left clamp wins.
            if (newLeft + targetWidth > wa.Right - 4)
                newLeft = wa.Right - 4 - targetWidth;
            if (newLeft < wa.Left + 4)
                newLeft = wa.Left + 4;

            Width = targetWidth;
            Left = newLeft;
            // A folded note's height is left as it is.
            if (!_vm.IsFolded) Height = unfoldedHeight;

            // The top is clamped with no margin and the bottom with a 4-unit margin. The bottom
            // check runs last, so a note taller than the work area ends up above wa.Top.
            if (Top < wa.Top) Top = wa.Top;
            if (Top + Height > wa.Bottom - 4) Top = wa.Bottom - 4 - Height;
        }

        #endregion

        // ─── Top-level button clicks ───
        private void BtnPin_Click(object sender, RoutedEventArgs e)
        {
            _vm.TogglePinCommand.Execute(null);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The delete sound and the delete request come before the fade starts.
            NotificationService.Instance.Play(SoundEvent.Delete);
            _vm.RequestDelete();
            FadeOutAndClose();
        }

        /// <summary>
        /// Skipped while an animation runs, so intermediate sizes are neither cached nor saved. An
        /// unfolded, loaded note caches its size, saves it and triggers a badge refresh. A folded
        /// note outside mini mode refreshes its folded title and tooltip, and that branch runs even
        /// before the window is loaded.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isAnimating) return;
            if (IsLoaded)
            {
                // The right edge is recorded for every loaded size change, folded or not.
                _rightEdge = Left + Width;
            }
            if (!_vm.IsFolded && IsLoaded)
            {
                _unfoldedWidth = Width;
                _unfoldedHeight = Height;
                _vm.SuppressSave(true);
                _vm.Width = Width;
                _vm.Height = Height;
                _vm.SuppressSave(false);
                _vm.SaveToDb();
                ScheduleBadgeRefresh();
            }
            else if (_vm.IsFolded && !_miniModeEnabled)
            {
                ApplyFoldedTitleStyle();
                UpdateFoldedTooltip();
            }
        }

        /// <summary>
        /// Runs on every move once the window is loaded. It pulls the window back into the work
        /// area, saves the position and schedules a badge refresh for all notes.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (!IsLoaded || _isAnimating) return;

            _rightEdge = Left + Width;

            double newLeft = Left;
            double newTop = Top;
            ClampToWorkArea(ref newLeft, ref newTop);

            // Left and Top are assigned only when clamping changed them. Each assignment raises
            // LocationChanged again, and the nested call then finds the window already inside the
            // area and changes nothing.
            if (newLeft != Left) Left = newLeft;
            if (newTop != Top) Top = newTop;

            _vm.SuppressSave(true);
            _vm.PosX = Left;
            _vm.PosY = Top;
            _vm.SuppressSave(false);
            _vm.SaveToDb();
            ScheduleBadgeRefresh();
        }

        /// <summary>
        /// Shows the badge only on the top window of an overlap group. The overlap ratio is the
        /// intersection area divided by the smaller window's area. Example: this window is 200×200
        /// and another is 100×100, overlapping it by 50×100. The ratio is 5000 / 10000 = 0.5.
        /// </summary>
        private void UpdateStackBadge()
        {
            if (!IsLoaded)
            {
                BtnStack.Visibility = Visibility.Collapsed;
                return;
            }

            var myRect = new System.Windows.Rect(Left, Top, Width, Height);
            // A zero or negative size would make the ratio's denominator zero. The method returns
            // early, and the badge keeps whatever visibility it had.
            if (myRect.Width <= 0 || myRect.Height <= 0) return;
            double myArea = myRect.Width * myRect.Height;

            var overlapping = new List<StickyNoteWindow> { this };
            foreach (var other in System.Windows.Application.Current.Windows.OfType<StickyNoteWindow>())
            {
                if (ReferenceEquals(other, this)) continue;
                if (!other.IsVisible) continue;

                var otherRect = new System.Windows.Rect(other.Left, other.Top, other.Width, other.Height);
                var inter = System.Windows.Rect.Intersect(myRect, otherRect);
                if (inter.IsEmpty) continue;

                double interArea = inter.Width * inter.Height;
                double otherArea = otherRect.Width * otherRect.Height;
                // Dividing by the smaller area makes a small note that lies fully on a large note
                // count as 1.0.
                double overlapRatio = interArea / Math.Min(myArea, otherArea);
                // The threshold follows this window's fold state, not the other window's.
                double threshold = _vm.IsFolded ? OverlapRatioFolded : OverlapRatioUnfolded;
                if (overlapRatio < threshold) continue;

                overlapping.Add(other);
            }

            int totalStack = overlapping.Count;

            if (totalStack == 1)
            {
                BtnStack.Visibility = Visibility.Collapsed;
                return;
            }

            // Unfolded windows rank first, then the most recently activated, then the larger
            // actual area, then the Id compared ordinally. This makes the choice deterministic, so
            // one window in the group wins.
            var topWindow = overlapping
                .OrderBy(w => w._vm.IsFolded ? 1 : 0)
                .ThenByDescending(w => w._lastActivated)
                .ThenByDescending(w => w.ActualWidth * w.ActualHeight)
                .ThenBy(w => w._vm.Model.Id, StringComparer.Ordinal)
                .First();

            if (!ReferenceEquals(topWindow, this))
            {
                BtnStack.Visibility = Visibility.Collapsed;
                return;
            }

            // The count includes this window itself.
            StackCountText.Text = totalStack.ToString();
            UpdateStackTooltip(totalStack);
            BtnStack.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// All windows share one static timer. Each call restarts it, so a burst of moves or
        /// resizes across any notes produces a single refresh of every note's badge 60 ms after the
        /// last call.
        /// </summary>
        private static void ScheduleBadgeRefresh()
        {
            if (_badgeDebounceTimer == null)
            {
                _badgeDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(60)
                };
                _badgeDebounceTimer.Tick += (_, _) =>
                {
                    // The timer is stopped inside Tick so that each burst refreshes once instead
                    // of repeating every 60 ms.
                    _badgeDebounceTimer!.Stop();
                    foreach (var w in System.Windows.Application.Current.Windows.OfType<StickyNoteWindow>())
                        w.UpdateStackBadge();
                };
            }
            _badgeDebounceTimer.Stop();
            _badgeDebounceTimer.Start();
        }

        /// <summary>
        /// Uses the same overlap test as UpdateStackBadge, but without the zero-size guard. The
        /// group is returned sorted by Id with the default string comparison, so the popup order
        /// and the tidy cascade follow Id, not stacking depth.
        /// </summary>
        private List<StickyNoteWindow> GetOverlappingGroup()
        {
            var myRect = new System.Windows.Rect(Left, Top, Width, Height);
            double myArea = myRect.Width * myRect.Height;
            var group = new List<StickyNoteWindow> { this };
            foreach (var other in System.Windows.Application.Current.Windows.OfType<StickyNoteWindow>())
            {
                if (ReferenceEquals(other, this)) continue;
                if (!other.IsVisible) continue;
                var otherRect = new System.Windows.Rect(other.Left, other.Top, other.Width, other.Height);
                var inter = System.Windows.Rect.Intersect(myRect, otherRect);
                if (inter.IsEmpty) continue;
                double ratio = (inter.Width * inter.Height) / Math.Min(myArea, otherRect.Width * otherRect.Height);
                double threshold = _vm.IsFolded ? OverlapRatioFolded : OverlapRatioUnfolded;
                if (ratio < threshold) continue;
                group.Add(other);
            }
            return group.OrderBy(w => w._vm.Model.Id).ToList();
        }

        private void UpdateStackTooltip(int totalStack)
        {
            BtnStack.ToolTip = $"{totalStack}개 겹침 · 클릭하면 목록";
        }

        /// <summary>
        /// Recomputes the group when clicked, so the list matches the current layout and not the
        /// state when the badge was last drawn. Any earlier popup is closed first. The new one
        /// lists each note and offers tidy, fold-all and hide-others actions.
        /// </summary>
        private void BtnStack_Click(object sender, RoutedEventArgs e)
        {
            var group = GetOverlappingGroup();
            if (group.Count <= 1) return;
            if (_stackPopup != null) _stackPopup.IsOpen = false;
            _stackPopup = null;

            var panel = new StackPanel();
            var header = new Border { Padding = new Thickness(12, 8, 12, 6) };
            var headerText = new TextBlock { Text = $"📋 겹친 메모 ({group.Count})", FontSize = 11.5, FontWeight = FontWeights.Bold };
            headerText.SetResourceReference(TextBlock.ForegroundProperty, "PanelForeground");
            header.Child = headerText;
            panel.Children.Add(header);
            var headerSep = new Border { Height = 1, Margin = new Thickness(8, 0, 8, 4) };
            headerSep.SetResourceReference(Border.BackgroundProperty, "MenuSeparator");
            panel.Children.Add(headerSep);

            foreach (var win in group)
            {
                bool isSelf = ReferenceEquals(win, this);
                var row = new Border
                {
                    Padding = new Thickness(12, 6, 12, 6),
                    Cursor = isSelf ? Cursors.Arrow : Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent
                };
                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var dot = new Border
                {
                    Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(win._vm.Color)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 0, 0, 0)),
                    BorderThickness = new Thickness(0.5)
                };
                Grid.SetColumn(dot, 0);
                rowGrid.Children.Add(dot);

                string rowTitle = string.IsNullOrWhiteSpace(win._vm.Title) ? "(제목 없음)" : win._vm.Title;
                var title = new TextBlock
                {
                    Text = rowTitle,
                    FontSize = 11.5,
                    FontWeight = isSelf ? FontWeights.Bold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 180,
                    Margin = new Thickness(10, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                title.SetResourceReference(TextBlock.ForegroundProperty, "PanelForeground");
                Grid.SetColumn(title, 1);
                rowGrid.Children.Add(title);

                // This window always gets a "current" marker. Other notes get a status only when
                // folded, and an empty status adds no text block.
                string status = isSelf ? (win._vm.IsFolded ? "현재·접힘" : "현재")
                                       : (win._vm.IsFolded ? "접힘" : "");
                if (!string.IsNullOrEmpty(status))
                {
                    var s = new TextBlock { Text = status, FontSize = 9, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center };
                    s.SetResourceReference(TextBlock.ForegroundProperty, "SubtextBrush");
                    Grid.SetColumn(s, 2);
                    rowGrid.Children.Add(s);
                }

                row.Child = rowGrid;
                row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "MenuHoverBackground");
                row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
                // The press is marked handled so it goes no further. The popup closes before the
                // chosen note is brought forward.
                row.MouseLeftButtonDown += (_, me) =>
                {
                    me.Handled = true;
                    if (_stackPopup != null) _stackPopup.IsOpen = false;
                    _stackPopup = null;

                    // A folded note is unfolded first so that the jump shows its full content.
                    if (win._vm.IsFolded)
                        win._vm.ToggleFoldCommand.Execute(null);

                    // Show makes a hidden note visible again before Activate.
                    win.Show();
                    win.Activate();
                    win.Topmost = true;
                    // Background priority is lower than layout and render, so Topmost goes back to
                    // the pin state only after the activation's pending work has run.
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        win.Topmost = win.ViewModel.IsPinned;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                };
                panel.Children.Add(row);
            }

            var footerSep = new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4) };
            footerSep.SetResourceReference(Border.BackgroundProperty, "MenuSeparator");
            panel.Children.Add(footerSep);

            var actionBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(4, 0, 4, 2) };

            // Moves each note in the group to the cascade described below, including this one.
            var btnTidy = CreatePopupAction("📐 정리", () =>
            {
                if (_stackPopup != null) _stackPopup.IsOpen = false;
                _stackPopup = null;
                double offset = 25.0;
                // Fan-out is measured from this note's position before any note moves, so the
                // list order (by Id) sets the 25-unit cascade. Example: the third note goes to
                // Left+50, Top+50.
                double baseLeft = Left, baseTop = Top;
                for (int i = 0; i < group.Count; i++)
                {
                    group[i].Left = baseLeft + i * offset;
                    group[i].Top = baseTop + i * offset;
                }
            });
            actionBar.Children.Add(btnTidy);

            // Only unfolded notes are toggled, because toggling a folded note would unfold it.
            var btnCollapseAll = CreatePopupAction("◡ 모두접기", () =>
            {
                if (_stackPopup != null) _stackPopup.IsOpen = false;
                _stackPopup = null;
                foreach (var win in group)
                {
                    if (!win._vm.IsFolded)
                        win._vm.ToggleFoldCommand.Execute(null);
                }
            });
            actionBar.Children.Add(btnCollapseAll);

            // Every note in the group except this one is marked hidden through its view model and
            // then closed.
            var btnHideOthers = CreatePopupAction("🙈 나머지숨김", () =>
            {
                if (_stackPopup != null) _stackPopup.IsOpen = false;
                _stackPopup = null;
                foreach (var win in group)
                {
                    if (ReferenceEquals(win, this)) continue;
                    win._vm.RequestHide();
                    win.Close();
                }
            });
            actionBar.Children.Add(btnHideOthers);

            panel.Children.Add(actionBar);

            var popupBorder = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(0, 4, 0, 6),
                BorderThickness = new Thickness(1),
                MinWidth = 200,
                Child = panel
            };
            popupBorder.SetResourceReference(Border.BackgroundProperty, "MenuBackground");
            popupBorder.SetResourceReference(Border.BorderBrushProperty, "MenuBorder");
            popupBorder.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Opacity = 0.25 };

            // The popup sits below the badge and closes on an outside click because StaysOpen is
            // false. AllowsTransparency lets the rounded border and drop shadow show and lets the
            // Fade animation run.
            _stackPopup = new Popup
            {
                Child = popupBorder,
                PlacementTarget = BtnStack,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade
            };
            _stackPopup.IsOpen = true;
        }

        /// <summary>
        /// Builds a Border that acts as a small text button. The hover background comes from a
        /// resource, and the click marks the press handled before it runs the action.
        /// </summary>
        private static Border CreatePopupAction(string label, Action onClick)
        {
            var btn = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(2, 0, 2, 0),
                CornerRadius = new CornerRadius(5),
                Cursor = Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent
            };
            var text = new TextBlock { Text = label, FontSize = 10 };
            text.SetResourceReference(TextBlock.ForegroundProperty, "SubtextBrush");
            btn.Child = text;
            btn.MouseEnter += (_, _) => btn.SetResourceReference(Border.BackgroundProperty, "MenuHoverBackground");
            btn.MouseLeave += (_, _) => btn.Background = System.Windows.Media.Brushes.Transparent;
            btn.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                onClick();
            };
            return btn;
        }

        /// <summary>
        /// Pulls a folded note toward nearby visible folded notes. Notes side by side snap to a gap
        /// beside each other and align their tops. Notes stacked vertically snap to a gap above or
        /// below and align their left edges. The strongest pull on each axis wins. A hard snap
        /// jumps to the target; otherwise the pull is the fraction of the distance moved. Example:
        /// newLeft 100, target 120, pull 0.5 gives 110.
        /// </summary>
        private void ComputeFoldedSnap(ref double newLeft, ref double newTop, bool hardSnap = false)
        {
            var others = System.Windows.Application.Current.Windows
                .OfType<StickyNoteWindow>()
                .Where(w => !ReferenceEquals(w, this) && w.IsVisible && w._vm.IsFolded)
                .ToList();
            if (others.Count == 0) return;

            (double magnetRange, double magnetVertical) = GetMagnetParams(_miniModeEnabled);
            // A range of zero or less turns snapping off entirely.
            if (magnetRange <= 0) return;
            // Mini mode uses its own gap constant.
            double gap = _miniModeEnabled ? MiniSnapGap : FoldedSnapGap;

            double myWidth = Width;
            double myHeight = Height;
            double myLeft = newLeft;
            double myRight = newLeft + myWidth;
            double myTop = newTop;
            double myBottom = newTop + myHeight;

            double bestXPull = 0;
            double bestSnapX = newLeft;
            double bestYPull = 0;
            double bestSnapY = newTop;

            foreach (var other in others)
            {
                double oLeft = other.Left;
                double oRight = other.Left + other.Width;
                double oTop = other.Top;
                double oBottom = other.Top + other.Height;
                // The horizontal separation is zero when the spans overlap. Example: me at 300–400
                // and the other at 100–280 give max(300 − 280, 100 − 400) = 20.
                double gapX = Math.Max(0, Math.Max(myLeft - oRight, oLeft - myRight));
                double gapY = Math.Max(0, Math.Max(myTop - oBottom, oTop - myBottom));
                bool xNear = gapX <= magnetRange;
                bool yNear = gapY <= magnetVertical;
                // X distance is measured against magnetRange and Y distance against
                // magnetVertical.
                if (!xNear && !yNear) continue;

                // These checks are strict. Notes that overlap on an axis are on neither side along
                // that axis, so two notes overlapping on both axes contribute no target.
                bool iAmRight = myLeft >= oRight;
                bool iAmLeft = myRight <= oLeft;
                bool iAmBelow = myTop >= oBottom;
                bool iAmAbove = myBottom <= oTop;

                if (yNear && (iAmRight || iAmLeft))
                {
                    if (iAmRight)
                    {
                        double targetX = oRight + gap;
                        double d = Math.Abs(myLeft - targetX);
                        double pull = ComputePull(d, magnetRange);
                        if (pull > bestXPull) { bestXPull = pull; bestSnapX = targetX; }
                    }
                    if (iAmLeft)
                    {
                        double targetX = oLeft - gap - myWidth;
                        double d = Math.Abs(myLeft - targetX);
                        double pull = ComputePull(d, magnetRange);
                        if (pull > bestXPull) { bestXPull = pull; bestSnapX = targetX; }
                    }
                    // Side-by-side notes are also pulled so that their tops line up.
                    double yDeltaAlign = Math.Abs(myTop - oTop);
                    double yPullAlign = ComputePull(yDeltaAlign, magnetVertical);
                    if (yPullAlign > bestYPull) { bestYPull = yPullAlign; bestSnapY = oTop; }
                }

                if (xNear && (iAmBelow || iAmAbove))
                {
                    if (iAmBelow)
                    {
                        double targetY = oBottom + gap;
                        double d = Math.Abs(myTop - targetY);
                        double pull = ComputePull(d, magnetVertical);
                        if (pull > bestYPull) { bestYPull = pull; bestSnapY = targetY; }
                    }
                    if (iAmAbove)
                    {
                        double targetY = oTop - gap - myHeight;
                        double d = Math.Abs(myTop - targetY);
                        double pull = ComputePull(d, magnetVertical);
                        if (pull > bestYPull) { bestYPull = pull; bestSnapY = targetY; }
                    }
                    // Stacked notes are also pulled so that their left edges line up.
                    double xPullAlign = ComputePull(Math.Abs(myLeft - oLeft), magnetRange);
                    if (xPullAlign > bestXPull) { bestXPull = xPullAlign; bestSnapX = oLeft; }
                }
            }

            // A pull of zero on an axis leaves that coordinate as it was.
            if (bestXPull > 0)
            {
                if (hardSnap)
                    newLeft = bestSnapX;
                else
                    newLeft = newLeft + (bestSnapX - newLeft) * bestXPull;
            }
            if (bestYPull > 0)
            {
                if (hardSnap)
                    newTop = bestSnapY;
                else
                    newTop = newTop + (bestSnapY - newTop) * bestYPull;
            }
        }

        #region Resize & Drag

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            // The note is shown fully opaque while hovered.
            if (_vm.Opacity < 1.0)
                RootBorder.Opacity = 1.0;
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // The view model's opacity is restored when the pointer leaves.
            RootBorder.Opacity = _vm.Opacity;
        }

        private void BottomLeftResize_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts the resize.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            e.Handled = true;
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            // Sends fixed codes to this window's own handle. The event is marked handled first so
            // WPF does not route the press any further.
            SendMessage(helper.Handle, 0x0112, 0xF007, nint.Zero);
        }

        /// <summary>
        /// Attaches WndProc to this window's HwndSource. If no source is found for the handle, the
        /// null-conditional skips the hook.
        /// </summary>
        private void EnableEdgeResize()
        {
            var source = System.Windows.Interop.HwndSource.FromHwnd(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
        }

        /// <summary>
        /// Answers hit tests only for an unfolded note that has a resize grip. Points within EDGE
        /// units of a border get the hit-test code for that corner or edge, so the borderless
        /// window can be resized from its edges.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST && !_vm.IsFolded && ResizeMode == ResizeMode.CanResizeWithGrip)
            {
                // lParam carries screen coordinates as two signed 16-bit halves. It is read as 64
                // bits, which a 64-bit lParam always fits, and the short casts keep negative values
                // on monitors left of or above the primary one. The point is then mapped into
                // window coordinates.
                var windowPt = PointFromScreen(new System.Windows.Point(
                    (short)(lParam.ToInt64() & 0xFFFF),
                    (short)(lParam.ToInt64() >> 16)));
                // Actual sizes are used because the point has been mapped into the window's
                // rendered coordinates.
                double w = ActualWidth;
                double h = ActualHeight;
                bool left = windowPt.X < EDGE;
                bool right = windowPt.X > w - EDGE;
                bool top = windowPt.Y < EDGE;
                bool bottom = windowPt.Y > h - EDGE;

                // Corners are checked before single edges so that a corner wins where two bands
                // meet. The top edge alone gets no code and falls through.
                if (top && left)    { handled = true; return 13; }
                if (top && right)   { handled = true; return 14; }
                if (bottom && left) { handled = true; return 16; }
                if (bottom && right){ handled = true; return 17; }
                if (left)           { handled = true; return 10; }
                if (right)          { handled = true; return 11; }
                if (bottom)         { handled = true; return 15; }
            }

            // Returning zero with handled left false passes every other message to default
            // processing.
            return nint.Zero;
        }

        #endregion

        #region Drag & Drop Files

        // Set while this note's RichTextBox is the drag source: (Preview)GiveFeedback is raised on
        // the source after every DragOver, which clears it first.
        private bool _ownTextDrag;

        /// <summary>
        /// This handler is wired to the note's RichTextBox, so it sets the flag during a drag that
        /// starts in the note's own text.
        /// </summary>
        private void ContentRtb_GiveFeedback(object sender, System.Windows.GiveFeedbackEventArgs e) => _ownTextDrag = true;

        private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            _ownTextDrag = false;
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Only file drops get an explicit Copy effect. Other data keeps the default
                // effects.
                e.Effects = System.Windows.DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Marks the event handled and skips locked notes. It appends each dropped file in order:
        /// images and other files are copied to attachments and get a marker with the copied file's
        /// name, and .txt or .md files are inserted as their text.
        /// </summary>
        private async void Window_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // The note's own text drag is left to the RichTextBox, which moves the text to where
            // it is dropped.
            if (_ownTextDrag) return;
            e.Handled = true;
            if (_vm.Model.IsLocked) return;

            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Files are processed one at a time. The await resumes on the UI thread, so
                // appended text keeps the order of the dropped files.
                var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                foreach (var file in files)
                {
                    // The extension is lowercased, so ".PNG" and ".png" match the same branch.
                    var ext = System.IO.Path.GetExtension(file).ToLower();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                    {
                        var copied = CopyToAttachments(file);
                        // The marker uses the name returned by CopyToAttachments, which can differ
                        // from the dropped file's name.
                        AppendPlainText($"\n[📷 {System.IO.Path.GetFileName(copied)}]");
                    }
                    else if (ext == ".txt" || ext == ".md")
                    {
                        try
                        {
                            // The file is read on a pool thread so a large text file does not
                            // block the UI.
                            var text = await System.Threading.Tasks.Task.Run(() => System.IO.File.ReadAllText(file));
                            AppendPlainText($"\n{text}");
                        }
                        catch (Exception)
                        {
                            // An unreadable text file is skipped without a message, and the
                            // remaining files are still processed.
                            continue;
                        }
                    }
                    else
                    {
                        var copied = CopyToAttachments(file);
                        AppendPlainText($"\n[📄 {System.IO.Path.GetFileName(copied)}]");
                    }
                }
                // The attachment strip is refreshed once, after all files are handled.
                RefreshAttachmentStrip();
            }
            else if (e.Data.GetDataPresent(System.Windows.DataFormats.Text))
            {
                // A plain text drop is appended on a new line, the same way as text read from a
                // file.
                var text = (string)e.Data.GetData(System.Windows.DataFormats.Text);
                AppendPlainText($"\n{text}");
            }
        }

        #endregion
    }
}
