using System;
using System.Security.Cryptography.Xml;
using System.Xml;
using utilities;

namespace PrisaRix
{
    public class UpdateChecker
    {
        /// <summary>
        /// Checks the enveloped XML signature of the given file against the key in its own KeyInfo
        /// </summary>
        public static bool verifyManifest(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.Load(path);

                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    LogWrapper.Logger.Error("verifyManifest: no single signature in " + path);
                    return false;
                }

                SignedXml signed = new SignedXml(doc);
                signed.LoadXml((XmlElement)signatures[0]);
                return signed.CheckSignature();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("verifyManifest: " + path + " " + e.Message);
                return false;
            }
        }
    }
}
