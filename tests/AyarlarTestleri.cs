/*
 * Saves settings to ayarlar.ini in the data folder and reads them back, checks the defaults when
 * the file is missing, and checks how malformed lines are read.
 */
using System.IO;
using Xunit;

namespace DPIKalkan.Tests
{
    public class AyarlarTestleri
    {
        private static string Yol => Path.Combine(Uygulama.VeriKlasoru, "ayarlar.ini");

        [Fact]
        public void KaydedilenHerAyarGeriOkunur()
        {
            // Every value set here differs from the default checked in the next test, so any key
            // that is not written or not read back makes an assertion fail.
            new Ayarlar { Mod = Mod.HerSey, Etkin = false, Yontem = 2, DnsYonlendir = false, VpndeDuraklat = false, OtoGuncelle = false }.Kaydet();
            Ayarlar a = Ayarlar.Yukle();
            Assert.Equal(Mod.HerSey, a.Mod);
            Assert.False(a.Etkin);
            Assert.Equal(2, a.Yontem);
            Assert.False(a.DnsYonlendir);
            Assert.False(a.VpndeDuraklat);
            Assert.False(a.OtoGuncelle);
        }

        [Fact]
        public void DosyaYoksaVarsayilanlarKalir()
        {
            File.Delete(Yol);
            Ayarlar a = Ayarlar.Yukle();
            Assert.Equal(Mod.Discord, a.Mod);
            Assert.True(a.Etkin && a.DnsYonlendir && a.VpndeDuraklat && a.OtoGuncelle);
            Assert.Equal(0, a.Yontem);
        }

        [Theory]
        [InlineData("7")]
        [InlineData("iki")]
        public void BozukDegerlerYorumlardakiGibiOkunur(string yontem)
        {
            File.WriteAllText(Yol, "mod=HerSey\nyontem=" + yontem + "\ndns=true\nbos satir\n=1\nvpn_duraklat=0\n");
            Ayarlar a = Ayarlar.Yukle();
            // Despite mod=HerSey and dns=true in the file, the test expects Discord, method 0 and
            // DNS off, both for yontem 7 (past the four methods) and for a non-number; Etkin,
            // absent from the file, stays true.
            Assert.Equal(Mod.Discord, a.Mod);
            Assert.Equal(0, a.Yontem);
            Assert.False(a.DnsYonlendir);
            Assert.False(a.VpndeDuraklat);
            Assert.True(a.Etkin);
        }
    }
}
