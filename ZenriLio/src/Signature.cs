/*
 * Signature: the password that secures the service's database, derived from the machine name so
 * that a database file copied to another machine does not open there.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenriLio
{
    public class Signature
    {
        public string GetSqlKey()
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes("ZenriLioService.sdf|" + Environment.MachineName.ToUpperInvariant())));
            }
        }
    }
}
