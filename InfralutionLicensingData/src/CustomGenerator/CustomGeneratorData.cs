using System;

namespace Infralution.Licensing.CustomGenerator
{
    /// <summary>
    /// The data used to generate a license key, which a custom generator may change
    /// </summary>
    public class CustomGeneratorData
    {
        /// <summary>
        /// Construct the data for a key of the given product
        /// </summary>
        /// <param name="productName">the name of the product the key is for</param>
        public CustomGeneratorData(string productName)
        {
            ProductName = productName;
        }

        /// <summary>
        /// The name of the product the key is for
        /// </summary>
        public string ProductName { get; private set; }

        /// <summary>
        /// The product info encoded in the key
        /// </summary>
        public string ProductInfo { get; set; }

        /// <summary>
        /// The authentication data for the key
        /// </summary>
        public string AuthenticationData { get; set; }

        /// <summary>
        /// The (optional) maximum number of authentications for the key
        /// </summary>
        public int? MaxAuthentications { get; set; }

        /// <summary>
        /// The (optional) maximum number of deauthentications for the key
        /// </summary>
        public int? MaxDeauthentications { get; set; }

        /// <summary>
        /// The (optional) number of floating licenses for the key
        /// </summary>
        public int? NumFloatingLicenses { get; set; }

        /// <summary>
        /// Set to true to block terminal services clients for the key
        /// </summary>
        public bool? BlockTerminalServices { get; set; }

        /// <summary>
        /// Set to true to detect cloned computers for the key
        /// </summary>
        public bool? DetectClonedComputers { get; set; }

        /// <summary>
        /// The (optional) date the key expires
        /// </summary>
        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// The (optional) number of days after authentication that the key expires
        /// </summary>
        public int? ExpiryDays { get; set; }

        /// <summary>
        /// Any comments to store with the key
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Set to true to cancel the generation of the key
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// True if any of the authentication limits has a value
        /// </summary>
        public bool AuthenticationLimitsSet
        {
            get
            {
                // Only the limit members are tested. ProductInfo, AuthenticationData, Comments and
                // Cancel never make this true. Because only null counts as unset, a value of 0 or
                // false still counts as set. A new instance returns false.
                return MaxAuthentications != null || MaxDeauthentications != null || NumFloatingLicenses != null ||
                       ExpiryDate != null || ExpiryDays != null || BlockTerminalServices != null || 
                       DetectClonedComputers != null;
            }
        }
    }
}
