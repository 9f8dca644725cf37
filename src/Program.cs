/*
 * Starts the tray utility as one elevated copy per machine. Main first runs one-shot command-line
 * actions. If a copy already holds the named mutex, Main signals that copy's named event so it
 * shows its window, then exits. A non-elevated start tries the scheduled task and waits for its
 * copy to appear; otherwise it relaunches itself through the runas verb. The first elevated copy
 * owns the mutex and the event and runs a WPF application with no main window, while a background
 * thread turns each event signal into a window request on the dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Security.Principal;

namespace DPIKalkan
{
    public static class Uygulama
    {
        public const string Ad = "DPI Kalkan";
        public const string GorevAdi = "DPIKalkan";

        // Önizleme modu: Görev Zamanlayıcı / yükseltme atlanır, küresel adlar
        // yerine yerel adlar kullanılır; veriler geçici klasöre gider.
        // `DPIKALKAN_ONIZLEME=1` ortam değişkeniyle açılır.
        public static readonly bool Onizleme =
            Environment.GetEnvironmentVariable("DPIKALKAN_ONIZLEME") == "1";

        /// <summary>
        /// Global\ names are shared across all logon sessions, so a copy started in any session is
        /// found. Preview uses Local\ names scoped to the current session, so it can run beside a
        /// real copy.
        /// </summary>
        private static string MutexAdi =>
            Onizleme ? @"Local\DPIKalkan_Onizleme" : @"Global\DPIKalkan_TekKopya";
        private static string GosterOlayi =>
            Onizleme ? @"Local\DPIKalkan_OnizlemeGoster" : @"Global\DPIKalkan_Goster";

        public static string Klasor => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Every read creates the folder if it is absent (a no-op when it exists), so callers such
        /// as Gunluk can write straight into it.
        /// </summary>
        public static string VeriKlasoru
        {
            get
            {
                string yol = Onizleme
                    ? Path.Combine(Path.GetTempPath(), "DPIKalkan-onizleme")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GorevAdi);
                Directory.CreateDirectory(yol);
                return yol;
            }
        }

        /// <summary>
        /// True only when the current token is in the Administrators role; under UAC, a
        /// non-elevated token of an admin user returns false.
        /// </summary>
        public static bool YoneticiMi()
        {
            using (var kimlik = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(kimlik).IsInRole(WindowsBuiltInRole.Administrator);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // --tray may appear anywhere in args. It is passed negated to Denetci.Baslat, and it
            // suppresses the Goster call after a task launch.
            bool tepsi = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            // CLI komutları (arka plan işlemleri)
            if (args.Length > 0)
            {
                // Only the first argument selects a command. Each command returns an exit code
                // without touching the mutex, so it runs even while a copy is open.
                switch (args[0].ToLowerInvariant())
                {
                    case "--gorev-kur":
                        return Baslangic.Kur() ? 0 : 1;
                    case "--gorev-sil":
                        Baslangic.Sil();
                        return 0;
                    case "--kapat-hepsi":
                        DigerKopyalariKapat();
                        return 0;
                    case "--ico-uret":
                        if (args.Length < 2) { Console.Error.WriteLine("Kullanım: DPIKalkan --ico-uret DOSYA"); return 1; }
                        Ikonlar.IcoKaydet(args[1]);
                        return 0;
                }
            }

            // Zaten çalışan kopya varsa onu öne getir.
            if (CalisanVarMi())
            {
                Goster();
                return 0;
            }

            // Yönetici değilsek: görev varsa o çalıştırılır, yoksa / çalışmazsa
            // UAC'lı doğrudan başlatma.
            if (!YoneticiMi() && !Onizleme)
            {
                // The loop polls for up to 50 × 100 ms = 5 s for the task-started copy to create
                // its mutex. If the mutex never appears, control falls through to the runas
                // relaunch.
                if (Baslangic.GorevVarMi() && Baslangic.GoreviCalistir())
                {
                    for (int i = 0; i < 50; i++)
                    {
                        Thread.Sleep(100);
                        if (CalisanVarMi())
                        {
                            // The extra 300 ms gives the new copy time to create its show event,
                            // which it does after the mutex; Goster does nothing if the event does
                            // not exist yet.
                            if (!tepsi) { Thread.Sleep(300); Goster(); }
                            return 0;
                        }
                    }
                }
                try
                {
                    // If the elevation prompt is refused or the start fails, the exception is
                    // swallowed and this process still exits with 0.
                    Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                        string.Join(" ", args)) { UseShellExecute = true, Verb = "runas" });
                }
                catch { }
                return 0;
            }

            // Tek kopya: kimliği doğrulanmış tüm kullanıcıların açabildiği mutex.
            bool yeni;
            // The rule lets every authenticated user open the handle with Synchronize and Modify,
            // so a non-elevated copy can detect the mutex and set the event created by the
            // elevated copy.
            var ms = new System.Security.AccessControl.MutexSecurity();
            ms.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                System.Security.AccessControl.MutexRights.Synchronize | System.Security.AccessControl.MutexRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            // With initiallyOwned true, yeni comes back false when another copy created the mutex
            // between the CalisanVarMi check and here.
            _mutex = new Mutex(true, MutexAdi, out yeni, ms);
            if (!yeni)
            {
                // Var olan kopyayı öne getir.
                Goster();
                return 0;
            }

            var es = new System.Security.AccessControl.EventWaitHandleSecurity();
            es.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                System.Security.AccessControl.EventWaitHandleRights.Synchronize | System.Security.AccessControl.EventWaitHandleRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            // Auto-reset: each Set releases the waiting thread once and the event returns to
            // unsignaled, so each later launch triggers one window request.
            _gosterOlayi = new EventWaitHandle(false, EventResetMode.AutoReset, GosterOlayi, out _, es);

            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

            Gunluk.Yaz("Başladı, sürüm " + Surum.Metin + " args=" + string.Join(" ", args));

            var app = new System.Windows.Application();
            // The app keeps running with no windows open and ends only on an explicit Shutdown
            // call.
            app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            app.DispatcherUnhandledException += (s, e) =>
            {
                Gunluk.Yaz("HATA: " + e.Exception);
                // Marking the exception handled logs it and keeps the dispatcher running instead
                // of ending the process.
                e.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Gunluk.Yaz("ÖLÜMCÜL: " + e.ExceptionObject);

            var denetci = new Denetci();

            app.Startup += (s, e) =>
            {
                denetci.Baslat(!tepsi,
                    args.Any(a => a == "--guncellendi"));

                // İkinci kopya gösterdiğinde
                var bekleyici = new Thread(() =>
                {
                    while (true)
                    {
                        // This runs on a background thread, so the endless wait never holds the
                        // process open after app.Run returns; BeginInvoke moves the call onto the
                        // UI thread.
                        _gosterOlayi.WaitOne();
                        app.Dispatcher.BeginInvoke(new Action(denetci.PencereyiGoster));
                    }
                }) { IsBackground = true, Name = "goster-bekleyici" };
                bekleyici.Start();
            };
            app.Exit += (s, e) => denetci.Kapat();
            app.Run();

            // The release runs on the Main thread that created the mutex, because app.Run blocks
            // until shutdown; any error is ignored since the process is exiting.
            try { _mutex.ReleaseMutex(); } catch { }
            return 0;
        }

        private static Mutex _mutex;
        private static EventWaitHandle _gosterOlayi;

        /// <summary>
        /// An UnauthorizedAccessException still proves the mutex exists, so it counts as running;
        /// only a missing name or any other error counts as not running.
        /// </summary>
        private static bool CalisanVarMi()
        {
            try
            {
                using (Mutex.OpenExisting(MutexAdi,
                    System.Security.AccessControl.MutexRights.Synchronize))
                    return true;
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
            catch { return false; }
        }

        /// <summary>
        /// If no copy has created the event yet, the open fails and the call does nothing.
        /// </summary>
        private static void Goster()
        {
            try
            {
                using (var e = EventWaitHandle.OpenExisting(GosterOlayi,
                    System.Security.AccessControl.EventWaitHandleRights.Modify
                    | System.Security.AccessControl.EventWaitHandleRights.Synchronize))
                    e.Set();
            }
            catch { }
        }

        // Aynı adla çalışan diğer kopyaları kapatır.
        private static void DigerKopyalariKapat()
        {
            // Processes are matched by GorevAdi against the executable name. Each kill waits up to
            // 3 s, and a failure on one process does not stop the rest.
            int benim = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName(GorevAdi))
            {
                try
                {
                    if (p.Id != benim)
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
                catch { }
            }
        }
    }

    public static class Gunluk
    {
        private static readonly object _kilit = new object();

        /// <summary>
        /// The lock serializes writers inside this process only. Once the file exceeds 256 × 1024 =
        /// 262144 bytes, it is copied over any older .eski backup and deleted, so at most two log
        /// files exist. Every failure is swallowed, so logging never throws.
        /// </summary>
        public static void Yaz(string s)
        {
            try
            {
                lock (_kilit)
                {
                    string yol = Path.Combine(Uygulama.VeriKlasoru, "gunluk.txt");
                    var fi = new FileInfo(yol);
                    if (fi.Exists && fi.Length > 256 * 1024)
                    {
                        File.Copy(yol, yol + ".eski", true);
                        File.Delete(yol);
                    }
                    File.AppendAllText(yol,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
