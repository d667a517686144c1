using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace PELDEBEX.Client.Icon;

/// <summary>
///     Draws the cursors shown while records are dragged.
/// </summary>
public static class ImageCursorDrag
{
    private const int MaxSize = 256;

    /// <summary>
    ///     A cursor with the item's icon and text, the count when more than one record is dragged,
    ///     a no-entry mark when the drop is not allowed and a link mark when ifLink; the hot spot is
    ///     where the mouse went down (screen coordinates). Release it with ReleaseCursor.
    /// </summary>
    public static Cursor DrawDragCursor(ListViewItem item, Point mouseDown, int count, bool ifAllow, bool ifLink)
    {
        var listView = item.ListView;
        var bounds = item.Bounds;
        var font = listView.Font;
        var textSize = TextRenderer.MeasureText(item.Text, font);
        var countText = count > 1 ? count.ToString() : null;
        // Mono's X11 cursors take whole bytes of mask bits, so the width is a multiple of 8.
        var width = Math.Min(MaxSize, (16 + 2 + textSize.Width + (countText == null ? 0 : 24) + 7) / 8 * 8);
        var height = Math.Min(MaxSize, Math.Max(20, Math.Max(bounds.Height, textSize.Height)) + 8);

        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var images = listView.SmallImageList;
            if (images != null && item.ImageIndex >= 0 && item.ImageIndex < images.Images.Count)
            {
                graphics.DrawImage(images.Images[item.ImageIndex], 0, (height - 16) / 2);
            }

            using var textBrush = new SolidBrush(Color.FromArgb(192, SystemColors.WindowText));
            graphics.DrawString(item.Text, font, textBrush, 18, (height - textSize.Height) / 2f);

            if (countText != null)
            {
                var badge = new Rectangle(width - 22, 0, 21, 16);
                graphics.FillEllipse(Brushes.SteelBlue, badge);
                using var countFont = new Font(font.FontFamily, 7f, FontStyle.Bold);
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                graphics.DrawString(countText, countFont, Brushes.White, badge, format);
            }

            var mark = new Rectangle(1, height - 13, 12, 12);
            if (!ifAllow)
            {
                using var pen = new Pen(Color.Red, 2f);
                graphics.FillEllipse(Brushes.White, mark);
                graphics.DrawEllipse(pen, mark);
                graphics.DrawLine(pen, mark.Left + 2, mark.Top + 2, mark.Right - 2, mark.Bottom - 2);
            }
            else if (ifLink)
            {
                graphics.FillRectangle(Brushes.White, mark);
                graphics.DrawRectangle(Pens.Black, mark);
                using var pen = new Pen(Color.Black, 1.5f) { EndCap = LineCap.ArrowAnchor };
                graphics.DrawLine(pen, mark.Left + 3, mark.Bottom - 3, mark.Right - 3, mark.Top + 3);
            }
        }

        var origin = listView.PointToScreen(bounds.Location);
        var hotSpot = new Point(
            Math.Max(0, Math.Min(width - 1, mouseDown.X - origin.X)),
            Math.Max(0, Math.Min(height - 1, mouseDown.Y - origin.Y)));
        using var stream = new MemoryStream(ToCursorFile(bitmap, hotSpot));
        return new Cursor(stream);
    }

    /// <summary>
    ///     Frees a cursor made by DrawDragCursor; null is allowed.
    /// </summary>
    public static void ReleaseCursor(Cursor cursor)
    {
        cursor?.Dispose();
    }

    /// <summary>
    ///     The bitmap as a .cur file: one 32-bit image with its AND mask from the alpha channel.
    /// </summary>
    private static byte[] ToCursorFile(Bitmap bitmap, Point hotSpot)
    {
        int width = bitmap.Width, height = bitmap.Height;
        var maskStride = ((width + 31) / 32) * 4;
        var imageSize = 40 + (width * height * 4) + (maskStride * height);

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((short)0);
        writer.Write((short)2);
        writer.Write((short)1);
        writer.Write((byte)(width % MaxSize));
        writer.Write((byte)(height % MaxSize));
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((short)hotSpot.X);
        writer.Write((short)hotSpot.Y);
        writer.Write(imageSize);
        writer.Write(22);

        writer.Write(40);
        writer.Write(width);
        writer.Write(height * 2);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(imageSize - 40);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);

        var mask = new byte[maskStride * height];
        for (var y = height - 1; y >= 0; y--)
        {
            var maskRow = (height - 1 - y) * maskStride;
            for (var x = 0; x < width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                writer.Write(pixel.B);
                writer.Write(pixel.G);
                writer.Write(pixel.R);
                writer.Write(pixel.A);
                if (pixel.A == 0)
                {
                    mask[maskRow + (x / 8)] |= (byte)(0x80 >> (x % 8));
                }
            }
        }

        writer.Write(mask);
        return stream.ToArray();
    }
}
