using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class ScreenGrabber
{
    /// <summary>
    /// The whole virtual screen; pixel 0,0 is its top-left corner, which RealInput's "mm" counts from.
    /// </summary>
    public static Bitmap Capture()
    {
        Rectangle screen = SystemInformation.VirtualScreen;
        Bitmap picture = new Bitmap(screen.Width, screen.Height);
        using (Graphics g = Graphics.FromImage(picture))
        {
            g.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);
        }
        return picture;
    }

    // Sinov uchun: ekranga tegmaydi, soniya o'zgarganda rasm ham o'zgaradi, shuning uchun kadrlar oqib turadi
    public static Bitmap TestPicture()
    {
        Bitmap picture = new Bitmap(320, 80);
        using (Graphics g = Graphics.FromImage(picture))
        using (Font font = new Font(FontFamily.GenericSansSerif, 24F))
        {
            g.Clear(Color.FromArgb(9, 8, 15));
            g.DrawString(DateTime.Now.ToString("HH:mm:ss"), font, Brushes.White, 16, 20);
        }
        return picture;
    }

    /// <summary>
    /// A 64-bit FNV-1a hash of the pixels: equal pictures give equal values.
    /// </summary>
    public static long Fingerprint(Bitmap picture)
    {
        BitmapData data = picture.LockBits(new Rectangle(Point.Empty, picture.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte[] pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            ulong hash = 14695981039346656037;
            foreach (byte b in pixels) hash = (hash ^ b) * 1099511628211;
            return (long)hash;
        }
        finally
        {
            picture.UnlockBits(data);
        }
    }

    public static byte[] Encode(Bitmap picture)
    {
        using (MemoryStream jpeg = new MemoryStream())
        {
            picture.Save(jpeg, ImageFormat.Jpeg);
            return jpeg.ToArray();
        }
    }
}
