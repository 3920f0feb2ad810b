using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace StickyMemo.Helpers;

/// <summary>Draws the program's icon, a yellow note with a folded corner, for the tray and app.ico.</summary>
public static class IconGenerator
{
    /// <summary>Writes app.ico (one 256px PNG frame) at path unless it is already there.</summary>
    public static void EnsureIconExists(string path)
    {
        if (File.Exists(path)) return;
        try
        {
            using var bmp = Draw(256);
            using var png = new MemoryStream();
            bmp.Save(png, ImageFormat.Png);
            using var w = new BinaryWriter(File.Create(path));
            w.Write((short)0); w.Write((short)1); w.Write((short)1);     // ICONDIR: reserved, type icon, one image
            w.Write(0);                                                  // width, height 0 = 256, no palette, reserved
            w.Write((short)1); w.Write((short)32);                       // planes, bits per pixel
            w.Write((int)png.Length); w.Write(6 + 16);                   // image size and offset
            w.Write(png.ToArray());
        }
        catch (Exception) { }
    }

    public static Icon CreateTrayIcon()
    {
        using var bmp = Draw(32);
        return Icon.FromHandle(bmp.GetHicon());
    }

    private static Bitmap Draw(int size)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float m = size / 16f, s = size - 2 * m, fold = s * 0.3f;
        var body = new[]
        {
            new PointF(m, m), new PointF(m + s, m), new PointF(m + s, m + s - fold),
            new PointF(m + s - fold, m + s), new PointF(m, m + s),
        };
        using (var fill = new SolidBrush(Color.FromArgb(0xFF, 0xEF, 0x3C))) g.FillPolygon(fill, body);
        using (var edge = new Pen(Color.FromArgb(0xC9, 0xA8, 0x00), Math.Max(1, size / 32f))) g.DrawPolygon(edge, body);
        using (var corner = new SolidBrush(Color.FromArgb(0xE0, 0xC2, 0x1E)))
            g.FillPolygon(corner, [new PointF(m + s, m + s - fold), new PointF(m + s - fold, m + s - fold), new PointF(m + s - fold, m + s)]);
        using var line = new Pen(Color.FromArgb(0x8A, 0x70, 0x00), Math.Max(1, size / 20f));
        for (int i = 1; i <= 3; i++)
        {
            var y = m + s * (0.22f * i);
            g.DrawLine(line, m + s * 0.18f, y, m + s * (i == 3 ? 0.5f : 0.82f), y);
        }
        return bmp;
    }
}
