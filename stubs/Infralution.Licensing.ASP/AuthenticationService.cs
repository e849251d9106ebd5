// Stand-in for Infralution's licensing runtime (Infralution.Licensing.ASP): the client of the ILS
// Authentication Server. Each call is posted as a form to the server URL of the parameters.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;

namespace Infralution.Licensing.ASP
{
    /// <summary>
    /// Calls an Authentication Server to set the authentication details of keys
    /// </summary>
    public class AuthenticationService
    {
        void Post(AuthenticatedLicenseParameters parameters, string method, string key, NameValueCollection values)
        {
            values["key"] = key;
            using (WebClient client = new WebClient())
            {
                client.UploadValues(parameters.AuthenticationServerURL.TrimEnd('/') + "/" + method, values);
            }
        }

        static string Format(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Set the authentication limits for a key
        /// </summary>
        public void SetAuthenticationLimits(AuthenticatedLicenseParameters parameters, string key,
            int? maxAuthentications, int? maxDeauthentications, DateTime? expiryDate, int? expiryDays,
            int? numFloatingLicenses, bool? blockTerminalServices, bool? detectClonedComputers)
        {
            NameValueCollection values = new NameValueCollection();
            values["maxAuthentications"] = Format(maxAuthentications);
            values["maxDeauthentications"] = Format(maxDeauthentications);
            values["expiryDate"] = Format(expiryDate);
            values["expiryDays"] = Format(expiryDays);
            values["numFloatingLicenses"] = Format(numFloatingLicenses);
            values["blockTerminalServices"] = Format(blockTerminalServices);
            values["detectClonedComputers"] = Format(detectClonedComputers);
            Post(parameters, "SetAuthenticationLimits", key, values);
        }

        /// <summary>
        /// Set the authentication data for a key
        /// </summary>
        public void SetAuthenticationData(AuthenticatedLicenseParameters parameters, string key, string authenticationData)
        {
            NameValueCollection values = new NameValueCollection();
            values["authenticationData"] = authenticationData;
            Post(parameters, "SetAuthenticationData", key, values);
        }

        /// <summary>
        /// Set the expiry date for a key
        /// </summary>
        public void SetExpiryDate(AuthenticatedLicenseParameters parameters, string key, DateTime expiryDate)
        {
            NameValueCollection values = new NameValueCollection();
            values["expiryDate"] = Format(expiryDate);
            Post(parameters, "SetExpiryDate", key, values);
        }
    }
}
