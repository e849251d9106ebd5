/*
 * Represents one row of the LicenseKey table and the Authentication rows that belong to it. An
 * instance is bound to a Database at construction and filled from a data reader row, from a
 * LicenseKey XML element or by the caller. It is saved back through Insert or Update, which both
 * send the name/value pairs built by GetFieldValues. ID links the object to its row: every SQL
 * command here filters on it as @pID, so a key must be loaded from the database or inserted before
 * Update, Delete or any authentication query runs. CheckAuthenticated and Deactivate change the
 * key's own fields and then save them at once with Update.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Xml;
using Infralution.Licensing.CustomGenerator;

namespace Infralution.Licensing.Data 
{
    /// <summary>
    /// The LicenseKey object represents the information that is stored with
    /// a license key and is returned on authentication
    /// </summary>
    public class LicenseKey
    {
        #region Public properties

        /// <summary>
        /// Primary key of the row, set by the data reader constructor or by Insert; the XML
        /// constructor never assigns it, so it stays 0 until Insert runs.
        /// </summary>
        public int ID { get; set; }
        public int Product_ID { get; set; }
        /// <summary>
        /// A null nullable property stands for an empty column, and WriteXml leaves out the
        /// matching element.
        /// </summary>
        public int? Distributor_ID { get; set; }
        public DateTime? DateIssued { get; set; }
        public int SerialNo { get; set; }
        public string Key { get; set; }
        public string ProductInfo { get; set; }
        public int? MaxAuthentications { get; set; }
        public int? MaxDeauthentications { get; set; }
        public int? NumFloatingLicenses { get; set; }
        public bool? BlockTerminalServices { get; set; }
        public bool? DetectClonedComputers { get; set; }
        public string AuthenticationData { get; set; }
        /// <summary>
        /// These counters are plain ints, so a missing XML element leaves them at 0; WriteXml
        /// writes them only when they are above zero, which keeps that round trip consistent.
        /// </summary>
        public int NewAuthenticationCount { get; set; }
        public int FailedAuthenticationCount { get; set; }
        public int RevokedAuthenticationCount { get; set; }
        public DateTime? LastAuthenticationDate { get; set; }
        public DateTime? FirstAuthenticationDate { get; set; }
        /// <summary>
        /// CheckAuthenticated compares this value with DateTime.UtcNow; null means the key never
        /// expires there.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public int?      ExpiryDays { get; set; }        
        /// <summary>
        /// Neither constructor reads this value and WriteXml does not write it, so it is null after
        /// loading until Insert, Update, Deactivate or CheckAuthenticated sets it.
        /// </summary>
        public DateTime? ChangedDate { get; set; }
        public string Comments { get; set; }

        #endregion
 
        #region Construction / creation 

        /// <summary>
        /// Construct an empty license key
        /// </summary>
        public LicenseKey(Database database)
        {
            // Fails early, because every database method dereferences _database and would
            // otherwise fail later with a less clear error.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            // This shared Database supplies the connection for every command and the insert and
            // update helpers.
            _database = database;
        }

        /// <summary>
        /// Construct a license key from an ODBC DataReader.  (Note this 
        /// may perform a Join on the license key table so the field names may
        /// be the same as the Authentication table).
        /// </summary>
        public LicenseKey(Database database, DbDataReader reader) : this(database)
        {
            // When the query is a join with the Authentication table, both tables have an ID
            // column, so the key's ID comes through as "LicenseKey.ID". A plain SELECT on
            // LicenseKey has "ID" as its first column.
            if (reader.GetName(0) == "ID")
            {
                // Unboxing with (int) throws InvalidCastException if the column is DBNull or not
                // an Int32, so the non-nullable columns must hold values.
                ID = (int)reader[0];
            }
            else
            {
                ID = (int)reader["LicenseKey.ID"];
            }
            // Columns that may be null go through the Database.ReadNullable helpers, while
            // required ones are unboxed directly.
            Product_ID = (int)reader["Product_ID"];
            Distributor_ID = Database.ReadNullableInt32(reader, "Distributor_ID");
            DateIssued = Database.ReadNullableDateTime(reader, "DateIssued");
            SerialNo = (int)reader["SerialNo"];
            // The as string cast turns a DBNull column into null instead of throwing.
            ProductInfo = reader["ProductInfo"] as string;
            Key = reader["Key"] as string;
            MaxAuthentications = Database.ReadNullableInt32(reader, "MaxAuthentications");
            MaxDeauthentications = Database.ReadNullableInt32(reader, "MaxDeauthentications");
            NumFloatingLicenses = Database.ReadNullableInt32(reader, "NumFloatingLicenses");
            BlockTerminalServices = Database.ReadNullableBool(reader, "BlockTerminalServices");
            DetectClonedComputers = Database.ReadNullableBool(reader, "DetectClonedComputers");
            AuthenticationData = reader["AuthenticationData"] as string;
            NewAuthenticationCount = (int)reader["NewAuthenticationCount"];
            FailedAuthenticationCount = (int)reader["FailedAuthenticationCount"];
            RevokedAuthenticationCount = (int)reader["RevokedAuthenticationCount"];
            LastAuthenticationDate = Database.ReadNullableDateTime(reader, "LastAuthenticationDate");
            FirstAuthenticationDate = Database.ReadNullableDateTime(reader, "FirstAuthenticationDate");
            ExpiryDate = Database.ReadNullableDateTime(reader, "ExpiryDate");
            ExpiryDays = Database.ReadNullableInt32(reader, "ExpiryDays");            
            Comments = reader["Comments"] as string;            
        }

        /// <summary>
        /// Read a license key from XML
        /// </summary>
        public LicenseKey(Database database, XmlReader xmlReader) : this (database)
        {
            // Throws XmlException unless the reader is positioned on a LicenseKey start element,
            // and moves it to the first child.
            xmlReader.ReadStartElement("LicenseKey");
            // Each case consumes its whole element, so the reader moves to the next sibling; the
            // loop ends at the closing LicenseKey tag. Elements may appear in any order.
            while (xmlReader.IsStartElement())
            {
                switch (xmlReader.Name)
                {
                    case "Product_ID": 
                        Product_ID = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "Distributor_ID": 
                        Distributor_ID = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "DateIssued": 
                        // WriteXml writes dates with the "u" pattern, which ends in Z. Parsing
                        // such a string gives local time, and ToUniversalTime converts it back to
                        // UTC.
                        DateIssued = DateTime.Parse(xmlReader.ReadElementString(), 
                                                    CultureInfo.InvariantCulture).ToUniversalTime(); 
                        break;
                    case "SerialNo": 
                        SerialNo = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "ProductInfo": 
                        ProductInfo = xmlReader.ReadElementString(); 
                        break;
                    case "Key": 
                        Key = xmlReader.ReadElementString(); 
                        break;
                    case "MaxAuthentications": 
                        MaxAuthentications = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "MaxDeauthentications": 
                        MaxDeauthentications = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "NumFloatingLicenses":
                        NumFloatingLicenses = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "BlockTerminalServices":
                        // Boolean.Parse accepts "True" or "False" without regard to case, which
                        // matches what bool?.ToString writes; any other text throws
                        // FormatException.
                        BlockTerminalServices = Boolean.Parse(xmlReader.ReadElementString());
                        break;
                    case "DetectClonedComputers":
                        DetectClonedComputers = Boolean.Parse(xmlReader.ReadElementString());
                        break;
                    case "AuthenticationData": 
                        AuthenticationData = xmlReader.ReadElementString();
                        break;
                    case "NewAuthenticationCount": 
                        NewAuthenticationCount = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "FailedAuthenticationCount": 
                        FailedAuthenticationCount = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "RevokedAuthenticationCount": 
                        RevokedAuthenticationCount = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "LastAuthenticationDate": 
                        LastAuthenticationDate = DateTime.Parse(xmlReader.ReadElementString(), 
                                                                CultureInfo.InvariantCulture).ToUniversalTime();
                        break;
                    case "FirstAuthenticationDate": 
                        FirstAuthenticationDate = DateTime.Parse(xmlReader.ReadElementString(), 
                                                                 CultureInfo.InvariantCulture).ToUniversalTime();
                        break;
                    case "ExpiryDate": 
                        ExpiryDate = DateTime.Parse(xmlReader.ReadElementString(),
                                                                 CultureInfo.InvariantCulture).ToUniversalTime();
                        break;
                    case "ExpiryDays": 
                        ExpiryDays = xmlReader.ReadElementContentAsInt(); 
                        break;
                    case "Comments":
                        Comments = xmlReader.ReadElementString();
                        break;
                    // Unknown elements are skipped whole, including the ID element that WriteXml
                    // writes.
                    default: xmlReader.Skip();
                        break;
                }

            }
            // Consumes the closing LicenseKey tag so the caller's reader sits just past this key.
            xmlReader.ReadEndElement();
        }
        #endregion

        #region Save to XML

        /// <summary>
        /// Write to XML
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("LicenseKey");
            // ID is written for reference only; the XML constructor skips it.
            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("Product_ID", Product_ID.ToString());
            if (Distributor_ID != null)
            {
                writer.WriteElementString("Distributor_ID", Distributor_ID.Value.ToString());
            }
            if (DateIssued != null)
            {
                // "u" formats the stored value with a trailing Z and does not convert it, so it
                // assumes the DateTime already holds UTC.
                writer.WriteElementString("DateIssued", DateIssued.Value.ToString("u"));
            }
            writer.WriteElementString("SerialNo", SerialNo.ToString());
            // Unlike the other strings, ProductInfo is written even when null.
            writer.WriteElementString("ProductInfo", ProductInfo);
            if (Key != null)
            {
                writer.WriteElementString("Key", Key);
            }
            if (MaxAuthentications != null)
            {
                // The null check comes first because the nullable's ToString would give an empty
                // string for a missing value.
                writer.WriteElementString("MaxAuthentications", MaxAuthentications.ToString());
            }
            if (MaxDeauthentications != null)
            {
                writer.WriteElementString("MaxDeauthentications", MaxDeauthentications.ToString());
            }
            if (NumFloatingLicenses != null)
            {
                writer.WriteElementString("NumFloatingLicenses", NumFloatingLicenses.ToString());
            }
            if (BlockTerminalServices != null)
            {
                writer.WriteElementString("BlockTerminalServices", BlockTerminalServices.ToString());
            }
            if (DetectClonedComputers != null)
            {
                writer.WriteElementString("DetectClonedComputers", DetectClonedComputers.ToString());
            }
            if (AuthenticationData != null)
            {
                writer.WriteElementString("AuthenticationData", AuthenticationData);
            }                
            // Zero or negative counts are left out and come back as 0 when the XML is read again.
            if (NewAuthenticationCount > 0)
            {
                writer.WriteElementString("NewAuthenticationCount", NewAuthenticationCount.ToString());
            }
            if (FailedAuthenticationCount > 0)
            {
                writer.WriteElementString("FailedAuthenticationCount", FailedAuthenticationCount.ToString());
            }
            if (RevokedAuthenticationCount > 0)
            {
                writer.WriteElementString("RevokedAuthenticationCount", RevokedAuthenticationCount.ToString());
            }
            if (LastAuthenticationDate != null)
            {
                writer.WriteElementString("LastAuthenticationDate", LastAuthenticationDate.Value.ToString("u"));
            }
            if (FirstAuthenticationDate != null)
            {
                writer.WriteElementString("FirstAuthenticationDate", FirstAuthenticationDate.Value.ToString("u"));
            }
            if (ExpiryDate != null)
            {
                writer.WriteElementString("ExpiryDate", ExpiryDate.Value.ToString("u"));
            }
            if (ExpiryDays != null)
            {
                writer.WriteElementString("ExpiryDays", ExpiryDays.Value.ToString());
            }            
            if (Comments != null)
            {
                writer.WriteElementString("Comments", Comments);
            }
            // Closes the LicenseKey element opened at the start.
            writer.WriteEndElement();
        }
        #endregion
        
        #region Delete 
        
        /// <summary>
        /// Delete the authentication record for the given computer
        /// </summary>
        /// <param name="computer">the computer to delete authentication for</param>
        public void DeleteAuthentication(string computer)
        {
            // Each command is created on the Database's shared connection and disposed when the
            // using block ends.
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                // Values go in as parameters, so the computer name is never spliced into the SQL
                // text.
                command.CommandText = "DELETE FROM Authentication WHERE LicenseKey_ID=@pID AND Computer=@pComputer";
                Database.AddInputParameter(command, "pID", ID);
                Database.AddInputParameter(command, "pComputer", computer);
                // Deleting no rows is not treated as an error.
                command.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Delete this license key record
        /// </summary>
        public void Delete()
        {
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                // Only the LicenseKey row is removed; this command leaves Authentication rows with
                // this LicenseKey_ID in place.
                command.CommandText = "DELETE FROM LicenseKey WHERE ID=@pID";  
                Database.AddInputParameter(command, "pID", ID);
                command.ExecuteNonQuery();
            }
        }
        #endregion
 
        #region Get Authentication 
        
        /// <summary>
        /// Returns a count of the number of authentications for this license key
        /// </summary>
        /// <returns>the number of active authentications for this license key</returns>
        public int ActiveAuthenticationCount()
        {
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                // Counts every row whose Status is anything other than 2, the value Deactivate
                // writes. Rows deactivated that way are therefore excluded.
                command.CommandText = "SELECT COUNT(ID) FROM Authentication WHERE LicenseKey_ID=@pID AND Status<>2";
                Database.AddInputParameter(command, "pID", ID);
                // COUNT returns one row even when no rows match, so the result is 0 rather than
                // null.
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns a count of the number of automatically deactivated authentications for this license key
        /// </summary>
        /// <param name="sinceDate">the date since which deactivations should be counted</param>
        /// <returns>the number of deactived authentications since the given date</returns>
        public int DeactivatedAuthenticationCount(DateTime sinceDate)
        {
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                // The comparison is strict, so a row whose LastDate equals sinceDate is not
                // counted.
                command.CommandText = "SELECT COUNT(ID) FROM Authentication WHERE LicenseKey_ID=@pID AND Status=2 AND LastDate > @pDate";
                Database.AddInputParameter(command, "pID", ID);
                Database.AddInputParameter(command, "pDate", sinceDate);
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns a count of the number of automatically deactivated authentications for this license key
        /// </summary>
        /// <returns>the number of deactived authentications for this license key</returns>
        public int DeactivatedAuthenticationCount()
        {
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                // Same Status filter as the dated overload, without a LastDate limit.
                command.CommandText = "SELECT COUNT(ID) FROM Authentication WHERE LicenseKey_ID=@pID AND Status=2";
                Database.AddInputParameter(command, "pID", ID);
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Lookup authentication information for a given computer
        /// </summary>
        /// <param name="computer">the computer name to look up</param>
        /// <returns>the authenticaiton information for this (license key / computer) combination</returns>
        public Authentication GetAuthentication(string computer)
        {
            // Stays null when no row matches, which is how callers tell that the computer has no
            // authentication.
            Authentication authentication = null;
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Authentication WHERE LicenseKey_ID=@pID AND Computer = @pComputer";
                Database.AddInputParameter(command,"pID", ID);
                Database.AddInputParameter(command, "pComputer", computer);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    // Only the first matching row is read, so any further rows for the same
                    // computer are ignored.
                    if (reader.Read())
                    {
                        authentication = new Authentication(_database, reader);
                    }
                }
            }
            return authentication;
        }
       
        /// <summary>
        /// Check if a computer has already been authenticated for this license key
        /// </summary>
      /// <param name="computer">the computer to check if authenticated</param>
        /// <param name="checkExpiryDate">whether to check if the expiry date is passed</param>
        /// <returns>true if the computer has already been authenticated, false otherwise</returns>
        public bool CheckAuthenticated(string computer, bool checkExpiryDate)
        {
            // Trace: with no row, or a row whose Status is not Active, the attempt is counted as
            // revoked and saved to the database before returning false. With an Active row and
            // checkExpiryDate true, a past ExpiryDate returns false without writing anything.
            Authentication authentication = GetAuthentication(computer);
            bool authenticated = (authentication != null) && (authentication.Status == AuthenticationStatus.Active);
            // One timestamp is used for every write in this call, so the authentication row and
            // the key record the same moment.
            DateTime dateNow = DateTime.UtcNow;

            if (!authenticated)
            {
                if (authentication != null)
                {
                    // The Authentication row's own counter and date are saved straight away
                    // through its Update.
                    authentication.RevokedCount++;
                    authentication.LastDate = dateNow;
                    authentication.Update();
                }
                // The key-level counter grows even when no Authentication row exists for the
                // computer.
                RevokedAuthenticationCount++;
                LastAuthenticationDate = dateNow;
                // Setting ChangedDate here stops Update from replacing it with
                // LastAuthenticationDate.
                ChangedDate = dateNow;
                Update();
            }
            if (authenticated && checkExpiryDate)
            {
                // A null ExpiryDate means no expiry, so the key stays authenticated.
                if (ExpiryDate != null)
                {
                    if (dateNow > ExpiryDate)
                    {
                        authenticated = false;
                    }
                }
            }
            return authenticated;
        }
        #endregion

        #region Deactivate
        /// <summary>
        /// Deactivate all authentications for this license key, 
        /// this will set the max authentications to 0 to prevent
        /// any new authentications
        /// </summary>
        public void Deactivate()
        {
            // Every Authentication row for this key is set to Status 2 first.
            // ActiveAuthenticationCount then excludes them and DeactivatedAuthenticationCount
            // includes them.
            using (var command = _database.Connection.CreateCommand())
            {
                command.CommandText = "UPDATE Authentication SET Status=2 WHERE LicenseKey_ID=@pID";
                Database.AddInputParameter(command, "pID", ID);
                command.ExecuteNonQuery();
            }
            ChangedDate = DateTime.UtcNow;
            // The key is saved with MaxAuthentications 0, the limit its summary relies on to
            // refuse new authentications.
            MaxAuthentications = 0;
            Update();
        }
        #endregion

        #region Update / Save 

        /// <summary>
        /// Insert this license key into the database
        /// </summary>
        public void Insert()
        {
            // Insert always replaces ChangedDate with LastAuthenticationDate, which may be null,
            // so a value the caller set beforehand is not saved.
            ChangedDate = LastAuthenticationDate;
            // The new ID must be stored before Update, Delete or any authentication query, since
            // they all filter on it.
            ID = _database.InsertAndGetID("LicenseKey", GetFieldValues());
        }

        /// <summary>
        /// Update this license key in the database, it must have previously been loaded or inserted
        /// </summary>
        public bool Update()
        {
            // Unlike Insert, a ChangedDate the caller has already set is kept; it is only filled
            // from LastAuthenticationDate when null.
            if (ChangedDate == null)
            {
                ChangedDate = LastAuthenticationDate;
            }
            // Passes on the bool returned by Database.Update for the row identified by ID.
            return _database.Update("LicenseKey", ID, GetFieldValues());
        }
        #endregion

        /// <summary>
        /// Set the license data used to generate the license key with custom license generators
        /// </summary>
        /// <param name="data">the license generation data</param>
        public void SetLicenseData(CustomGeneratorData data)
        {            
            // Only the generator settings are copied; ID, Product_ID, Key, SerialNo, the counters
            // and the authentication dates are left unchanged.
            ProductInfo = data.ProductInfo;
            AuthenticationData = data.AuthenticationData;
            MaxAuthentications = data.MaxAuthentications;
            MaxDeauthentications = data.MaxDeauthentications;
            NumFloatingLicenses = data.NumFloatingLicenses;
            BlockTerminalServices = data.BlockTerminalServices;
            DetectClonedComputers = data.DetectClonedComputers;
            ExpiryDate = data.ExpiryDate;
            ExpiryDays = data.ExpiryDays;
            Comments = data.Comments;
        }
        #region Private methods and data

        /// <summary>
        /// Helper function to convert object members to field values
        /// </summary>
        /// <returns>the array of field values</returns>
        private object[] GetFieldValues()
        {
            // since the key is used as a unique index limit its length to 450 characters 
            // for SQL Server (the maximum unique index size)
            int keyLen = _database.IsSqlServer ? 450 : 255;
            // Holds alternating column names and values and leaves out ID, which Update passes
            // separately and Insert gets back. Key and ProductInfo go through Database.Truncate
            // with keyLen, 450 on SQL Server and 255 otherwise, so a 500-character Key is cut to
            // that limit. Only the stored copy is limited; the properties keep their full text.
            object[] fields = { "Product_ID", Product_ID,
                                "Distributor_ID", Distributor_ID,
                                "DateIssued", DateIssued,
                                "Key", Database.Truncate(Key, keyLen),
                                "SerialNo", SerialNo,
                                "ProductInfo", Database.Truncate(ProductInfo, keyLen),
                                "MaxAuthentications", MaxAuthentications,
                                "MaxDeauthentications", MaxDeauthentications,
                                "NumFloatingLicenses", NumFloatingLicenses,
                                "BlockTerminalServices", BlockTerminalServices,
                                "DetectClonedComputers", DetectClonedComputers,
                                "AuthenticationData", AuthenticationData,
                                "NewAuthenticationCount", NewAuthenticationCount,
                                "FailedAuthenticationCount", FailedAuthenticationCount,
                                "RevokedAuthenticationCount", RevokedAuthenticationCount,
                                "LastAuthenticationDate", LastAuthenticationDate,
                                "FirstAuthenticationDate", FirstAuthenticationDate,
                                "ExpiryDate", ExpiryDate,
                                "ExpiryDays", ExpiryDays,
                                "ChangedDate", ChangedDate,
                                "Comments", Comments };

            // A new array is built on each call from the current property values, so a save always
            // sends the latest state.
            return fields;
        }

        /// <summary>
        /// The Database object we are operating on
        /// </summary>
        private Database _database;
        #endregion
    }
}	
