/*
 * The hardware fingerprint of this machine: a digest of the machine's identity (machine id, name
 * and network addresses), formatted by version and variant.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace ZenriLio
{
    public static class HWFP
    {
        public static string GetHWFP(int version, int variant)
        {
            StringBuilder identity = new StringBuilder(Environment.MachineName);
            foreach (string file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(file))
                {
                    identity.Append(File.ReadAllText(file).Trim());
                    break;
                }
            if (variant > 0)
                foreach (string mac in NetworkInterface.GetAllNetworkInterfaces()
                             .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                             .Select(n => n.GetPhysicalAddress().ToString()).OrderBy(m => m))
                    identity.Append(mac);

            byte[] digest;
            using (MD5 md5 = MD5.Create())
                digest = md5.ComputeHash(Encoding.UTF8.GetBytes(identity.ToString()));
            string hex = BitConverter.ToString(digest).Replace("-", "");
            return string.Format("{0}{1}-{2}-{3}-{4}-{5}", version, variant,
                hex.Substring(0, 6), hex.Substring(6, 6), hex.Substring(12, 6), hex.Substring(18, 6));
        }
    }
}
