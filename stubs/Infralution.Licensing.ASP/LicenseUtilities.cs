// Stand-in for Infralution's licensing runtime (Infralution.Licensing.ASP): license parameter and
// configuration key utilities, with only the members that the project calls.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace Infralution.Licensing.ASP
{
    /// <summary>
    /// Utility methods for license parameters and configuration keys
    /// </summary>
    public static class LicenseUtilities
    {
        /// <summary>
        /// Read encrypted or authenticated license parameters from their XML text
        /// </summary>
        public static EncryptedLicenseParameters ReadLicenseParameters(string text)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(text)))
            {
                reader.MoveToContent();
                EncryptedLicenseParameters parameters = (reader.Name == "AuthenticatedLicenseParameters")
                    ? new AuthenticatedLicenseParameters() : new EncryptedLicenseParameters();
                parameters.Read(reader);
                return parameters;
            }
        }

        /// <summary>
        /// Create a new RSA key pair
        /// </summary>
        public static RSACryptoServiceProvider CreateRSACryptoServiceProvider()
        {
            return new RSACryptoServiceProvider(1024);
        }

        /// <summary>
        /// Write an RSA key as a configuration key
        /// </summary>
        public static string WriteConfigurationKey(RSACryptoServiceProvider rsa, bool includePrivateKey)
        {
            return rsa.ToXmlString(includePrivateKey);
        }

        /// <summary>
        /// Read an RSA key from a configuration key
        /// </summary>
        public static RSACryptoServiceProvider ReadConfigurationKey(string key)
        {
            RSACryptoServiceProvider rsa = CreateRSACryptoServiceProvider();
            rsa.FromXmlString(key);
            return rsa;
        }
    }
}
