/*
 * Tests how Motor builds its arguments, starts and stops the goodbyedpi.exe that the test project
 * copies into the program folder, reports a missing engine or one that ends by itself, and finds
 * and ends a conflicting winws process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DPIKalkan.Tests
{
    public class MotorTestleri
    {
        // goodbyedpi.exe vekilini test projesi buraya kopyalar.
        private static readonly string Exe = Path.Combine(Uygulama.Klasor, "goodbyedpi", "goodbyedpi.exe");

        [Fact]
        public void ParametreYalnizMotoruDegistirenAyarlarlaDegisir()
        {
            string p = Motor.ParametreOlustur(new Ayarlar());
            string liste = Path.Combine(Uygulama.Klasor, "discord.txt");
            Assert.StartsWith("-9 ", p);
            Assert.Contains("--dns-addr 77.88.8.8 --dns-port 1253 --dnsv6-addr 2a02:6b8::feed:0ff --dnsv6-port 1253", p);
            Assert.Contains("--blacklist \"" + liste + "\"", p);
            Assert.Contains("discord.com", File.ReadAllLines(liste));
            // Settings that ParametreOlustur does not read must leave the string identical.
            Assert.Equal(p, Motor.ParametreOlustur(new Ayarlar { VpndeDuraklat = false, OtoGuncelle = false }));
            Assert.DoesNotContain("--blacklist", Motor.ParametreOlustur(new Ayarlar { Mod = Mod.HerSey }));
            Assert.DoesNotContain("--dns", Motor.ParametreOlustur(new Ayarlar { DnsYonlendir = false }));
            Assert.StartsWith("-5 ", Motor.ParametreOlustur(new Ayarlar { Yontem = 1 }));
        }

        [Fact]
        public void VekilMotorBaslarVeDurur()
        {
            List<(bool, string)> olaylar = new List<(bool, string)>();
            using (Motor m = new Motor())
            {
                m.DurumDegisti += (c, h) => { lock (olaylar) olaylar.Add((c, h)); };
                m.Baslat(new Ayarlar());
                Assert.True(m.Calisiyor);
                m.Durdur();
                Assert.False(m.Calisiyor);
            }
            // Exactly two events are expected, in order: the start, then the requested stop with
            // no error text. Dispose after Durdur adds none, because _surec is already null.
            Assert.Equal(new List<(bool, string)> { (true, null), (false, null) }, olaylar);
        }

        [Fact]
        public void EksikYaDaKendiligindenBitenMotorMesajVerir()
        {
            // With the exe moved aside, Baslat takes its not-found branch, which reports an error
            // and starts nothing.
            File.Move(Exe, Exe + ".yedek");
            try
            {
                using (Motor m = new Motor())
                {
                    string hata = null;
                    m.DurumDegisti += (c, h) => hata = h;
                    m.Baslat(new Ayarlar());
                    Assert.False(m.Calisiyor);
                    Assert.Contains("bulunamadı", hata);
                }
                // WinDivert açılamayınca GoodbyeDPI'ın yaptığı gibi hemen çıkan bir motor.
                File.Copy("/bin/false", Exe);
                using (Motor m = new Motor())
                using (ManualResetEventSlim bitti = new ManualResetEventSlim())
                {
                    string hata = null;
                    m.DurumDegisti += (c, h) => { if (!c) { hata = h; bitti.Set(); } };
                    m.Baslat(new Ayarlar());
                    // The event is raised from the Exited handler on another thread, so the test
                    // waits up to 10 seconds for it.
                    Assert.True(bitti.Wait(10000));
                    Assert.Contains("çıkış kodu 1", hata);
                    Assert.False(m.Calisiyor);
                }
            }
            finally
            {
                // The copied file is deleted first so that the original can be moved back even if
                // an assertion failed.
                File.Delete(Exe);
                File.Move(Exe + ".yedek", Exe);
            }
        }

        [Fact]
        public void CakisanAracBulunurVeKapatilir()
        {
            Process winws = Yardimci.AdliSurec("winws");
            try
            {
                // Only the conflict with the helper process's id is kept, so other goodbyedpi or
                // winws processes on the machine do not change the count.
                List<Motor.Cakisma> cak = new Motor().CakismalariBul().FindAll(c => c.SurecNo == winws.Id);
                Assert.Single(cak);
                Assert.Contains("winws", cak[0].Ad);
                Motor.CakismalariKapat(cak);
                Assert.True(winws.WaitForExit(5000));
            }
            finally
            {
                if (!winws.HasExited) winws.Kill();
            }
        }
    }
}
