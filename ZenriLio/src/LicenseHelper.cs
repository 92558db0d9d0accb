/*
 * Digests used by the licence store: the MD5 hex string of a text (OEM keys) and the CRC32 of a
 * feature name (the feature id that clients ask for).
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenriLio
{
    public static class LicenseHelper
    {
        public static string GenerateMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        public static uint GetCRC32Value(string text)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
