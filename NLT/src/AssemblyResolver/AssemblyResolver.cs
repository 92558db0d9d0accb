/*
 * Resolves one named helper assembly from a manifest resource when the runtime cannot find it
 * elsewhere. The resolve handler matches on the simple name. GetAssembly then returns a copy
 * already loaded in the domain, or else reads the whole resource and hands it to Load, which
 * decrypts it with an AES key and IV derived from a password string when a key is given. Any
 * failure along the way becomes null, which tells the runtime the assembly was not found here.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace AssemblyResolver
{
    class AssemblyResolver
    {
        /// <summary>
        /// Serializes resolution so two threads cannot both miss the loaded-assembly check and load
        /// the same assembly twice.
        /// </summary>
        private static object synchronizationObject = new object();

        private const string ASSEMBLY_KEY = "ASSEMBLY_KEY_PLACEHOLDER";
        private const string ENCODING_ASSEMBLY_NAME = "CommunicationEncryption";

        /// <summary>
        /// Meant for the AppDomain AssemblyResolve event; returning null for any other name leaves
        /// those requests to other handlers or to the runtime's normal failure.
        /// </summary>
        internal static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            lock (synchronizationObject)
            {
                // A full name such as "Name, Culture=neutral, PublicKeyToken=null" splits on
                // commas; only the first, trimmed part decides the match.
                string[] nameParts = args.Name.Split(',');
                string namePart1 = nameParts[0].Trim();
                string namePart2 = nameParts[2].Trim();

                if (namePart1 != ENCODING_ASSEMBLY_NAME)
                    return null;

                return GetAssembly(Assembly.GetExecutingAssembly(), "resources", GetShortAssemblyName(args.Name), ASSEMBLY_KEY);
            }
        }

        /// <summary>
        /// Gets the short assembly name from a full descriptive string.
        /// </summary>
        /// <param name="fullName">The full descriptive string</param>
        /// <returns>The short assembly name</returns>
        private static string GetShortAssemblyName(string fullName)
        {
            // Cuts at the first comma, so "Name, Culture=neutral" gives "Name". With no comma,
            // IndexOf returns -1 and Math.Max turns it into 0, so the result is empty, which
            // GetLoadedAssembly treats as not loaded.
            return fullName.Substring(0, Math.Max(0, fullName.IndexOf(',')));
        }

        /// <summary>
        /// Gets an assembly from one of our own embedded resources.
        /// </summary>
        /// <param name="assemblyResource">This running assembly</param>
        /// <param name="resourceName">The resource name of the assembly</param>
        /// <param name="assemblyName">The short name of the assembly</param>
        /// <param name="key">The optional encryption key used to encrypt this resource</param>
        /// <returns>The requested assembly, or null</returns>
        private static Assembly GetAssembly(Assembly assemblyResource, string resourceName, string assemblyName, string key)
        {
            try
            {
                // Checking the domain first stops a repeated resolve request from loading a second
                // copy.
                var existing = GetLoadedAssembly(assemblyName);
                if (existing != null)
                    return existing;

                using (Stream stream = assemblyResource.GetManifestResourceStream(resourceName))
                {
                    byte[] buf = new byte[stream.Length];
                    stream.Read(buf, 0, buf.Length);
                    return Load(buf, key);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks for previously loaded instance of an assembly.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly requested</param>
        /// <returns>The loaded assembly, or null</returns>
        private static Assembly GetLoadedAssembly(string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName))
                return null;

            try
            {
                var appDomain = AppDomain.CurrentDomain;
                var appDomainAssemblies = appDomain.GetAssemblies();
                // First throws when no loaded assembly matches; the catch turns that into null,
                // which sends GetAssembly on to the resource.
                return appDomainAssemblies.First(a => a.GetName().Name == assemblyName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps the load method with an optional decryptor for the buffer.
        /// </summary>
        /// <param name="buf">The buffer, maybe encrypted with this key</param>
        /// <param name="key">The key for decrypting this buffer</param>
        /// <returns>The loaded assembly</returns>
        private static Assembly Load(byte[] buf, string key)
        {
            // A null or empty key loads the bytes as they are; any other key decrypts them first.
            if (key != null && key.Length > 0)
                return Assembly.Load(AESDecrypt(buf, key));
            return Assembly.Load(buf);
        }

        /// <summary>
        /// Decrypts a buffer previously encrypted with a key.
        /// </summary>
        /// <param name="dataBuffer">The encrypted buffer</param>
        /// <param name="key">The encryption key</param>
        /// <returns>The decrypted buffer</returns>
        private static byte[] AESDecrypt(byte[] dataBuffer, string key)
        {
            // Create a secret key
            PasswordDeriveBytes secretKey = GenerateSecretKey(key);

            // Create the arguments to create the decryptor
            using (AesCryptoServiceProvider aesCipher = new AesCryptoServiceProvider())
            using (MemoryStream memStream = new MemoryStream(dataBuffer))
            using (ICryptoTransform decryptor = CreateAESDecryptor(aesCipher, secretKey))
            using (CryptoStream cStream = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read))
            using (MemoryStream decryptedStream = new MemoryStream())
            {
                // Save all the content as a buffer
                cStream.CopyTo(decryptedStream);
                // Return the saved buffer
                return decryptedStream.ToArray();
            }
        }

        /// <summary>
        /// Generates a secret key using a specified key string.
        /// </summary>
        /// <param name="key">The key string</param>
        /// <returns>The secret key.</returns>
        private static PasswordDeriveBytes GenerateSecretKey(string key)
        {
            Encoding asciiEncoding = Encoding.ASCII;
            // The salt is the key's length written as ASCII digits: a 12-character key gives the
            // bytes of "12", so a given key string always derives the same bytes.
            byte[] keyBytes = asciiEncoding.GetBytes(key.Length.ToString());
            return new PasswordDeriveBytes(key, keyBytes);
        }

        private static ICryptoTransform CreateAESDecryptor(AesCryptoServiceProvider aesCipher, PasswordDeriveBytes secretKey)
        {
            // Successive GetBytes calls continue one derived stream, so the first 32 bytes become
            // the AES-256 key and the next 16 the IV; swapping the calls changes both, and
            // decryption fails.
            return aesCipher.CreateDecryptor(secretKey.GetBytes(32), secretKey.GetBytes(16));
        }
    }
}
