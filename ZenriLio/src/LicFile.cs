/*
 * One licence file (.lcx): an XML document <License> with <Product> (Serial, Name, Version, Type,
 * Expiration, Features/Feature), <Customer> (Name, Company, Email), <Validity>, <Activation> (the
 * fingerprint or OEM key it is activated for) and an enveloped XML signature over the whole
 * document, checked against the licence server's public key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ZenriLio
{
    public class LicProduct
    {
        public string m_serialNum = "";
        public string m_productName = "";
        public string m_version = "";
        public string m_licenseType = "";
        public string m_expirationDate = "";
        public List<string> m_features = new List<string>();
    }

    public class LicFile
    {
        public enum LOADTYPE { LOADTYPE_BUFFER, LOADTYPE_FILE, LT_MEMORY = LOADTYPE_BUFFER }

        private const string DefaultPublicKey = "<RSAKeyValue><Modulus>yCBSj8vr9fuc3imJFbL7jSN7uMAM+vFUsiqg+ly7o9VguCNMoenJ7Ewmr0QTTIHxmnPgZbLpHU35jKLwW/GYQTwJ7GN9i/oyfyHOoX7viM2/Bo8UBkstpor04nJpsWUDl0ynp24TVMmAzzwyrulatkp5xkSOySRUyevxFFl8lpk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public string m_filePath = "";
        public string m_licensevalidity = "";
        public LicProduct m_product = new LicProduct();
        private string m_activation = "";
        private string m_customer = "";
        private string m_content = "";
        private XmlDocument m_doc;

        public bool LoadLicFile(string source, LOADTYPE type)
        {
            try
            {
                m_content = type == LOADTYPE.LOADTYPE_FILE ? File.ReadAllText(source) : source;
                if (type == LOADTYPE.LOADTYPE_FILE)
                    m_filePath = source;
                m_doc = new XmlDocument { PreserveWhitespace = true };
                m_doc.LoadXml(m_content);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ExtractInfo()
        {
            XmlElement product = m_doc.DocumentElement.Name == "License" ? m_doc.DocumentElement["Product"] : null;
            if (product == null)
                return false;
            m_product.m_serialNum = Text(product, "Serial");
            m_product.m_productName = Text(product, "Name");
            m_product.m_version = Text(product, "Version");
            m_product.m_licenseType = Text(product, "Type");
            m_product.m_expirationDate = Text(product, "Expiration");
            m_product.m_features = product.SelectNodes("Features/Feature").Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToList();
            XmlElement customer = m_doc.DocumentElement["Customer"];
            m_customer = customer == null ? "" : String.Join("|", Text(customer, "Name"), Text(customer, "Company"), Text(customer, "Email"));
            m_licensevalidity = Text(m_doc.DocumentElement, "Validity");
            m_activation = Text(m_doc.DocumentElement, "Activation");
            return true;
        }

        private static string Text(XmlElement parent, string name)
        {
            XmlElement e = parent[name];
            return e == null ? "" : e.InnerText.Trim();
        }

        /// <summary>
        /// Valid only when one signature references the whole document and verifies with the
        /// public key.
        /// </summary>
        public bool IsSignatureValid()
        {
            try
            {
                XmlNodeList nodes = m_doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (nodes.Count != 1)
                    return false;
                SignedXml signed = new SignedXml(m_doc);
                signed.LoadXml((XmlElement)nodes[0]);
                if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]).Uri != "")
                    return false;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(DefaultPublicKey);
                    return signed.CheckSignature(rsa);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsActivated()
        {
            return m_activation.Length > 0;
        }

        public bool IsCorrectlyActivated(string key)
        {
            return IsActivated() && m_activation == key;
        }

        public bool IsNonOEM()
        {
            return !m_product.m_features.Contains("OEM");
        }

        public string GetSerial()
        {
            return m_product.m_serialNum;
        }

        public string GetLicenseInfo()
        {
            return String.Join("|", m_product.m_serialNum, m_product.m_productName, m_product.m_version, m_product.m_licenseType,
                m_product.m_expirationDate, m_licensevalidity, IsActivated() ? "activated" : "not activated");
        }

        public string GetFeatures(string serial)
        {
            return serial == m_product.m_serialNum ? String.Join("|", m_product.m_features) : "";
        }

        public string GetCustomerInfo()
        {
            return m_customer;
        }

        public string GetFileContent()
        {
            return m_content;
        }

        public bool SaveContent(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, m_content);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
