/*
 * Keeps the circumvention engine, the tray icon and a XAML-loaded window in step with the saved
 * settings. Every trigger (power toggle, mode or method choice, a checkbox, a VPN change) ends in
 * Uygula. Uygula starts, restarts or stops the engine to match the settings, then calls Yenile.
 * Yenile works out one Durum and pushes it to the tray icon, tooltip, menu and window. Callbacks
 * from the engine, VPN watcher and updater are moved onto the WPF dispatcher before they touch any
 * state. Baslat must run first because it builds the tray and window that Yenile writes to; Kapat
 * disposes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WForms = System.Windows.Forms;

namespace DPIKalkan {
  public class Denetci {
    private Ayarlar _a;
    private Motor _motor;
    private VpnIzleyici _vpn;
    private Guncelleyici _gun;
    private WForms.NotifyIcon _tepsi;
    private Window _p;
    private string _hata;
    private bool _vpnDuraklatti;
    /// <summary>
    /// Starts as -1, which is not a Durum value, so the first Yenile always sees a change and
    /// builds a real tray icon.
    /// </summary>
    private Durum _durum = (Durum)(-1);
    /// <summary>
    /// Makes sure the "still running in background" balloon appears only the first time the window
    /// is hidden in a run.
    /// </summary>
    private bool _gizlemeIpucuVerildi;
    private Button _btnGuc, _btnAyarlar;
    private TextBlock _txtDurum, _txtAlt, _txtVpn, _txtYontem, _txtBilgi;
    private RadioButton _rbDiscord, _rbHerSey;
    private CheckBox _chkBaslangic, _chkVpn, _chkDns, _chkGuncelle;
    private FrameworkElement _sayfaAna, _sayfaAyar;
    private GradientStop _arkaRenk, _halka1, _halka2;
    private FrameworkElement _modGosterge, _nabiz, _kok;
    private SolidColorBrush _nabizRenk;
    /// <summary>
    /// Records whether the pulse animations are running, so NabizAyarla restarts them only when
    /// this flips.
    /// </summary>
    private bool _nabizAcik;
    private static readonly IEasingFunction Yumusak = new CubicEase { EasingMode = EasingMode.EaseOut };
    /// <summary>
    /// Set while Yenile writes values into controls; the Checked handlers test it so these writes
    /// do not call ModSec or save settings.
    /// </summary>
    private bool _yukleniyor;
    /// <summary>
    /// The parameter string the engine was last started with; Uygula compares it with a fresh one
    /// to decide whether a running engine must restart.
    /// </summary>
    private string _calisanParam;
    private WForms.ToolStripMenuItem _mBaslik, _mGuc, _mDiscord, _mHerSey;
    /// <summary>
    /// One cached tray icon per Durum value, indexed by its integer; an icon in a slot is destroyed
    /// when that slot is replaced.
    /// </summary>
    private readonly System.Drawing.Icon[] _ikon = new System.Drawing.Icon[4];

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

    private Dispatcher D => System.Windows.Application.Current.Dispatcher;

    /// <summary>
    /// The order matters. Settings load before any engine event can fire. The tray and window exist
    /// before VPN or updater callbacks can reach Uygula or Yenile. _vpn.Denetle runs before the
    /// first Uygula, so the first start-or-pause decision sees the current VPN state.
    /// </summary>
    public void Baslat(bool pencereAc, bool guncellendi) {
      _a = Ayarlar.Yukle();
      _motor = new Motor();
      // c says whether the engine is running and h carries error text. Any error text is kept. A
      // null error clears _hata only when the engine reports running, so a plain stop keeps the
      // last message visible.
      _motor.DurumDegisti += (c, h) => D.BeginInvoke((Action)(() => {
        if (h != null) _hata = h;
        else if (c) _hata = null;
        Yenile();
      }));
      TepsiKur();
      PencereKur();
      _vpn = new VpnIzleyici();
      _vpn.Degisti += () => D.BeginInvoke((Action)Uygula);
      // Given as a delegate so the updater reads the current setting on every check, not the value
      // held at startup.
      _gun = new Guncelleyici { OtoAcik = () => _a.OtoGuncelle };
      _gun.Bildirim += m => D.BeginInvoke((Action)(() => _tepsi.ShowBalloonTip(3000, "DPI Kalkan", m, WForms.ToolTipIcon.Info)));
      _vpn.Denetle();
      Uygula();
      if (pencereAc) PencereyiGoster();
      if (guncellendi) _tepsi.ShowBalloonTip(4000, "DPI Kalkan", "Güncellendi: sürüm " + Surum.Metin, WForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Each dispose has its own try so one failure does not skip the rest. The tray is hidden
    /// before disposal so its icon leaves the notification area.
    /// </summary>
    public void Kapat() {
      try { _motor?.Dispose(); } catch { }
      try { _vpn?.Dispose(); } catch { }
      try { _gun?.Dispose(); } catch { }
      if (_tepsi != null) { _tepsi.Visible = false; _tepsi.Dispose(); }
    }

    // ============================================================
    // Motor yönetimi
    // ============================================================

    private bool VpnDuraklatiyor => _a.VpndeDuraklat && _vpn != null && _vpn.VpnVar;

    /// <summary>
    /// Protection should run when it is enabled and no VPN pause applies. Suppose the user switches
    /// method: ParametreOlustur returns a different string, it no longer equals _calisanParam, and
    /// the engine is started again with the new settings. If the conflict check refuses, the method
    /// returns after Yenile and skips the VPN notices.
    /// </summary>
    private void Uygula() {
      bool calissin = _a.Etkin && !VpnDuraklatiyor;
      string parametre = Motor.ParametreOlustur(_a);

      if (calissin) {
        if (!_motor.Calisiyor || _calisanParam != parametre) {
          if (!CakismaDenetle()) { Yenile(); return; }
          _hata = null;
          _calisanParam = parametre;
          _motor.Baslat(_a);
        }
      } else if (_motor.Calisiyor) {
        _motor.Durdur();
        // Cleared so that the next start always goes through the restart branch.
        _calisanParam = null;
      }

      // VPN geçişlerini kullanıcıya bildir (sessizce değiştirmek kafa karıştırır)
      if (VpnDuraklatiyor && _a.Etkin && !_vpnDuraklatti) {
        _vpnDuraklatti = true;
        _tepsi.ShowBalloonTip(3500, "DPI Kalkan", "VPN algılandı (" + _vpn.VpnAdi + "). Çakışmasın diye duraklatıldı.", WForms.ToolTipIcon.Info);
      } else if (!VpnDuraklatiyor && _vpnDuraklatti) {
        _vpnDuraklatti = false;
        // The resume balloon is skipped when protection was switched off meanwhile, but the latch
        // is still cleared.
        if (_a.Etkin) _tepsi.ShowBalloonTip(2500, "DPI Kalkan", "VPN kapandı, koruma yeniden açıldı.", WForms.ToolTipIcon.Info);
      }
      Yenile();
    }

    /// <summary>
    /// Returns true when nothing conflicts or the user agrees to stop the conflicting tools.
    /// Uygulama.Onizleme skips the check entirely. The dialog belongs to the window when it is
    /// visible. Otherwise DefaultDesktopOnly is used so the question still appears when only the
    /// tray exists.
    /// </summary>
    private bool CakismaDenetle() {
      if (Uygulama.Onizleme) return true;
      var cak = _motor.CakismalariBul();
      if (cak.Count == 0) return true;

      string liste = string.Join("\n  • ", cak.Select(c => c.Ad));
      string mesaj = "Başka bir DPI aracı çalışıyor:\n\n  • " + liste +
        "\n\nAynı anda ikisi çalışırsa internet bozulabilir.\n" +
        "Bunlar kapatılsın ve açılışta kendiliğinden başlamasın mı?\n" +
        "(Servis silinmez, yalnız elle başlatmaya alınır.)";
      MessageBoxResult cevap = (_p != null && _p.IsVisible)
        ? MessageBox.Show(_p, mesaj, "DPI Kalkan", MessageBoxButton.YesNo,
            MessageBoxImage.Warning)
        : MessageBox.Show(mesaj, "DPI Kalkan", MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No,
            MessageBoxOptions.DefaultDesktopOnly);
      if (cevap == MessageBoxResult.Yes) {
        Motor.CakismalariKapat(cak);
        return true;
      }
      // On refusal, protection is switched off and saved, so later Uygula calls do not ask again
      // until the user turns it back on. An engine still running with the old settings is stopped.
      _hata = "Başka bir DPI aracı çalıştığı için başlatılmadı";
      _a.Etkin = false;
      _a.Kaydet();
      _motor.Durdur();
      return false;
    }

    /// <summary>
    /// Order of precedence: disabled gives Kapali or Hata; a VPN pause beats engine state; running
    /// gives Aktif; enabled but stopped falls back to Kapali or Hata. Example: enabled, VPN up,
    /// engine stopped gives Duraklatildi.
    /// </summary>
    private Durum Hesapla() {
      if (!_a.Etkin) return _hata == null ? Durum.Kapali : Durum.Hata;
      if (VpnDuraklatiyor) return Durum.Duraklatildi;
      if (_motor.Calisiyor) return Durum.Aktif;
      return _hata == null ? Durum.Kapali : Durum.Hata;
    }

    // ============================================================
    // Görünüm
    // ============================================================

    private void Yenile() {
      // Converts a System.Drawing colour to a WPF colour and drops the alpha channel.
      Color C(System.Drawing.Color m) => Color.FromRgb(m.R, m.G, m.B);

      Durum d = Hesapla();
      string yazi, alt;
      switch (d) {
        case Durum.Aktif:
          yazi = "Korunuyor";
          alt = _a.Mod == Mod.Discord ? "Discord açık · diğer trafiğe dokunulmuyor" : "Engelli siteler açık";
          break;
        case Durum.Duraklatildi:
          yazi = "Duraklatıldı";
          alt = "VPN açık: " + _vpn.VpnAdi + "\nVPN kapanınca kendiliğinden açılır";
          break;
        case Durum.Hata:
          yazi = "Sorun var";
          alt = _hata ?? "Bilinmeyen hata";
          break;
        default:
          yazi = "Kapalı";
          alt = _hata ?? "Açmak için düğmeye bas";
          break;
      }

      // The icon is rebuilt only when the state changes. The new icon is set on the tray before
      // the old one in that slot is destroyed, so the tray never holds a freed handle.
      if (d != _durum) {
        var yeni = Ikonlar.IkonYap(WForms.SystemInformation.SmallIconSize.Width, d);
        var eski = _ikon[(int)d];
        _ikon[(int)d] = yeni;
        _tepsi.Icon = yeni;
        if (eski != null) { DestroyIcon(eski.Handle); eski.Dispose(); }
      }
      string ipucu = "DPI Kalkan — " + yazi + (d == Durum.Aktif ? (_a.Mod == Mod.Discord ? " (Discord)" : " (Her şey)") : "");
      // Cut to 63 characters because the Windows Forms tray tooltip does not accept longer text.
      _tepsi.Text = ipucu.Length > 63 ? ipucu.Substring(0, 63) : ipucu;
      MenuYenile(d);

      if (_p != null) {
        _yukleniyor = true;
        _txtDurum.Text = yazi;
        _txtAlt.Text = alt;
        _rbDiscord.IsChecked = _a.Mod == Mod.Discord;
        _rbHerSey.IsChecked = _a.Mod == Mod.HerSey;
        _txtVpn.Text = _vpn != null && _vpn.VpnVar ? _vpn.VpnAdi : "Yok";
        _txtVpn.Foreground = new SolidColorBrush(_vpn != null && _vpn.VpnVar ? Color.FromRgb(251, 191, 36) : Color.FromRgb(232, 236, 246));
        _txtYontem.Text = Motor.Yontemler[_a.Yontem].Ad;
        _chkVpn.IsChecked = _a.VpndeDuraklat;
        _chkDns.IsChecked = _a.DnsYonlendir;
        _chkGuncelle.IsChecked = _a.OtoGuncelle;
        // Walks the method radio buttons built in PencereKur; each Tag holds the method's index,
        // so the cast expects only those buttons in the panel.
        foreach (RadioButton rb in ((Panel)_p.FindName("YontemPanel")).Children)
          rb.IsChecked = (int)rb.Tag == _a.Yontem;
        _yukleniyor = false;

        var (c1, c2) = Ikonlar.Renk(d);
        // The power button reads its look from Tag. Kapali uses fixed greys; every other state
        // takes the colour pair Ikonlar.Renk gives for it.
        _btnGuc.Tag = new GucGorunum {
          Renk1 = d == Durum.Kapali ? Color.FromRgb(42, 49, 66) : C(c1),
          Renk2 = d == Durum.Kapali ? Color.FromRgb(26, 31, 44) : C(c2),
          Simge = d == Durum.Kapali ? new SolidColorBrush(Color.FromRgb(139, 147, 167)) : new SolidColorBrush(Color.FromRgb(6, 18, 28)),
        };
        Renklendir(_arkaRenk, d == Durum.Kapali ? Color.FromRgb(58, 68, 92) : C(c1));
        Renklendir(_halka1, d == Durum.Kapali ? Color.FromRgb(58, 68, 92) : C(c1));
        Renklendir(_halka2, d == Durum.Kapali ? Color.FromRgb(42, 49, 66) : C(c2));
        _nabizRenk.BeginAnimation(SolidColorBrush.ColorProperty,
          new ColorAnimation(C(c1), TimeSpan.FromMilliseconds(350)));

        ModKaydir(true);
        NabizAyarla(d);
      }
      _durum = d;
    }

    /// <summary>
    /// The mode indicator moves right by its own width for HerSey and sits at 0 for Discord. The
    /// non-animated path removes the animation first, because a running animation would hide the X
    /// set next.
    /// </summary>
    private void ModKaydir(bool animasyon) {
      if (_modGosterge == null) return;
      var donusum = (TranslateTransform)_modGosterge.RenderTransform;
      double hedef = _a.Mod == Mod.HerSey ? _modGosterge.ActualWidth : 0;
      if (animasyon)
        donusum.BeginAnimation(TranslateTransform.XProperty,
          new DoubleAnimation(hedef, TimeSpan.FromMilliseconds(320)) { EasingFunction = Yumusak });
      else {
        donusum.BeginAnimation(TranslateTransform.XProperty, null);
        donusum.X = hedef;
      }
    }

    // Nabız — yalnız Korunuyor iken ve pencere görünürken; simgeye dönünce durur
    private void NabizAyarla(Durum d) {
      if (_nabiz == null) return;
      // The pulse runs only while protection is active and the window is visible; tray-only
      // running stops it.
      bool acik = d == Durum.Aktif && _p.IsVisible;
      // Returns early so a running pulse is not restarted on every refresh.
      if (acik == _nabizAcik) return;
      _nabizAcik = acik;
      var st = (ScaleTransform)_nabiz.RenderTransform;
      if (!acik) {
        st.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _nabiz.BeginAnimation(UIElement.OpacityProperty, null);
        _nabiz.Opacity = 0;
        return;
      }
      var sure = TimeSpan.FromSeconds(2.2);
      // Each 2.2 s cycle grows the ring from 1.0 to 1.32 scale while it fades from 0.55 to 0
      // opacity, then repeats.
      var olcek = new DoubleAnimation(1.0, 1.32, sure)
        { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = Yumusak };
      st.BeginAnimation(ScaleTransform.ScaleXProperty, olcek);
      st.BeginAnimation(ScaleTransform.ScaleYProperty, olcek);
      _nabiz.BeginAnimation(UIElement.OpacityProperty,
        new DoubleAnimation(0.55, 0.0, sure) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Animates a gradient stop toward a colour over 350 ms; a stop missing from the XAML is
    /// ignored.
    /// </summary>
    private static void Renklendir(GradientStop g, Color c) {
      if (g == null) return;
      g.BeginAnimation(GradientStop.ColorProperty,
        new ColorAnimation(c, TimeSpan.FromMilliseconds(350)) { EasingFunction = new QuadraticEase() });
    }

    // ============================================================
    // İşlemler
    // ============================================================

    private void GucDegistir() {
      // The error is cleared so the new attempt starts with a clean status. It is saved before
      // Uygula, so a conflict refusal inside Uygula can set Etkin back to false and save again.
      _a.Etkin = !_a.Etkin;
      _hata = null;
      _a.Kaydet();
      Uygula();
    }

    private void ModSec(Mod m) {
      // Choosing the current mode does nothing. This also absorbs repeat Checked events, so there
      // is no restart and no log line.
      if (_a.Mod == m) return;
      Gunluk.Yaz("Mod değişti: " + m);
      _a.Mod = m;
      _a.Kaydet();
      Uygula();
    }

    // ============================================================
    // Tepsi menüsü
    // ============================================================

    private void TepsiKur() {
      // Created hidden and made visible only at the end, once the menu and icon are set.
      _tepsi = new WForms.NotifyIcon { Text = "DPI Kalkan", Visible = false };
      var menu = new WForms.ContextMenuStrip {
        Renderer = new KoyuMenu(), ShowImageMargin = false, Font = new System.Drawing.Font("Segoe UI", 9.5f),
      };
      _mBaslik = new WForms.ToolStripMenuItem("DPI Kalkan") { Enabled = false };
      _mGuc = new WForms.ToolStripMenuItem("Korumayı aç", null, (s, e) => GucDegistir());
      _mDiscord = new WForms.ToolStripMenuItem("Sadece Discord", null, (s, e) => ModSec(Mod.Discord));
      _mHerSey = new WForms.ToolStripMenuItem("Her şey", null, (s, e) => ModSec(Mod.HerSey));
      menu.Items.AddRange(new WForms.ToolStripItem[] {
        _mBaslik, new WForms.ToolStripSeparator(),
        _mGuc, new WForms.ToolStripSeparator(),
        _mDiscord, _mHerSey, new WForms.ToolStripSeparator(),
        new WForms.ToolStripMenuItem("Pencereyi aç", null, (s, e) => PencereyiGoster()),
        new WForms.ToolStripMenuItem("Çıkış", null, (s, e) => Cikis()),
      });
      // Sets text colour and padding on every item, separators included.
      foreach (WForms.ToolStripItem i in menu.Items) {
        i.ForeColor = System.Drawing.Color.FromArgb(232, 236, 246);
        i.Padding = new WForms.Padding(6, 3, 6, 3);
      }
      _tepsi.ContextMenuStrip = menu;
      _tepsi.MouseClick += (s, e) => { if (e.Button == WForms.MouseButtons.Left) PencereyiDegistir(); };
      // A placeholder icon; the first Yenile replaces it because _durum starts out of range.
      _tepsi.Icon = Ikonlar.IkonYap(WForms.SystemInformation.SmallIconSize.Width, Durum.Kapali);
      _tepsi.Visible = true;
    }

    private void MenuYenile(Durum d) {
      // Maps each state to its menu title; any value not named here reads as Kapali.
      string yazi = d == Durum.Aktif ? "Korunuyor" : d == Durum.Duraklatildi ? "Duraklatıldı (VPN)" : d == Durum.Hata ? "Sorun var" : "Kapalı";
      _mBaslik.Text = "DPI Kalkan — " + yazi;
      _mGuc.Text = _a.Etkin ? "Korumayı kapat" : "Korumayı aç";
      _mDiscord.Checked = _a.Mod == Mod.Discord;
      _mHerSey.Checked = _a.Mod == Mod.HerSey;
    }

    private void Cikis() {
      if (MessageBox.Show("DPI Kalkan tamamen kapatılsın mı?\nKoruma da kapanır (Discord vb. yeniden engellenir).", "DPI Kalkan", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        System.Windows.Application.Current.Shutdown();
    }

    // Koyu renkli tepsi menüsü çizimi
    private class KoyuMenu : WForms.ToolStripProfessionalRenderer {
      /// <summary>
      /// Dark renderer built on the colour table below, with square corners.
      /// </summary>
      public KoyuMenu() : base(new Renkler()) {
        RoundedEdges = false;
      }

      protected override void OnRenderItemText(WForms.ToolStripItemTextRenderEventArgs e) {
        // Greys the text of disabled items, such as the title line.
        if (!e.Item.Enabled) e.TextColor = System.Drawing.Color.FromArgb(139, 147, 167);
        base.OnRenderItemText(e);
      }

      // İşaret kutusu yerine yeşil nokta
      protected override void OnRenderItemCheck(WForms.ToolStripItemImageRenderEventArgs e) {
        // The check is drawn as a filled circle whose diameter is half the shorter side of the
        // image rectangle, centred in it. For 16×16 the diameter is 8, offset 4 on each side.
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = e.ImageRectangle;
        using (var firca = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(52, 227, 165))) {
          int cap = Math.Min(r.Width, r.Height) / 2;
          g.FillEllipse(firca, r.X + (r.Width - cap) / 2, r.Y + (r.Height - cap) / 2, cap, cap);
        }
      }

      /// <summary>
      /// Maps the dropdown background, margins, borders, separators and check backgrounds to two
      /// dark tones, plus a border grey.
      /// </summary>
      private class Renkler : WForms.ProfessionalColorTable {
        private static readonly System.Drawing.Color Arka = System.Drawing.Color.FromArgb(22, 27, 42);
        private static readonly System.Drawing.Color Secili = System.Drawing.Color.FromArgb(38, 46, 68);

        public override System.Drawing.Color ToolStripDropDownBackground => Arka;
        public override System.Drawing.Color ImageMarginGradientBegin => Arka;
        public override System.Drawing.Color ImageMarginGradientMiddle => Arka;
        public override System.Drawing.Color ImageMarginGradientEnd => Arka;
        public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(42, 49, 66);
        public override System.Drawing.Color MenuItemBorder => Secili;
        public override System.Drawing.Color MenuItemSelected => Secili;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Secili;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Secili;
        public override System.Drawing.Color SeparatorDark => System.Drawing.Color.FromArgb(42, 49, 66);
        public override System.Drawing.Color SeparatorLight => Arka;
        public override System.Drawing.Color CheckBackground => Arka;
        public override System.Drawing.Color CheckSelectedBackground => Secili;
        public override System.Drawing.Color CheckPressedBackground => Secili;
      }
    }

    // ============================================================
    // Ana pencere
    // ============================================================

    private void PencereKur() {
      // The window is parsed at runtime from an embedded XAML resource, so there is no
      // code-behind. Every control is fetched by name through Bul.
      using (Stream kaynak = Assembly.GetExecutingAssembly().GetManifestResourceStream("DPIKalkan.AnaPencere.xaml")) {
        _p = (Window)XamlReader.Load(kaynak);
      }
      _btnGuc = Bul<Button>("BtnGuc"); _btnAyarlar = Bul<Button>("BtnAyarlar");
      _txtDurum = Bul<TextBlock>("TxtDurum"); _txtAlt = Bul<TextBlock>("TxtAlt"); _txtVpn = Bul<TextBlock>("TxtVpn");
      _txtYontem = Bul<TextBlock>("TxtYontem"); _txtBilgi = Bul<TextBlock>("TxtBilgi");
      _rbDiscord = Bul<RadioButton>("RbDiscord"); _rbHerSey = Bul<RadioButton>("RbHerSey");
      _chkBaslangic = Bul<CheckBox>("ChkBaslangic"); _chkVpn = Bul<CheckBox>("ChkVpn");
      _chkDns = Bul<CheckBox>("ChkDns"); _chkGuncelle = Bul<CheckBox>("ChkGuncelle");
      _sayfaAna = Bul<FrameworkElement>("SayfaAna"); _sayfaAyar = Bul<FrameworkElement>("SayfaAyar");
      _arkaRenk = Bul<GradientStop>("ArkaRenk"); _halka1 = Bul<GradientStop>("HalkaRenk1"); _halka2 = Bul<GradientStop>("HalkaRenk2");
      _modGosterge = Bul<FrameworkElement>("ModGosterge"); _nabiz = Bul<FrameworkElement>("Nabiz");
      _nabizRenk = Bul<SolidColorBrush>("NabizRenk"); _kok = Bul<FrameworkElement>("Kok");

      // Gives the root a TranslateTransform for the opening slide. The pages and the mode
      // indicator must already carry their own transforms in the XAML, since the code casts to
      // them.
      _kok.RenderTransform = new TranslateTransform();
      // Places the indicator without animation whenever its size changes. Before layout
      // ActualWidth is 0, so the first real width fixes the HerSey position.
      _modGosterge.SizeChanged += (s, e) => ModKaydir(false);
      // Showing or hiding the window re-evaluates the pulse using the last computed state.
      _p.IsVisibleChanged += (s, e) => NabizAyarla(_durum);

      Bul<TextBlock>("TxtSurum").Text = "Sürüm " + Surum.Metin + " · GoodbyeDPI 0.2.3rc3";

      // Logo
      Image logo = Bul<Image>("Logo");
      // Bitmaps are drawn and disposed here; Imaj frees the GDI handle it creates.
      using (System.Drawing.Bitmap b = Ikonlar.Ciz(64, Durum.Aktif))
        logo.Source = Imaj(b);

      using (System.Drawing.Bitmap b = Ikonlar.Ciz(256, Durum.Aktif))
        _p.Icon = Imaj(b);

      // Pencereyi sürükle
      Bul<FrameworkElement>("BaslikCubugu").MouseLeftButtonDown += (s, e) => {
        // Only a single press starts a drag.
        if (e.ClickCount == 1) _p.DragMove();
      };
      Bul<Button>("BtnKapat").Click += (s, e) => PencereyiGizle();
      Bul<Button>("BtnKucult").Click += (s, e) => _p.WindowState = WindowState.Minimized;

      // Ayar sayfasını aç/kapat
      _btnAyarlar.Click += (s, e) => SayfaDegistir(_sayfaAyar.Visibility != Visibility.Visible);

      _btnGuc.Click += (s, e) => GucDegistir();
      _rbDiscord.Checked += (s, e) => { if (!_yukleniyor) ModSec(Mod.Discord); };
      _rbHerSey.Checked += (s, e) => { if (!_yukleniyor) ModSec(Mod.HerSey); };
      // Settings that change engine parameters call Uygula; the auto-update setting only saves.
      _chkVpn.Click += (s, e) => { _a.VpndeDuraklat = _chkVpn.IsChecked == true; _a.Kaydet(); Uygula(); };
      _chkDns.Click += (s, e) => { _a.DnsYonlendir = _chkDns.IsChecked == true; _a.Kaydet(); Uygula(); };
      _chkGuncelle.Click += (s, e) => { _a.OtoGuncelle = _chkGuncelle.IsChecked == true; _a.Kaydet(); };
      // The checkbox stays disabled while the task work runs on a background thread. On failure it
      // goes back to the previous state and an info message is shown.
      _chkBaslangic.Click += async (s, e) => {
        bool ac = _chkBaslangic.IsChecked == true;
        _chkBaslangic.IsEnabled = false;
        bool tamam = await Task.Run(() => { if (ac) return Baslangic.Kur(); Baslangic.Sil(); return true; });
        _chkBaslangic.IsEnabled = true;
        if (!tamam) { _chkBaslangic.IsChecked = !ac; _txtBilgi.Text = "Başlangıç görevi kurulamadı (günlüğe bak)."; }
      };

      // Yöntem seçenekleri
      var panel = Bul<Panel>("YontemPanel");
      // Adds one radio button per method. idx copies k because a lambda in a for loop captures the
      // single shared k, which would equal the array length by the time a button is clicked.
      for (int k = 0; k < Motor.Yontemler.Length; k++) {
        var y = Motor.Yontemler[k];
        var icerik = new StackPanel();
        icerik.Children.Add(new TextBlock { Text = y.Ad, FontSize = 13 });
        icerik.Children.Add(new TextBlock { Text = y.Aciklama, FontSize = 11, Foreground = (Brush)_p.FindResource("Soluk") });
        var rb = new RadioButton { Content = icerik, Tag = k, GroupName = "yontem", Style = (Style)_p.FindResource("Secenek") };
        int idx = k;
        rb.Checked += (s, e) => { if (_yukleniyor) return; _a.Yontem = idx; _a.Kaydet(); Uygula(); };
        panel.Children.Add(rb);
      }

      // The test runs on the thread pool so the window stays responsive; the button is disabled
      // until the message returns.
      Bul<Button>("BtnTest").Click += async (s, e) => {
        var b = (Button)s; b.IsEnabled = false;
        _txtBilgi.Text = "Discord'a bağlanılıyor…";
        _txtBilgi.Text = await Task.Run(BaglantiTesti);
        b.IsEnabled = true;
      };
      Bul<Button>("BtnGuncelle").Click += async (s, e) => {
        var b = (Button)s; b.IsEnabled = false;
        _txtBilgi.Text = "Denetleniyor…";
        _txtBilgi.Text = await _gun.DenetleVeKur(true);
        b.IsEnabled = true;
      };
      Bul<Hyperlink>("LnkGunluk").Click += (s, e) => {
        // Opens the log in Notepad, and only when the file exists.
        string yol = Path.Combine(Uygulama.VeriKlasoru, "gunluk.txt");
        if (File.Exists(yol)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + yol + "\"") { UseShellExecute = true });
      };

      // Closing is cancelled and the window is hidden instead, so the same instance is reused;
      // exiting goes only through the tray's Çıkış item.
      _p.Closing += (s, e) => { e.Cancel = true; PencereyiGizle(); };
      _p.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) PencereyiGizle(); };
      _p.SourceInitialized += (s, e) => Konumla();
    }

    /// <summary>
    /// Finds a named element in the loaded window. A wrong name returns null, and a wrong type
    /// throws InvalidCastException.
    /// </summary>
    private T Bul<T>(string ad) where T : class => (T)_p.FindName(ad);

    /// <summary>
    /// GetHbitmap creates a GDI bitmap that must be deleted. CreateBitmapSourceFromHBitmap copies
    /// its pixels, so the handle is freed in finally whatever happens. Freeze makes the result
    /// read-only and usable from any thread.
    /// </summary>
    private static BitmapSource Imaj(System.Drawing.Bitmap bmp) {
      IntPtr h = bmp.GetHbitmap();
      try {
        var src = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        src.Freeze();
        return src;
      } finally {
        DeleteObject(h);
      }
    }

    // ============================================================
    // Pencere gösterim — simgeden doğal açılma + Ayarlar'dan düz geçiş
    // ============================================================

    private void SayfaDegistir(bool ayar) {
      _sayfaAyar.Visibility = ayar ? Visibility.Visible : Visibility.Collapsed;
      _sayfaAna.Visibility = ayar ? Visibility.Collapsed : Visibility.Visible;
      _btnAyarlar.Content = ayar ? "\uE72B" : "\uE713"; // geri / ayarlar
      _btnAyarlar.ToolTip = ayar ? "Geri" : "Ayarlar";
      if (ayar) {
        _txtBilgi.Text = "";
        // The autostart checkbox stays disabled until a background GorevVarMi returns. Its result
        // is applied on the dispatcher.
        _chkBaslangic.IsEnabled = false;
        System.Threading.Tasks.Task.Run(Baslangic.GorevVarMi)
          .ContinueWith(t => D.BeginInvoke((Action)(() => {
            _chkBaslangic.IsChecked = t.Result;
            _chkBaslangic.IsEnabled = true;
          })));
      }
      // Ana ↔ Ayarlar: sağdan/soldan düz kayan değişim (büyüme yok)
      var giren = ayar ? _sayfaAyar : _sayfaAna;
      giren.BeginAnimation(UIElement.OpacityProperty,
        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
      ((TranslateTransform)giren.RenderTransform).BeginAnimation(
        TranslateTransform.XProperty,
        new DoubleAnimation(ayar ? 28 : -28, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = Yumusak });
    }

    /// <summary>
    /// Puts the window in the bottom-right of the work area with a 4 px margin, using the Width and
    /// Height from the XAML. Example: a 1920×1040 work area and a 360×520 window give Left 1556 and
    /// Top 516.
    /// </summary>
    private void Konumla() {
      Rect alan = SystemParameters.WorkArea;
      _p.Left = alan.Right - _p.Width - 4;
      _p.Top = alan.Bottom - _p.Height - 4;
    }

    public void PencereyiGoster() {
      // Refreshes first so the window never shows stale text.
      Yenile();
      // The slide-up opening runs only when the window was hidden, not when it was already open
      // and is only being raised.
      if (!_p.IsVisible) {
        Konumla();
        _p.Show();
        // Aşağıdan yukarı kayarak açılış
        _kok.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        ((TranslateTransform)_kok.RenderTransform).BeginAnimation(
          TranslateTransform.YProperty,
          new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = Yumusak });
      }
      if (_p.WindowState == WindowState.Minimized) _p.WindowState = WindowState.Normal;
      _p.Activate();
      // Setting Topmost on and then off brings the window in front of others without pinning it
      // there.
      _p.Topmost = true; _p.Topmost = false; _p.Focus();
    }

    private void PencereyiGizle() {
      _p.Hide();
      // Returns to the main page while hidden, so the next opening starts there.
      if (_sayfaAyar.Visibility == Visibility.Visible) SayfaDegistir(false);
      if (!_gizlemeIpucuVerildi) {
        _gizlemeIpucuVerildi = true;
        _tepsi.ShowBalloonTip(2500, "DPI Kalkan", "Arka planda çalışıyor. Sağ alttaki simgeden açabilirsin.", WForms.ToolTipIcon.None);
      }
      // Arka plana düşünce çalışma kümesini kırp — tepsi uygulamaları bu sayede hafif kalıyor
      System.GC.Collect();
      try { SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); } catch { }
    }

    private void PencereyiDegistir() {
      // Hides only when the window is visible, not minimized and focused. Otherwise it shows it,
      // so a visible window behind others is brought forward, not hidden.
      if (_p.IsVisible && _p.WindowState != WindowState.Minimized && _p.IsActive) PencereyiGizle();
      else PencereyiGoster();
    }

    // ============================================================
    // Testler
    // ============================================================

    private string BaglantiTesti() {
      // Runs on a worker thread and always returns a message, with an 8-second timeout. Success
      // needs a body containing "gateway". Any HTTP error response still counts as reached,
      // because a server answered. Timeouts, DNS failures and resets end in the last catch with
      // the exception text.
      try {
        var sayac = Stopwatch.StartNew();
        var istek = (HttpWebRequest)WebRequest.Create("https://discord.com/api/v9/gateway");
        istek.Timeout = 8000;
        istek.UserAgent = "DPIKalkan/" + Surum.Metin;
        using (var yanit = (HttpWebResponse)istek.GetResponse())
        using (var okuyucu = new StreamReader(yanit.GetResponseStream())) {
          if (okuyucu.ReadToEnd().Contains("gateway"))
            return "✓ Discord'a ulaşıldı (" + sayac.ElapsedMilliseconds + " ms)";
          return "Discord yanıt verdi ama beklenmedik içerik. DNS yönlendirmeyi açmayı dene.";
        }
      } catch (WebException ex) when (ex.Response is HttpWebResponse hy) {
        using (hy) return "✓ Discord'a ulaşıldı (HTTP " + (int)hy.StatusCode + ")";
      } catch (Exception ex) {
        return "✗ Discord'a ulaşılamadı (" + ex.Message.TrimEnd('.') + "). Başka bir yöntem seçip tekrar dene.";
      }
    }
  }
}
