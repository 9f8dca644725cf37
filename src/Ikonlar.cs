/*
 * Draws the program's mark, a shield filled with the two colours of a state, for the tray, the
 * window and the .ico file. Everything is drawn in proportion to the size asked for, with
 * anti-aliasing on a transparent background.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace DPIKalkan
{
    public static class Ikonlar
    {
        /// <summary>
        /// The first colour of each state; the second is the same hue at five eighths of its
        /// brightness, for the lower end of the gradient.
        /// </summary>
        public static (Color, Color) Renk(Durum d)
        {
            Color c;
            switch (d)
            {
                case Durum.Aktif: c = Color.FromArgb(52, 227, 165); break;
                case Durum.Duraklatildi: c = Color.FromArgb(251, 191, 36); break;
                case Durum.Hata: c = Color.FromArgb(239, 68, 68); break;
                default: c = Color.FromArgb(139, 147, 167); break;
            }
            return (c, Color.FromArgb(c.R * 5 / 8, c.G * 5 / 8, c.B * 5 / 8));
        }

        public static Bitmap Ciz(int boyut, Durum d)
        {
            var (c1, c2) = Renk(d);
            Bitmap b = new Bitmap(boyut, boyut, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (GraphicsPath kalkan = new GraphicsPath())
            using (LinearGradientBrush firca = new LinearGradientBrush(new Rectangle(0, 0, boyut, boyut), c1, c2, LinearGradientMode.Vertical))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // Kalkan: düz omuzlar, inen yanlar ve alttaki sivri uç; 0..1 biriminde.
                PointF N(float x, float y) => new PointF(x * boyut, y * boyut);
                kalkan.AddLine(N(0.5f, 0.05f), N(0.88f, 0.18f));
                kalkan.AddLine(N(0.88f, 0.18f), N(0.88f, 0.46f));
                kalkan.AddBezier(N(0.88f, 0.46f), N(0.88f, 0.72f), N(0.70f, 0.88f), N(0.5f, 0.96f));
                kalkan.AddBezier(N(0.5f, 0.96f), N(0.30f, 0.88f), N(0.12f, 0.72f), N(0.12f, 0.46f));
                kalkan.AddLine(N(0.12f, 0.46f), N(0.12f, 0.18f));
                kalkan.CloseFigure();
                g.FillPath(firca, kalkan);
            }
            return b;
        }

        /// <summary>
        /// The icon holds an HICON made from the bitmap; the caller frees it with DestroyIcon.
        /// </summary>
        public static Icon IkonYap(int boyut, Durum d)
        {
            using (Bitmap b = Ciz(boyut, d))
                return Icon.FromHandle(b.GetHicon());
        }

        /// <summary>
        /// Writes an .ico whose entries are PNG images, as Windows Vista and later read them: the
        /// 6-byte header, a 16-byte directory entry per size, then the images. Width and height
        /// 256 are written as 0.
        /// </summary>
        public static void IcoKaydet(string yol)
        {
            int[] boyutlar = { 16, 24, 32, 48, 64, 128, 256 };
            byte[][] resimler = new byte[boyutlar.Length][];
            for (int i = 0; i < boyutlar.Length; i++)
            {
                using (Bitmap b = Ciz(boyutlar[i], Durum.Aktif))
                using (MemoryStream ms = new MemoryStream())
                {
                    b.Save(ms, ImageFormat.Png);
                    resimler[i] = ms.ToArray();
                }
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(yol)))
            {
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)boyutlar.Length);
                int konum = 6 + 16 * boyutlar.Length;
                for (int i = 0; i < boyutlar.Length; i++)
                {
                    w.Write((byte)(boyutlar[i] % 256));
                    w.Write((byte)(boyutlar[i] % 256));
                    w.Write((byte)0);
                    w.Write((byte)0);
                    w.Write((short)1);
                    w.Write((short)32);
                    w.Write(resimler[i].Length);
                    w.Write(konum);
                    konum += resimler[i].Length;
                }
                foreach (byte[] r in resimler) w.Write(r);
            }
        }
    }
}
