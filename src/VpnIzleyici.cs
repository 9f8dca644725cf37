/*
 * Detects whether another VPN or tunnel client is active and raises Degisti when the result
 * changes. Checks come from a 15 s periodic timer and from a one-shot timer restarted on every
 * network change. Both timers call Denetle, which lets only one check run at a time. Bul first
 * asks the routing table which interface reaches a fixed public address and flags that interface
 * by type or by name pattern. Failing that, it scans running processes for known client names.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace DPIKalkan
{
    /// <summary>
    /// VPN / tünel istemcisi algılar. İki yol:
    ///  1) 1.1.1.1 için en iyi arayüz (GetBestInterface) PPP/tünel ya da bilinen
    ///     bir VPN arayüz adıysa VPN var sayılır.
    ///  2) Yoksa bilinen tünel istemcisi süreç adlarına bakılır.
    /// </summary>
    public class VpnIzleyici : IDisposable
    {
        /// <summary>
        /// Raised on a timer thread, not the UI thread, whenever presence or the detected name
        /// changes.
        /// </summary>
        public event Action Degisti;

        public bool VpnVar { get; private set; }
        public string VpnAdi { get; private set; }

        private readonly Timer _zamanlayici;
        private readonly Timer _gecikme;

        [DllImport("iphlpapi.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        public VpnIzleyici()
        {
            _gecikme = new Timer(_ => Denetle(), null, Timeout.Infinite, Timeout.Infinite);
            // The first check runs 1 s after construction, then every 15 s.
            _zamanlayici = new Timer(_ => Denetle(), null, 1000, 15000);
            NetworkChange.NetworkAddressChanged += AgDegisti;
            NetworkChange.NetworkAvailabilityChanged += AgDegisti;
        }

        /// <summary>
        /// Each event pushes the one-shot check back to 1.5 s after the latest change, so a burst
        /// of network events yields a single check.
        /// </summary>
        private void AgDegisti(object s, EventArgs e) => _gecikme.Change(1500, Timeout.Infinite);

        private int _calisiyor;

        public void Denetle()
        {
            // If a check is already running, this call returns at once and is dropped rather than
            // queued.
            if (Interlocked.Exchange(ref _calisiyor, 1) == 1)
                return;
            try
            {
                string adi = Bul();
                bool var = adi != null;
                // A name change alone, such as switching between two clients, also fires Degisti,
                // but only a change of presence is logged.
                if (var != VpnVar || adi != VpnAdi)
                {
                    bool eski = VpnVar;
                    VpnVar = var;
                    VpnAdi = adi;
                    if (var != eski)
                        Gunluk.Yaz(var ? "VPN algılandı: " + adi : "VPN kapandı");
                    Degisti?.Invoke();
                }
            }
            catch (Exception ex) { Gunluk.Yaz("VPN denetimi: " + ex.Message); }
            finally { Interlocked.Exchange(ref _calisiyor, 0); }
        }

        // VPN / tünel arayüzlerinin açıklama ya da adlarında geçen sözcükler.
        private static readonly Regex SanalAd = new Regex(
            "wintun|wireguard|tap-windows|\\btap\\b|\\btun\\b|tun\\d|openvpn|\\bvpn\\b|"
            + "vpn |sing-?box|hiddify|neko|v2ray|xray|clash|mihomo|cloudflare warp|"
            + "\\bwarp\\b|proton|nordlynx|nordvpn|mullvad|expressvpn|surfshark|"
            + "windscribe|tailscale|zerotier|anyconnect|openconnect|forti|"
            + "globalprotect|pangp|wan miniport|outline|psiphon|amnezia|"
            + "hotspot shield|splitwire|radmin vpn|hamachi|softether",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Bilinen tünel istemcisi süreç adları.
        private static readonly string[] VpnSurecleri = {
            "xray", "v2ray", "sing-box", "clash", "clash-meta", "verge-mihomo",
            "mihomo", "nekobox_core", "nekoray_core", "HiddifyCli", "hysteria",
            "tuic-client", "psiphon3", "SplitWire"
        };

        /// <summary>
        /// Returns a display name for the first match, or null when neither step finds one.
        /// </summary>
        private static string Bul()
        {
            // 1) 1.1.1.1 rotasını veren arayüz
            {
                uint idx;
                // GetBestInterface returns 0 on success and expects the address in network byte
                // order; with four equal bytes, the value is the same either way.
                if (GetBestInterface(BitConverter.ToUInt32(new byte[] { 1, 1, 1, 1 }, 0), out idx) == 0)
                {
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != OperationalStatus.Up) continue;
                        IPv4InterfaceProperties props = null;
                        try
                        {
                            props = nic.GetIPProperties().GetIPv4Properties();
                        }
                        catch { }
                        // The route's interface is matched by its IPv4 index; interfaces that are
                        // down or lack IPv4 properties are skipped.
                        if (props == null || props.Index != idx) continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp
                            || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                            || SanalAd.IsMatch(nic.Description + " " + nic.Name))
                            return nic.Name + " (" + nic.Description + ")";
                    }
                }
            }
            // 2) Rota VPN göstermese de bilinen bir tünel istemcisi çalışıyorsa
            // yine de kabul.
            string surec = null;
            foreach (Process p in Process.GetProcesses())
            {
                // Names are compared without regard to case against ProcessName, which has no .exe
                // suffix. Every Process is disposed, including those after the first match.
                if (surec == null
                    && Array.Exists(VpnSurecleri, n => n.Equals(p.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    surec = p.ProcessName;
                p.Dispose();
            }
            return surec;
        }

        /// <summary>
        /// Unsubscribes from the static network events, which would otherwise keep this instance
        /// alive and its handler firing.
        /// </summary>
        public void Dispose()
        {
            NetworkChange.NetworkAddressChanged -= AgDegisti;
            NetworkChange.NetworkAvailabilityChanged -= AgDegisti;
            _zamanlayici.Dispose();
            _gecikme.Dispose();
        }
    }
}
