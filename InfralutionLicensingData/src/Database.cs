using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Xml;
using System.Data.Common;
using System.Security.Cryptography;
using Infralution.Licensing.ASP;

namespace Infralution.Licensing.Data {
    /**
     *  Provides access to a License Key database.
     *  
     *  This class may be used for accessing databases of this type directly.  
     */
    public class Database : IDisposable
    {
        #region Private Members

        // the database connection
        DbConnection    _connection;

        // database schema information
        SchemaKind      _schemaKind;
        /// <summary>
        /// Null until ReadSchema or InstallSchema sets it. UpgradeSchema treats null as a new
        /// database and creates every table.
        /// </summary>
        string          _schemaVersion;

        // RSA Key generators for License Tracker and Server License Tracker connects to
        RSACryptoServiceProvider _licenseTrackerRsa;
        /// <summary>
        /// Both RSA objects are cached per instance after the first read from the [System] keys.
        /// </summary>
        RSACryptoServiceProvider _serverRsa;

        #endregion  // Private Members

        #region Constructors

        /// <summary>
        /// Server databases must match exactly. License Tracker databases only need this prefix,
        /// e.g. "6.2.3" passes.
        /// </summary>
        const string SERVER_SCHEMA_VERSION = "6.2.0";
        const string LICENSE_TRACKER_SCHEMA_VERSION = "6.2";

        /**
         *  Constructor that can be used to write data to the database.
         *  
         *  Throws InvalidDataException if the schema version of the underlying database
         *  is out of date.
         *  
         *  Parameters:
         *      connectionString    ADO.NET connection string for the database
         *      isSQLServer         true if the database is SQL Server otherwise Access
         *      checkSchema         True to check the version of the schema - normally this would be true
         */
        public Database(string connectionString, bool isSQLServer, bool checkSchema) 
        {
            // open the connection
            if (isSQLServer) {
                // IsSqlServer is derived from this connection type, and it chooses between the SQL
                // Server and Access dialects everywhere else.
                _connection = new SqlConnection(connectionString);
            } else {
                _connection = new OleDbConnection(connectionString);
            }
            _connection.Open();

            // check the schema
            if (checkSchema) {
                // The caller never receives the instance if the constructor throws, so any failure
                // below closes the connection before rethrowing.
                try {
                    ReadSchema();
                    // ReadSchema swallows its own errors and leaves the kind Unknown, so a missing
                    // or foreign [System] table is reported here.
                    if (_schemaKind == SchemaKind.Unknown) 
                        throw new InvalidDataException("The database is not an ILS database");
                    if (_schemaKind == SchemaKind.LicenseTracker) 
                    {
                        if (!_schemaVersion.StartsWith(LICENSE_TRACKER_SCHEMA_VERSION))
                            throw new InvalidDataException(String.Format("Invalid License Tracker database version.  Expected ({0}) got ({1})", LICENSE_TRACKER_SCHEMA_VERSION, _schemaVersion));
                    }
                    else 
                        if (_schemaVersion != SERVER_SCHEMA_VERSION)
                            throw new InvalidDataException(String.Format("Invalid server database version.  Expected ({0}) got ({1})", SERVER_SCHEMA_VERSION, _schemaVersion));
                } catch {
                    // A bare "throw" keeps the original exception and stack trace.
                    Dispose();
                    throw;
                }
            }
        }

        /**
         *  Constructor that can be used to write data to the database and which includes schema checking
         *  
         *  Throws InvalidDataException if the schema version of the underlying database
         *  is out of date.
         *  
         *  Parameters:
         *      connectionString    ADO.NET connection string for the database
         *      isSQLServer         true if the database is SQL Server otherwise Access
         */
        public Database(string connectionString, bool isSQLServer) : this(connectionString, isSQLServer, true)
        {
        }

        #endregion  // Constructors

        #region Public Properties

        /**
         *  The database connection
         */
        public DbConnection Connection
        {
            get { return _connection; }
        }

        /**
         *  The kind of License database (LicenseTracker, Authentication or IPN)
         */
        public SchemaKind SchemaKind
        {
            get { return _schemaKind; }
        }
        #endregion // Public Properties

        #region Private Properties

        /**
         *  The schema version
         */
        string SchemaVersion
        {
            get { return _schemaVersion; }
        }

        #endregion  // Private Properties
       
        #region Public Methods

        /**
         *  Exchange keys between the server and the License Tracker.   Must be called 
         *  prior to access RsaKey properties.
         *  
         *  The License Tracker and server access the same database.   The server
         *  needs to decrypt activation requests signed by the License Tracker. Conversely
         *  the License Tracker needs to decrypt activation request acknowledgements signed 
         *  by the server.   So that corresponding private keys can be written to the web.config
         *  the License Tracker generates the keys and stores them to the database.   The 
         *  server simply reads the keys from the database.
         *  
         *  Parameters:
         *      licenseTrackerKey       The configuration key indicating the license tracker to use
         *  
         *  Returns:
         *      The configuration key for the server corresponding to the RsaKey property
         *      data.   The server will compare the client to this key to ensure that it is
         *      talking to the correct License Tracker.
         */
        public string ExchangeConfigurationKeys(string licenseTrackerKey) 
        {
            // keys are not exchanged for a License Tracker database
            if (SchemaKind == SchemaKind.LicenseTracker) return null;

            // get the existing keys if they have been exchanged
            string existingKey = LicenseTrackerConfigurationKey;
            // A null key means the keys were never exchanged or were cleared by
            // ResetConfigurationKeys. The first caller then fixes the License Tracker key.
            if (existingKey == null) {
                // create the License Tracker Rsa from the input key
                _licenseTrackerRsa = LicenseUtilities.ReadConfigurationKey(licenseTrackerKey);
                // The key is parsed before anything is stored, so an unreadable key throws without
                // writing to the database.
                LicenseTrackerConfigurationKey = licenseTrackerKey;

                // create the server Rsa 
                _serverRsa = LicenseUtilities.CreateRSACryptoServiceProvider();
                // Stored with its private part so later instances can rebuild the full server RSA.
                // The key returned below is written without it.
                ServerConfigurationKey = LicenseUtilities.WriteConfigurationKey(_serverRsa, true);
            } else {
                // can't change keys (would invalidate key we returned back to the server)
                if (licenseTrackerKey != existingKey) throw new InvalidOperationException("Invalid License Tracker Key");
                // just read the server Rsa from the key
                _serverRsa = LicenseUtilities.ReadConfigurationKey(ServerConfigurationKey);
            }

            // return key for server - no private key required
            return LicenseUtilities.WriteConfigurationKey(_serverRsa, false);
        }

        /**
         *  RSA key allowing the License Tracker to encrypt data to the server (which will
         *  decrypt it).
         *  
         *  ExchangeConfigurationKeys must be called before calling this property.
         */
        public RSACryptoServiceProvider LicenseTrackerRsa 
        {
            // The key is read from the database only on first access and then kept for the life of
            // this instance.
            get 
            {
                // initialize License Tracker Rsa lazily
                if (_licenseTrackerRsa == null) {
                    // A null key means ExchangeConfigurationKeys has not stored one yet, or
                    // ResetConfigurationKeys cleared it.
                    string key = LicenseTrackerConfigurationKey;
                    if (key == null) throw new InvalidOperationException("ExchangeConfigurationKeys has not been called");
                    _licenseTrackerRsa = LicenseUtilities.ReadConfigurationKey(key);
                }
                return _licenseTrackerRsa;
            }
        }

        /**
         *  RSA key allowing the server to encrypt data to the License Tracker (which will
         *  decrypt it).
         *  
         *  ExchangeConfigurationKeys must be called before calling this property.
         */
        public RSACryptoServiceProvider ServerRsa
        {
            get
            {
                // initialize the server Rsa lazily 
                if (_serverRsa == null)
                {
                    string key = ServerConfigurationKey;
                    if (key == null) throw new InvalidOperationException("ExchangeConfigurationKeys has not been called");
                    _serverRsa = LicenseUtilities.ReadConfigurationKey(key);
                }
                return _serverRsa;
            }
        }

        /**
         *  Resets the encryption keys to their initial state. 
         *  IMPORTANT: To prevent penetration of access control this must be called after
         *             the database is updated to ensure that new keys are created.
         */
        public void ResetConfigurationKeys() {
            // License Tracker databases hold no exchanged keys, so nothing is cleared.
            if (SchemaKind == SchemaKind.LicenseTracker) return;
            using (DbCommand cmd = Connection.CreateCommand()) {
                // Clears both keys on every [System] row. The next ExchangeConfigurationKeys then
                // accepts any License Tracker key and creates a new server key.
                cmd.CommandText = "UPDATE [System] SET ServerKey=NULL, LicenseTrackerKey=NULL";
                cmd.ExecuteNonQuery();
            }
        }

        /**
         *  The the license tracker configuration 
         * */
        public void Configure(XmlReader xmlReader) 
        {
            // unused products will be deleted
            StartProductUpdate();

            // we have an outer node on the XmlTextReader (but are not optional real data)
            xmlReader.MoveToContent();
            // This must be read before ReadStartElement moves past the element. For "<Configure/>"
            // there is no end tag, so ReadEndElement must be skipped.
            bool isEmptyInnerNode = xmlReader.IsEmptyElement;
            xmlReader.ReadStartElement("Configure");
            if (!isEmptyInnerNode) {
                // Each branch must leave the reader past the element it handled. Unknown elements
                // are skipped whole.
                while (xmlReader.IsStartElement()) {
                    switch (xmlReader.Name) {
                        case "Distributor":
                            Distributor distributor = new Distributor(this, xmlReader);
                            distributor.UpdateOrInsert();
                            break;
                        case "IpnServer":
                            IpnServer ipnServer = new IpnServer(this, xmlReader);
                            ipnServer.UpdateOrInsert();
                            break;
                        case "Product":
                            // Products still marked Unused after this loop are deleted. The
                            // LicenseKey and Sale foreign keys cascade that delete to their rows.
                            Product product = new Product(this, xmlReader);
                            product.UpdateOrInsert();
                            break;
                        default:
                            xmlReader.Skip();
                            break;
                    }
                }

                // skip the extra end tag for the outer node
                xmlReader.ReadEndElement();
            }

            // remove any products no longer configured
            DeleteUnusedProducts();
        }

        /**
         *  Get the configuration details for the single IPN server in the database
         */
        public IpnServer GetIpnServer()
        {
            // Only the first row is read. Null is returned when the table is empty.
            IpnServer ipnServer = null;
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM IpnServer";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read()) ipnServer = new IpnServer(this, reader);
                }
            }
            return ipnServer;
        }

        /** 
         *  Read the product details for the specified product ID - or return null if not found
         */
        public Product GetProduct(int productID)
        {
            // GetReader has already moved to the first row, and the reader is disposed once the
            // constructor returns. A null reader is allowed in "using".
            using (DbDataReader reader = GetReader("Product", "ID", productID))
            {
                return (reader != null) ? new Product(this, reader) : null;
            }
        }

        /** 
         *  Read the product details for the specified name - or return null if not found
         */
        public Product GetProductByName(string productName)
        {
            // Name has a unique index, so at most one product matches.
            using (DbDataReader reader = GetReader("Product", "Name", productName))
            {
                return (reader != null) ? new Product(this, reader) : null;
            }
        }

        /** 
         *  Read the product details for the specified IPN item number - or return null if not found
         */
        public Product GetProductByIpnItemNumber(string ipnItemNumber)
        {
            using (DbDataReader reader = GetReader("Product", "IpnItemNumber", ipnItemNumber))
            {
                return (reader != null) ? new Product(this, reader) : null;
            }
        }

        /**
         *  Gets all the products matching the specified currency cost
         */
        public List<Product> GetProductsByPrice(decimal costPerUnit)
        {
            // An exact match on the MONEY column. The list is empty when nothing matches.
            List<Product> products = new List<Product>();
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM Product WHERE IpnCostPerUnit=@pCost";
                AddInputParameter(cmd, "pCost", costPerUnit);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) products.Add(new Product(this, reader));
                }
            }
            return products;
        }
        
        /** 
         *  Read the distributor details for the specified ID - or return null if not found
         */
        public Distributor GetDistributor(int distributorID)
        {
            using (DbDataReader reader = GetReader("Distributor", "ID", distributorID))
            {
                return (reader != null) ? new Distributor(this, reader) : null;
            }
        }

        /** 
         *  Read the distributor details for the specified name - or return null if not found
         */
        public Distributor GetDistributorByName(string distributorName)
        {
            using (DbDataReader reader = GetReader("Distributor", "Name", distributorName))
            {
                return (reader != null) ? new Distributor(this, reader) : null;
            }
        }

        /** 
         *  Read the customer details for the specified ID - or return null if not found
         */
        public Customer GetCustomer(int customerID)
        {
            using (DbDataReader reader = GetReader("Customer", "ID", customerID))
            {
                return (reader != null) ? new Customer(this, reader) : null;
            }
        }

        /** 
         *  Read the customer details for the specified email - or return null if not found
         */
        public Customer GetCustomerByEmail(string email)
        {
            // Email has no unique index. When several customers share it, the first row the
            // database returns is used.
            using (DbDataReader reader = GetReader("Customer", "Email", email))
            {
                return (reader != null) ? new Customer(this, reader) : null;
            }
        }

        /** 
         *  Get the latest sale for the specific reference code - returns null if not found.
         */
        public Sale GetLatestSaleByReference(string reference)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                // Descending date order makes the first row the latest sale.
                cmd.CommandText = "SELECT * FROM SALE WHERE Reference=@pValue ORDER BY [Date] DESC";
                AddInputParameter(cmd, "pValue", reference);
                using(DbDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? new Sale(this, reader) : null;
                }
            }
        }

        /** 
         *  Checks if any sale with the specified reference exists
         */
        public bool SaleWithReferenceExists(string reference)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM SALE WHERE Reference=@pReference";
                AddInputParameter(cmd, "pReference", reference);
                return (int)cmd.ExecuteScalar() > 0;
            }
        }

        /**
         *  Gets a license key given the product and SerialNo or null if not found
         */
        public LicenseKey GetLicenseKey(int productID, int serialNo)
        {
            LicenseKey licenseKey = null;
            using (DbCommand cmd = Connection.CreateCommand()) {
                cmd.CommandText = "SELECT LicenseKey.* FROM LicenseKey WHERE Product_ID=@pProductID AND SerialNo=@pSerialNo";
                AddInputParameter(cmd, "pProductID", productID);
                AddInputParameter(cmd, "pSerialNo", serialNo);
                using (DbDataReader reader = cmd.ExecuteReader()) {
                    if (reader.Read()) licenseKey = new LicenseKey(this, reader);
                }
            }
            return licenseKey;
        }

        /**
         * Open a reader to read license keys for the specified sale - you must call close on the returned reader
         */
        public DbDataReader OpenSaleLicenseKeyReader(int saleID)
        {
            // The caller owns the returned reader. Disposing the command here does not close it.
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT LicenseKey.* FROM LicenseKeySale INNER JOIN LicenseKey ON LicenseKeySale.LicenseKey_ID = LicenseKey.ID WHERE Sale_ID=@pSaleID";
                AddInputParameter(cmd, "pSaleID", saleID);
                return cmd.ExecuteReader();
            }
        }

        /**
         *  Returns the number of rows affected by OpenLicenseKeyAuthenticationReader
         */
        public int GetLicenseKeyAuthenticationReaderCount(DateTime fromDate)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                // The LEFT JOIN gives one row per authentication, plus one for a key with none. A
                // key with 3 authentications counts 3, which matches the rows
                // OpenLicenseKeyAuthenticationReader returns for the same date.
                cmd.CommandText = @"SELECT COUNT(*) FROM LicenseKey LEFT JOIN Authentication ON LicenseKey.ID = Authentication.LicenseKey_ID
                                    WHERE ChangedDate >= @pFromDate";
                // Goes through the DateTime overload, so the date is sent as an OLE Automation
                // date.
                AddInputParameter(cmd, "pFromDate", fromDate);
                return (int)cmd.ExecuteScalar();
            }
        }

        /**
         *  Open a reader to read license keys and their authentications - you must call close on the returned reader
         *  Gets license key details that have been modified on or after the specifed date
         */
        public DbDataReader OpenLicenseKeyAuthenticationReader(DateTime fromDate)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                // "SELECT *" over the join returns the ID columns of both tables. Rows are grouped
                // by product, then by change date ascending.
                cmd.CommandText = @"SELECT * FROM LicenseKey LEFT JOIN Authentication ON LicenseKey.ID = Authentication.LicenseKey_ID
                                    WHERE ChangedDate >= @pFromDate ORDER BY Product_ID, ChangedDate ASC";
                AddInputParameter(cmd, "pFromDate", fromDate);
                return cmd.ExecuteReader();
            }
        }

        /**
         *  Returns the number of rows affected by OpenSaleReader
         */
        public int GetSaleReaderCount(DateTime soldFromDate)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                // Must keep the same WHERE clause as OpenSaleReader for the count to agree.
                cmd.CommandText = "SELECT COUNT(*) FROM Sale WHERE [Date] >= @pFromDate";
                AddInputParameter(cmd, "pFromDate", soldFromDate);
                return (int)cmd.ExecuteScalar();
            }
        }

        /**
         * Open a reader to read sale details - you must call close on the returned reader
         * The reader will return products sold on or after the specified date order by Product and then Date.
         */
        public DbDataReader OpenSaleReader(DateTime soldFromDate)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM Sale WHERE [Date] >= @pFromDate ORDER BY Product_ID, [Date] ASC";
                AddInputParameter(cmd, "pFromDate", soldFromDate);
                return cmd.ExecuteReader();
            }
        }

        /**
         *  Opens a reader to read the variants of a product
         */
        public DbDataReader OpenProductVariantReader(int productID)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                // Only direct children, whose Parent_ID is this product, are returned.
                cmd.CommandText = "SELECT * FROM Product WHERE Product.Parent_ID=@pValue";
                AddInputParameter(cmd, "pValue", productID);
                return cmd.ExecuteReader();
            }
        }

        /**
         *  Creates the new database (if necessary), check the version and upgrades it
         */
        public void InstallSchema(SchemaKind schemaKind) {
            // Only Authentication and IPN databases are created or upgraded here.
            if (schemaKind == SchemaKind.LicenseTracker)
                throw new ArgumentException("Invalid schema kind");
            
            using (DbCommand cmd = Connection.CreateCommand())
            {
              // The presence of a [System] table decides whether the database is new or existing.
              if (Connection.GetSchema("tables").Select("TABLE_NAME = 'System'").Length == 0) 
              {
                 // new database
                 _schemaKind = schemaKind;
                 // A null version makes UpgradeSchema create every table, then run each later
                 // step.
                 _schemaVersion = null;
                 UpgradeSchema();
              } 
              else
              {
                 // get schema and check version
                 ReadSchema();
                 // An existing License Tracker database is only version-checked. It is never
                 // upgraded or compared with the requested kind.
                 if (this.SchemaKind == SchemaKind.LicenseTracker)
                 {
                     if (!_schemaVersion.StartsWith(LICENSE_TRACKER_SCHEMA_VERSION))
                         throw new InvalidDataException(String.Format("Invalid License Tracker database version.  Expected ({0}) got ({1})", LICENSE_TRACKER_SCHEMA_VERSION, _schemaVersion));
                 }
                 else 
                 {
                    // A server database of another kind is refused, not converted. An unreadable
                    // schema also ends here, as kind Unknown.
                    if (this.SchemaKind != schemaKind)
                        throw new InvalidDataException("Invalid database schema kind: " + SchemaKind.ToString());
                    // Any other version runs through the upgrade steps. A version they do not
                    // recognise ends in ApplicationException.
                    if (SchemaVersion != SERVER_SCHEMA_VERSION) UpgradeSchema();
                 }
              }
           }
        }
        #endregion // Public Methods

        #region Generic Access Methods

        /**
         *  Open a DbDataReader for the specified table to get all open records for
         *  the specified value of the given field.  Returns null if no such record exists.
         */
        private DbDataReader GetReader(string table, string field, object value)
        {
            // Only the value is a parameter. The table and field names are placed in the text.
            using (DbCommand cmd = Connection.CreateCommand()) {
                // E.g. "SELECT * FROM Product WHERE Product.Name=@pValue".
                cmd.CommandText = String.Format("SELECT * FROM {0} WHERE {0}.{1}=@pValue", table, field);
                AddInputParameter(cmd, "pValue", value);
                DbDataReader reader = cmd.ExecuteReader();
                // The returned reader is already on the first row. When there is none, it is
                // closed here and null is returned.
                if (!reader.Read()) {
                    reader.Close();
                    reader = null;
                }
                return reader;
            }
        }
        
        /**
         *  Read a nullable int from the reader
         */
        internal static Int32? ReadNullableInt32(DbDataReader reader, string field) {
            object value = reader[field];
            if (Convert.IsDBNull(value)) {
                return null;
            } else {
                // Unboxing needs the column to be exactly Int32. A SMALLINT or TINYINT column
                // throws InvalidCastException.
                return (Int32)value;
            }
        }

        /**
         *   Read a nullable date which can be null from the database
         */
        internal static DateTime? ReadNullableDateTime(DbDataReader reader, string field)
        {
            object value = reader[field];
            if (Convert.IsDBNull(value)) {
                return null;
            } else {
                return (DateTime)value;
            }
        }

        /**
         *  Read a nullable boolean 
         */
        internal static Boolean? ReadNullableBool(DbDataReader reader, string field)
        {
            object value = reader[field];
            if (Convert.IsDBNull(value))
            {
                return null;
            }
            else
            {
                // Convert.ToBoolean accepts bool and numeric values, so BIT and TINYINT columns
                // both work, and any non-zero number reads as true.
                return Convert.ToBoolean(value);
            }
        }

        /**
         *  Helper function to add an input parameter to an IDbCommand
         */
        internal static DbParameter AddInputParameter(DbCommand cmd, string name, object value)
        {
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = name;
            param.Direction = ParameterDirection.Input;
            // Providers send SQL NULL only for DBNull.Value, not for null.
            if (value == null) {
                param.Value = DBNull.Value;
            } else {
                param.Value = value;
            }
            cmd.Parameters.Add(param);
            return param;
        }

        /**
         *  Add an input parameter for a date - this does not use native date because we 
         *  have to make code work on 64 Bit Servers (that don't seem to have the key bits in 
         *  the registry for Access 
         */
        internal static DbParameter AddInputParameter(DbCommand cmd, string name, DateTime value)
        {
            // With OleDb, parameters bind by position, so every caller adds them in the order they
            // appear in the command text.
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = name;
            param.Direction = ParameterDirection.Input;
            // SQL server date range start is '1/1/1753'.  Since most 
            // programs are using 1/1/1 as a start date, use  
            // Access date so it works with both
            if (cmd is SqlCommand) value = value.AddDays(-2.0);
            // The value is sent as days since 30 Dec 1899. SQL Server converts a number to
            // datetime counting from 1 Jan 1900, two days later, hence the shift. E.g. 1 Jan 2020
            // is 43831, sent to SQL Server as 43829, which is 1 Jan 2020 there. The time of day is
            // kept as a fraction, so 06:00 adds 0.25.
            param.Value = value.ToOADate();
            cmd.Parameters.Add(param);
            return param;
        }

        // truncate the value to the length specified
        internal static string Truncate(string value, int length) {
            // Null passes through. Length counts UTF-16 characters, e.g. Truncate("abcdef", 4)
            // gives "abcd".
            if (value != null && value.Length > length) {
                return value.Substring(0, length);
            } else {
                return value;
            }
        }

        /**
         *  Helper function to format an insert command with a dynamic number of fields
         */
        private void FormatInsertCmd(DbCommand cmd, string format, string table, object[] fieldValues) {
            // fieldValues alternates name and value. An odd length or a name that is not a string
            // throws ArgumentException.
            if (fieldValues == null || fieldValues.Length % 2 != 0)
                throw new ArgumentException("Method requires pairs of fields and values", "fieldValues");

            StringBuilder fields = new StringBuilder();
            StringBuilder values = new StringBuilder();

            for (int i = 0; i < fieldValues.Length; i += 2) {
                string field = fieldValues[i] as string;
                object value = fieldValues[i + 1];
                if (field == null) throw new ArgumentException("Invalid field name", "fieldValues");
                // A DateTime? holding a value boxes as DateTime and takes the OA-date path. A null
                // one boxes as null and becomes DBNull.
                if (value is DateTime) {
                    // Parameter names are "p" plus the field name, so a field may appear only once
                    // per call.
                    AddInputParameter(cmd, "p" + field, (DateTime)value);
                } else {
                    AddInputParameter(cmd, "p" + field, value);
                }
                if (i > 0) {
                    // Names are bracketed so columns such as Date, Key and Schema can be used.
                    fields.AppendFormat(", [{0}]", field);
                    values.AppendFormat(", @p{0}", field);
                } else {
                    fields.AppendFormat("[{0}]", field);
                    values.AppendFormat("@p{0}", field);
                }
            }

            // E.g. Customer with ("LastName", "Smith", "City", null) gives "INSERT INTO Customer
            // ([LastName], [City]) VALUES (@pLastName, @pCity)".
            cmd.CommandText = String.Format(format, table, fields, values);
        }

        /**
         *  Helper function to format an update command with a dynamic number of fields
         */
        private void FormatUpdateCmd(DbCommand cmd, string format, string table, object[] fieldValues) {
            if (fieldValues == null || fieldValues.Length % 2 != 0)
                throw new ArgumentException("Method requires pairs of fields and values", "fieldValues");

            StringBuilder updates = new StringBuilder();

            for (int i = 0; i < fieldValues.Length; i += 2) {
                string field = fieldValues[i] as string;
                object value = fieldValues[i + 1];
                if (field == null) throw new ArgumentException("Invalid field name", "fieldValues");
                if (value is DateTime) {
                    AddInputParameter(cmd, "p" + field, (DateTime)value);
                } else {
                    AddInputParameter(cmd, "p" + field, value);
                }
                if (i > 0) {
                    // E.g. "[LastName]=@pLastName, [City]=@pCity".
                    updates.AppendFormat(", [{0}]=@p{0}", field);
                } else {
                    updates.AppendFormat("[{0}]=@p{0}", field);
                }
            }

            cmd.CommandText = String.Format(format, table, updates);
        }

        #endregion // Generic Access Methods

        #region DB Schema Helper Methods

        /**
         *  Insert a record with the specified field value pairs and return the new identity value
         */
        internal int InsertAndGetID(string table, params object[] fieldValues)
        {
            using (DbCommand cmd = Connection.CreateCommand()) {
                // SQL Server returns the new ID from the INSERT itself through OUTPUT. Access
                // needs a second query on the same connection. The table must have an IDENTITY
                // column named ID.
                if (IsSqlServer) {
                    FormatInsertCmd(cmd, "INSERT INTO {0} ({1}) OUTPUT INSERTED.ID VALUES ({2})", table, fieldValues);
                    return (int)cmd.ExecuteScalar();
                } else {
                    FormatInsertCmd(cmd, "INSERT INTO {0} ({1}) VALUES ({2})", table, fieldValues);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "SELECT @@IDENTITY";
                    return (int)cmd.ExecuteScalar();
                }
            }
        }

        /**
         *  Inset a record into the database with the specified field value pairs
         */
        internal void Insert(string table, params object[] fieldValues) {
            using (DbCommand cmd = Connection.CreateCommand()) {
                FormatInsertCmd(cmd, "INSERT INTO {0} ({1}) VALUES ({2})", table, fieldValues);
                cmd.ExecuteNonQuery();
            }
        }

        /**
         *  Inset a record into the database with the specified ID and field value pairs
         */
        internal void Insert(string table, int id, params object[] fieldValues) {
            using (DbCommand cmd = Connection.CreateCommand()) {
                // For tables whose ID is not IDENTITY, such as Product and Distributor. pID is
                // added first because it is the first value in the text.
                AddInputParameter(cmd, "pID", id);
                FormatInsertCmd(cmd, "INSERT INTO {0} (ID, {1}) VALUES (@pID, {2})", table, fieldValues);
                cmd.ExecuteNonQuery();
            }
        }

        /**
         *  Update a specified record 
         *  
         *  fieldValues - pairs of field names(string) and values to upate
         */
        internal bool Update(string table, params object[] fieldValues) {
            using (DbCommand cmd = Connection.CreateCommand()) {
                // There is no WHERE clause, so every row of the table is updated. True is returned
                // if any row changed.
                FormatUpdateCmd(cmd, "UPDATE {0} SET {1} ", table, fieldValues);
                return (cmd.ExecuteNonQuery() > 0);
            }
        }

        /**
         *  Update a specified record 
         *  
         *  fieldValues - pairs of field names(string) and values to upate
         */
        internal bool Update(string table, int id, params object[] fieldValues) {
            using (DbCommand cmd = Connection.CreateCommand()) {
                FormatUpdateCmd(cmd, "UPDATE {0} SET {1} WHERE ID=@pID", table, fieldValues);
                // Added after the SET parameters because the WHERE clause comes last in the text.
                AddInputParameter(cmd, "@pID", id);
                return (cmd.ExecuteNonQuery() > 0);
            }
        }
        
        /**
         *  Check if the table exists in the database.
         */
        private bool HasTable(string tableName)
        {
            DataTable tables = Connection.GetSchema("tables");
            string filterString = String.Format("TABLE_NAME = '{0}'", tableName);
            // Matches through DataTable.Select, which ignores case by default. Exactly one
            // matching table is required.
            return tables.Select(filterString).Length == 1;
        }

        /**
         *  Read the schema and version information from the database
         */
        private void ReadSchema()
        {
            try
            {
                // Reset first, so a failure at any point leaves the kind Unknown. The version may
                // still hold the value already read.
                _schemaKind = SchemaKind.Unknown;
                _schemaVersion = null;
  
                using (DbCommand cmd = Connection.CreateCommand())
                {
                    // look for "old" database versions (don't have a kind in them)
                    cmd.CommandText = "SELECT [Schema] FROM [System]";
                    // "as string" turns NULL into null, which takes the default branch.
                    _schemaVersion = cmd.ExecuteScalar() as string;
                    // These versions predate the SchemaKind column and are all License Tracker
                    // databases.
                    switch (_schemaVersion) {
                        case "2.0.0":
                        case "2.1.0":
                        case "3.0.0":
                        case "3.1.0":
                        case "3.4.0":
                        case "3.6.0":
                        case "4.1.0":
                        case "4.5.0":
                        case "4.5.1":
                        case "4.6.0":
                            _schemaKind = SchemaKind.LicenseTracker;
                            break;
                        // Both kinds used these versions. Only the License Tracker schema had a
                        // Product table.
                        case "4.0.0":
                        case "4.2.0":
                            // check for the extra table in License Tracker to distinquish
                            if (HasTable("Product")) {
                                _schemaKind = SchemaKind.LicenseTracker;
                            } else {
                                _schemaKind = SchemaKind.Authentication;
                            }
                            break;
                        default:
                            // Enum.Parse throws on a null or unknown name. The catch below then
                            // leaves the kind Unknown.
                            cmd.CommandText = "SELECT [SchemaKind] FROM [System]";
                            string schemaKind = cmd.ExecuteScalar() as string;                
                            _schemaKind = (SchemaKind)Enum.Parse(typeof(SchemaKind), schemaKind);
                            break;
                    }
                }
            }
            catch
            {
                // assume not ILS database - indicated by kind being Unknown
            }
        }

        /**
         *  Start product update - mark all products as unused
         */
        void StartProductUpdate()
        {
            using (DbCommand cmd = Connection.CreateCommand()) {
                // Marks every product. Configure relies on this before it reads the XML.
                cmd.CommandText = "UPDATE Product SET Unused=1";
                cmd.ExecuteNonQuery();
            }
        }
        /**
         *  Delete remaining product records that are no longer in use
         */
        void DeleteUnusedProducts()
        {
            using (DbCommand cmd = Connection.CreateCommand()) {
                // "<>0" rather than "=1", because Access stores true as -1.
                cmd.CommandText = "DELETE FROM Product WHERE Unused<>0";
                cmd.ExecuteNonQuery();
            }
        }

        /**
         *  Return true if we are using SQLServer (vs Access)
         */
        internal bool IsSqlServer
        {
            get { return (_connection is SqlConnection); }
        }
        /**
         *  Return true if the authentication server is remote otherwise return false
         */
        internal bool IsAuthenticationServerRemote()
        {
            // The default of true covers IPN and Unknown. A License Tracker database is remote
            // only if it has no local (IsRemote=0) server row. An Authentication database is
            // always local.
            bool remote = true;
            switch (_schemaKind)
            {
                case SchemaKind.LicenseTracker:
                {
                    using (DbCommand cmd = Connection.CreateCommand()) {
                        cmd.CommandText = "SELECT COUNT(*) FROM AuthenticationServer WHERE IsRemote=0";
                        remote = (int)cmd.ExecuteScalar() == 0;
                    }
                    break;
                }
                case SchemaKind.Authentication:
                {
                    remote = false;
                    break;
                }
            }
            return remote;
        }

        /**
         *  Return the identity for the last inserted record
         */
        internal int GetLastInsertIdentity(DbCommand cmd)
        {
            // Overwrites the command text. It must run on the same connection right after the
            // insert.
            cmd.CommandText = "Select @@Identity";
            return (int)cmd.ExecuteScalar();
        }

        /**
         *  Execute a command with the supplied text
         */
        internal static void Execute(DbCommand cmd, string commandText)
        {
            cmd.CommandText = commandText;
            cmd.ExecuteNonQuery();
        }

        /**
         *  Delete a default constraint on a SQL Server Database.
         *  Required in schema upgrades because Microsoft make these auto-generated names
         *  unpredictable on different SQL Server installations.
         */
        private void DeleteSQLDefaultConstraint(DbCommand cmd, string table, string column) 
        {
            // Looks up the name of the column's default constraint in the catalog views, then
            // drops it with dynamic SQL. This is for SQL Server only.
            string sql = @"DECLARE @ConstraintName nvarchar(200)
                  SELECT @ConstraintName = d.name FROM sys.tables t   
                    JOIN sys.default_constraints d ON d.parent_object_id = t.object_id  
                    JOIN sys.columns c ON c.object_id = t.object_id AND c.column_id = d.parent_column_id
                    WHERE t.name = '{0}' AND c.name = '{1}'
                  EXEC('ALTER TABLE {0} DROP CONSTRAINT ' + @ConstraintName);";

            Execute(cmd, String.Format(sql, table, column));
        }

        /**
         *  Upgrades the database schema to the latest version.
         */
        private void UpgradeSchema()
        {
            // Each block moves the version one step, so a database at any listed version runs
            // every later block in order. New steps go at the end and advance
            // SERVER_SCHEMA_VERSION.
            using (DbCommand cmd = Connection.CreateCommand()) {
                // we *must* delete the Access databases for these versions - because they used Memo and VarBinary 
                // fields for encrypted values which Access is not compatible with
                if (_schemaVersion == "4.2.0" || _schemaVersion == "4.0.0") {
                    // can't just drop database, need to drop all tables
                    Execute(cmd, "DROP TABLE [System]");
                    // The data in these tables is lost. Setting the version to null then recreates
                    // every table below.
                    Execute(cmd, "DROP TABLE Authentication");
                    Execute(cmd, "DROP TABLE LicenseKey");
                    _schemaVersion = null;
                }
                // automatic upgrade of the database schema
                if (_schemaVersion == null) {
                    // Access text columns hold at most 255 characters. Used for the [Key] and
                    // ProductInfo columns.
                    int authenticationDataLength = IsSqlServer ? 450 : 255;
                    
                    // system system schema and version information
                    Execute(cmd, @"CREATE TABLE [System] (
                        [SchemaKind] NVARCHAR(50) NOT NULL,
                        [Schema] NVARCHAR(50) NOT NULL,
                        LicenseTrackerKey TEXT NULL,
                        ServerKey TEXT NULL)");
                    // The clustered index is created on SQL Server only.
                    if (IsSqlServer) {
                        Execute(cmd, @"CREATE CLUSTERED INDEX Schema_Index ON [System]([Schema])");
                    }

                    // create the product table
                    Execute(cmd, @"CREATE TABLE Product(
                        ID INT PRIMARY KEY,
                        Name NVARCHAR(100) NULL,
                        Parent_ID INT NULL,
                        DefaultProductInfo NVARCHAR(255) NULL,
                        DefaultAuthenticationData NTEXT NULL,
                        KeyMaxAuthentications INT NOT NULL DEFAULT -1,
                        LicenseType INT NOT NULL DEFAULT 0,
                        LicenseParameters TEXT NULL,
                        LastSerialNo INT NOT NULL DEFAULT 10000,
                        IpnItemName NVARCHAR(100) NULL,
                        IpnItemNumber NVARCHAR(50) NULL,
                        IpnCurrency NVARCHAR(20) NULL,
                        IpnCostPerUnit MONEY NOT NULL DEFAULT 0.0,
                        IpnCustomGenerator NVARCHAR(255) NULL,
                        IpnIsUpgrade BIT NOT NULL DEFAULT 0,
                        IpnPackageQuantity INT NOT NULL DEFAULT 1,
                        IpnEmailTemplate NVARCHAR(255) NULL,
                        IpnDownloadLocation NVARCHAR(255) NULL,
                        IpnDownloadPassword NVARCHAR(255) NULL,
                        IpnPrerequisiteItemNumber  NVARCHAR(50) NULL, 
                        ImportAsUpgrade BIT NOT NULL DEFAULT 0,
                        ImportAsParentProduct BIT NOT NULL DEFAULT 0,
                        Comments NTEXT NULL,
                        Unused BIT NOT NULL DEFAULT 0)");
                    // SQL Server allows only one NULL Name under this unique index.
                    Execute(cmd, @"CREATE UNIQUE INDEX ProductName_Index ON Product(Name)");
                    Execute(cmd, @"CREATE INDEX ProductParent_Index ON Product(Parent_ID)");

                    // create the distributor table
                    Execute(cmd, @"CREATE TABLE Distributor (
                        ID INT PRIMARY KEY,
                        Name NVARCHAR(50) NOT NULL,
                        Comments NTEXT NULL)");
                    Execute(cmd, @"CREATE UNIQUE INDEX DistributorName_Index ON Distributor(Name)");

                    // create the license key table
                    Execute(cmd, String.Format(@"CREATE TABLE LicenseKey (
                        ID INT IDENTITY PRIMARY KEY,
                        Product_ID INT NOT NULL,
                        CONSTRAINT LicenseKeyProduct FOREIGN KEY(Product_ID) REFERENCES Product ON DELETE CASCADE,
                        DateIssued DATETIME NULL,
                        [Key] NVARCHAR({0}) NULL,
                        SerialNo INT NOT NULL,
                        ProductInfo NVARCHAR({0}) NULL,
                        MaxAuthentications INT NOT NULL DEFAULT -1,
                        AuthenticationData NTEXT NULL,
                        Distributor_ID INT NULL,
                        CONSTRAINT LicenseKey_Distributor_Constraint FOREIGN KEY(Distributor_ID) REFERENCES Distributor ON DELETE CASCADE,
                        NewAuthenticationCount INT NOT NULL DEFAULT 0,
                        FailedAuthenticationCount INT NOT NULL DEFAULT 0,
                        RevokedAuthenticationCount INT NOT NULL DEFAULT 0,
                        LastAuthenticationDate DATETIME NULL,
                        Comments NTEXT NULL)", authenticationDataLength));

                    // Customer, Sale, LicenseKeySale and IpnServer exist only in IPN databases.
                    // Authentication exists only in Authentication databases.
                    if (this.SchemaKind == SchemaKind.IPN) {
                        // create the customer table
                        Execute(cmd, @"CREATE TABLE Customer(
                            ID INT IDENTITY PRIMARY KEY,
                            Salutation NVARCHAR(10) NULL,
                            LastName NVARCHAR(50) NOT NULL,
                            FirstName NVARCHAR(50) NULL,
                            Company NVARCHAR(50) NULL,
                            Street NVARCHAR(50) NULL,
                            City NVARCHAR(50) NULL,
                            State NVARCHAR(50) NULL,
                            Country NVARCHAR(50) NULL,
                            ZIP NVARCHAR(20) NULL,
                            Phone NVARCHAR(50) NULL,
                            Fax NVARCHAR(50) NULL,
                            Email NVARCHAR(50) NULL,
                            Comments NTEXT NULL)");

                        // create the sale table
                        Execute(cmd, @"CREATE TABLE Sale(
                            ID INT IDENTITY PRIMARY KEY,
                            [Date] DATETIME NULL,
                            Customer_ID INT NULL,   
                            CONSTRAINT Sale_Customer_Constraint FOREIGN KEY(Customer_ID) REFERENCES Customer ON DELETE CASCADE,
                            Product_ID INT NULL,
                            CONSTRAINT Sale_Product_Constraint FOREIGN KEY(Product_ID) REFERENCES Product ON DELETE CASCADE,
                            Distributor_ID INT NULL,
                            CONSTRAINT Sale_Distributor_Constraint FOREIGN KEY(Distributor_ID) REFERENCES Distributor ON DELETE CASCADE,
                            Evaluation BIT NOT NULL DEFAULT 0,
                            Reference NVARCHAR(50) NULL,
                            Quantity SMALLINT NOT NULL DEFAULT 1,
                            IsUpgrade BIT NOT NULL DEFAULT 0,
                            Price MONEY NOT NULL DEFAULT 0.0,
                            Comments NTEXT NULL)");
                        Execute(cmd, "CREATE INDEX SaleDate_Index ON Sale([Date])");
                        Execute(cmd, "CREATE INDEX SaleCustomer_Index ON Sale([Customer_ID])");
                        Execute(cmd, "CREATE INDEX SaleProduct_Index ON Sale(Product_ID)");

                        if (IsSqlServer) {
                            // SQL Server uses a delete trigger to delete all matching LicenseKeySale records when 
                            // a Sale record is deleted (IPN always does a delete / insert).  
                            // Access uses a cascade delete on the constraint
                            Execute(cmd, @"CREATE TABLE LicenseKeySale(
	                            LicenseKey_ID INT PRIMARY KEY,
                                CONSTRAINT LicenseKeySale_LicenseKey_Constraint FOREIGN KEY (LicenseKey_ID) REFERENCES LicenseKey ON DELETE CASCADE,
	                            Sale_ID INT NULL,
                                CONSTRAINT LicenseKeySale_Sale_Constraint FOREIGN KEY (Sale_ID) REFERENCES Sale)");
                            // On SQL Server, foreign keys are checked before an AFTER trigger
                            // runs. Deleting a linked Sale therefore works only once the 5.2.1
                            // step has dropped LicenseKeySale_Sale_Constraint.
                            Execute(cmd, @"CREATE TRIGGER Sale_DTrig ON Sale AFTER DELETE AS SET NOCOUNT ON
	                            DELETE FROM LicenseKeySale WHERE Sale_ID IN (SELECT ID FROM deleted)");
                        } else {
                            Execute(cmd, @"CREATE TABLE LicenseKeySale(
	                            LicenseKey_ID INT PRIMARY KEY,
                                CONSTRAINT LicenseKeySale_LicenseKey_Constraint FOREIGN KEY (LicenseKey_ID) REFERENCES LicenseKey ON DELETE CASCADE,
	                            Sale_ID INT NULL,
                                CONSTRAINT LicenseKeySale_Sale_Constraint FOREIGN KEY (Sale_ID) REFERENCES Sale ON DELETE CASCADE)");
                        }
                        Execute(cmd, @"CREATE TABLE IpnServer (
                            URL NVARCHAR(255) PRIMARY KEY,
                            Distributor_ID INT NOT NULL, 
                            CONSTRAINT IpnServer_Distributor_Constraint FOREIGN KEY(Distributor_ID) REFERENCES Distributor ON DELETE CASCADE,
                            AllowTestPost BIT NOT NULL DEFAULT 0,
                            VerifyPost BIT NOT NULL DEFAULT 1,
                            MailServer NVARCHAR(255) NULL,
                            SmtpUserName NVARCHAR(255) NULL,
                            SmtpPassword NVARCHAR(255) NULL,
                            SmtpPort INT NOT NULL DEFAULT 25,
                            SmtpUseSSL BIT NOT NULL DEFAULT 0,
                            PayPalEmail NVARCHAR(255) NULL,
                            PurchaseFromEmail NVARCHAR(255) NULL,
                            NotificationFromEmail NVARCHAR(255) NULL,
                            NotificationToEmail NVARCHAR(255) NULL,
                            DefaultCurrency NVARCHAR(20) NULL, 
                            LastImportDate DATETIME NULL)");
                    }

                    if (this.SchemaKind == SchemaKind.Authentication) {
                        // create the authentication table
                        Execute(cmd, @"CREATE TABLE Authentication (
                            ID INT IDENTITY PRIMARY KEY,
                            LicenseKey_ID INT NOT NULL,
                            CONSTRAINT LicenseKeyAuthentication FOREIGN KEY (LicenseKey_ID) REFERENCES LicenseKey ON DELETE CASCADE,
                            Computer NVARCHAR(255) NOT NULL,
                            IPAddress NVARCHAR(30) NOT NULL,
                            ApplicationData NTEXT NULL,
                            FirstDate DATETIME NOT NULL,
                            LastDate DATETIME NOT NULL,
                            AuthenticationCount INT NOT NULL DEFAULT 1)");
                        // Allows one row per computer for each license key.
                        Execute(cmd, @"CREATE UNIQUE INDEX AuthenticationComputer_Index ON Authentication(LicenseKey_ID, Computer)");
                    }

                    // set schema kind and version
                    Execute(cmd, String.Format("INSERT INTO [System] (SchemaKind, [Schema]) VALUES ('{0}', '{1}')", SchemaKind.ToString(), SERVER_SCHEMA_VERSION));
                    // The tables above have the 5.0.0 layout. The steps below then run on a new
                    // database just as on an upgraded one, e.g. adding ExpiryDate and dropping
                    // LicenseKeySale_Sale_Constraint.
                    _schemaVersion = "5.0.0";
                }

                // manual upgrade from 5.0.0 - quick fix for V5
                if (_schemaVersion == "5.0.0") {
                    // No schema change between 5.0.0 and 5.1.0.
                    _schemaVersion = "5.1.0";
                }

                // upgrade from 5.1 to 5.2 - add the first authentication date
                if (_schemaVersion == "5.1.0") {
                    // Existing rows get NULL. Only Authentication databases have data to fill it
                    // from.
                    Execute(cmd, "ALTER TABLE LicenseKey ADD FirstAuthenticationDate DATETIME NULL");
                    // this is a new field - need to populate
                    if (this.SchemaKind == SchemaKind.Authentication) {
                        // recompute the first authentication date from  authentication date
                        if (IsSqlServer) {
                            cmd.CommandText = "UPDATE LicenseKey SET FirstAuthenticationDate = (SELECT Min(FirstDate) FROM Authentication WHERE Authentication.LicenseKey_ID=LicenseKey.ID)";
                        } else {
                            // Access uses the DMin domain function instead of a correlated
                            // subquery. Keys with no authentication stay NULL.
                            cmd.CommandText = "UPDATE LicenseKey SET FirstAuthenticationDate = DMin(\"FirstDate\",\"Authentication\",\"LicenseKey_ID=\" & ID)";
                        }
                        cmd.ExecuteNonQuery();
                    }
                    _schemaVersion = "5.2.0";
                }

                if (_schemaVersion == "5.2.0") {
                    Execute(cmd, "ALTER TABLE LicenseKey ADD ChangedDate DATETIME NULL");
                    // Keys never authenticated keep a NULL ChangedDate, so the "ChangedDate >="
                    // queries do not return them.
                    Execute(cmd, "UPDATE LicenseKey SET ChangedDate = LastAuthenticationDate");
                    _schemaVersion = "5.2.1";
                }

                if (_schemaVersion == "5.2.1") {
                    // drop the LicenseKeySale to Sale constraint on SQL Server
                    if (IsSqlServer && SchemaKind == SchemaKind.IPN) {
                        try {
                            Execute(cmd, "ALTER TABLE LicenseKeySale DROP CONSTRAINT LicenseKeySale_Sale_Constraint");
                        } catch {
                            // will fail on sites where the constraint does not exist
                        }
                    }
                    _schemaVersion = "5.3.0";
                }

                // manual upgrade from 5.3 to 5.4 - don't need nullable fields - just store 0 (doesn't depend on the WebServerKind
                // and could be supported in V4 of the web server once it supports floating licenses
                if (_schemaVersion == "5.3.0") {
                    // authentication record
                    if (SchemaKind == SchemaKind.Authentication) {
                        // Existing rows are set to 0 explicitly rather than relying on the
                        // default.
                        Execute(cmd, "ALTER TABLE Authentication ADD Status TINYINT NOT NULL DEFAULT 0");
                        Execute(cmd, "UPDATE Authentication SET Status = 0");

                        Execute(cmd, "ALTER TABLE Authentication ADD RevokedCount INT NOT NULL DEFAULT 0");
                        Execute(cmd, "UPDATE Authentication SET RevokedCount = 0");
                    }

                    // license key record
                    if (IsSqlServer) {
                        // SQL Server changes nullability in place, but the DEFAULT -1 constraint
                        // survives until the 5.4.0 step. Access has to copy through a temporary
                        // column: add it, copy, drop, re-add as nullable, copy back, drop it.
                        Execute(cmd, "ALTER TABLE LicenseKey ALTER COLUMN MaxAuthentications INT NULL");
                    } else {
                        Execute(cmd, "ALTER TABLE LicenseKey ADD MaxAuthenticationsTemp INT NULL");
                        Execute(cmd, "UPDATE LicenseKey SET MaxAuthenticationsTemp = MaxAuthentications");
                        Execute(cmd, "ALTER TABLE LicenseKey DROP MaxAuthentications");
                        Execute(cmd, "ALTER TABLE LicenseKey ADD MaxAuthentications INT NULL");
                        Execute(cmd, "UPDATE LicenseKey SET MaxAuthentications = MaxAuthenticationsTemp");
                        Execute(cmd, "ALTER TABLE LicenseKey DROP MaxAuthenticationsTemp");
                    }
                    // The former default -1 becomes NULL, e.g. a key stored with -1 now reads as
                    // null.
                    Execute(cmd, "UPDATE LicenseKey SET MaxAuthentications = NULL WHERE MaxAuthentications = -1");
                    Execute(cmd, "ALTER TABLE LicenseKey ADD MaxDeauthentications INT NULL");
                    Execute(cmd, "ALTER TABLE LicenseKey ADD ExpiryDate DATETIME NULL");

                    // product record
                    if (IsSqlServer) {
                        Execute(cmd, "ALTER TABLE Product ALTER COLUMN KeyMaxAuthentications INT NULL");
                        // SQL Server keeps the old DEFAULT -1 unless its constraint is dropped.
                        // The Access path re-creates the column without any default.
                        DeleteSQLDefaultConstraint(cmd, "Product", "KeyMaxAuthentications");
                    } else {
                        Execute(cmd, "ALTER TABLE Product ADD KeyMaxAuthenticationsTemp INT NULL");
                        Execute(cmd, "UPDATE Product SET KeyMaxAuthenticationsTemp = KeyMaxAuthentications");
                        Execute(cmd, "ALTER TABLE Product DROP KeyMaxAuthentications");
                        Execute(cmd, "ALTER TABLE Product ADD KeyMaxAuthentications INT NULL");
                        Execute(cmd, "UPDATE Product SET KeyMaxAuthentications = KeyMaxAuthenticationsTemp");
                        Execute(cmd, "ALTER TABLE Product DROP KeyMaxAuthenticationsTemp");
                    }
                    Execute(cmd, "UPDATE Product SET KeyMaxAuthentications = NULL WHERE KeyMaxAuthentications = -1");
                    Execute(cmd, "ALTER TABLE Product ADD KeyMaxDeauthentications INT NULL");
                    Execute(cmd, "ALTER TABLE Product ADD ExpiryDays INT NULL");
                    Execute(cmd, "ALTER TABLE Product ADD SetExpiryDateOnAuthentication BIT NOT NULL DEFAULT 0");
                    Execute(cmd, "UPDATE Product SET SetExpiryDateOnAuthentication = 0");

                    if (SchemaKind == SchemaKind.IPN) {
                        // DateAdd takes the keyword HOUR on SQL Server and the string 'h' in
                        // Access. Every sale and issue date moves 8 hours later, e.g. 10:00
                        // becomes 18:00. This runs once because the version advances. NULL dates
                        // stay NULL.
                        string tZone = IsSqlServer ? "HOUR" : "'h'";
                        Execute(cmd, String.Format("UPDATE Sale SET [Date] = DateAdd({0}, 8, [Date])", tZone));
                        Execute(cmd, String.Format("UPDATE LicenseKey SET DateIssued = DateAdd({0}, 8, DateIssued) WHERE DateIssued IS NOT NULL", tZone));
                    }

                    _schemaVersion = "5.4.0";
                }

                // upgrade to 5.5
                if (_schemaVersion == "5.4.0") {

                    // add "key" version of expiry days
                    Execute(cmd, "ALTER TABLE LicenseKey ADD ExpiryDays INT NULL");

                    if (IsSqlServer) {
                        // The DEFAULT -1 left by the 5.3.0 step is removed here.
                        DeleteSQLDefaultConstraint(cmd, "LicenseKey", "MaxAuthentications");
                    }

                    _schemaVersion = "5.5.0";
                }

                // upgrade to 6.0
                if (_schemaVersion == "5.5.0") {

                    // product
                    Execute(cmd, "ALTER TABLE Product ADD KeyNumFloatingLicenses INT NULL");
                    Execute(cmd, "ALTER TABLE Product ADD KeyBlockTerminalServices TINYINT NULL");
                    Execute(cmd, "ALTER TABLE Product ADD KeyDetectClonedComputers TINYINT NULL");

                    // license key
                    Execute(cmd, "ALTER TABLE LicenseKey ADD NumFloatingLicenses INT NULL");
                    Execute(cmd, "ALTER TABLE LicenseKey ADD BlockTerminalServices TINYINT NULL");
                    Execute(cmd, "ALTER TABLE LicenseKey ADD DetectClonedComputers TINYINT NULL");

                    _schemaVersion = "6.0.0";
                }

                // upgrade to the current server schema version
                if (_schemaVersion == "6.0.0") 
                {
                    if (SchemaKind == SchemaKind.IPN) 
                    {
                        Execute(cmd, "ALTER TABLE IpnServer ADD APICredentials NVARCHAR(255) NULL");
                    }

                    // The last step lands on SERVER_SCHEMA_VERSION. The next step goes after this
                    // one, along with a new constant.
                    _schemaVersion = SERVER_SCHEMA_VERSION;
                }

                // check done with upgrades
                if (_schemaVersion != SERVER_SCHEMA_VERSION) 
                    throw new ApplicationException("Invalid Schema Version: " + _schemaVersion);
 
                // update "Schema" table to latest version
                Execute(cmd, String.Format("UPDATE [System] SET SchemaKind='{0}', [Schema] = '{1}'", SchemaKind.ToString(), SERVER_SCHEMA_VERSION));
            }
        }

        /// <summary>
        /// The column name is placed in the text. Null is returned when the value is NULL or
        /// [System] has no row.
        /// </summary>
        private string GetConfigurationKey(string name)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = String.Format("SELECT {0} FROM [System]", name);
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Updates every [System] row. With no row, nothing is stored.
        /// </summary>
        private void SetConfigurationKey(string name, string key)
        {
            using (DbCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = String.Format("UPDATE [System] SET {0}=@pConfigurationKey", name);
                AddInputParameter(cmd, "pConfigurationKey", key);
                cmd.ExecuteNonQuery();
            }
        }
        /**
         *  Get the server key (used by the License Tracker to check it can communicate)
         */ 
        private string ServerConfigurationKey 
        {
            // Every access reads or writes the database. Nothing is cached.
            set {  SetConfigurationKey("ServerKey", value); }
            get {  return GetConfigurationKey("ServerKey"); }
        }
        /**
         *  Get the License Tracker key (used by the server to check it is communicating with the correct LT)
         */
        private string LicenseTrackerConfigurationKey 
        {
            get {  return GetConfigurationKey("LicenseTrackerKey"); }
            set {  SetConfigurationKey("LicenseTrackerKey", value); }
        }
    
        #endregion // DB Schema Helper Methods

        #region IDisposable Members

        /// <summary>
        /// A second call does nothing. Afterwards Connection is null, and methods that use it
        /// throw.
        /// </summary>
        public void Dispose() {
            if (_connection != null) {
                _connection.Close();
                _connection = null;
            }
        }

        #endregion
    }
}
