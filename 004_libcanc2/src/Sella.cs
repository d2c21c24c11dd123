using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace lib_sella
{
    public class Sella
    {
        /// <summary>
        /// Adds an enveloped XML signature made with the CSD key (DER PKCS#8, encrypted with pwd) and
        /// puts the certificate in KeyInfo. Returns "" with the signed XML in firmado, else the error.
        /// </summary>
        public static string SignXml(string xml, string key, string pwd, string cer, ref string firmado)
        {
            try
            {
                RsaPrivateCrtKeyParameters llave = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.DecryptKey(pwd.ToCharArray(), File.ReadAllBytes(key));
                X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(cer));

                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.LoadXml(xml);

                SignedXml sx = new SignedXml(doc);
                sx.SigningKey = DotNetUtilities.ToRSA(llave);
                Reference r = new Reference("");
                r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                sx.AddReference(r);
                KeyInfo ki = new KeyInfo();
                ki.AddClause(new KeyInfoX509Data(cert));
                sx.KeyInfo = ki;
                sx.ComputeSignature();

                doc.DocumentElement.AppendChild(doc.ImportNode(sx.GetXml(), true));
                firmado = doc.OuterXml;
                return "";
            }
            catch (Exception e)
            {
                return "Error Sellar XML " + e.Message;
            }
        }
    }
}
