/*
 * A licence package (.lcxp): an Open Packaging Conventions zip, like the service's .lcxz packages.
 * Its Category property names the content type, and each part "/<serial>.lcx" holds one licence
 * file (empty when only the serial travels, as in reactivation info).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;

namespace NLT
{
    public enum PackageContentType
    {
        Licenses,
        Packages,
        ReactivationInfo,
        ManualActivation
    }

    public class PackageContents
    {
        public PackageContentType ContentType;
        public Dictionary<string, string> Licenses = new Dictionary<string, string>();

        /// <summary>
        /// Throws when the stream is no package or its category is no known content type.
        /// </summary>
        public void Import(Stream stream)
        {
            stream.Position = 0;
            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                ContentType = (PackageContentType)Enum.Parse(typeof(PackageContentType), package.PackageProperties.Category);
                foreach (PackagePart part in package.GetParts())
                {
                    if (Path.GetExtension(part.Uri.OriginalString).ToLower() != ".lcx")
                        continue;
                    using (StreamReader reader = new StreamReader(part.GetStream()))
                        Licenses[Path.GetFileNameWithoutExtension(part.Uri.OriginalString)] = reader.ReadToEnd();
                }
            }
        }

        public void Export(string path)
        {
            using (Package package = Package.Open(path, FileMode.Create))
            {
                package.PackageProperties.Category = ContentType.ToString();
                foreach (KeyValuePair<string, string> licence in Licenses)
                {
                    PackagePart part = package.CreatePart(PackUriHelper.CreatePartUri(new Uri(licence.Key + ".lcx", UriKind.Relative)), "text/plain");
                    using (StreamWriter writer = new StreamWriter(part.GetStream()))
                        writer.Write(licence.Value ?? "");
                }
            }
        }
    }
}
