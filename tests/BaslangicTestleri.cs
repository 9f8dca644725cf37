/*
 * Takes Baslangic through installing, finding, running and removing its scheduled task. The
 * schtasks.exe used comes from the test's base directory, prepended to PATH, and SCHTASKS_KLASORU
 * tells it to keep its tasks in a new temporary folder.
 */
using System;
using System.IO;
using Xunit;

namespace DPIKalkan.Tests
{
    public class BaslangicTestleri
    {
        [Fact]
        public void GorevKurulurBulunurSilinir()
        {
            // schtasks.exe vekili test klasöründe; görevlerini boş bir klasörde tutar.
            string klasor = Path.Combine(Path.GetTempPath(), "dpikalkan-gorev-" + Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("SCHTASKS_KLASORU", klasor);
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            Assert.False(Baslangic.GorevVarMi());
            Assert.True(Baslangic.Kur());
            // The task is stored as DPIKalkan.xml, and it must start this assembly, quoted, with
            // --tray.
            string xml = File.ReadAllText(Path.Combine(klasor, "DPIKalkan.xml"));
            Assert.Contains("<Command>\"" + typeof(Baslangic).Assembly.Location + "\"</Command>", xml);
            Assert.Contains("<Arguments>--tray</Arguments>", xml);
            Assert.True(Baslangic.GorevVarMi());
            Assert.True(Baslangic.GoreviCalistir());
            Baslangic.Sil();
            Assert.False(Baslangic.GorevVarMi());
        }
    }
}
