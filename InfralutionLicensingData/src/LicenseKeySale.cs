using System;
using System.Data.Common;

namespace Infralution.Licensing.Data 
{
    /// <summary>
    /// The License Key Sale object represents the relationship between a
    /// license key and a sale in the database
    /// </summary>
    public class LicenseKeySale
    {
        #region Public properties

        /// <summary>
        /// Both IDs stay 0 until set, and Insert writes whatever they hold.
        /// </summary>
        public int LicenseKey_ID { get; set; }
        public int Sale_ID { get; set; }

        #endregion
 
        #region Construction / creation 

        /// <summary>
        /// Construct an empty License Key Sale relationship
        /// </summary>
        public LicenseKeySale(Database database)
        {
            // Rejecting null here makes a missing database fail at construction rather than later
            // inside Insert.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            _database = database;
        }
        #endregion
 
        #region Update / Save 

        /// <summary>
        /// Insert a License Key Sale relationship into the database
        /// </summary>
        public void Insert()
        {
            // Column names and their values alternate in this array, so any added column must go
            // in as a name directly followed by its value.
            _database.Insert("LicenseKeySale", new object[] { "LicenseKey_ID", LicenseKey_ID,
                                                              "Sale_ID", Sale_ID });
        }
        #endregion
        #region Private methods and data

        /// <summary>
        /// The Database object we are operating on
        /// </summary>
        private Database _database;
        #endregion
    }
}	
