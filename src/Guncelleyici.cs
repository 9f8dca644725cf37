/*
 * Checks the release information for a newer version and installs it. The information is a small
 * text file: its first line is the newest version, its second the address of that version's
 * DPIKalkan.exe. A newer exe is downloaded beside the running one and swapped in, the old one kept
 * as .eski; a hidden cmd starts the new copy with --tray --guncellendi once this one has ended, and
 * this copy shuts down through the WPF application. A timer checks by itself while OtoAcik says
 * so. DenetleVeKur always returns a message for the user and never throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DPIKalkan
{
    public class Guncelleyici : IDisposable
    {
        // Sürüm bilgisinin adresi; yayın sunucusu belli olunca buraya yazılır.
        private const string Adres = "https://dpikalkan.example/surum.txt";

        // `DPIKALKAN_GUNCELLEME` ortam değişkeni adresi değiştirir (denemeler ve testler için).
        private static string BilgiAdresi =>
            Environment.GetEnvironmentVariable("DPIKALKAN_GUNCELLEME") ?? Adres;

        /// <summary>
        /// Read at every automatic check, so a changed setting counts from the next one on.
        /// </summary>
        public Func<bool> OtoAcik;

        /// <summary>
        /// Raised with the message of an automatic check that installs an update.
        /// </summary>
        public event Action<string> Bildirim;

        private readonly Timer _zamanlayici;

        public Guncelleyici()
        {
            // İlk denetim açılıştan 3 dakika sonra, sonra 6 saatte bir.
            _zamanlayici = new Timer(_ => { if (OtoAcik != null && OtoAcik()) DenetleVeKur(false); },
                null, TimeSpan.FromMinutes(3), TimeSpan.FromHours(6));
        }

        public Task<string> DenetleVeKur(bool elle) => Task.Run(() =>
        {
            try
            {
                string metin;
                using (HttpWebResponse yanit = Iste(BilgiAdresi))
                using (StreamReader okuyucu = new StreamReader(yanit.GetResponseStream()))
                    metin = okuyucu.ReadToEnd();
                string[] satirlar = metin.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Version yeni, bu = new Version(Surum.Metin);
                Uri exeAdresi;
                if (satirlar.Length < 2 || !Version.TryParse(satirlar[0].Trim(), out yeni)
                    || !Uri.TryCreate(satirlar[1].Trim(), UriKind.Absolute, out exeAdresi))
                {
                    Gunluk.Yaz("Güncelleme bilgisi bozuk: " + BilgiAdresi);
                    return "Güncelleme bilgisi okunamadı (beklenmedik biçim).";
                }
                if (yeni <= bu) return "Güncel: sürüm " + Surum.Metin;

                Kur(exeAdresi);
                string mesaj = "Sürüm " + yeni + " kuruluyor, DPI Kalkan yeniden başlayacak.";
                Gunluk.Yaz(mesaj);
                if (!elle) Bildirim?.Invoke(mesaj);
                return mesaj;
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Güncelleme denetlenemedi: " + e.Message);
                return "Güncelleme denetlenemedi (" + e.Message.TrimEnd('.') + ").";
            }
        });

        private static HttpWebResponse Iste(string adres)
        {
            HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(adres);
            istek.Timeout = 15000;
            istek.UserAgent = "DPIKalkan/" + Surum.Metin;
            return (HttpWebResponse)istek.GetResponse();
        }

        /// <summary>
        /// Windows lets a running exe be renamed but not overwritten, so the new file is moved into
        /// its place after the old one is moved aside.
        /// </summary>
        private static void Kur(Uri exeAdresi)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string gelen = exe + ".yeni", eski = exe + ".eski";
            using (HttpWebResponse yanit = Iste(exeAdresi.AbsoluteUri))
            using (FileStream dosya = File.Create(gelen))
                yanit.GetResponseStream().CopyTo(dosya);
            if (File.Exists(eski)) File.Delete(eski);
            File.Move(exe, eski);
            File.Move(gelen, exe);
            // Yeni kopya, bu kopya kapandıktan sonra başlasın diye 2 saniye bekletilir.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak & start \"\" \"" + exe + "\" --tray --guncellendi");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            Process.Start(psi).Dispose();
            Kapat();
        }

        /// <summary>
        /// Shutdown on the dispatcher lets app.Exit run Denetci.Kapat, so the engine and the tray
        /// icon go away before the new copy starts.
        /// </summary>
        private static void Kapat()
        {
            System.Windows.Application app = System.Windows.Application.Current;
            app?.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
        }

        public void Dispose() => _zamanlayici.Dispose();
    }
}
