using System;
using System.Web.Configuration;
using Infralution.Licensing.ASP;

namespace IpnServer
{
    /// <summary>
    /// The settings of the IPN Server, read from the appSettings of web.config
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Returns null when the setting is absent from appSettings.
        /// </summary>
        private static string Get(string name)
        {
            return WebConfigurationManager.AppSettings[name];
        }

        private static bool GetBool(string name)
        {
            string value = Get(name);
            // A missing or empty setting reads as false. Any other value must be "true" or "false"
            // (case-insensitive), otherwise bool.Parse throws a FormatException.
            return !String.IsNullOrEmpty(value) && bool.Parse(value);
        }

        /// <summary>
        /// The ADO.NET connection string of the IPN database
        /// </summary>
        public static string ConnectionString { get { return Get("ConnectionString"); } }

        /// <summary>
        /// The type of database - "MSSQL" for SQL Server, otherwise Access
        /// </summary>
        public static string DatabaseType { get { return Get("DatabaseType"); } }

        /// <summary>
        /// The address that posts are verified with, in place of PayPal's live or sandbox address (optional)
        /// </summary>
        public static string PayPalUrl { get { return Get("PayPalUrl"); } }

        /// <summary>
        /// True to match products by item number alone
        /// </summary>
        public static bool DisablePriceChecking { get { return GetBool("DisablePriceChecking"); } }

        /// <summary>
        /// True to send the payment notification email only when there is an error
        /// </summary>
        public static bool SuppressPaymentNotificationEmails { get { return GetBool("SuppressPaymentNotificationEmails"); } }

        /// <summary>
        /// True to send no purchase emails for subscription renewals
        /// </summary>
        public static bool SuppressSubscriptionRenewalEmails { get { return GetBool("SuppressSubscriptionRenewalEmails"); } }

        /// <summary>
        /// True if the LicenseKey setting holds a valid license key for the IPN Server
        /// </summary>
        public static bool IsLicensed
        {
            get
            {
                string key = Get("LicenseKey");
                // An absent or empty key means unlicensed, without calling the license provider.
                if (String.IsNullOrEmpty(key)) return false;
                // The key is revalidated with a new provider on every read of this property, so
                // each read pays the full validation cost.
                return new EncryptedLicenseProvider(new EncryptedLicenseParameters(), null).ValidateLicenseKey(key);
            }
        }
    }
}
