using System.Data.Common;
using Infralution.Licensing.CustomGenerator;
using Infralution.Licensing.ASP;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Enumeration of the kind of schema in the database
    /// </summary>
    public enum SchemaKind
    {
        /// <summary>
        /// Schema kind not known yet
        /// </summary>
        Unknown,
        /// <summary>
        /// .NET License Tracker schema
        /// </summary>
        LicenseTracker,
        /// <summary>
        /// Authentication database schema
        /// </summary>
        Authentication,
        /// <summary>
        /// IPN Resolver database schema
        /// </summary>
        IPN
    }
}
