/*
 * Keeps the proxy settings under HKLM\SOFTWARE\Normenex\Licensing\Proxy. Nothing stored gives
 * "no proxy".
 */
using System;
using Microsoft.Win32;

namespace ZenriLio
{
    public static class ProxyRegistryStorage
    {
        private const string KeyPath = @"SOFTWARE\Normenex\Licensing\Proxy";

        public static ProxyInformation Storage
        {
            get
            {
                ProxyInformation info = new ProxyInformation();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
                {
                    if (key != null)
                    {
                        info.UseProxy = (int)key.GetValue("UseProxy", 0) != 0;
                        info.Address = (string)key.GetValue("Address", "");
                        info.Port = (int)key.GetValue("Port", 0);
                        info.UseAuthentication = (int)key.GetValue("UseAuthentication", 0) != 0;
                        info.UserName = (string)key.GetValue("UserName", "");
                        info.Password = (string)key.GetValue("Password", "");
                    }
                }
                return info;
            }
            set
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                {
                    key.SetValue("UseProxy", value.UseProxy ? 1 : 0);
                    key.SetValue("Address", value.Address ?? "");
                    key.SetValue("Port", value.Port);
                    key.SetValue("UseAuthentication", value.UseAuthentication ? 1 : 0);
                    key.SetValue("UserName", value.UserName ?? "");
                    key.SetValue("Password", value.Password ?? "");
                }
            }
        }
    }
}
