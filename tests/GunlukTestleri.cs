/*
 * Fills gunluk.txt to one byte over 256 KB and expects the next write to move it unchanged to
 * .eski and start a new file. Two writes then leave two lines, the last one ending in two spaces
 * and its text.
 */
using System;
using System.IO;
using Xunit;

namespace DPIKalkan.Tests
{
    public class GunlukTestleri
    {
        [Fact]
        public void SatirEklenirVe256KbAsilincaEskiyeTasinir()
        {
            string yol = Path.Combine(Uygulama.VeriKlasoru, "gunluk.txt");
            File.WriteAllText(yol, new string('x', 256 * 1024 + 1));
            Gunluk.Yaz("birinci");
            Gunluk.Yaz("ikinci");
            Assert.Equal(256 * 1024 + 1, new FileInfo(yol + ".eski").Length);
            string[] satirlar = File.ReadAllLines(yol);
            Assert.Equal(2, satirlar.Length);
            Assert.EndsWith("  ikinci", satirlar[1]);
        }
    }
}
