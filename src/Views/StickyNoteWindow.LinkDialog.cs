/*
 * Builds and runs a modal, borderless dialog that asks for a link URL and its display text, and
 * returns what the user entered. ShowLinkDialog first looks up the theme brushes. It then fills a
 * three-row grid (header, input body, button footer) using the static Build* helpers, which share
 * BuildButtonTemplate for their rounded hover and press visuals. IsValidLinkUrl checks the URL
 * live as it is typed and again when Insert runs. Results pass out through locals captured by the
 * local functions, and they are returned only when the dialog closes with a true DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace StickyMemo.Views
{
    public partial class StickyNoteWindow
    {
        // ── Link dialog ───────────────────────────────────────────────────────

        private (string? url, string display) ShowLinkDialog(string initialDisplayText)
        {
            // Theme-aware brushes
            Brush bg = (Brush?)TryFindResource("MenuBackground")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2D, 0x2D, 0x2D));
            // Each brush comes from the theme resources when TryFindResource finds the key, and
            // otherwise from a fixed fallback, so the dialog still renders under a theme that
            // lacks an entry.
            Brush fg = (Brush?)TryFindResource("MenuForeground")
                       ?? System.Windows.Media.Brushes.White;
            Brush border = (Brush?)TryFindResource("MenuBorder")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x45, 0x45, 0x45));
            Brush inputBg = (Brush?)TryFindResource("InputBackground")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x38, 0x38, 0x38));
            Brush inputFg = (Brush?)TryFindResource("InputForeground")
                       ?? System.Windows.Media.Brushes.White;
            Brush inputBorder = (Brush?)TryFindResource("InputBorder")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
            Brush accent = (Brush?)TryFindResource("AccentBrush")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2));
            Brush accentHover = (Brush?)TryFindResource("AccentHoverBrush")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0));
            Brush dimFg = (Brush?)TryFindResource("LabelForeground")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB0, 0xB0, 0xB0));
            Brush dangerFg = (Brush?)TryFindResource("DangerForeground")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x5A, 0x5A));
            // Serves as the hover and pressed backdrop for the close and cancel buttons; the
            // fallback is white at low alpha, so it lightens whatever lies beneath rather than
            // covering it.
            Brush secondaryBtnBg = (Brush?)TryFindResource("ItemHoverBrush")
                       ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 255, 255, 255));

            // WPF permits AllowsTransparency only with WindowStyle.None; together with the
            // transparent Background, they let the rounded outer border and its shadow show
            // instead of a rectangular frame. Height follows the content, and Owner with
            // CenterOwner centers the dialog over this note window.
            var dlg = new Window
            {
                Title = "링크 삽입",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ShowInTaskbar = false
            };

            // ShadowDepth 0 spreads the shadow evenly around all sides instead of offsetting it in
            // one direction.
            var shadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 0, Opacity = 0.45,
                Color = System.Windows.Media.Colors.Black
            };

            // The 16-pixel margin leaves transparent room inside the window for the shadow blur to
            // fade before the window edge.
            var outerBorder = new Border
            {
                Background = bg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(16),
                Effect = shadow
            };

            // Three auto-height rows hold header, body and footer in that order; the Grid.SetRow
            // indices below must match this layout.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── Header (drag handle + close button) ──
            var header = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(20, 16, 12, 12),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            // Make the header draggable.
            header.MouseLeftButtonDown += (_, _) => { try { dlg.DragMove(); } catch { } };

            // Column 0 holds the icon and column 1 stretches for the title, which pushes the close
            // button in column 2 to the right edge.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var linkIcon = new TextBlock
            {
                Text = "🔗",
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(linkIcon, 0);
            headerGrid.Children.Add(linkIcon);
            var titleTb = new TextBlock
            {
                Text = "링크 삽입",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleTb, 1);
            headerGrid.Children.Add(titleTb);
            // Closing from here leaves DialogResult unset, so ShowDialog returns false and the
            // method returns (null, ""), the same outcome as cancelling.
            var closeBtn = BuildIconButton("✕", fg, secondaryBtnBg);
            closeBtn.ToolTip = "닫기";
            closeBtn.Click += (_, _) => dlg.Close();
            Grid.SetColumn(closeBtn, 2);
            headerGrid.Children.Add(closeBtn);
            header.Child = headerGrid;
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // ── Body (URL + Text inputs) ──
            var body = new StackPanel { Margin = new Thickness(20, 4, 20, 16) };

            // The URL box is prefilled before the TextChanged handler is attached further down, so
            // this prefill never triggers validation or shows an error.
            body.Children.Add(BuildFieldLabel("URL", dimFg));
            var urlBox = BuildStyledTextBox(inputBg, inputFg, inputBorder, accent);
            urlBox.Text = "https://";
            body.Children.Add(urlBox);

            // Starts collapsed with empty text. OnUrlChanged and DoInsert set the message and
            // toggle visibility. Because it is Collapsed rather than Hidden, it takes no space
            // until an error appears.
            var errorLbl = new TextBlock
            {
                Text = "",
                Foreground = dangerFg,
                FontSize = 11,
                Margin = new Thickness(2, 6, 0, 0),
                Visibility = Visibility.Collapsed
            };
            body.Children.Add(errorLbl);

            var spacer = new Border { Height = 12 };
            body.Children.Add(spacer);

            // The hint argument makes BuildFieldLabel append a second, lighter run after the label
            // text.
            body.Children.Add(BuildFieldLabel("표시 텍스트", dimFg, hint: " (비우면 URL 그대로)"));
            var txtBox = BuildStyledTextBox(inputBg, inputFg, inputBorder, accent);
            // Starts with the caller's initialDisplayText, which the user may keep, edit or clear.
            txtBox.Text = initialDisplayText;
            body.Children.Add(txtBox);

            Grid.SetRow(body, 1);
            grid.Children.Add(body);

            // ── Footer (Cancel / Insert).
            var footer = new Border
            {
                Padding = new Thickness(20, 12, 20, 16),
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = border,
            };
            var footerStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // IsCancel makes Escape click this button in a modal dialog, which sets DialogResult
            // false; the PreviewKeyDown handler below also reacts to Escape.
            var cancelBtn = BuildSecondaryButton("취소", fg, border, secondaryBtnBg);
            cancelBtn.IsCancel = true;
            cancelBtn.Margin = new Thickness(0, 0, 8, 0);
            cancelBtn.Click += (_, _) => dlg.Close();
            footerStack.Children.Add(cancelBtn);
            var insertBtn = BuildPrimaryButton("추가", accent, accentHover);
            // IsDefault makes Enter inside either text box click Insert, so keyboard submission
            // goes through the same DoInsert validation as a mouse click.
            insertBtn.IsDefault = true;
            footerStack.Children.Add(insertBtn);
            footer.Child = footerStack;
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            outerBorder.Child = grid;
            dlg.Content = outerBorder;

            // Only the success path of DoInsert writes these captured locals, and they are read
            // after ShowDialog returns.
            string? finalUrl = null;
            string finalDisplay = "";

            // Live validation: an empty or whitespace-only URL hides the error instead of flagging
            // it, so clearing the box shows no message; any other text is checked after trimming.
            void OnUrlChanged(object? s, TextChangedEventArgs ev)
            {
                if (string.IsNullOrWhiteSpace(urlBox.Text))
                {
                    errorLbl.Visibility = Visibility.Collapsed;
                    return;
                }
                // Checks the trimmed text, as DoInsert does.
                if (StickyNoteWindow.IsValidLinkUrl(urlBox.Text.Trim()))
                    errorLbl.Visibility = Visibility.Collapsed;
                else
                {
                    errorLbl.Text = "허용 형식: http://, https://, www.";
                    errorLbl.Visibility = Visibility.Visible;
                }
            }
            urlBox.TextChanged += OnUrlChanged;

            // Runs on an Insert click or on Enter. An invalid URL keeps the dialog open, shows the
            // error and selects the URL for retyping. A valid URL is stored trimmed along with the
            // display text, and DialogResult is set to true, which ShowDialog then reports. Spaces
            // around the URL are dropped before both the check and the storage.
            void DoInsert()
            {
                string url = urlBox.Text?.Trim() ?? "";
                if (!StickyNoteWindow.IsValidLinkUrl(url))
                {
                    errorLbl.Text = "허용 형식: http://, https://, www.";
                    errorLbl.Visibility = Visibility.Visible;
                    urlBox.Focus();
                    urlBox.SelectAll();
                    return;
                }
                finalUrl    = url;
                // The display text is kept exactly as typed, including spaces, and an empty box is
                // returned as "" for the caller to handle.
                finalDisplay = txtBox.Text ?? "";
                dlg.DialogResult = true;
                dlg.Close();
            }
            insertBtn.Click += (_, _) => DoInsert();

            // PreviewKeyDown tunnels from the window down, so Escape is caught here even while a
            // text box has focus; it closes the dialog with DialogResult false.
            dlg.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    dlg.DialogResult = false;
                    dlg.Close();
                }
            };

            // Focus and select-all wait for Loaded because the text box cannot take keyboard focus
            // before the window is shown; selecting the prefilled text lets typing or pasting
            // replace it at once.
            dlg.Loaded += (_, _) =>
            {
                urlBox.Focus();
                urlBox.SelectAll();
            };

            // ShowDialog blocks until the dialog closes. Only the success path in DoInsert sets
            // DialogResult true, so Escape, Cancel and the close button all yield (null, "").
            bool? result = dlg.ShowDialog();
            return result == true ? (finalUrl, finalDisplay) : (null, "");
        }

        /// <summary>Label above each field — smaller / dim.</summary>
        private static TextBlock BuildFieldLabel(string text, Brush fg, string? hint = null)
        {
            // Builds one TextBlock with the label as a SemiBold run and, when hint is non-null, a
            // normal-weight, slightly smaller run right after it; an empty hint string still adds
            // an empty run.
            var tb = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                Margin = new Thickness(2, 0, 0, 6)
            };
            tb.Inlines.Add(new System.Windows.Documents.Run(text));
            if (hint != null)
            {
                tb.Inlines.Add(new System.Windows.Documents.Run(hint)
                {
                    FontWeight = FontWeights.Normal,
                    FontSize = 10.5
                });
            }
            return tb;
        }

        /// <summary>TextBox styled with the given theme brushes.</summary>
        private static TextBox BuildStyledTextBox(Brush bg, Brush fg, Brush border, Brush focusBorder)
        {
            // SelectionBrush reuses the focus color, and CaretBrush matches the text color so the
            // caret stays visible on the theme's input background.
            var tb = new TextBox
            {
                Background      = bg,
                Foreground      = fg,
                BorderBrush     = border,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(10, 8, 10, 8),
                FontSize        = 13,
                CaretBrush      = fg,
                SelectionBrush  = focusBorder
            };
            // Focus highlight
            tb.GotKeyboardFocus += (_, _) =>
            {
                // Focus thickens the border to 1.5 in the focus color and leaving restores the
                // original brush at 1; each handler closes over this box's own brushes.
                tb.BorderBrush     = focusBorder;
                tb.BorderThickness = new Thickness(1.5);
            };
            tb.LostKeyboardFocus += (_, _) =>
            {
                tb.BorderBrush     = border;
                tb.BorderThickness = new Thickness(1);
            };
            return tb;
        }

        /// <summary>Primary accent CTA (Insert).</summary>
        private static Button BuildPrimaryButton(string text, Brush bg, Brush hoverBg)
        {
            var btn = new Button
            {
                Content         = text,
                Background      = bg,
                Foreground      = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(20, 8, 20, 8),
                FontSize        = 13,
                FontWeight      = FontWeights.SemiBold,
                Cursor          = System.Windows.Input.Cursors.Hand,
                MinWidth        = 80
            };
            // The template draws with the brushes passed here and does not bind to the Button's
            // own Background, so changing btn.Background later has no visible effect; the hover
            // and pressed states both use hoverBg.
            btn.Template = BuildButtonTemplate(bg, hoverBg, hoverBg, System.Windows.Media.Brushes.White, cornerRadius: 6);
            return btn;
        }

        /// <summary>Bordered secondary action (Cancel).</summary>
        private static Button BuildSecondaryButton(string text, Brush fg, Brush border, Brush hoverBg)
        {
            var btn = new Button
            {
                Content         = text,
                Background      = System.Windows.Media.Brushes.Transparent,
                Foreground      = fg,
                BorderBrush     = border,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(20, 8, 20, 8),
                FontSize        = 13,
                Cursor          = System.Windows.Input.Cursors.Hand,
                MinWidth        = 80
            };
            // Transparent until hover. The outline comes from the template through borderBrush,
            // because the template does not read the Button's BorderBrush or BorderThickness.
            btn.Template = BuildButtonTemplate(
                System.Windows.Media.Brushes.Transparent, hoverBg, hoverBg, fg, cornerRadius: 6, borderBrush: border);
            return btn;
        }

        /// <summary>Small icon button (close X).</summary>
        private static Button BuildIconButton(string glyph, Brush fg, Brush hoverBg)
        {
            var btn = new Button
            {
                Content         = glyph,
                Background      = System.Windows.Media.Brushes.Transparent,
                Foreground      = fg,
                BorderThickness = new Thickness(0),
                Width           = 28,
                Height          = 28,
                FontSize        = 12,
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // Fixed at 28 by 28 with a tighter corner radius; no borderBrush is passed, so the
            // template draws no outline.
            btn.Template = BuildButtonTemplate(
                System.Windows.Media.Brushes.Transparent, hoverBg, hoverBg, fg, cornerRadius: 4);
            return btn;
        }

        /// <summary>Generic rounded-rect button template with Normal / Hover / Pressed states.</summary>
        private static ControlTemplate BuildButtonTemplate(
            Brush normalBg, Brush hoverBg, Brush pressedBg, Brush fg, double cornerRadius,
            Brush? borderBrush = null)
        {
            // The template is built in code with FrameworkElementFactory as a Border named Bd that
            // holds a centered ContentPresenter; the triggers below reach the Border through that
            // name.
            var ct = new ControlTemplate(typeof(Button));
            var borderFactory = new System.Windows.FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "Bd";
            borderFactory.SetValue(Border.BackgroundProperty, normalBg);
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            // The outline is added only when a brush is supplied; otherwise the Border keeps its
            // default zero thickness.
            if (borderBrush != null)
            {
                borderFactory.SetValue(Border.BorderBrushProperty, borderBrush);
                borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            }
            var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
            presenter.SetValue(FrameworkElement.MarginProperty,              new Thickness(2));
            // Setting TextElement.Foreground on the presenter makes plain string content inherit
            // fg, since the template does not bind the Button's Foreground.
            presenter.SetValue(TextElement.ForegroundProperty,               fg);
            borderFactory.AppendChild(presenter);
            ct.VisualTree = borderFactory;

            // Hover trigger.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // On hover, Bd's background switches to hoverBg, and the trigger restores normalBg by
            // itself when the mouse leaves.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
            ct.Triggers.Add(hover);

            // Pressed trigger.
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            // This trigger is added after the hover trigger, so while the button is pressed, which
            // also means it is hovered, the later setter wins for Bd's background.
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, pressedBg, "Bd"));
            ct.Triggers.Add(pressed);

            return ct;
        }
    }
}
