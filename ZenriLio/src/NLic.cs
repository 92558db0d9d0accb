/*
 * The licence state of the machine, one per process: the licence files in the store folder and
 * the date of the last blacklist check, kept under HKLM\SOFTWARE\Normenex\Licensing. A stored
 * date that can't be read makes the state Corrupted until Save writes a new one. Offline days
 * count from that date.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace ZenriLio
{
    public class NLic
    {
        private const string KeyPath = @"SOFTWARE\Normenex\Licensing";
        private static NLic s_instance;

        public static NLic Instance
        {
            get { return s_instance ?? (s_instance = new NLic()); }
        }

        public LicenseFileSet LicenseFileSet = new LicenseFileSet();
        public bool Corrupted;
        public DateTime BLLastCheckDate = DateTime.Now.Date;

        public int OfflineDays
        {
            get { return (int)(DateTime.Now.Date - BLLastCheckDate).TotalDays; }
        }

        private NLic()
        {
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Normenex\License Manager");
            if (Directory.Exists(store))
                foreach (string path in Directory.GetFiles(store, "*.lcx"))
                {
                    LicFile file = new LicFile();
                    if (file.LoadLicFile(path, LicFile.LOADTYPE.LOADTYPE_FILE) && file.ExtractInfo() && LicenseFileSet[file.GetSerial()] == null)
                        LicenseFileSet.AddLicense(file.GetSerial(), file);
                }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
                {
                    object value = key == null ? null : key.GetValue("BLLastCheckDate");
                    if (value != null)
                        Corrupted = !DateTime.TryParseExact(value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out BLLastCheckDate);
                    else
                        Save();
                }
            }
            catch (Exception ex)
            {
                InternalLog.Log(System.Diagnostics.TraceEventType.Error, "NLic: {0}", ex.Message);
            }
        }

        public void Save()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                    key.SetValue("BLLastCheckDate", BLLastCheckDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Corrupted = false;
            }
            catch (Exception ex)
            {
                InternalLog.Log(System.Diagnostics.TraceEventType.Error, "NLic.Save: {0}", ex.Message);
            }
        }
    }
}
