/*
 * Keeps a snapshot of the connections Windows classes as public and not named in the configured
 * trusted list, with their IPv4 addresses and subnets, and answers whether a local or remote
 * address belongs to one. Queries read only the last snapshot; each one also triggers a background
 * refresh at most every 30 seconds. While the publicBlock setting is off, every check returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Garrario
{
    /// <summary>
    /// 프로그램이 공용 네트워크로 나가는지 본다. Windows 방화벽의 공용 규칙이 제한하는 프로필과 같은 판단 기준이다.
    /// 목록은 주기 확인하여 백그라운드에서 갱신하고 여닫는 곳에서는 값만 본다.
    /// </summary>
    internal static class PublicNet
    {
        /// <summary>
        /// Refresh replaces these with whole new collections and never changes them in place, so a
        /// reader always sees one complete snapshot.
        /// </summary>
        private static volatile HashSet<string> blockedIps = new HashSet<string>();
        /// <summary>
        /// Each entry is {network, mask} as big-endian uints.
        /// </summary>
        private static volatile List<uint[]> blockedNets = new List<uint[]>();
        private static DateTime at = DateTime.MinValue;
        /// <summary>
        /// 1 while a background refresh runs; Kick sets it with Interlocked.Exchange so only one
        /// runs at a time.
        /// </summary>
        private static int busy;

        /// <summary>한 줄 설명(공용 네트워크 줄 맨 앞에 붙인다). 비어 있으면 막고 있는 공용 네트워크가 없다.</summary>
        public static volatile string describe = "";
        /// <summary>공용으로 잡힌 네트워크 전부(신뢰해 둔 것도 포함).</summary>
        public static volatile List<string> publicNames = new List<string>();
        /// <summary>실제로 제한하고 있는 공용 네트워크.</summary>
        public static volatile List<string> blockedNames = new List<string>();
        /// <summary>
        /// Refreshes on the calling thread; at is left at MinValue, so the next query also starts a
        /// background refresh.
        /// </summary>
        public static void RefreshNow() { at = DateTime.MinValue; try { Refresh(); } catch { } }

        /// <summary>
        /// Without App.I or its cfg, On is false and every check returns false.
        /// </summary>
        private static bool On { get { return App.I != null && App.I.cfg != null && App.I.cfg.publicBlock; } }

        private static uint U(IPAddress a) { byte[] b = a.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }

        private static void Kick()
        {
            // at is set before the thread starts, so even a refresh that throws holds off the next
            // one for 30 seconds.
            if ((DateTime.Now - at).TotalSeconds < 30) return;
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            at = DateTime.Now;
            new Thread(delegate() { try { Refresh(); } catch { } finally { busy = 0; } }) { IsBackground = true }.Start();
        }

        public static void Refresh()
        {
            HashSet<int> pub = new HashSet<int>();
            List<string> names = new List<string>();
            List<string> pubNames = new List<string>();
            HashSet<string> trusted = App.I != null && App.I.cfg != null ? new HashSet<string>(App.I.cfg.trustedNets) : new HashSet<string>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\StandardCimv2", "SELECT InterfaceIndex, NetworkCategory, Name FROM MSFT_NetConnectionProfile"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    string nm = Convert.ToString(o["Name"]);
                    // Category 0 is the public category of MSFT_NetConnectionProfile; private and
                    // domain profiles are skipped.
                    if (Convert.ToInt32(o["NetworkCategory"]) != 0) continue;
                    pubNames.Add(nm);
                    // Trusted names stay in publicNames but are not blocked.
                    if (trusted.Contains(nm)) continue;
                    pub.Add(Convert.ToInt32(o["InterfaceIndex"]));
                    names.Add(nm);
                }
            }
            publicNames = pubNames; blockedNames = names;
            HashSet<string> ips = new HashSet<string>();
            List<uint[]> nets = new List<uint[]>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPv4InterfaceProperties p;
                try { p = n.GetIPProperties().GetIPv4Properties(); } catch { continue; }
                // Adapters are matched to profiles by IPv4 interface index.
                if (p == null || !pub.Contains(p.Index)) continue;
                foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    ips.Add(a.Address.ToString());
                    uint mask = a.IPv4Mask != null ? U(a.IPv4Mask) : 0xffffff00;
                    nets.Add(new uint[] { U(a.Address) & mask, mask });
                }
            }
            blockedIps = ips; blockedNets = nets;
            describe = names.Count == 0 ? "" : "공용 네트워크: " + string.Join(", ", names);
        }

        /// <summary>이 프로세스가 쓰는 주소가 공용 어댑터의 것인가.</summary>
        public static bool Blocked(IPAddress local)
        {
            Kick();
            if (!On || local == null || local.AddressFamily != AddressFamily.InterNetwork) return false;
            // Exact match on the address string, unlike FromBlocked, which compares subnets.
            return blockedIps.Contains(local.ToString());
        }

        /// <summary>수신한 연결의 출처가 공용 어댑터의 네트워크에서 오는 것인가.</summary>
        public static bool FromBlocked(IPAddress remote)
        {
            Kick();
            if (!On || remote == null || remote.AddressFamily != AddressFamily.InterNetwork) return false;
            uint v = U(remote);
            foreach (uint[] n in blockedNets)
                if ((v & n[1]) == n[0]) return true;
            return false;
        }

        public static bool AnyBlocked
        {
            // True only when the setting is on and at least one untrusted public adapter has an
            // IPv4 address.
            get { Kick(); return On && blockedIps.Count > 0; }
        }
    }
}
