/*
 * Reads back the .ico written by IcoKaydet entry by entry, checks that the four states have
 * distinct colours, and checks that a tray icon has the size asked for.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace DPIKalkan.Tests
{
    public class IkonlarTestleri
    {
        [Fact]
        public void IcoDosyasininBaslikVeGirdileriGeriOkunur()
        {
            string yol = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ico");
            Ikonlar.IcoKaydet(yol);
            byte[] d = File.ReadAllBytes(yol);
            Assert.Equal(0, BitConverter.ToInt16(d, 0));
            Assert.Equal(1, BitConverter.ToInt16(d, 2));
            int adet = BitConverter.ToInt16(d, 4), son = 6 + 16 * adet;
            int[] boyutlar = new int[adet];
            for (int i = 0; i < adet; i++)
            {
                int g = 6 + 16 * i, uzunluk = BitConverter.ToInt32(d, g + 8), konum = BitConverter.ToInt32(d, g + 12);
                // A size byte of 0 stands for 256, because IcoKaydet writes 256 % 256.
                boyutlar[i] = d[g] == 0 ? 256 : d[g];
                Assert.Equal(d[g], d[g + 1]);
                // Each image must start where the previous one ended, and the first one right
                // after the 6-byte header and the 16-byte entries; with 7 sizes that is at 118.
                Assert.Equal(son, konum);
                son = konum + uzunluk;
                using (Image resim = Image.FromStream(new MemoryStream(d, konum, uzunluk)))
                {
                    Assert.Equal(ImageFormat.Png, resim.RawFormat);
                    Assert.Equal(new Size(boyutlar[i], boyutlar[i]), resim.Size);
                }
            }
            // The last image must end exactly at the end of the file, so there are no gaps or
            // trailing bytes.
            Assert.Equal(d.Length, son);
            Assert.Equal(16, boyutlar.Min());
            Assert.Equal(256, boyutlar.Max());
        }

        [Fact]
        public void DortDurumunRenkleriFarkli()
        {
            // Only the first colour is compared, and the count 4 requires Durum to have four
            // values, each mapped to its own colour.
            Assert.Equal(4, Enum.GetValues(typeof(Durum)).Cast<Durum>().Select(d => Ikonlar.Renk(d).Item1).Distinct().Count());
        }

        [Fact]
        public void TepsiIkonuIstenenBoyutta()
        {
            using (Icon ikon = Ikonlar.IkonYap(24, Durum.Hata))
                Assert.Equal(new Size(24, 24), ikon.Size);
        }
    }
}
