/*
 * The licences of the machine by serial. The indexer gives null for an unknown serial. Remove
 * returns true when the licence left the set (and its file the disk, when asked).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenriLio
{
    public class LicenseFileSet
    {
        private readonly Dictionary<string, LicFile> m_files = new Dictionary<string, LicFile>();

        public LicFile this[string serial]
        {
            get { LicFile f; return serial != null && m_files.TryGetValue(serial, out f) ? f : null; }
        }

        public void AddLicense(string serial, LicFile file) { m_files.Add(serial, file); }

        public void SetLicense(string serial, LicFile file) { m_files[serial] = file; }

        public string[] GetSerials() { return m_files.Keys.ToArray(); }

        public bool Remove(string serial, bool deleteFile)
        {
            LicFile file = this[serial];
            if (file == null)
                return false;
            try
            {
                if (deleteFile)
                    File.Delete(file.m_filePath);
            }
            catch (Exception)
            {
                return false;
            }
            return m_files.Remove(serial);
        }

        public bool Remove(List<string> serials, bool deleteFile)
        {
            bool removed = true;
            foreach (string serial in serials)
                removed &= Remove(serial, deleteFile);
            return removed;
        }

        /// <summary>
        /// Licences of the product (name ignoring case) whose major version equals the given one.
        /// </summary>
        public List<KeyValuePair<string, LicFile>> LicensesForProduct(string product, int majorVersion)
        {
            return m_files.Where(e =>
            {
                string v = e.Value.m_product.m_version;
                int dot = v.IndexOf('.'), major;
                int.TryParse(dot > 0 ? v.Substring(0, dot) : v, out major);
                return String.Equals(e.Value.m_product.m_productName, product, StringComparison.OrdinalIgnoreCase) && major == majorVersion;
            }).ToList();
        }

        /// <summary>
        /// The serials to send to the blacklist check: every licence without "DontCall".
        /// </summary>
        public List<string> LicensesToCheck()
        {
            return m_files.Where(e => !e.Value.m_product.m_features.Contains("DontCall")).Select(e => e.Key).ToList();
        }
    }
}
