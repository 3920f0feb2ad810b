/*
 * Draws a WinForms menu in four colours fixed at construction. The background fills the strip and
 * unhovered items, the highlight fills the hovered enabled item, the border colour draws the frame
 * and separators, and the foreground colours enabled text and submenu arrows.
 */
namespace StickyMemo.Views;

/// <summary>
/// Paints the tray menu in the current theme's colours (App.ApplyTrayMenuTheme); the light theme
/// uses it too, with light colours.
/// </summary>
public class DarkMenuRenderer : System.Windows.Forms.ToolStripRenderer
{
    private readonly System.Drawing.Color _bg, _fg, _highlight, _border;

    public DarkMenuRenderer(System.Drawing.Color bg, System.Drawing.Color fg, System.Drawing.Color highlight, System.Drawing.Color border)
    {
        _bg = bg; _fg = fg; _highlight = highlight; _border = border;
    }

    protected override void OnRenderToolStripBackground(System.Windows.Forms.ToolStripRenderEventArgs e)
    {
        using var brush = new System.Drawing.SolidBrush(_bg);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e)
    {
        using var pen = new System.Drawing.Pen(_border);
        // Width - 1 and Height - 1 keep the one-pixel outline inside the strip; drawing at Width
        // would fall off the right and bottom edges.
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
    {
        // A disabled item gets no highlight even when the pointer is over it.
        using var brush = new System.Drawing.SolidBrush(e.Item.Selected && e.Item.Enabled ? _highlight : _bg);
        // Item drawing uses the item's own coordinates, so the fill starts at 0,0 and covers the
        // item's size.
        e.Graphics.FillRectangle(brush, new System.Drawing.Rectangle(System.Drawing.Point.Empty, e.Item.Size));
    }

    protected override void OnRenderSeparator(System.Windows.Forms.ToolStripSeparatorRenderEventArgs e)
    {
        int y = e.Item.Height / 2;
        using var pen = new System.Drawing.Pen(_border);
        // The line is inset 4 pixels at each end and sits at the vertical middle, for example y =
        // 3 on a separator 7 pixels high.
        e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
    }

    protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items keep the grey the menu item gives them.
        if (e.Item.Enabled) e.TextColor = _fg;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(System.Windows.Forms.ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = _fg;
        base.OnRenderArrow(e);
    }
}
