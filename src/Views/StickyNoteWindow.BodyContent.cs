/*
 * Builds the note's right-click menu for the text box and drives the send-status banner laid over
 * the note. The menu is built once and kept in _contentMenu; its Opened and Closed handlers add
 * and then remove link items for a hyperlink under the mouse. Those temporary items carry a shared
 * Tag string, which is how RemoveDynamicLinkMenuItems finds them. The banner methods share
 * _sendCompleteTimer, so a success banner's delayed fade can be cancelled by a later show or hide.
 * ShowSendOverlay calls HideSendOverlay first so that state is always reset before a new banner
 * appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using StickyMemo.Helpers;
using StickyMemo.Models;
using StickyMemo.ViewModels;
using Brushes = System.Windows.Media.Brushes;

namespace StickyMemo.Views;

public partial class StickyNoteWindow
{
    /// <summary>
    /// Builds the whole menu in one pass and stores it in _contentMenu. Settings and the target
    /// friend name are read only here, so the send item reflects their values at build time.
    /// </summary>
    private void BuildContentMenu()
    {
        var menu = new ContextMenu();
        menu.Padding = new Thickness(4);
        // A resource reference, unlike a fixed brush, lets the menu colours follow later changes
        // to these resource keys.
        menu.SetResourceReference(Control.BackgroundProperty, "MenuBackground");
        menu.SetResourceReference(Control.ForegroundProperty, "MenuForeground");
        menu.SetResourceReference(Control.BorderBrushProperty, "MenuBorder");

        var cut = new MenuItem
        {
            Header = StickyMemo.Services.LocalizationService.T("Ctx.Cut"),
            InputGestureText = "Ctrl+X"
        };
        cut.Click += (_, _) => ContentTextBox.Cut();
        menu.Items.Add(cut);

        var copy = new MenuItem
        {
            Header = StickyMemo.Services.LocalizationService.T("Ctx.Copy"),
            InputGestureText = "Ctrl+C"
        };
        copy.Click += (_, _) => ContentTextBox.Copy();
        menu.Items.Add(copy);

        var paste = new MenuItem
        {
            Header = StickyMemo.Services.LocalizationService.T("Ctx.Paste"),
            InputGestureText = "Ctrl+V"
        };
        // Paste goes through PasteWithImageDetect rather than the text box's own Paste, so the
        // menu and the Ctrl+V label share that path.
        paste.Click += (_, _) => PasteWithImageDetect();
        menu.Items.Add(paste);

        var selectAll = new MenuItem
        {
            Header = StickyMemo.Services.LocalizationService.T("Ctx.SelectAll"),
            InputGestureText = "Ctrl+A"
        };
        selectAll.Click += (_, _) => ContentTextBox.SelectAll();
        menu.Items.Add(selectAll);

        menu.Items.Add(new Separator());

        var undo = new MenuItem
        {
            Header = StickyMemo.Services.LocalizationService.T("Ctx.Undo"),
            InputGestureText = "Ctrl+Z"
        };
        undo.Click += (_, _) => ContentTextBox.Undo();
        menu.Items.Add(undo);

        var redo = new MenuItem
        {
            Header = StickyMemo.Services.LocalizationService.T("Ctx.Redo"),
            InputGestureText = "Ctrl+Y"
        };
        redo.Click += (_, _) => ContentTextBox.Redo();
        menu.Items.Add(redo);

        menu.Items.Add(new Separator());

        var attachMenu = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.Attach") };
        var insertImageItem = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.InsertImage") };
        insertImageItem.Click += (_, _) => InsertImageFromFile();
        attachMenu.Items.Add(insertImageItem);
        var attachFileItem = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.AttachFile") };
        attachFileItem.Click += (_, _) => InsertFileAttachment();
        attachMenu.Items.Add(attachFileItem);
        var clipboardImgItem = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.ClipboardImage") };
        clipboardImgItem.Click += (_, _) => PasteClipboardImage();
        attachMenu.Items.Add(clipboardImgItem);
        var linkItem = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.InsertLink") };
        linkItem.Click += (_, _) => InsertLink();
        attachMenu.Items.Add(linkItem);
        menu.Items.Add(attachMenu);

        menu.Items.Add(new Separator());

        var formatMenu = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.Format") };
        var boldMenuItem = new MenuItem { Header = "𝐁 굵게", InputGestureText = "Ctrl+B" };
        // The formatting handlers are reused from their button wiring by passing a fresh
        // RoutedEventArgs; the colour and highlight items below pass null as the sender instead of
        // this.
        boldMenuItem.Click += (_, _) => Fmt_Bold(this, new RoutedEventArgs());
        formatMenu.Items.Add(boldMenuItem);
        var italicMenuItem = new MenuItem { Header = "𝑰 기울임", InputGestureText = "Ctrl+I" };
        italicMenuItem.Click += (_, _) => Fmt_Italic(this, new RoutedEventArgs());
        formatMenu.Items.Add(italicMenuItem);
        var underlineMenuItem = new MenuItem { Header = "U̲  밑줄", InputGestureText = "Ctrl+U" };
        underlineMenuItem.Click += (_, _) => Fmt_Underline(this, new RoutedEventArgs());
        formatMenu.Items.Add(underlineMenuItem);

        // 정렬 서브메뉴
        var alignMenu = new MenuItem { Header = "≡ 정렬" };
        var alignLeftMi = new MenuItem { Header = "⇤ 좌측" };
        alignLeftMi.Click += (_, _) => ApplyTextAlignment(TextAlignment.Left);
        alignMenu.Items.Add(alignLeftMi);
        var alignCenterMi = new MenuItem { Header = "↔ 가운데" };
        alignCenterMi.Click += (_, _) => ApplyTextAlignment(TextAlignment.Center);
        alignMenu.Items.Add(alignCenterMi);
        var alignRightMi = new MenuItem { Header = "⇥ 우측" };
        alignRightMi.Click += (_, _) => ApplyTextAlignment(TextAlignment.Right);
        alignMenu.Items.Add(alignRightMi);
        formatMenu.Items.Add(alignMenu);

        var fgMenuItem = new MenuItem { Header = "🎨 글자색" };
        fgMenuItem.Click += (_, _) => Fmt_Color(null, new RoutedEventArgs());
        formatMenu.Items.Add(fgMenuItem);
        var hlMenuItem = new MenuItem { Header = "🖍 형광펜" };
        hlMenuItem.Click += (_, _) => Fmt_Highlight(null, new RoutedEventArgs());
        formatMenu.Items.Add(hlMenuItem);

        formatMenu.Items.Add(new Separator());
        // 제목 (H1/H2/H3)
        var headingMenu = new MenuItem { Header = "📑 제목" };
        var h1Mi = new MenuItem { Header = "H1 — 큰 제목" };
        // Each heading level passes its own value to ApplyHeading: H1 uses 24, H2 uses 18 and H3
        // uses 15.
        h1Mi.Click += (_, _) => ApplyHeading(24);
        headingMenu.Items.Add(h1Mi);
        var h2Mi = new MenuItem { Header = "H2 — 중간 제목" };
        h2Mi.Click += (_, _) => ApplyHeading(18);
        headingMenu.Items.Add(h2Mi);
        var h3Mi = new MenuItem { Header = "H3 — 작은 제목" };
        h3Mi.Click += (_, _) => ApplyHeading(15);
        headingMenu.Items.Add(h3Mi);
        formatMenu.Items.Add(headingMenu);

        var quoteMi = new MenuItem { Header = "❝ 인용 블록" };
        quoteMi.Click += (_, _) => InsertQuoteBlock();
        formatMenu.Items.Add(quoteMi);
        var hrMi = new MenuItem { Header = "─ 가로 줄" };
        hrMi.Click += (_, _) => InsertHorizontalRule();
        formatMenu.Items.Add(hrMi);

        formatMenu.Items.Add(new Separator());
        var bulletMi = new MenuItem { Header = "• 불릿 목록" };
        // Focus is returned to the text box after the command, so the caret is usable once the
        // menu closes.
        bulletMi.Click += (_, _) => { EditingCommands.ToggleBullets.Execute(null, ContentTextBox); ContentTextBox.Focus(); };
        formatMenu.Items.Add(bulletMi);
        var numListMi = new MenuItem { Header = "1. 번호 목록" };
        numListMi.Click += (_, _) => { EditingCommands.ToggleNumbering.Execute(null, ContentTextBox); ContentTextBox.Focus(); };
        formatMenu.Items.Add(numListMi);
        var checkboxMi = new MenuItem { Header = "☐ 체크박스" };
        // The checkbox is plain text inserted at the caret, not a control.
        checkboxMi.Click += (_, _) => InsertAtCaret("☐ ");
        formatMenu.Items.Add(checkboxMi);

        formatMenu.Items.Add(new Separator());
        // 표 삽입
        var tableMenu = new MenuItem { Header = "▦ 표 삽입" };
        var table2 = new MenuItem { Header = "2 × 2" };
        table2.Click += (_, _) => InsertTable(2, 2);
        tableMenu.Items.Add(table2);
        var table3 = new MenuItem { Header = "3 × 3" };
        table3.Click += (_, _) => InsertTable(3, 3);
        tableMenu.Items.Add(table3);
        var table4 = new MenuItem { Header = "4 × 4" };
        table4.Click += (_, _) => InsertTable(4, 4);
        tableMenu.Items.Add(table4);
        var tableCustom = new MenuItem { Header = "사용자 정의..." };
        tableCustom.Click += (_, _) => PromptInsertTable();
        tableMenu.Items.Add(tableCustom);
        formatMenu.Items.Add(tableMenu);

        formatMenu.Items.Add(new Separator());
        var insertLinkMi = new MenuItem { Header = "🔗 링크 삽입", InputGestureText = "Ctrl+K" };
        insertLinkMi.Click += (_, _) => InsertLinkAtSelection();
        formatMenu.Items.Add(insertLinkMi);

        var dateTimeItem = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.DateTime"), InputGestureText = "Ctrl+D" };
        // The stamp uses local time in 24-hour form to the minute. It is formatted when the item
        // is clicked, not when the menu is built.
        dateTimeItem.Click += (_, _) => InsertAtCaret(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        formatMenu.Items.Add(dateTimeItem);

        menu.Items.Add(formatMenu);

        menu.Items.Add(new Separator());

        var findItem = new MenuItem { Header = StickyMemo.Services.LocalizationService.T("Ctx.Find"), InputGestureText = "Ctrl+F" };
        findItem.Click += (_, _) => ToggleFindBar();
        menu.Items.Add(findItem);

        var settings = StickyMemo.Services.SettingsService.Instance.Load();
        // The send item exists only when online mode is on and a token is stored. If either is
        // missing, the menu ends at the Find item.
        if (settings.OnlineEnabled && !string.IsNullOrEmpty(settings.OnlineToken))
        {
            menu.Items.Add(new Separator());
            // With a target friend name set, that name is formatted into the localized template;
            // otherwise the generic label is used.
            var sendMenuText = !string.IsNullOrEmpty(_vm.Model.TargetFriendName)
                ? string.Format(StickyMemo.Services.LocalizationService.T("Ctx.SendToFriendName"), _vm.Model.TargetFriendName)
                : StickyMemo.Services.LocalizationService.T("Ctx.SendToFriend");
            var sendItem = new MenuItem
            {
                Header = sendMenuText,
                InputGestureText = "Ctrl+S"
            };
            // The null-conditional invoke means a click does nothing if no one has subscribed to
            // SendMemoRequested.
            sendItem.Click += (_, _) => SendMemoRequested?.Invoke(this);
            menu.Items.Add(sendItem);
        }

        // 마우스 위치에 표시 + 동적 아이템 추가/정리
        menu.Placement = PlacementMode.MousePoint;
        // These handlers add link items on open and remove them on close, so the stored menu stays
        // unchanged between uses.
        menu.Opened += ContextMenu_OnOpened;
        menu.Closed += ContextMenu_OnClosed;
        _contentMenu = menu;
    }

    // Opened 시 클릭 위치의 Hyperlink NavigateUri를 감지해 "링크 열기 / 주소 복사" 아이템 삽입,
    // Closed 시 정리.
    private void ContextMenu_OnOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        // Leftovers are cleared first so that opening the menu twice without a close can't stack
        // duplicate link items.
        RemoveDynamicLinkMenuItems(menu);

        try
        {
            var pt = Mouse.GetPosition(ContentTextBox);
            // With snapToText false, a point not over text yields null, so clicks on empty space
            // get no link items.
            var pos = ContentTextBox.GetPositionFromPoint(pt, snapToText: false);
            Hyperlink? link = pos != null ? FindAncestorHyperlink(pos) : null;
            // The method returns when there is no hyperlink or it has no NavigateUri; the menu
            // then opens as built.
            if (link?.NavigateUri == null) return;

            string uri = link.NavigateUri.ToString();
            // The label is shortened and the full address is kept for actions. For example, an
            // 80-character URI shows its first 50 characters plus "…", while Open and Copy still
            // use all 80.
            string display = uri.Length > 50 ? uri.Substring(0, 50) + "…" : uri;

            var openItem = new MenuItem
            {
                Header = "🔗 링크 열기  —  " + display,
                FontWeight = FontWeights.SemiBold,
                Tag = "__dynamic_link__"
            };
            openItem.Click += (_, _) => OpenUrl(uri);

            var copyItem = new MenuItem
            {
                Header = "📋 링크 주소 복사",
                Tag = "__dynamic_link__"
            };
            copyItem.Click += (_, _) =>
            {
                // Clipboard errors are swallowed so a failed copy just leaves the clipboard
                // unchanged.
                try { Clipboard.SetText(uri); } catch { }
            };

            // All three temporary entries share this Tag, which is the only mark
            // RemoveDynamicLinkMenuItems checks.
            var sep = new Separator { Tag = "__dynamic_link__" };

            // Inserting at 0, 1 and 2 puts the link actions and their separator above Cut.
            menu.Items.Insert(0, openItem);
            menu.Items.Insert(1, copyItem);
            menu.Items.Insert(2, sep);
        }
        catch
        {
            // 위치 감지 실패 시 동적 아이템 없이 진행 — 기존 메뉴만 열림
        }
    }

    /// <summary>
    /// The cleanup runs on close as well as on open, so the stored menu holds only its fixed items
    /// while hidden.
    /// </summary>
    private void ContextMenu_OnClosed(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu) RemoveDynamicLinkMenuItems(menu);
    }

    private static void RemoveDynamicLinkMenuItems(ContextMenu menu)
    {
        // The loop runs backwards so that RemoveAt doesn't shift the indices still to be visited.
        for (int i = menu.Items.Count - 1; i >= 0; i--)
        {
            // Only FrameworkElements whose Tag is exactly that string are removed; untagged items
            // and separators stay.
            if (menu.Items[i] is FrameworkElement fe && fe.Tag as string == "__dynamic_link__")
                menu.Items.RemoveAt(i);
        }
    }

    // ══════════════════════════════════════════════════════════
    // 오버레이 표시
    // ══════════════════════════════════════════════════════════
    private System.Windows.Threading.DispatcherTimer? _sendCompleteTimer;

    /// <summary>
    /// Sets the icon and text, clears the progress line and slides the banner in.
    /// </summary>
    public void ShowSendOverlay(string text, string icon = "✈")
    {
        // A success banner still showing or fading is cut short first, so it can't hide this one.
        HideSendOverlay();
        SendOverlayIcon.Text = icon;
        SendOverlayText.Text = text;
        SendOverlayProgress.Text = "";
        SendOverlay.Visibility = Visibility.Visible;

        // A fresh transform starts 30 units above its place and eases down to 0 over 200 ms.
        var trans = new System.Windows.Media.TranslateTransform(0, -30);
        SendOverlay.RenderTransform = trans;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(-30, 0, TimeSpan.FromMilliseconds(200))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        trans.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, anim);
    }

    /// <summary>전송 진행률 업데이트</summary>
    public void UpdateSendProgress(string text, string progress = "")
    {
        // Only the text fields change, so visibility, colour and animation stay as ShowSendOverlay
        // set them.
        SendOverlayText.Text = text;
        SendOverlayProgress.Text = progress;
    }

    /// <summary>전송 완료 — 1.5초 후 오버레이 숨김</summary>
    public void ShowSendComplete(string friendName, string? message = null)
    {
        // Switches to the success colour. The fade's Completed handler and HideSendOverlay restore
        // the same default colour.
        SendOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE0, 0x43, 0xA0, 0x47));
        SendOverlayIcon.Text = "✅";
        // A supplied message replaces the default line built from the friend name.
        SendOverlayText.Text = message ?? friendName + "에게 전송 완료!";
        SendOverlayProgress.Text = "";
        SendOverlay.Visibility = Visibility.Visible;

        // An earlier countdown is stopped so that repeated calls restart the 1.5 s wait instead of
        // leaving two timers to fade the banner.
        _sendCompleteTimer?.Stop();
        // The timer is kept in the field so HideSendOverlay, and through it ShowSendOverlay, can
        // cancel a pending fade.
        var timer = _sendCompleteTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped in its first Tick, so it fires once.
            timer.Stop();
            // The fade runs for 300 ms after the 1500 ms wait, so the banner is gone about 1.8 s
            // after the call.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            anim.Completed += (_, _) =>
            {
                SendOverlay.Visibility = Visibility.Collapsed;
                // Clearing the animation is needed before the local Opacity can take effect;
                // otherwise the finished fade would keep holding the value at 0 and the next
                // banner would be invisible.
                SendOverlay.BeginAnimation(OpacityProperty, null);
                SendOverlay.Opacity = 1;
                // The default colour is restored so the next in-progress banner doesn't appear in
                // the success colour.
                SendOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE0, 0x19, 0x76, 0xD2));
            };
            SendOverlay.BeginAnimation(OpacityProperty, anim);
        };
        timer.Start();
    }

    public void HideSendOverlay()
    {
        // This hides the banner at once without the fade and resets the colour to blue, so it can
        // cut short a pending success banner: its timer and fade are stopped.
        _sendCompleteTimer?.Stop();
        // As in the fade's Completed handler, the animation is removed before Opacity is set to 1,
        // or the set value would stay hidden behind a running or finished fade.
        SendOverlay.BeginAnimation(OpacityProperty, null);
        SendOverlay.Opacity = 1;
        SendOverlay.Visibility = Visibility.Collapsed;
        SendOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE0, 0x19, 0x76, 0xD2));
    }

}
