using System.Data.Common;

using Infralution.Licensing.ASP;
using Infralution.Licensing.CustomGenerator;


namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Enumeration for the authentication status of an encrypted key
    /// </summary>
    public enum AuthenticationStatus
    {
        /// <summary>
        /// The key is activated and available.
        /// </summary>
        Active,

        /// <summary>
        /// The key has been authenticated but then de-authenticated.
        /// </summary>
        Deauthenticated,

        /// <summary>
        /// The key has been permanently deactivated.
        /// </summary>
        Deactivated
    }
}
