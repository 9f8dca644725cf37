/*
 * Runs a fake "xray" process and calls Denetle by hand to check that VpnVar, VpnAdi and the
 * Degisti event count follow the process starting and then exiting.
 */
using System.Diagnostics;
using Xunit;

namespace DPIKalkan.Tests
{
    public class VpnIzleyiciTestleri
    {
        [Fact]
        public void TunelIstemcisiCalisirkenVpnVarKapanincaTemizlenir()
        {
            // Zamanlayıcılar hemen durdurulur; denetimler aşağıda elle, sırayla yapılır.
            VpnIzleyici v = new VpnIzleyici();
            v.Dispose();
            int degisti = 0;
            v.Degisti += () => degisti++;
            Process xray = Yardimci.AdliSurec("xray");
            try
            {
                v.Denetle();
                Assert.True(v.VpnVar);
                Assert.Equal("xray", v.VpnAdi);
                Assert.Equal(1, degisti);
            }
            finally
            {
                xray.Kill();
                // Waiting for exit keeps the second Denetle from still seeing the dying process.
                xray.WaitForExit();
            }
            v.Denetle();
            Assert.False(v.VpnVar);
            Assert.Null(v.VpnAdi);
            // The test expects exactly one Degisti event for each state change.
            Assert.Equal(2, degisti);
        }
    }
}
