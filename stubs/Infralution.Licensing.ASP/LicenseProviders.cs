// Stand-in for Infralution's licensing runtime (Infralution.Licensing.ASP): key generation and the
// validation of this product's own licence key, with only the members that the project calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Infralution.Licensing.ASP
{
    /// <summary>
    /// Generates encrypted license keys from the license parameters
    /// </summary>
    public class EncryptedLicenseProvider
    {
        EncryptedLicenseParameters _parameters;

        public EncryptedLicenseProvider(EncryptedLicenseParameters parameters, string licenseFile)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Generate a key from the parameters' secret, the product info and the serial number
        /// </summary>
        public string GenerateKey(string productInfo, int serialNo)
        {
            byte[] secret = Encoding.UTF8.GetBytes(_parameters.ProductPassword ?? "");
            using (HMACSHA256 hmac = new HMACSHA256(secret))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(serialNo + "|" + productInfo));
                StringBuilder key = new StringBuilder();
                for (int i = 0; i < 10; i++)
                {
                    if (i > 0 && i % 2 == 0) key.Append('-');
                    key.Append(hash[i].ToString("X2"));
                }
                return key.ToString();
            }
        }

        /// <summary>
        /// Validate a licence key for this product: the stand-in has no keys of its own, so it always refuses
        /// </summary>
        public bool ValidateLicenseKey(string licenseKey)
        {
            return false;
        }
    }

    /// <summary>
    /// Generates authenticated license keys from the license parameters
    /// </summary>
    public class AuthenticatedLicenseProvider : EncryptedLicenseProvider
    {
        public AuthenticatedLicenseProvider(AuthenticatedLicenseParameters parameters, string licenseFile)
            : base(parameters, licenseFile)
        {
        }
    }
}
