/*
 * Runs Guncelleyici.DenetleVeKur against a local HttpListener that answers a single request with
 * the given release text. The tests check the returned message and the User-Agent that was sent. A
 * null text leaves the port with no listener, so the request fails to connect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DPIKalkan.Tests
{
    public class GuncelleyiciTestleri
    {
        private static string _userAgent;

        // Yayın sunucusunun yerine, verilen sürüm dosyasını bir kez sunan yerel bir HttpListener;
        // dosya null ise adreste hiçbir şey dinlemez.
        private static string Denetle(string surumDosyasi)
        {
            // Port 0 makes the OS pick a free port; the port is read and then released so that the
            // HttpListener, or nothing at all, takes it.
            TcpListener bos = new TcpListener(IPAddress.Loopback, 0);
            bos.Start();
            string adres = "http://127.0.0.1:" + ((IPEndPoint)bos.LocalEndpoint).Port + "/";
            bos.Stop();
            Environment.SetEnvironmentVariable("DPIKALKAN_GUNCELLEME", adres + "surum.txt");
            using (HttpListener sunucu = new HttpListener())
            using (Guncelleyici g = new Guncelleyici())
            {
                if (surumDosyasi != null)
                {
                    sunucu.Prefixes.Add(adres);
                    sunucu.Start();
                    Task.Run(() =>
                    {
                        HttpListenerContext c = sunucu.GetContext();
                        _userAgent = c.Request.UserAgent;
                        byte[] b = Encoding.UTF8.GetBytes(surumDosyasi);
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    });
                }
                // With elle true no Bildirim is raised. Result blocks until the task ends, and
                // DenetleVeKur returns a message instead of throwing.
                return g.DenetleVeKur(true).Result;
            }
        }

        [Fact]
        public void SurumYeniDegilseGuncelDer()
        {
            // 1.0.6 is the running version, so yeni <= bu returns the up-to-date message before
            // any download.
            Assert.Equal("Güncel: sürüm 1.0.6", Denetle("1.0.6\nhttp://127.0.0.1/DPIKalkan.exe\n"));
            Assert.Equal("DPIKalkan/1.0.6", _userAgent);
        }

        [Fact]
        public void BozukYanitVeYanitsizSunucuMesajVerir()
        {
            Assert.Contains("okunamadı", Denetle("<html>Sayfa yok</html>"));
            Assert.Contains("denetlenemedi", Denetle(null));
        }
    }
}
