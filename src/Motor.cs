/*
 * Runs goodbyedpi.exe from the goodbyedpi folder beside this executable with the arguments that
 * ParametreOlustur builds from the settings, and reports every change through DurumDegisti
 * (running, error text). A stop asked for through Durdur or Dispose reports no error; a process
 * that ends by itself reports its exit code. CakismalariBul lists other DPI tools running now, as
 * processes or services, and CakismalariKapat ends them. Failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace DPIKalkan
{
    public class Motor : IDisposable
    {
        public class Yontem
        {
            public readonly string Ad;
            public readonly string Aciklama;
            public readonly string Parametre;

            public Yontem(string ad, string aciklama, string parametre)
            {
                Ad = ad; Aciklama = aciklama; Parametre = parametre;
            }
        }

        // GoodbyeDPI 0.2.3rc3 hazır takımları; 0. sıradaki varsayılan ve önerilendir.
        public static readonly Yontem[] Yontemler =
        {
            new Yontem("Önerilen", "GoodbyeDPI'ın varsayılan takımı, çoğu bağlantıda çalışır", "-9"),
            new Yontem("Otomatik TTL", "Sahte paketler otomatik TTL ile gönderilir", "-5"),
            new Yontem("Yanlış SEQ", "Sahte paketler yanlış sıra numarasıyla gönderilir", "-6"),
            new Yontem("Yanlış sağlama", "Sahte paketler yanlış sağlama toplamıyla gönderilir", "-7"),
        };

        /// <summary>
        /// Built only from the settings that change the engine: method, mode and DNS redirect.
        /// VpndeDuraklat, OtoGuncelle and Etkin leave it as it is, so they never restart it.
        /// </summary>
        public static string ParametreOlustur(Ayarlar a)
        {
            StringBuilder sb = new StringBuilder(Yontemler[a.Yontem].Parametre);
            if (a.DnsYonlendir)
                sb.Append(" --dns-addr 77.88.8.8 --dns-port 1253 --dnsv6-addr 2a02:6b8::feed:0ff --dnsv6-port 1253");
            // Yalnız listedeki alan adlarına dokunulur, diğer trafik olduğu gibi geçer.
            if (a.Mod == Mod.Discord)
                sb.Append(" --blacklist \"" + Path.Combine(Uygulama.Klasor, "discord.txt") + "\"");
            return sb.ToString();
        }

        /// <summary>
        /// Raised on the caller's or a worker thread: (true, null) after a good start, (false, null)
        /// after a stop that was asked for, (false, message) when a start fails or the process ends
        /// by itself.
        /// </summary>
        public event Action<bool, string> DurumDegisti;

        private readonly object _kilit = new object();
        private Process _surec;

        public bool Calisiyor { get { lock (_kilit) return _surec != null; } }

        public void Baslat(Ayarlar a)
        {
            // Yeniden başlatmada önce çalışan süreç durdurulur.
            Durdur();
            string exe = Path.Combine(Uygulama.Klasor, "goodbyedpi", "goodbyedpi.exe");
            if (!File.Exists(exe))
            {
                Gunluk.Yaz("GoodbyeDPI bulunamadı: " + exe);
                DurumDegisti?.Invoke(false, "GoodbyeDPI bulunamadı (goodbyedpi klasörü eksik)");
                return;
            }
            ProcessStartInfo psi = new ProcessStartInfo(exe, ParametreOlustur(a));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            Process p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            DataReceivedEventHandler yaz = (s, e) => { if (e.Data != null) Gunluk.Yaz("goodbyedpi: " + e.Data); };
            p.OutputDataReceived += yaz;
            p.ErrorDataReceived += yaz;
            p.Exited += (s, e) => KendiligindenBitti(p);
            // The lock is held until the start is reported, so an early exit is reported after it.
            lock (_kilit)
            {
                try
                {
                    p.Start();
                }
                catch (Exception e)
                {
                    Gunluk.Yaz("GoodbyeDPI başlatılamadı: " + e.Message);
                    p.Dispose();
                    DurumDegisti?.Invoke(false, "GoodbyeDPI başlatılamadı: " + e.Message);
                    return;
                }
                _surec = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Gunluk.Yaz("GoodbyeDPI başladı: " + psi.Arguments);
                DurumDegisti?.Invoke(true, null);
            }
        }

        /// <summary>
        /// Durdur clears _surec before it kills the process, so an exit it asked for is not
        /// reported here as an error.
        /// </summary>
        private void KendiligindenBitti(Process p)
        {
            lock (_kilit)
            {
                if (_surec != p) return;
                _surec = null;
                string kod;
                try { kod = p.ExitCode.ToString(); } catch { kod = "?"; }
                Gunluk.Yaz("GoodbyeDPI kendiliğinden kapandı, çıkış kodu " + kod);
                DurumDegisti?.Invoke(false, "GoodbyeDPI kapandı (çıkış kodu " + kod + ")");
            }
        }

        public void Durdur()
        {
            Process p;
            lock (_kilit) { p = _surec; _surec = null; }
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(3000);
                }
            }
            catch (Exception e) { Gunluk.Yaz("GoodbyeDPI durdurulamadı: " + e.Message); }
            p.Dispose();
            Gunluk.Yaz("GoodbyeDPI durduruldu");
            DurumDegisti?.Invoke(false, null);
        }

        public void Dispose() => Durdur();

        // ============================================================
        // Çakışan araçlar
        // ============================================================

        public class Cakisma
        {
            public string Ad;
            public int SurecNo;
            public string Servis;
        }

        // Aynı anda çalışırsa trafiği bozan araçların süreç ve servis adları.
        private static readonly string[] CakisanSurecler = { "goodbyedpi", "winws" };
        private static readonly string[] CakisanServisler = { "GoodbyeDPI", "zapret" };

        public List<Cakisma> CakismalariBul()
        {
            List<Cakisma> liste = new List<Cakisma>();
            int benim;
            lock (_kilit) benim = _surec != null ? _surec.Id : -1;
            foreach (string ad in CakisanSurecler)
            {
                foreach (Process p in Process.GetProcessesByName(ad))
                {
                    // Bu motorun kendi goodbyedpi süreci çakışma sayılmaz.
                    if (p.Id != benim)
                        liste.Add(new Cakisma { Ad = p.ProcessName + " (süreç " + p.Id + ")", SurecNo = p.Id });
                    p.Dispose();
                }
            }
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    if (sc.Status != ServiceControllerStatus.Stopped
                        && Array.Exists(CakisanServisler, n => n.Equals(sc.ServiceName, StringComparison.OrdinalIgnoreCase)))
                        liste.Add(new Cakisma { Ad = sc.DisplayName + " (servis)", Servis = sc.ServiceName });
                    sc.Dispose();
                }
            }
            catch (Exception e) { Gunluk.Yaz("Servisler okunamadı: " + e.Message); }
            return liste;
        }

        /// <summary>
        /// Processes are killed. Services are stopped and set to manual start through sc.exe, so
        /// they stay installed but do not come back at the next boot. One failure does not stop
        /// the rest.
        /// </summary>
        public static void CakismalariKapat(List<Cakisma> liste)
        {
            foreach (Cakisma c in liste)
            {
                try
                {
                    if (c.Servis == null)
                    {
                        using (Process p = Process.GetProcessById(c.SurecNo))
                        {
                            p.Kill();
                            p.WaitForExit(3000);
                        }
                    }
                    else
                    {
                        using (ServiceController sc = new ServiceController(c.Servis))
                        {
                            if (sc.Status != ServiceControllerStatus.Stopped)
                            {
                                sc.Stop();
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                            }
                        }
                        ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "config \"" + c.Servis + "\" start= demand");
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        using (Process p = Process.Start(psi)) p.WaitForExit(10000);
                    }
                    Gunluk.Yaz("Çakışan araç kapatıldı: " + c.Ad);
                }
                catch (Exception e) { Gunluk.Yaz("Çakışan araç kapatılamadı: " + c.Ad + " — " + e.Message); }
            }
        }
    }
}
