/*
 * Loads a note's body into a RichTextBox and keeps the view model's plain text and rich XAML in
 * step with it. Saved XAML is tried first and plain text is the fallback. Edits are synced after a
 * debounce timer, while Markdown pastes, format-menu blocks and auto-linked URLs are built as
 * FlowDocument elements and inserted at the caret. All of these paths share _suppressContentSync:
 * programmatic edits set it so TextChanged schedules no sync and SyncContentToViewModel returns
 * early, and each path then syncs once itself. Inline images are re-pointed at per-note local
 * attachment copies, and the XAML is re-synced when any source changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using StickyMemo.Services;
using StickyMemo.ViewModels;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using IDataObject = System.Windows.IDataObject;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextDataFormat = System.Windows.TextDataFormat;

namespace StickyMemo.Views;

public partial class StickyNoteWindow : System.Windows.Window
{
    private void InitializeContentDocument()
    {
        // Prefer rich XAML; fall back to the plain Content text or a fresh paragraph.
        FlowDocument document = CreatePlainDocument(_vm.Content ?? "");
        // ContentRich takes priority only when it is non-empty; an empty or null value leaves the
        // plain-text document built above.
        if (!string.IsNullOrEmpty(_vm.ContentRich))
        {
            try
            {
                // The XAML string is turned into UTF-8 bytes because XamlReader.Load reads from a
                // stream, not a string.
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(_vm.ContentRich));
                // A root element that is not a FlowDocument is ignored, and the plain document is
                // kept. The content may come from another user, so the restrictive reader loads it.
                if (XamlReader.Load(ms, true) is FlowDocument loaded)
                    document = loaded;
            }
            catch (Exception)
            {
                // corrupt XAML — keep the plain document fallback
            }
        }

        // Setting Document raises TextChanged. The flag makes ContentRtb_TextChanged return, so
        // loading alone never schedules a write back to the view model.
        _suppressContentSync = true;
        try
        {
            ContentTextBox.Document = document;
        }
        finally
        {
            _suppressContentSync = false;
        }

        // Wire existing hyperlinks on load (e.g. saved XAML with hyperlinks)
        foreach (var hyperlink in EnumerateHyperlinks(document))
            WireHyperlink(hyperlink);

        // Wire every inline Image, then re-point images whose saved path is missing
        // at the local copy in the LocalAppData StickyMemo/attachments folder.
        foreach (var image in EnumerateBodyImages(document))
        {
            // Wiring happens before the remap, so images whose source is replaced later keep the
            // handlers attached to their Image element.
            WireBodyImage(image);
        }
        RemapBodyImagesToLocalAttachments();
    }

    /// <summary>
    /// Re-points any BitmapImage to the file with the same basename in the local
    /// attachments folder. When a source was rebound the new XAML is pushed back
    /// to the VM so the next autosave persists the local path.
    /// </summary>
    public void RemapBodyImagesToLocalAttachments()
    {
        // The folder is per note: LocalAppData\StickyMemo\attachments\<model Id>. When the folder
        // is missing or empty, nothing is remapped and nothing is synced.
        string dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StickyMemo", "attachments", _vm.Model.Id);
        if (!System.IO.Directory.Exists(dir)) return;

        // Keys are bare file names compared case-insensitively, so a saved source ending in
        // PIC.png matches a local pic.png whatever folder the saved path pointed to.
        var basenameToLocal = System.IO.Directory.GetFiles(dir)
            .ToDictionary(p => System.IO.Path.GetFileName(p), p => p, StringComparer.OrdinalIgnoreCase);
        if (basenameToLocal.Count == 0) return;

        bool changed = false;
        foreach (var image in EnumerateBodyImages(ContentTextBox.Document))
        {
            // Only BitmapImage sources that have a UriSource can be matched by file name; other
            // image sources are left as they are.
            if (image.Source is not System.Windows.Media.Imaging.BitmapImage bmp ||
                bmp.UriSource is null) continue;

            string pathOrUri = bmp.UriSource.LocalPath;
            string basename;
            // A path that GetFileName rejects skips this image instead of aborting the whole
            // remap.
            try { basename = System.IO.Path.GetFileName(pathOrUri); }
            catch { continue; }
            if (string.IsNullOrEmpty(basename)) continue;

            if (!basenameToLocal.TryGetValue(basename, out var localPath)) continue;
            // An image that already points at the local copy is skipped, so a second call changes
            // nothing and triggers no sync.
            if (string.Equals(bmp.UriSource.LocalPath, localPath, StringComparison.OrdinalIgnoreCase)) continue;

            try
            {
                var fresh = new System.Windows.Media.Imaging.BitmapImage();
                fresh.BeginInit();
                fresh.UriSource = new Uri(localPath);
                // OnLoad reads the whole file during EndInit rather than on first render, and
                // Freeze makes the bitmap immutable before it is assigned.
                fresh.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                fresh.EndInit();
                fresh.Freeze();
                image.Source = fresh;
                changed = true;
            }
            catch (Exception)
            {
                // unreadable local copy — leave the original in place
            }
        }

        // The sync runs only when at least one source was rebound, so an unchanged document causes
        // no view-model write.
        if (changed) SyncContentToViewModel();
    }

    /// <summary>
    /// Builds one paragraph in which each source line becomes a Run, with LineBreaks between them.
    /// For example, "a\r\nb\n" is split into "a", "b" and "", giving Run a, LineBreak, Run b,
    /// LineBreak, Run "". Empty text still yields one empty paragraph to hold the caret.
    /// </summary>
    private static FlowDocument CreatePlainDocument(string text)
    {
        var document = new FlowDocument { PagePadding = new Thickness(0) };
        var paragraph = new Paragraph();
        if (!string.IsNullOrEmpty(text))
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                paragraph.Inlines.Add(new Run(lines[i]));
                if (i < lines.Length - 1)
                    paragraph.Inlines.Add(new LineBreak());
            }
        }
        document.Blocks.Add(paragraph);
        return document;
    }

    private string GetPlainText()
    {
        // TextRange text ends the last paragraph with a line break, which is trimmed off here.
        // Inner paragraph breaks stay as CR/LF pairs.
        return new TextRange(ContentTextBox.Document.ContentStart, ContentTextBox.Document.ContentEnd).Text.TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Returns the caret offset in the same units as GetPlainText, because both measure TextRange
    /// text from ContentStart. Breaks before the caret therefore count as two characters each.
    /// </summary>
    private int GetCaretPlainIndex()
    {
        var start = ContentTextBox.Document.ContentStart;
        var caret = ContentTextBox.CaretPosition;
        return new TextRange(start, caret).Text.Length;
    }

    /// <summary>
    /// Counts in GetPlainText's units: at each text run `consumed` is the TextRange text length up
    /// to it, so paragraph and line breaks count as TextRange writes them. A negative index
    /// returns null, and an index past the last run returns ContentEnd.
    /// </summary>
    private TextPointer? GetTextPointerAtPlainIndex(int index)
    {
        if (index < 0) return null;
        var nav = ContentTextBox.Document.ContentStart;
        var consumed = 0;
        while (nav is not null)
        {
            // Element boundaries are stepped over without counting. Only when a text run starts is
            // consumed recomputed from the TextRange length, which already includes earlier
            // paragraph breaks.
            if (nav.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                consumed = new TextRange(ContentTextBox.Document.ContentStart, nav).Text.Length;
                var runText = nav.GetTextInRun(LogicalDirection.Forward);
                // Example: with paragraphs "ab" and "cd", the second run has consumed 4
                // ("ab\r\n"). Index 5 gives offset 1, which is the position between c and d.
                if (consumed + runText.Length >= index)
                {
                    return nav.GetPositionAtOffset(index - consumed);
                }
                consumed += runText.Length;
                nav = nav.GetPositionAtOffset(runText.Length) ?? nav;
            }
            else
            {
                nav = nav.GetNextContextPosition(LogicalDirection.Forward);
            }
            // Stops once the walk reaches the end of the content, so an index beyond all text
            // falls through to ContentEnd.
            if (nav is not null && nav.CompareTo(ContentTextBox.Document.ContentEnd) >= 0) break;
        }
        return ContentTextBox.Document.ContentEnd;
    }

    private void InsertTextAtCaret(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var caret = ContentTextBox.CaretPosition;
        // The text goes into the run at the caret and takes that run's formatting. The caret is
        // then moved past it so the next typed text follows the insert.
        caret.InsertTextInRun(text);
        var newPos = caret.GetPositionAtOffset(text.Length, LogicalDirection.Forward);
        if (newPos is not null) ContentTextBox.CaretPosition = newPos;
    }

    private void AppendPlainText(string text)
    {
        // Adds the text at the very end of the document, inside the last run there.
        ContentTextBox.Document.ContentEnd.InsertTextInRun(text);
    }

    private void SelectPlainRange(int start, int length)
    {
        // Both ends are resolved with GetTextPointerAtPlainIndex, so start and length are in
        // GetPlainText units. A negative end leaves the selection unchanged.
        var startPos = GetTextPointerAtPlainIndex(start);
        var endPos = GetTextPointerAtPlainIndex(start + length);
        if (startPos is not null && endPos is not null)
        {
            ContentTextBox.Selection.Select(startPos, endPos);
        }
    }

    private void ContentRtb_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Changes made while the flag is set are programmatic, and their caller syncs on its own.
        if (_suppressContentSync) return;
        // The timer is created once and its Tick handler is attached once, so repeated edits never
        // stack handlers.
        if (_contentSyncTimer is null)
        {
            _contentSyncTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(ContentSyncDebounceMs)
            };
            _contentSyncTimer.Tick += OnContentSyncTick;
        }
        // Stop then Start restarts the countdown, so the sync runs ContentSyncDebounceMs after the
        // last change rather than once per keystroke.
        _contentSyncTimer.Stop();
        _contentSyncTimer.Start();
    }

    private void OnContentSyncTick(object? sender, EventArgs e)
    {
        // Stopping first makes each debounce period fire once.
        _contentSyncTimer?.Stop();
        SyncContentToViewModel();
    }

    private void SyncContentToViewModel()
    {
        // The flag blocks re-entry: a nested call, or a TextChanged raised during the sync,
        // returns at once.
        if (_suppressContentSync) return;
        _suppressContentSync = true;
        try
        {
            var plain = GetPlainText();
            // Each property is assigned only when its value differs, so an unchanged document sets
            // neither one.
            if (_vm.Content != plain)
                _vm.Content = plain;
            // Persist rich XAML for highlights/bold/etc.
            try
            {
                using var ms = new MemoryStream();
                // The whole current FlowDocument is serialized, so inline formatting, links,
                // images and tables are kept alongside the plain text.
                XamlWriter.Save(ContentTextBox.Document, ms);
                var xaml = Encoding.UTF8.GetString(ms.ToArray());
                if (_vm.ContentRich != xaml)
                    _vm.ContentRich = xaml;
            }
            catch (Exception)
            {
                // rich content is optional; plain text is already stored
            }
            // The character count is refreshed on every sync, including syncs where neither
            // property changed.
            UpdateCharCount();
        }
        finally
        {
            _suppressContentSync = false;
        }
    }

    // ── RichTextBox events ────────────────────────────────────────────────
    private void ContentRtb_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // Set during Markdown paste insertion, so the many selection moves caused by inserting
        // blocks do not open the popup.
        if (_suppressFormattingPopup) return;
        if (ImagePopup.IsOpen) return; // image popup owns this selection context
        var selection = ContentTextBox.Selection;
        // A collapsed selection closes the format popup.
        if (selection is null || selection.IsEmpty)
        {
            FormatPopup.IsOpen = false;
            return;
        }
        var rect = selection.Start.GetCharacterRect(LogicalDirection.Forward);
        // An empty rect leaves the popup as it was instead of placing it at a meaningless point.
        if (rect.IsEmpty) return;
        FormatPopup.PlacementTarget = ContentTextBox;
        FormatPopup.Placement = PlacementMode.RelativePoint;
        // HorizontalOffset is relative to the PlacementTarget (ContentTextBox).
        FormatPopup.HorizontalOffset = Math.Max(4, rect.Left - 8);
        // Above the selection (PlacementMode.RelativePoint uses top-left of popup)
        var top = rect.Top - 38;
        // Example: if the selection starts at Top 20, top is -18, so the popup goes below the line
        // at rect.Bottom + 4. At Top 60 it sits at 22, above the line. A Left of 3 is clamped to
        // offset 4.
        FormatPopup.VerticalOffset = top < 0 ? rect.Bottom + 4 : top;
        FormatPopup.IsOpen = true;
    }

    private void ContentRtb_LostFocus(object sender, RoutedEventArgs e)
    {
        // Defer so focus moving into one of the popups can complete first.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Closes the popups only if focus, or the mouse, has really left the editor and both
            // popups by the time the deferred check runs.
            if (ContentTextBox.IsKeyboardFocusWithin) return;
            if (FormatPopup.IsMouseOver) return;
            if (ImagePopup.IsMouseOver) return;
            FormatPopup.IsOpen = false;
            if (ImagePopup.IsOpen) HideImagePopup();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ContentRtb_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Locked notes skip every shortcut and auto-linking here, and the key goes on to its
        // normal handling.
        if (_vm.Model.IsLocked) return;
        // Ctrl+Shift+V — paste as plain text.
        if (e.Key == Key.V && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            try
            {
                // Only text is read, so formatting on the clipboard is dropped. InsertTextAtCaret
                // gives the text the formatting of the run at the caret.
                if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(text))
                        InsertTextAtCaret(text);
                }
            }
            catch (Exception)
            {
                // clipboard busy — ignore
            }
            // The key is marked handled even when the clipboard read fails, so the default rich
            // paste never runs for this shortcut.
            e.Handled = true;
            return;
        }
        // Ctrl+K — insert a link at the selection.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            InsertLinkAtSelection();
            e.Handled = true;
            return;
        }
        // Auto-detect: when the user just typed URL text and pressed space/enter, link the previous word.
        if (e.Key == Key.Space || e.Key == Key.Return)
        {
            // The key is not marked handled, so the space or newline is still typed. Because this
            // is the preview event, the check runs first, with the caret right after the word.
            TryLinkifyWordBeforeCaret();
        }
    }

    // ── Paste-as-Markdown ─────────────────────────────────────────────────

    private void OnContentPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Locked notes and non-Markdown text keep the default paste behavior.
        if (_vm.Model.IsLocked) return;
        try
        {
            var data = e.DataObject;
            string? text = null;
            // Unicode text is preferred, and the ANSI Text format is read only when Unicode text
            // is absent.
            if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
                text = data.GetData(System.Windows.DataFormats.UnicodeText) as string;
            else if (data.GetDataPresent(System.Windows.DataFormats.Text))
                text = data.GetData(System.Windows.DataFormats.Text) as string;
            if (string.IsNullOrEmpty(text)) return;
            if (!IsLikelyMarkdown(text)) return;

            // We're about to insert custom blocks; cancel the default paste.
            e.CancelCommand();
            // The default paste is already cancelled at this point, so text that parses to no
            // blocks inserts nothing.
            var parsed = ParseMarkdownToBlocks(text);
            if (parsed.Count == 0) return;

            _suppressContentSync = true;
            _suppressFormattingPopup = true;
            // EndChange is called only when BeginChange succeeded, so the change calls always stay
            // paired.
            bool didBeginEdit = false;
            try
            {
                // Group the block inserts into a single change.
                ContentTextBox.BeginChange();
                didBeginEdit = true;
                InsertBlocksAtCaret(parsed);
            }
            finally
            {
                if (didBeginEdit)
                {
                    try { ContentTextBox.EndChange(); } catch (Exception) { }
                }
                _suppressFormattingPopup = false;
                _suppressContentSync = false;
            }
            // One sync covers the whole paste, since sync was suppressed while the blocks were
            // inserted.
            SyncContentToViewModel();
        }
        catch (Exception)
        {
            // never let a paste failure take down the window
        }
    }

    private static bool IsLikelyMarkdown(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Text under 10 characters is never treated as Markdown.
        if (text.Length < 10) return false;

        // Each line counts at most once, for the first block pattern it matches. The three inline
        // patterns then add at most one point each over the whole text. Example: "# Title\n-
        // one\n- two" scores 3 and is Markdown, while "**bold** and `code`" scores 2 and is pasted
        // normally.
        int score = 0;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        foreach (var raw in lines)
        {
            var t = raw.TrimStart();
            if (t.StartsWith("# ") || t.StartsWith("## ") || t.StartsWith("### ")) { score++; continue; }
            if (t.StartsWith("- ") || t.StartsWith("* ")) { score++; continue; }
            if (Regex.IsMatch(t, @"^\d+\.\s")) { score++; continue; }
            if (t.StartsWith("> ")) { score++; continue; }
            if (t.StartsWith("```")) { score++; continue; }
            if (t == "---" || t == "***" || t == "___") { score++; continue; }
        }
        if (Regex.IsMatch(text, @"\*\*[^*\n]+\*\*")) score++;
        if (Regex.IsMatch(text, @"`[^`\n]+`")) score++;
        if (Regex.IsMatch(text, @"\[[^\]\n]+\]\([^)\n]+\)")) score++;

        return score >= 3; // line-anchored markdown OR several inline patterns
    }

    /// <summary>
    /// Walks the lines once with index i. Each branch consumes the lines that belong to it and
    /// continues, so every line ends up in exactly one block or is skipped as blank.
    /// </summary>
    private List<Block> ParseMarkdownToBlocks(string markdown)
    {
        var result = new List<Block>();
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        int i = 0;

        while (i < lines.Length)
        {
            var raw = lines[i];
            var trimmed = raw.TrimStart();

            // Blank line → skip; spacing is handled by Paragraph margins
            if (string.IsNullOrWhiteSpace(raw)) { i++; continue; }

            // Fenced code block
            if (trimmed.StartsWith("```"))
            {
                i++; // skip opening fence
                var codeLines = new List<string>();
                // An unclosed fence takes every remaining line as code. Code lines are kept
                // untrimmed so their indentation survives.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```"))
                {
                    codeLines.Add(lines[i]);
                    i++;
                }
                if (i < lines.Length) i++; // skip closing fence
                result.Add(BuildCodeBlock(string.Join("\n", codeLines)));
                continue;
            }

            // Horizontal rule
            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                result.Add(BuildHorizontalRuleBlock());
                i++;
                continue;
            }

            // Headings
            if (trimmed.StartsWith("### ")) { result.Add(BuildHeadingBlock(trimmed.Substring(4), 15)); i++; continue; }
            if (trimmed.StartsWith("## ")) { result.Add(BuildHeadingBlock(trimmed.Substring(3), 18)); i++; continue; }
            if (trimmed.StartsWith("# ")) { result.Add(BuildHeadingBlock(trimmed.Substring(2), 24)); i++; continue; }

            // Block quote (consecutive lines beginning with > )
            if (trimmed.StartsWith("> "))
            {
                var sb = new StringBuilder();
                // Consecutive "> " lines join into one quote with newlines between them.
                // ParseInlines keeps those newlines inside its Runs.
                while (i < lines.Length && lines[i].TrimStart().StartsWith("> "))
                {
                    var t = lines[i].TrimStart().Substring(2);
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(t);
                    i++;
                }
                result.Add(BuildQuoteBlock(sb.ToString()));
                continue;
            }

            // Bullet list
            if (IsBulletLine(trimmed))
            {
                var items = new List<string>();
                // Bullets with different markers, such as "-", "*" and "+", merge into one list. A
                // blank line ends the list, so "- a\n\n- b" gives two lists.
                while (i < lines.Length && IsBulletLine(lines[i].TrimStart()))
                {
                    items.Add(StripBulletPrefix(lines[i].TrimStart()));
                    i++;
                }
                result.Add(BuildListBlock(items, ordered: false));
                continue;
            }

            // Numbered list
            if (IsNumberedLine(trimmed))
            {
                var items = new List<string>();
                // Example: "1. a\n2. b\n10. c" becomes one ordered list of three items. The list
                // renumbers from 1 and ignores the source numbers.
                while (i < lines.Length && IsNumberedLine(lines[i].TrimStart()))
                {
                    items.Add(StripNumberedPrefix(lines[i].TrimStart()));
                    i++;
                }
                result.Add(BuildListBlock(items, ordered: true));
                continue;
            }

            // Paragraph: collect contiguous non-blank, non-prefix lines
            var paraLines = new List<string> { raw };
            i++;
            while (i < lines.Length)
            {
                var next = lines[i];
                if (string.IsNullOrWhiteSpace(next)) break;
                var nt = next.TrimStart();
                if (IsBlockStart(nt)) break;
                paraLines.Add(next);
                i++;
            }
            result.Add(BuildMarkdownParagraph(string.Join(" ", paraLines)));
        }
        return result;
    }

    /// <summary>
    /// The "+ " marker counts here, but IsLikelyMarkdown does not score it.
    /// </summary>
    private static bool IsBulletLine(string t) =>
        t.StartsWith("- ") || t.StartsWith("* ") || t.StartsWith("+ ");
    private static bool IsNumberedLine(string t) => Regex.IsMatch(t, @"^\d+\.\s");
    private static bool IsBlockStart(string t) =>
        t.StartsWith("# ") || t.StartsWith("## ") || t.StartsWith("### ") ||
        t.StartsWith("> ") || IsBulletLine(t) || IsNumberedLine(t) ||
        t.StartsWith("```") || t == "---" || t == "***" || t == "___";

    private static string StripBulletPrefix(string t)
    {
        // After the two-character marker, extra spaces are removed, so "-   x" gives "x".
        if (t.Length < 2) return t;
        return t.Substring(2).TrimStart();
    }
    private static string StripNumberedPrefix(string t)
    {
        // Example: "12.  item" gives "item". A line that does not match is returned unchanged.
        var m = Regex.Match(t, @"^\d+\.\s+(.*)$");
        return m.Success ? m.Groups[1].Value : t;
    }

    /// <summary>
    /// The font sizes passed in by the parser are 24, 18 and 15 for #, ## and ###. ApplyHeading
    /// reuses this builder so menu headings look the same as pasted ones.
    /// </summary>
    private Paragraph BuildHeadingBlock(string text, double fontSize)
    {
        var p = new Paragraph { FontSize = fontSize, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 4) };
        foreach (var inline in ParseInlines(text))
            p.Inlines.Add(inline);
        return p;
    }

    private Paragraph BuildQuoteBlock(string text)
    {
        var p = new Paragraph
        {
            FontStyle = FontStyles.Italic,
            BorderBrush = new SolidColorBrush(Color.FromArgb(128, 0x77, 0x77, 0x77)),
            BorderThickness = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(10, 4, 4, 4),
            Margin = new Thickness(0, 6, 0, 6)
        };
        foreach (var inline in ParseInlines(text))
            p.Inlines.Add(inline);
        return p;
    }

    private Paragraph BuildCodeBlock(string code)
    {
        var p = new Paragraph
        {
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            Background = new SolidColorBrush(Color.FromArgb(32, 0x80, 0x80, 0x80)),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 6, 0, 6),
            FontSize = 12.5
        };
        // The code text was joined with "\n" by the parser, and each line becomes its own Run with
        // LineBreaks between them, so every line is shown exactly as written.
        var lines = code.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            p.Inlines.Add(new Run(lines[i]));
            if (i < lines.Length - 1) p.Inlines.Add(new LineBreak());
        }
        return p;
    }

    private Paragraph BuildHorizontalRuleBlock()
    {
        // Use a styled single-space paragraph with a bottom border as a horizontal line.
        var p = new Paragraph
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(144, 0x77, 0x77, 0x77)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 8, 0, 8)
        };
        // The single space keeps the paragraph from being empty, so it still takes up a line and
        // shows its bottom border.
        p.Inlines.Add(new Run(" "));
        return p;
    }

    /// <summary>
    /// Each item becomes one ListItem holding one paragraph with parsed inlines. The marker style
    /// alone decides between a numbered and a bulleted list.
    /// </summary>
    private List BuildListBlock(List<string> items, bool ordered)
    {
        var list = new List
        {
            MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            Margin = new Thickness(12, 4, 0, 4),
            Padding = new Thickness(0)
        };
        foreach (var item in items)
        {
            var listItem = new ListItem();
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
            foreach (var inline in ParseInlines(item))
                p.Inlines.Add(inline);
            listItem.Blocks.Add(p);
            list.ListItems.Add(listItem);
        }
        return list;
    }

    private Paragraph BuildMarkdownParagraph(string text)
    {
        var p = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var inline in ParseInlines(text))
            p.Inlines.Add(inline);
        return p;
    }

    /// <summary>
    /// Yield Inlines parsed from a markdown-formatted single line. Handles **bold**, ~~strikethrough~~,
    /// *italic*, `code`, and inline links [label](url).
    /// </summary>
    private IEnumerable<Inline> ParseInlines(string text)
    {
        // Empty text still yields one empty Run, so every block built from it has an inline to
        // hold the caret.
        if (string.IsNullOrEmpty(text))
        {
            yield return new Run("");
            yield break;
        }

        int cursor = 0;
        // Text between matches is emitted as plain Runs, and a match is turned into formatting
        // based on its delimiters.
        foreach (Match m in InlineMarkerRegex.Matches(text))
        {
            if (m.Index > cursor)
                yield return new Run(text.Substring(cursor, m.Index - cursor));

            var token = m.Value;
            Inline inner;
            // The "**" test comes before the single "*" test, so bold text is not read as italic
            // wrapped around asterisks.
            if (token.StartsWith("**") && token.EndsWith("**") && token.Length >= 4)
                inner = new Bold(new Run(token.Substring(2, token.Length - 4)));
            else if (token.StartsWith("~~") && token.EndsWith("~~") && token.Length >= 4)
            {
                var run = new Run(token.Substring(2, token.Length - 4));
                run.TextDecorations = TextDecorations.Strikethrough;
                inner = run;
            }
            else if (token.StartsWith("`") && token.EndsWith("`") && token.Length >= 2)
            {
                var run = new Run(token.Substring(1, token.Length - 2));
                run.FontFamily = new FontFamily("Consolas, Menlo, monospace");
                run.Background = new SolidColorBrush(Color.FromArgb(48, 0x80, 0x80, 0x80));
                inner = run;
            }
            else if (token.StartsWith("[") && token.Contains("]("))
            {
                // [label](url) — url may be bare host (no scheme) → prepend https://
                var linkMatch = Regex.Match(token, @"^\[([^\]]+)\]\(([^)]+)\)$");
                // A token that starts with "[" but is not exactly [label](url) is kept as literal
                // text.
                if (linkMatch.Success)
                {
                    var label = linkMatch.Groups[1].Value;
                    var url = linkMatch.Groups[2].Value.Trim();
                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        url = "https://" + url;
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    {
                        var hyperlink = new Hyperlink(new Run(label)) { NavigateUri = uri };
                        WireHyperlink(hyperlink);
                        inner = hyperlink;
                    }
                    else
                    {
                        inner = new Run(label);
                    }
                }
                else
                    inner = new Run(token);
            }
            else if (token.StartsWith("*") && token.EndsWith("*") && token.Length >= 2)
                inner = new Italic(new Run(token.Substring(1, token.Length - 2)));
            else
                inner = new Run(token);

            yield return inner;
            // The cursor moves past the match so the next slice of plain text starts right after
            // it.
            cursor = m.Index + m.Length;
        }
        if (cursor < text.Length)
            yield return new Run(text.Substring(cursor));
    }

    /// <summary>
    /// New blocks are inserted in order after the caret's block: for blocks A and B after paragraph
    /// P, the result is P, A, B. The caret then ends up after the last one.
    /// </summary>
    private void InsertBlocksAtCaret(List<Block> blocks)
    {
        if (blocks.Count == 0) return;

        var doc = ContentTextBox.Document;
        // When the caret is not inside a paragraph, the blocks go after the last block. They join
        // the caret block's own collection, a list item's or section's when it sits in one.
        var caretBlock = ContentTextBox.CaretPosition.Paragraph ?? doc.Blocks.LastBlock;

        if (caretBlock is not null)
        {
            foreach (var block in blocks)
            {
                // caretBlock moves forward to each inserted block, so the next one goes after it
                // and the original order is kept.
                caretBlock.SiblingBlocks!.InsertAfter(caretBlock, block);
                caretBlock = block;
            }
        }
        else
        {
            // This path runs only for a document with no blocks at all.
            foreach (var block in blocks)
                doc.Blocks.Add(block);
        }

        var last = blocks[blocks.Count - 1];
        // A trailing non-paragraph block (e.g. a list) gets an empty paragraph to hold the caret.
        if (last is not Paragraph && last.NextBlock is null)
        {
            // Without this paragraph the caret would be left inside the list or table, with
            // nowhere to type after it.
            var blockTail = new Paragraph();
            last.SiblingBlocks!.InsertAfter(last, blockTail);
            ContentTextBox.CaretPosition = blockTail.ContentStart;
        }
        else
        {
            ContentTextBox.CaretPosition = last.ContentEnd;
        }
    }

    // ── Format menu blocks ────────────────────────────────────────────────

    /// <summary>Makes the caret's paragraph a heading of the given size (24/18/15 for H1/H2/H3).</summary>
    private void ApplyHeading(double fontSize)
    {
        if (_vm.Model.IsLocked) return;
        // The heading is built only to supply font size, weight and margin. It is inserted as an
        // empty heading only when the caret has no paragraph.
        var heading = BuildHeadingBlock("", fontSize);
        var paragraph = ContentTextBox.CaretPosition.Paragraph;
        if (paragraph is null)
        {
            InsertBlocksAndSync(heading);
            return;
        }
        // Only paragraph-level properties change. Inline formatting set directly on runs keeps its
        // own values.
        paragraph.FontSize = heading.FontSize;
        paragraph.FontWeight = heading.FontWeight;
        paragraph.Margin = heading.Margin;
        SyncContentToViewModel();
        ContentTextBox.Focus();
    }

    /// <summary>Moves the selected text (if any) into a quote block after the caret's paragraph.</summary>
    private void InsertQuoteBlock()
    {
        if (_vm.Model.IsLocked) return;
        // The selection is cleared before the quote is inserted, so the text moves rather than
        // being copied. An empty selection gives an empty quote.
        var text = ContentTextBox.Selection.Text;
        ContentTextBox.Selection.Text = "";
        InsertBlocksAndSync(BuildQuoteBlock(text));
    }

    /// <summary>Inserts a horizontal rule and an empty paragraph after it for the caret.</summary>
    private void InsertHorizontalRule() => InsertBlocksAndSync(BuildHorizontalRuleBlock(), new Paragraph());

    /// <summary>Inserts an empty rows × cols table with thin cell borders after the caret's paragraph.</summary>
    private void InsertTable(int rows, int cols)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 6) };
        // Every cell gets its own empty paragraph, so each one can take the caret.
        for (int c = 0; c < cols; c++) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        for (int r = 0; r < rows; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < cols; c++)
            {
                row.Cells.Add(new TableCell(new Paragraph())
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(144, 0x77, 0x77, 0x77)),
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(4, 2, 4, 2)
                });
            }
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        InsertBlocksAndSync(table);
    }

    /// <summary>Asks for a size such as "3x4" (rows × columns, 1–20 each) and inserts that table.</summary>
    private void PromptInsertTable()
    {
        var dlg = new TextPromptDialog("표 크기 (행 x 열)", "3x3") { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Spaces and the separators listed are split with empty parts dropped, so "3x4", "3 x 4"
        // and "3,4" all give 3 rows and 4 columns. "3x4x5", "0x5" and "21x2" are rejected, and
        // nothing is inserted.
        var parts = (dlg.Value ?? "").Split(new[] { 'x', 'X', '×', '*', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && int.TryParse(parts[0], out int rows) && int.TryParse(parts[1], out int cols) &&
            rows is >= 1 and <= 20 && cols is >= 1 and <= 20)
            InsertTable(rows, cols);
    }

    /// <summary>Inserts the blocks at the caret as one edit on an unlocked note, then syncs once.</summary>
    private void InsertBlocksAndSync(params Block[] blocks)
    {
        if (_vm.Model.IsLocked) return;
        _suppressContentSync = true;
        try
        {
            // InsertBlocksAtCaret takes a List, so the params array is copied into one.
            InsertBlocksAtCaret(blocks.ToList());
        }
        finally
        {
            _suppressContentSync = false;
        }
        SyncContentToViewModel();
        ContentTextBox.Focus();
    }

    // ── URL auto-detection ────────────────────────────────────────────────
    private void TryLinkifyWordBeforeCaret()
    {
        try
        {
            var caret = ContentTextBox.CaretPosition;
            var paragraph = caret.Paragraph;
            if (paragraph is null) return;
            // Only text from the paragraph start up to the caret is examined, so the candidate is
            // the token typed just before the caret.
            var paragraphText = new TextRange(paragraph.ContentStart, caret).Text;
            if (string.IsNullOrEmpty(paragraphText)) return;

            // Word = contiguous run ending at the caret that isn't whitespace
            var words = paragraphText.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var candidate = words.LastOrDefault() ?? "";
            if (string.IsNullOrEmpty(candidate)) return;

            // Trim trailing punctuation users naturally type after a URL
            var trimmed = candidate.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'');
            if (trimmed.Length < 4) return; // min sensible URL "x.io"

            if (!IsLikelyUrl(trimmed)) return;
            if (!Uri.TryCreate(NormalizeUrl(trimmed), UriKind.Absolute, out var uri)) return;

            // Already wrapped inside a hyperlink? Don't double-wrap.
            DependencyObject? ancestor = caret.Parent;
            // Walks logical parents from the caret. If it is already inside a Hyperlink, nothing
            // is wrapped.
            while (ancestor is not null)
            {
                if (ancestor is Hyperlink) return;
                ancestor = (ancestor as FrameworkContentElement)?.Parent
                        ?? (ancestor as FrameworkElement)?.Parent;
            }

            // Find the start of the candidate at the tail of the paragraph
            var trailingChars = candidate.Length - trimmed.Length;
            // Offsets count TextPointer symbols, not characters. If formatting boundaries lie
            // inside the span, the slice check below rejects it.
            var wordEnd = trailingChars == 0 ? caret : caret.GetPositionAtOffset(-trailingChars, LogicalDirection.Backward);
            if (wordEnd is null) return;
            var wordStart = wordEnd.GetPositionAtOffset(-trimmed.Length, LogicalDirection.Backward);
            if (wordStart is null) return;

            // Sanity check the slice matches
            var sliceText = new TextRange(wordStart, wordEnd).Text;
            if (sliceText != trimmed) return;

            _suppressContentSync = true;
            try
            {
                // The Hyperlink constructor wraps the existing text between the two pointers
                // instead of inserting new text.
                var spanLink = new Hyperlink(wordStart, wordEnd) { NavigateUri = uri };
                WireHyperlink(spanLink);
                // Move caret after the hyperlink for continued typing
                var endPos = spanLink.ElementEnd;
                if (endPos is not null) ContentTextBox.CaretPosition = endPos;
            }
            finally
            {
                _suppressContentSync = false;
            }
        }
        catch (Exception)
        {
            // best-effort detection only
        }
    }
}
