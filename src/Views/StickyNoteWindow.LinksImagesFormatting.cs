/*
 * Handles the note body's links, inline images and text formatting inside the RichTextBox
 * ContentTextBox. Mouse handlers on the box take a click in a fixed order: first title editing,
 * then an inline image, which opens ImagePopup and records the image in _activeBodyImage, then a
 * Ctrl+click hyperlink. Mouse movement tracks _hoveredHyperlink to show the link hint, plus a
 * limited number of hint balloons counted in saved settings. URL helpers validate and normalize
 * addresses for the link dialog. Link and image builders detach their handlers before attaching
 * them, so wiring the same element twice is harmless, and most edits end with
 * SyncContentToViewModel so the view model follows the box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StickyMemo.Views
{
    public partial class StickyNoteWindow : Window
    {
        /// <summary>문자열이 URL처럼 보이는지 판단한다. 스킴이 없으면 알려진 TLD로 끝나는 도메인만 인정.</summary>
        private static bool IsLikelyUrl(string s)
        {
            // Null, empty and whitespace-only input is never treated as a URL.
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Trailing sentence punctuation and closing brackets or quotes are stripped, so
            // "example.com)." is judged as "example.com"; NormalizeUrl strips the same characters,
            // so both methods agree on the address.
            string trimmed = s.Trim().TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'');
            // Anything under four characters after trimming, such as "a.b", is rejected before the
            // label checks.
            if (trimmed.Length < 4) return false;

            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.TryCreate(trimmed, UriKind.Absolute, out _);
            }

            if (trimmed.Contains('@') || trimmed.Contains(' ')) return false;
            if (!trimmed.Contains('.')) return false;

            // The host is everything before the first slash, so "example.com/docs" gives host
            // "example.com"; a leading slash (index 0) keeps the whole string as the host, which
            // then fails the character check on '/'.
            int slash = trimmed.IndexOf('/');
            string host = slash > 0 ? trimmed.Substring(0, slash) : trimmed;
            if (host.Length == 0) return false;

            // Each label must be 1–63 characters of letters, digits or hyphens, with no hyphen at
            // either end; "a..com" fails on its empty label, and char.IsLetterOrDigit also accepts
            // non-ASCII letters.
            string[] labels = host.Split('.');
            if (labels.Length < 2) return false;

            foreach (string label in labels)
            {
                if (label.Length == 0 || label.Length > 63) return false;
                foreach (char ch in label)
                {
                    if (!char.IsLetterOrDigit(ch) && ch != '-') return false;
                }
                if (label[0] == '-' || label[label.Length - 1] == '-') return false;
            }

            // Only the last label is looked up in CommonTlds, for example "com" for "example.com".
            return CommonTlds.Contains(labels[labels.Length - 1]);
        }

        /// <summary>끝의 문장부호를 제거하고 스킴이 없으면 https://를 붙인다.</summary>
        private static string NormalizeUrl(string s)
        {
            string url = s.Trim().TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'');
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            return url;
        }

        /// <summary>링크 대화상자가 받는 주소: http://, https://, www. 로 시작하고 공백 없이 절대 URI가 되는 것.</summary>
        private static bool IsValidLinkUrl(string url)
        {
            // Whitespace anywhere rejects the address, unlike IsLikelyUrl, which only trims the
            // ends.
            if (string.IsNullOrEmpty(url) || url.Any(char.IsWhiteSpace)) return false;
            bool knownPrefix = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                               url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                               url.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
            return knownPrefix && Uri.TryCreate(NormalizeUrl(url), UriKind.Absolute, out _);
        }

        #region LinkHoverHints

        /// <summary>
        /// Runs in the tunnelling phase, so it sees the click before the RichTextBox moves the
        /// caret; an image hit marks the event handled and skips the remaining steps.
        /// </summary>
        private void ContentRtb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 전역 고유 편집 잠금 해제 처리: 
            // 타이틀바가 아닌 본문 텍스트박스를 조작하려고 할 때, 만약 현재 타이틀 편집중인 메모가 있다면 타이틀의 포커스를 해제하고 모든 편집 플래그를 해제합니다.
            if (_currentlyEditingMemo == this)
            {
                // Making the title box ignore hit tests and clearing the editing marker ends title
                // editing before the body takes focus.
                TitleTextBox.IsHitTestVisible = false;
                _currentlyEditingMemo = null;
                
                // 포커스를 본문 박스로 강제 이동시킴
                ContentTextBox.Focus();
                // Keyboard.Focus is called as well as Focus so that keyboard focus, not only
                // logical focus, lands in the body.
                Keyboard.Focus(ContentTextBox);
            }

            // 인라인 이미지는 Image의 MouseLeftButtonDown이 잘 안 오는 환경이 있어,
            // PreviewMouseLeftButtonDown에서 히트 테스트해 신뢰성 있게 잡아낸다.
            Image? imgHit = HitTestBodyImageAt(e.GetPosition(ContentTextBox));
            // On a hit the format popup is closed so only the image popup shows, and Handled keeps
            // the RichTextBox from acting on the click.
            if (imgHit != null)
            {
                // 이미지 위 클릭 시: 이 상태에서 타이핑하면 이미지 뒤에 글자가 끼어들던 문제 방지
                // (선택을 캐럿 위치로 접음).
                try
                {
                    ContentTextBox.Selection.Select(ContentTextBox.CaretPosition, ContentTextBox.CaretPosition);
                }
                catch { }

                FormatPopup.IsOpen = false;
                ShowImagePopupFor(imgHit);
                e.Handled = true;
                return;
            }

            // Any click that isn't on an image dismisses an open image popup, which also clears
            // _activeBodyImage.
            if (ImagePopup.IsOpen)
            {
                HideImagePopup();
            }

            // Ctrl+Click 으로 하이퍼링크 열기
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            // Only Modifiers exactly equal to Control get here, so Ctrl+Shift+click opens nothing;
            // snapToText true returns the nearest text position even over empty space, so a click
            // just past a link's line end can still find the link.
            var pos = ContentTextBox.GetPositionFromPoint(e.GetPosition(ContentTextBox), true);
            if (pos == null) return;

            Hyperlink? hl = FindAncestorHyperlink(pos);
            // Only hyperlinks with a NavigateUri are opened, and Handled stops the click from also
            // placing the caret.
            if (hl?.NavigateUri != null)
            {
                OpenUrl(hl.NavigateUri.ToString());
                e.Handled = true;
            }
        }

        /// <summary>본문 텍스트박스 좌표에서 InlineUIContainer 안의 Image를 찾는다.</summary>
        private Image? HitTestBodyImageAt(Point point)
        {
            // Any exception during hit testing is swallowed and reported as no image.
            try
            {
                var hit = System.Windows.Media.VisualTreeHelper.HitTest(ContentTextBox, point);
                if (hit?.VisualHit == null)
                    return null;
                // Walks up the visual tree from the hit element; for each Image found, a second
                // walk over logical parents (falling back to visual parents) must reach an
                // InlineUIContainer before the enclosing RichTextBox, so images that aren't body
                // inlines are ignored.
                for (DependencyObject? d = hit.VisualHit;
                     d != null;
                     d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                {
                    if (d is Image img)
                    {
                        DependencyObject? cur = img;
                        while (cur != null)
                        {
                            if (cur is InlineUIContainer) return img;
                            // Reaching the RichTextBox ends only this inner walk; the outer loop
                            // keeps climbing from the Image.
                            if (cur is RichTextBox) break;
                            cur = System.Windows.LogicalTreeHelper.GetParent(cur) ?? System.Windows.Media.VisualTreeHelper.GetParent(cur);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private void ContentRtb_MouseMove(object sender, MouseEventArgs e)
        {
            if (!IsLoaded) return;   // 로딩 중엔 레이아웃 측정값이 부정확함

            var point = e.GetPosition(ContentTextBox);
            // snapToText false gives null over empty space, so hovering past a line's end counts
            // as leaving the link.
            var pos = ContentTextBox.GetPositionFromPoint(point, false);
            Hyperlink? hl = pos != null ? FindAncestorHyperlink(pos) : null;

            // The enter and leave handlers run only when the hovered link changes, not on every
            // move, so the balloon count drops at most once per entry.
            if (hl != _hoveredHyperlink)
            {
                _hoveredHyperlink = hl;
                if (hl != null)
                    OnHyperlinkHoverEnter(hl);
                else
                    OnHyperlinkHoverLeave();
            }
        }

        private void ContentRtb_MouseLeave(object sender, MouseEventArgs e)
        {
            // Without this, leaving the box while over a link would keep the hint visible, because
            // MouseMove stops arriving.
            if (_hoveredHyperlink != null)
            {
                _hoveredHyperlink = null;
                OnHyperlinkHoverLeave();
            }
        }

        private void OnHyperlinkHoverEnter(Hyperlink hl)
        {
            // 우하단 링크 안내 힌트 표시
            if (TxtLinkHint != null)
            {
                // The corner hint appears for every hovered link, even one without a URL; only the
                // balloon below is limited.
                TxtLinkHint.Visibility = Visibility.Visible;
            }

            string url = hl.NavigateUri?.ToString() ?? "";
            if (string.IsNullOrEmpty(url)) return;

            // ① 이번 앱 실행 중 이미 같은 URL로 말풍선을 표시했으면 스킵
            if (_balloonShownForUrls.Contains(url)) return;

            // ② 영구 슬롯이 소진됐으면 스킵
            var s = StickyMemo.Services.SettingsService.Instance.Load();
            // Settings are loaded on each new hover, and a stored count of zero or less turns the
            // balloon off permanently.
            if (s.LinkHoverHintsRemaining <= 0) return;

            // Once the per-run URL set reaches MaxBalloonShownUrls it is cleared as a whole, so
            // earlier URLs can show the balloon again later in the same run.
            if (_balloonShownForUrls.Count >= MaxBalloonShownUrls)
                _balloonShownForUrls.Clear();

            _balloonShownForUrls.Add(url);
            // The count is decremented and saved before the balloon opens, and the new value is
            // what the balloon reports. Example: a stored 3 becomes 2 and the text says two more
            // times; a stored 1 becomes 0, the text says this is the last time, and later hovers
            // return early at the count check.
            s.LinkHoverHintsRemaining--;
            StickyMemo.Services.SettingsService.Instance.Save(s);

            ShowLinkHintBalloon(hl, s.LinkHoverHintsRemaining);
        }

        private void OnHyperlinkHoverLeave()
        {
            if (TxtLinkHint != null)
            {
                TxtLinkHint.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowLinkHintBalloon(Hyperlink hl, int remaining)
        {
            try
            {
                // The position comes from the link's first character in ContentTextBox
                // coordinates; an empty rect cancels the balloon, and the count already
                // decremented stays spent.
                var rect = hl.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                if (rect.IsEmpty) return;

                TxtBalloonHintSub.Text = remaining > 0
                    ? $"앞으로 {remaining}번 더 이 안내를 표시합니다"
                    : "이 안내는 이번이 마지막이에요";

                LinkHintBalloon.PlacementTarget = ContentTextBox;
                LinkHintBalloon.Placement = PlacementMode.Relative;
                // The balloon sits 4 px left of the link but never closer than 4 px to the box's
                // left edge.
                LinkHintBalloon.HorizontalOffset = Math.Max(4, rect.Left - 4);

                // The preferred spot is 52 px above the link's top; if that is negative it goes 6
                // px below the link's bottom instead. Example: Top 30 gives -22, so the offset
                // becomes Bottom + 6.
                double vOffset = rect.Top - 52;
                LinkHintBalloon.VerticalOffset = vOffset < 0 ? rect.Bottom + 6 : vOffset;

                LinkHintBalloon.IsOpen = true;

                // One timer is created lazily and reused for every balloon; its Tick handler stops
                // the timer, so it fires once per Start.
                if (_balloonHideTimer == null)
                {
                    _balloonHideTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(BalloonHideAfterMs)
                    };
                    _balloonHideTimer.Tick += (_, _) =>
                    {
                        _balloonHideTimer.Stop();
                        LinkHintBalloon.IsOpen = false;
                    };
                }

                // Stop then Start restarts the countdown, so a balloon opened while another is
                // showing gets the full BalloonHideAfterMs.
                _balloonHideTimer.Stop();
                _balloonHideTimer.Start();
            }
            catch (Exception) { }
        }

        private static Hyperlink? FindAncestorHyperlink(TextPointer pos)
        {
            // Climbs Parent links through content elements and framework elements; the walk ends
            // at the first node that is neither, so a link is found only when the position lies
            // inside one.
            for (var node = pos.Parent; node != null;
                 node = (node as FrameworkContentElement)?.Parent ?? (node as FrameworkElement)?.Parent)
            {
                if (node is Hyperlink hl) return hl;
            }
            return null;
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL or document path to open in its default
                // handler, since .NET Core defaults it to false; launch failures are ignored
                // silently.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        #endregion

        #region 하이퍼링크

        /// <summary>하이퍼링크 시각적 스타일 적용 (파란색 밑줄)</summary>
        private void StyleHyperlink(Hyperlink hl)
        {
            // A fixed blue brush rather than a theme resource, so links look the same in every
            // theme.
            hl.Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));
            hl.TextDecorations = TextDecorations.Underline;
            hl.Cursor = Cursors.Hand;
            // The tooltip captures NavigateUri at call time, so the URI must be set before
            // styling.
            hl.ToolTip = $"Ctrl+Click 으로 열기: {hl.NavigateUri}";
        }

        /// <summary>하이퍼링크에 클릭 이벤트 연결</summary>
        private void WireHyperlink(Hyperlink hl)
        {
            StyleHyperlink(hl);
            // RequestNavigate 핸들러는 중복 연결 방지 위해 먼저 제거 후 재연결
            hl.RequestNavigate -= OnHyperlinkRequestNavigate;
            hl.RequestNavigate += OnHyperlinkRequestNavigate;
        }

        /// <summary>선택 영역(없으면 캐럿)을 링크 대화상자에서 받은 주소의 하이퍼링크로 바꾼다. 표시 텍스트가 비면 주소를 그대로 보인다.</summary>
        private void InsertLinkAtSelection()
        {
            // Locked notes ignore the command before the dialog opens; the current selection text
            // is handed to ShowLinkDialog.
            if (_vm.Model.IsLocked) return;
            var (url, display) = ShowLinkDialog(ContentTextBox.Selection.Text);
            if (url == null || !Uri.TryCreate(NormalizeUrl(url), UriKind.Absolute, out var uri)) return;

            // Clearing the selection replaces any selected text; with an empty selection nothing
            // is removed and the link goes in at the caret.
            ContentTextBox.Selection.Text = "";
            var position = ContentTextBox.Selection.Start.GetInsertionPosition(LogicalDirection.Forward);
            // This Hyperlink constructor inserts the element at the given position itself, so no
            // separate Add is needed.
            var hyperlink = new Hyperlink(new Run(string.IsNullOrEmpty(display) ? url : display), position) { NavigateUri = uri };
            WireHyperlink(hyperlink);
            // Moving the caret past ElementEnd keeps further typing outside the link.
            ContentTextBox.CaretPosition = hyperlink.ElementEnd;
            SyncContentToViewModel();
            ContentTextBox.Focus();
        }

        private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Handled stops default navigation once OpenUrl has launched the address.
            OpenUrl(e.Uri.ToString());
            e.Handled = true;
        }

        /// <summary>FlowDocument의 모든 Hyperlink를 열거</summary>
        private static IEnumerable<Hyperlink> EnumerateHyperlinks(System.Windows.Documents.FlowDocument doc)
        {
            // The results are collected into a list, so callers can change the document while
            // iterating them.
            var result = new List<Hyperlink>();
            CollectHyperlinks(doc.Blocks, result);
            return result;
        }

        /// <summary>
        /// Descends through Paragraphs, Sections and List items only; other block types, such as
        /// Table or BlockUIContainer, are not searched.
        /// </summary>
        private static void CollectHyperlinks(System.Windows.Documents.BlockCollection blocks, List<Hyperlink> result)
        {
            foreach (System.Windows.Documents.Block block in blocks)
            {
                if (block is System.Windows.Documents.Paragraph para)
                {
                    CollectHyperlinks(para.Inlines, result);
                }
                else if (block is System.Windows.Documents.Section sec)
                {
                    CollectHyperlinks(sec.Blocks, result);
                }
                else if (block is System.Windows.Documents.List lst)
                {
                    foreach (System.Windows.Documents.ListItem li in lst.ListItems)
                        CollectHyperlinks(li.Blocks, result);
                }
            }
        }

        private static void CollectHyperlinks(System.Windows.Documents.InlineCollection inlines, List<Hyperlink> result)
        {
            foreach (System.Windows.Documents.Inline inline in inlines)
            {
                // Hyperlink derives from Span, so it is tested first; its own inlines are searched
                // too, so nested links are collected. Bold, Italic and Underline are Spans and
                // fall into the second branch.
                if (inline is Hyperlink hl)
                {
                    result.Add(hl);
                    CollectHyperlinks(hl.Inlines, result);
                }
                else if (inline is System.Windows.Documents.Span span)
                {
                    CollectHyperlinks(span.Inlines, result);
                }
            }
        }

        #endregion

        #region 본문 인라인 이미지

        /// <summary>캐럿 위치에 본문 인라인 이미지를 삽입한다.</summary>
        private void InsertImageIntoBody(string filePath)
        {
            // Locked notes and missing files return silently, and so does a file the bitmap loader
            // can't read.
            if (_vm.Model.IsLocked) return;
            if (!File.Exists(filePath)) return;

            var img = BuildBodyImage(filePath, null);
            if (img == null) return;

            var container = new InlineUIContainer(img);

            // The flag is raised only while blocks are rearranged and is lowered in finally even
            // if insertion throws; one explicit sync follows afterwards.
            _suppressContentSync = true;
            try
            {
                var caret = ContentTextBox.CaretPosition;
                // 이미지는 블록 단위 InlineUIContainer로 보기 좋게 삽입
                var para = new Paragraph(container) { Margin = new Thickness(0, 6, 0, 6) };
                // Each image gets its own paragraph with 6 px above and below, placed after the
                // caret's paragraph so existing text isn't split; when the caret has no paragraph,
                // the new one is appended to the end of the document.
                if (caret.Paragraph != null)
                {
                    // The image joins the caret paragraph's own collection, a list item's or section's when it sits in one.
                    caret.Paragraph.SiblingBlocks!.InsertAfter(caret.Paragraph, para);
                }
                else
                {
                    ContentTextBox.Document.Blocks.Add(para);
                }
                // The caret ends just after the image, inside the new paragraph.
                ContentTextBox.CaretPosition = para.ContentEnd;
            }
            finally
            {
                _suppressContentSync = false;
            }

            SyncContentToViewModel();
            ContentTextBox.Focus();
        }

        /// <summary>파일에서 본문 Image 인라인 컨트롤을 생성한다.</summary>
        private Image? BuildBodyImage(string filePath, double? width)
        {
            try
            {
                // OnLoad reads all pixels during EndInit, so the file isn't kept open and a load
                // error surfaces here; Freeze makes the bitmap immutable and shareable across
                // threads.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // new Uri needs an absolute path; a relative one throws, and the method returns
                // null.
                bmp.UriSource = new Uri(filePath);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                var img = new Image
                {
                    Source = bmp,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly
                };
                // 본문박스 안 임의 위치 드래그는 RTB가 가로채 안 되므로 제외.
                // 크기·정렬은 우클릭 메뉴와 클릭 시 뜨는 팝업으로 변경.
                img.Cursor = Cursors.SizeAll;

                // Without a given width, a bitmap narrower than DefaultBodyImageWidth keeps its
                // pixel width and a wider one starts at the default; either result is then clamped
                // between MinBodyImageWidth and MaxBodyImageWidth. Because the image uses Uniform
                // and DownOnly, a Width above the natural size leaves the picture at natural size
                // rather than enlarging it.
                double initialWidth = width ?? Math.Min(DefaultBodyImageWidth, bmp.PixelWidth);
                img.Width = Math.Max(MinBodyImageWidth, Math.Min(MaxBodyImageWidth, initialWidth));

                WireBodyImage(img);
                return img;
            }
            catch (Exception) { return null; }
        }

        /// <summary>본문 이미지에 마우스 이벤트 연결 (우클릭 메뉴 + Ctrl+휠)</summary>
        private void WireBodyImage(Image img)
        {
            // Each handler is removed before it is added, so wiring one Image twice doesn't double
            // the menu or the resize step.
            img.MouseRightButtonUp -= OnBodyImageRightButtonUp;
            img.MouseRightButtonUp += OnBodyImageRightButtonUp;

            img.PreviewMouseWheel -= OnBodyImageMouseWheel;
            img.PreviewMouseWheel += OnBodyImageMouseWheel;

            // 툴팁으로 사용법 힌트
            img.ToolTip = "클릭: 크기·정렬 바 / 우클릭: 추가 메뉴 / Ctrl+휠: 미세 조정";
        }

        private void OnBodyImageRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Image img) return;

            // A new menu is built on every right-click, so its closures always act on this sender
            // Image.
            var menu = BuildBodyImageContextMenu(img);
            menu.PlacementTarget = img;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void OnBodyImageMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only a plain Ctrl+wheel resizes; any other wheel use falls through so the body
            // scrolls.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            if (sender is not Image img) return;

            // A NaN Width, set by the fit-to-width item, falls back to the bitmap's pixel width
            // and then to the default.
            double currentWidth = !double.IsNaN(img.Width)
                ? img.Width
                : (img.Source as BitmapSource)?.PixelWidth ?? DefaultBodyImageWidth;

            // The step is 10% of the current width but never below 20. Example: 300 grows to 330,
            // while 150 shrinks by 20 (not 15) to 130, before clamping.
            double delta = Math.Max(20.0, currentWidth * 0.10);
            double newWidth = e.Delta > 0 ? currentWidth + delta : currentWidth - delta;
            newWidth = Math.Max(MinBodyImageWidth, Math.Min(MaxBodyImageWidth, newWidth));

            img.Width = newWidth;
            SyncContentToViewModel();
            // Handled keeps the RichTextBox from scrolling on the same wheel turn.
            e.Handled = true;
        }

        /// <summary>본문 이미지 우클릭 메뉴 — 크기/원본 열기/제거</summary>
        private ContextMenu BuildBodyImageContextMenu(Image img)
        {
            var menu = new ContextMenu();
            // Theme brushes are bound by resource reference, so the menu follows theme changes.
            menu.SetResourceReference(Control.BackgroundProperty, "MenuBackground");
            menu.SetResourceReference(Control.ForegroundProperty, "MenuForeground");

            void AddSetWidth(string label, double w)
            {
                var mi = new MenuItem { Header = label };
                // Preset widths are applied as given, without the Min/Max clamp used elsewhere.
                mi.Click += (_, _) => { img.Width = w; SyncContentToViewModel(); };
                menu.Items.Add(mi);
            }
            AddSetWidth("작게 (150px)", 150);
            AddSetWidth("기본 (300px)", DefaultBodyImageWidth);
            AddSetWidth("크게 (500px)", 500);
            AddSetWidth("아주 크게 (700px)", 700);

            var fitToCanvas = new MenuItem { Header = "본문 너비에 맞춤" };
            fitToCanvas.Click += (_, _) =>
            {
                // NaN clears the explicit width so the image takes the available width, though
                // DownOnly still keeps it from growing past its natural size.
                img.Width = double.NaN;
                SyncContentToViewModel();
            };
            menu.Items.Add(fitToCanvas);

            var src = img.Source as BitmapSource;
            if (src != null)
            {
                var origSize = new MenuItem { Header = $"원본 크기 ({src.PixelWidth}px)" };
                origSize.Click += (_, _) =>
                {
                    // Original size is the pixel width clamped to the allowed range, so a very
                    // large image stays within MaxBodyImageWidth.
                    img.Width = Math.Max(MinBodyImageWidth, Math.Min(MaxBodyImageWidth, src.PixelWidth));
                    SyncContentToViewModel();
                };
                menu.Items.Add(origSize);
            }

            menu.Items.Add(new Separator());

            var openOriginal = new MenuItem { Header = "원본 파일 열기" };
            openOriginal.Click += (_, _) =>
            {
                // Does nothing unless the source is a BitmapImage with a UriSource; otherwise the
                // local path is opened through the shell, like a URL.
                if (img.Source is BitmapImage bmpImg && bmpImg.UriSource != null)
                    OpenUrl(bmpImg.UriSource.LocalPath);
            };
            menu.Items.Add(openOriginal);

            var remove = new MenuItem { Header = "본문에서 제거" };
            remove.Click += (_, _) => RemoveBodyImage(img);
            menu.Items.Add(remove);

            return menu;
        }

        /// <summary>본문의 특정 이미지를 제거하고 ViewModel 동기화</summary>
        private void RemoveBodyImage(Image img)
        {
            // Only an image whose logical parent is an InlineUIContainer is handled; anything else
            // returns before syncing.
            if (System.Windows.LogicalTreeHelper.GetParent(img) is not InlineUIContainer container) return;

            _suppressContentSync = true;
            try
            {
                // The container is removed only when its parent is a Paragraph, but the view model
                // is synced either way.
                if (container.Parent is Paragraph paraNode)
                {
                    paraNode.Inlines.Remove(container);
                    // 본문이 텅 비지 않게 빈 문단이 되면 문서에서도 제거
                    if (paraNode.Inlines.Count == 0 && ContentTextBox.Document.Blocks.Count > 1)
                    {
                        // An emptied paragraph is dropped from the top-level blocks only when
                        // another block remains, so the document always keeps a block to type
                        // into.
                        ContentTextBox.Document.Blocks.Remove(paraNode);
                    }
                }
            }
            finally
            {
                _suppressContentSync = false;
            }

            SyncContentToViewModel();
        }

        /// <summary>FlowDocument 안의 모든 본문 Image 컨트롤 열거 (InlineUIContainer 안에 있는 것만)</summary>
        private static IEnumerable<Image> EnumerateBodyImages(FlowDocument doc)
        {
            var result = new List<Image>();
            // Uses the same traversal as the hyperlink collector, gathering images instead of
            // links.
            CollectBodyImages(doc.Blocks, result);
            return result;
        }

        private static void CollectBodyImages(BlockCollection blocks, List<Image> result)
        {
            foreach (Block block in blocks)
            {
                if (block is Paragraph para)
                {
                    CollectBodyImages(para.Inlines, result);
                }
                else if (block is Section sec)
                {
                    CollectBodyImages(sec.Blocks, result);
                }
                else if (block is List lst)
                {
                    foreach (ListItem li in lst.ListItems)
                        CollectBodyImages(li.Blocks, result);
                }
            }
        }

        private static void CollectBodyImages(InlineCollection inlines, List<Image> result)
        {
            foreach (Inline inline in inlines)
            {
                // Only Images hosted directly in an InlineUIContainer count; containers inside
                // hyperlinks and other spans are reached by descending, while images in a
                // BlockUIContainer are not found.
                if (inline is InlineUIContainer container && container.Child is Image img)
                {
                    result.Add(img);
                }
                else if (inline is Hyperlink hl)
                {
                    CollectBodyImages(hl.Inlines, result);
                }
                else if (inline is System.Windows.Documents.Span span)
                {
                    CollectBodyImages(span.Inlines, result);
                }
            }
        }

        #endregion

        #region 포맷 팝업 핸들러

        private void Fmt_Bold(object sender, RoutedEventArgs e)
        {
            // The command targets the RichTextBox explicitly, and Focus returns keyboard focus
            // from the popup button so typing continues in the body.
            EditingCommands.ToggleBold.Execute(null, ContentTextBox);
            ContentTextBox.Focus();
        }

        private void Fmt_Italic(object sender, RoutedEventArgs e)
        {
            EditingCommands.ToggleItalic.Execute(null, ContentTextBox);
            ContentTextBox.Focus();
        }

        private void Fmt_Underline(object sender, RoutedEventArgs e)
        {
            EditingCommands.ToggleUnderline.Execute(null, ContentTextBox);
            ContentTextBox.Focus();
        }

        private void Fmt_SizeUp(object sender, RoutedEventArgs e)
        {
            AdjustFontSize(EditorFontSizeStep);
        }

        private void Fmt_SizeDown(object sender, RoutedEventArgs e)
        {
            AdjustFontSize(-EditorFontSizeStep);
        }

        /// <summary>
        /// The reset entry applies the box's own Foreground brush as an explicit value rather than
        /// clearing the property.
        /// </summary>
        private void Fmt_Color(object? sender, RoutedEventArgs e) =>
            ShowSelectionColorMenu(sender, TextElement.ForegroundProperty, ContentTextBox.Foreground, "기본",
                ("#E53935", "빨강"), ("#FB8C00", "주황"), ("#43A047", "초록"), ("#1E88E5", "파랑"), ("#8E24AA", "보라"), ("#757575", "회색"));

        /// <summary>
        /// The highlight reset applies a Transparent background, which hides any earlier highlight.
        /// </summary>
        private void Fmt_Highlight(object? sender, RoutedEventArgs e) =>
            ShowSelectionColorMenu(sender, TextElement.BackgroundProperty, Brushes.Transparent, "없음",
                ("#FFF176", "노랑"), ("#A5D6A7", "연두"), ("#90CAF9", "하늘"), ("#F48FB1", "분홍"), ("#FFCC80", "주황"));

        /// <summary>
        /// 색 팔레트 메뉴를 보내는 쪽 버튼 아래(메뉴에서 부르면 마우스 위치)에 띄우고, 고른 색을
        /// 선택 영역의 글자색/형광펜으로 적용한다. 첫 항목은 원래대로 되돌린다.
        /// </summary>
        private void ShowSelectionColorMenu(object? sender, DependencyProperty property, Brush resetBrush, string resetLabel,
            params (string hex, string name)[] colors)
        {
            // With a UIElement sender the menu drops below it; with a null or non-element sender
            // it opens at the mouse, relative to ContentTextBox.
            var menu = new ContextMenu
            {
                PlacementTarget = sender as UIElement ?? ContentTextBox,
                Placement = sender is UIElement ? PlacementMode.Bottom : PlacementMode.MousePoint
            };
            menu.SetResourceReference(Control.BackgroundProperty, "MenuBackground");
            menu.SetResourceReference(Control.ForegroundProperty, "MenuForeground");

            void Add(string header, Brush brush)
            {
                var item = new MenuItem
                {
                    Header = header,
                    Icon = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4), Background = brush }
                };
                // Each item's brush is captured by its closure and also used as its icon's
                // background, so the swatch shows exactly what gets applied.
                item.Click += (_, _) =>
                {
                    ContentTextBox.Selection.ApplyPropertyValue(property, brush);
                    SyncContentToViewModel();
                    ContentTextBox.Focus();
                };
                menu.Items.Add(item);
            }
            Add(resetLabel, resetBrush);
            foreach (var (hex, name) in colors)
                Add(name, new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));
            menu.IsOpen = true;
        }

        /// <summary>
        /// 선택된 텍스트의 글꼴 크기를 delta 만큼 조정한다.
        /// </summary>
        private void AdjustFontSize(double delta)
        {
            var selection = ContentTextBox.Selection;
            if (selection == null) return;

            // 선택 영역의 현재 글꼴 크기 — 여러 크기가 섞여 있으면 ViewModel 값으로 폴백
            object currentProp = selection.GetPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty);
            // A selection with mixed sizes returns DependencyProperty.UnsetValue rather than a
            // double, so the view model's FontSize becomes the base.
            double currentSize = currentProp is double d ? d : _vm.FontSize;
            // Example: a current size of 16 with delta +2 gives 18, which is then clamped between
            // EditorFontSizeMin and EditorFontSizeMax.
            double newSize = Math.Clamp(currentSize + delta, EditorFontSizeMin, EditorFontSizeMax);

            // At a limit the clamp returns the same size, so nothing is applied or synced.
            if (Math.Abs(newSize - currentSize) < 0.01) return;

            selection.ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, newSize);
            ContentTextBox.Focus();

            // 변경 사항을 ViewModel에 즉시 반영
            SyncContentToViewModel();
        }

        private void Fmt_AlignToggle(object sender, RoutedEventArgs e)
        {
            // The button toggles, so a second click closes the sub-popup; the highlight is
            // refreshed before opening so it matches the caret's paragraph.
            if (AlignSubPopup.IsOpen)
            {
                AlignSubPopup.IsOpen = false;
                return;
            }
            UpdateAlignSubPopupHighlight();
            AlignSubPopup.IsOpen = true;
        }

        /// <summary>정렬 옵션(왼쪽/가운데/오른쪽) 안에서 현재 선택된 단락의 값에 해당하는 버튼을 강조</summary>
        private void UpdateAlignSubPopupHighlight()
        {
            var current = GetCurrentParagraphAlignment();
            // Falls back to a fixed brush when the theme has no MenuHoverBackground resource.
            var hoverBrush = TryFindResource("MenuHoverBackground") as Brush
                ?? new SolidColorBrush(Color.FromRgb(0x3F, 0x5C, 0x7A));
            var normal = Brushes.Transparent;

            AlignLeftBtn.Background   = (current == TextAlignment.Left)    ? hoverBrush : normal;
            AlignCenterBtn.Background = (current == TextAlignment.Center)  ? hoverBrush : normal;
            AlignRightBtn.Background  = (current == TextAlignment.Right)   ? hoverBrush : normal;
        }

        private TextAlignment GetCurrentParagraphAlignment()
        {
            // Reads only the caret's paragraph and reports Left when the caret isn't in one.
            var caret = ContentTextBox.CaretPosition;
            if (caret?.Paragraph != null)
                return caret.Paragraph.TextAlignment;
            return TextAlignment.Left;
        }

        private void Fmt_AlignLeft(object sender, RoutedEventArgs e)   => ApplyTextAlignment(TextAlignment.Left);
        private void Fmt_AlignCenter(object sender, RoutedEventArgs e) => ApplyTextAlignment(TextAlignment.Center);
        private void Fmt_AlignRight(object sender, RoutedEventArgs e)  => ApplyTextAlignment(TextAlignment.Right);

        private void ApplyTextAlignment(TextAlignment alignment)
        {
            var selection = ContentTextBox.Selection;
            if (selection == null) return;

            // Applies to every paragraph the selection touches, or to the caret's paragraph when
            // the selection is empty.
            selection.ApplyPropertyValue(
                System.Windows.Documents.Block.TextAlignmentProperty, alignment);

            // The highlight is re-read from the caret paragraph after the change, so it shows the
            // new value.
            UpdateAlignSubPopupHighlight();
            SyncContentToViewModel();
            // 정렬은 클릭 안에서 끝나는 일회성 동작이라 하위 펼침만 닫는다
            AlignSubPopup.IsOpen = false;
            ContentTextBox.Focus();
        }

        #endregion

        #region 본문 이미지 포맷 팝업 핸들러
        // 본문 이미지 클릭 시 뜨는 팝업 핸들러

        /// <summary>주어진 Image 위로 이미지 포맷 팝업을 띄운다.</summary>
        private void ShowImagePopupFor(Image img)
        {
            // The active image is recorded before positioning, so alignment clicks act on it even
            // if positioning fails.
            _activeBodyImage = img;
            try
            {
                // Image bounds are converted into ContentTextBox coordinates; if the transform
                // throws, the popup opens at its previous offsets.
                var br = img.TransformToVisual(ContentTextBox)
                            .TransformBounds(new System.Windows.Rect(0, 0, img.ActualWidth, img.ActualHeight));
                ImagePopup.PlacementTarget = ContentTextBox;
                ImagePopup.Placement = PlacementMode.Relative;
                ImagePopup.HorizontalOffset = Math.Max(4, br.Left);
                // The popup prefers a spot 38 px above the image, otherwise 4 px below it.
                // Example: a top of 20 gives -18, so it goes below.
                double vOffset = br.Top - 38;
                ImagePopup.VerticalOffset = vOffset < 0 ? br.Bottom + 4 : vOffset;
            }
            catch { }
            // FormatPopup is closed so the two popups never show together.
            FormatPopup.IsOpen = false;
            UpdateImagePopupAlignHighlight();
            ImagePopup.IsOpen = true;
        }

        private void HideImagePopup()
        {
            ImagePopup.IsOpen = false;
            // Clearing the active image turns later alignment clicks into no-ops.
            _activeBodyImage = null;
        }

        /// <summary>이미지 포맷 팝업에서 정렬 버튼 강조</summary>
        private void UpdateImagePopupAlignHighlight()
        {
            // With no active image the buttons keep their current backgrounds.
            if (_activeBodyImage == null) return;
            var paragraph = FindContainingParagraph(_activeBodyImage);
            var current = paragraph?.TextAlignment ?? TextAlignment.Left;

            var hoverBrush = TryFindResource("MenuHoverBackground") as Brush
                ?? new SolidColorBrush(Color.FromRgb(0x3F, 0x5C, 0x7A));
            var normal = Brushes.Transparent;

            ImgAlignLeftBtn.Background   = (current == TextAlignment.Left)   ? hoverBrush : normal;
            ImgAlignCenterBtn.Background = (current == TextAlignment.Center) ? hoverBrush : normal;
            ImgAlignRightBtn.Background  = (current == TextAlignment.Right)  ? hoverBrush : normal;
        }

        /// <summary>본문 이미지(InlineUIContainer 안)를 담은 문단을 논리 트리를 거슬러 찾는다.</summary>
        private static Paragraph? FindContainingParagraph(Image img)
        {
            // Climbs logical parents from the image, through its InlineUIContainer and any spans,
            // to the first Paragraph, and returns null if there is none.
            DependencyObject? node = LogicalTreeHelper.GetParent(img);
            while (node != null && node is not Paragraph)
                node = LogicalTreeHelper.GetParent(node);
            return node as Paragraph;
        }

        private void ImgAlignLeft_Click(object sender, RoutedEventArgs e)   => ApplyImageAlignment(TextAlignment.Left);
        private void ImgAlignCenter_Click(object sender, RoutedEventArgs e) => ApplyImageAlignment(TextAlignment.Center);
        private void ImgAlignRight_Click(object sender, RoutedEventArgs e)  => ApplyImageAlignment(TextAlignment.Right);

        /// <summary>팝업이 가리키는 이미지의 문단 정렬을 바꾸고 강조/동기화한다.</summary>
        private void ApplyImageAlignment(TextAlignment alignment)
        {
            if (_activeBodyImage == null) return;
            var paragraph = FindContainingParagraph(_activeBodyImage);
            if (paragraph == null) return;
            // The whole paragraph is aligned. An image from InsertImageIntoBody sits alone in its
            // paragraph, so only that image moves, but any other inlines sharing the paragraph
            // move with it.
            paragraph.TextAlignment = alignment;
            UpdateImagePopupAlignHighlight();
            SyncContentToViewModel();
        }
        #endregion
    }
}
