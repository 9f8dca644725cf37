/*
 * Holds the user's settings in memory and saves them as key=value lines in a file in the app's
 * data folder. Yukle starts from the field defaults and replaces only the keys it finds and can
 * parse, so a missing file or key keeps the default. Kaydet writes every key back in the same
 * format. Read and write errors are logged and swallowed, never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DPIKalkan
{
    public class Ayarlar
    {
        public Mod Mod = Mod.Discord;
        public bool Etkin = true;
        public int Yontem = 0;
        public bool DnsYonlendir = true;
        public bool VpndeDuraklat = true;
        public bool OtoGuncelle = true;

        /// <summary>
        /// The path is recomputed on every access from Uygulama.VeriKlasoru.
        /// </summary>
        private static string Yol => Path.Combine(Uygulama.VeriKlasoru, "ayarlar.ini");

        public static Ayarlar Yukle()
        {
            Ayarlar a = new Ayarlar();
            try
            {
                if (!File.Exists(Yol)) return a;
                Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string satir in File.ReadAllLines(Yol))
                {
                    // The line splits at the first '=', so a value may itself contain '='. Lines
                    // with no '=', or starting with '=', are skipped, and a later duplicate key
                    // overwrites an earlier one.
                    int i = satir.IndexOf('=');
                    if (i > 0) d[satir.Substring(0, i).Trim()] = satir.Substring(i + 1).Trim();
                }
                string s;
                // Any value other than exactly "hersey" selects Mod.Discord.
                if (d.TryGetValue("mod", out s)) a.Mod = s == "hersey" ? Mod.HerSey : Mod.Discord;
                a.Etkin = Bool(d, "etkin", a.Etkin);
                // An index outside Motor.Yontemler keeps the default 0, as does a non-number. For
                // example, 7 with fewer entries keeps 0.
                if (d.TryGetValue("yontem", out s) && int.TryParse(s, out int y) && y >= 0 && y < Motor.Yontemler.Length) a.Yontem = y;
                a.DnsYonlendir = Bool(d, "dns", a.DnsYonlendir);
                a.VpndeDuraklat = Bool(d, "vpn_duraklat", a.VpndeDuraklat);
                a.OtoGuncelle = Bool(d, "oto_guncelle", a.OtoGuncelle);
            }
            catch (Exception e) { Gunluk.Yaz("Ayar okunamadı: " + e.Message); }
            return a;
        }

        private static bool Bool(Dictionary<string, string> d, string k, bool v)
        {
            // Only "1" counts as true, so "true" reads as false. A missing key returns v.
            string s; return d.TryGetValue(k, out s) ? s == "1" : v;
        }

        public void Kaydet()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("mod=" + (Mod == Mod.HerSey ? "hersey" : "discord"));
                sb.AppendLine("etkin=" + (Etkin ? 1 : 0));
                sb.AppendLine("yontem=" + Yontem);
                sb.AppendLine("dns=" + (DnsYonlendir ? 1 : 0));
                sb.AppendLine("vpn_duraklat=" + (VpndeDuraklat ? 1 : 0));
                sb.AppendLine("oto_guncelle=" + (OtoGuncelle ? 1 : 0));
                File.WriteAllText(Yol, sb.ToString());
            }
            catch (Exception e) { Gunluk.Yaz("Ayar yazılamadı: " + e.Message); }
        }
    }
}
