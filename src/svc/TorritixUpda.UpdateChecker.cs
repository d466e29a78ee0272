/*
 * Checks that an XML file carries exactly one enveloped XML-DSig signature and that it verifies
 * against the RSA public key stored in ManifestSigningKey.xml next to this assembly. Any problem,
 * whether a wrong signature count, a failed check or a thrown exception, is logged and returns
 * false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using utilities;

namespace PrisaRix
{
    public class UpdateChecker
    {
        // the public key (RSAKeyValue XML) that the manifests are signed with, beside this assembly
        public const string strTrustedKeyFile = "ManifestSigningKey.xml";

        /// <summary>
        /// Checks the enveloped XML signature of the given file against the trusted key
        /// </summary>
        public static bool verifyManifest(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The signature digest covers the exact text of the document, so letting the
                // parser drop whitespace would make a correctly signed file fail the check.
                doc.PreserveWhitespace = true;
                doc.Load(path);

                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                // Zero signatures, or more than one, are rejected, so the code never has to pick
                // which signature to check.
                if (signatures.Count != 1)
                {
                    LogWrapper.Logger.Error("verifyManifest: no single signature in " + path);
                    return false;
                }

                SignedXml signed = new SignedXml(doc);
                signed.LoadXml((XmlElement)signatures[0]);
                // The key comes only from the key file, never from the document's own KeyInfo. A
                // file signed with some other key therefore fails even if it carries that key.
                RSA trustedKey = RSA.Create();
                trustedKey.FromXmlString(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(UpdateChecker).Assembly.Location), strTrustedKeyFile)));
                return signed.CheckSignature(trustedKey);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("verifyManifest: " + path + " " + e.Message);
                return false;
            }
        }
    }
}
