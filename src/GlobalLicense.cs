using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace SelfOrderLicense
{
    /// <summary>
    /// The licence of this machine: its serial number, the licence number that belongs to it, and the
    /// licence number installed in a folder.
    /// </summary>
    public class GlobalLicense
    {
        public const string LicenseFileName = "license.lic";

        /// <summary>The MAC address of the first network adapter that has one, or "".</summary>
        public string getSerialNo()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                if (mac.Any(b => b != 0))
                {
                    return BitConverter.ToString(mac);
                }
            }
            return "";
        }

        /// <summary>The licence number for this machine: a hash of its serial number, in groups of hex.</summary>
        public string getLicenseNo()
        {
            using (SHA256 sha = SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(getSerialNo()))).Replace("-", "");
                return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 5, 5)));
            }
        }

        /// <summary>The licence number installed in dir, or "" when there is none.</summary>
        public string decodeEndrypto(string dir)
        {
            string path = Path.Combine(dir, LicenseFileName);
            if (!File.Exists(path))
            {
                return "";
            }
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(path).Trim()));
            }
            catch (FormatException)
            {
                return "";
            }
        }
    }
}
