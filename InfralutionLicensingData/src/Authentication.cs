using System;
using System.Data.Common;
using System.Xml;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// This class records authentications/revocations for a license
    /// </summary>
    public class Authentication
    {
        // type properties
        private Database _database;

        /// <summary>
        /// The authentication id
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The license identifier
        /// </summary>
        public int LicenseKey_ID { get; set; }

        /// <summary>
        /// The computer identifier
        /// </summary>
        public string Computer { get; set; }

        /// <summary>
        /// The current (last) status for the computer
        /// </summary>
        public AuthenticationStatus Status { get; set; }

        /// <summary>
        /// Any application information related to the authentication
        /// </summary>
        public string  ApplicationData { get; set; }

        /// <summary>
        /// IP address from which the authentication/revocation is being made.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// The first date the computer was authenticated
        /// </summary>
        public DateTime FirstDate { get; set; }

        /// <summary>
        /// The last date the computer authenticated or status changed
        /// </summary>
        public DateTime LastDate { get; set; }

        /// <summary>
        /// The number of times the computer has authenticated with this license since the last revocation
        /// </summary>
        public int AuthenticationCount { get; set; }

        /// <summary>
        /// The number of times the computer has been revoked with this license
        /// </summary>
        public int RevokedCount { get; set; }

        /// <summary>
        /// Create a new authentication in the given database
        /// </summary>
        /// <param name="database"></param>
        public Authentication(Database database)
        {
            // Every database operation goes through _database, so a null is rejected here rather
            // than on the first Insert or Update.
            if (database == null) throw new ArgumentNullException("database");
            _database = database;
        }

        /// <summary>
        /// Construct an authentication from a database reader
        /// </summary>
        /// <param name="database">the database this belongs to</param>
        /// <param name="reader">the reader to read from</param>
        public Authentication(Database database, DbDataReader reader)
            : this(database)
        {
            // If the first column is named "ID" it is read by position. Otherwise the result set
            // names it "Authentication.ID", so it is looked up by that qualified name. The other
            // columns are always looked up by bare name, so they must be unambiguous either way.
            if (reader.GetName(0) == "ID")
            {
                ID = (int)reader[0];
            }
            else
            {
                ID = (int)reader["Authentication.ID"];
            }
            LicenseKey_ID = (int)reader["LicenseKey_ID"];
            // The "as string" reads turn a DBNull column into null. The unboxing casts throw
            // InvalidCastException on DBNull, so the key, status, dates and counts must never be
            // null.
            Computer = reader["Computer"] as string;
            // Unboxing needs the exact stored type, so the column must come back as a byte before
            // it becomes the enum.
            Status = (AuthenticationStatus)(byte)reader["Status"];
            IPAddress = reader["IPAddress"] as string;
            ApplicationData = reader["ApplicationData"] as string;
            FirstDate = (DateTime)reader["FirstDate"];
            LastDate = (DateTime)reader["LastDate"];
            AuthenticationCount = (int)reader["AuthenticationCount"];
            RevokedCount = (int)reader["RevokedCount"];
        }

        /// <summary>
        /// Create an authentication from an XML reader
        /// </summary>
        /// <param name="database">the database this belongs to</param>
        /// <param name="xmlReader">the XML reader to read from</param>
        public Authentication(Database database, XmlReader xmlReader) : this(database)
        {
            // ID is not part of the XML, so it stays 0 until Insert assigns one. Child elements
            // may come in any order, and a missing element leaves its property at the default.
            xmlReader.ReadStartElement("Authentication");
            while (xmlReader.IsStartElement())
            {
                switch (xmlReader.Name)
                {
                    case "LicenseKey_ID":
                        LicenseKey_ID = xmlReader.ReadElementContentAsInt();
                        break;
                    case "Computer":
                        Computer = xmlReader.ReadElementString();
                        break;
                    case "Status":
                        // Enum.Parse is case-sensitive here and throws on a name that is not an
                        // AuthenticationStatus member. WriteXml writes the member name, so the two
                        // round-trip.
                        Status = (AuthenticationStatus)Enum.Parse(typeof(AuthenticationStatus), xmlReader.ReadElementString());
                        break;
                    case "IPAddress":
                        IPAddress = xmlReader.ReadElementString();
                        break;
                    case "ApplicationData":
                        ApplicationData = xmlReader.ReadElementString();
                        break;
                    case "FirstDate":
                        // A "u" value ends in "Z", so parsing it yields local time.
                        // ToUniversalTime turns it back into the UTC instant that was written.
                        FirstDate = DateTime.Parse(xmlReader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
                        break;
                    case "LastDate":
                        LastDate = DateTime.Parse(xmlReader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
                        break;
                    case "AuthenticationCount":
                        AuthenticationCount = xmlReader.ReadElementContentAsInt();
                        break;
                    case "RevokedCount":
                        RevokedCount = xmlReader.ReadElementContentAsInt();
                        break;
                    default:
                        // Unknown elements are skipped so extra fields in the XML do not stop the
                        // import.
                        xmlReader.Skip();
                        break;
                }
            }
            // Consumes the closing Authentication tag, leaving the reader on whatever follows for
            // the caller.
            xmlReader.ReadEndElement();
        }

        /// <summary>
        /// Write the authentication in XML
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Authentication");
            // ID is not written, so a record loaded back from this XML gets a new ID from Insert.
            writer.WriteElementString("LicenseKey_ID", LicenseKey_ID.ToString());
            writer.WriteElementString("Computer", Computer);
            writer.WriteElementString("Status", Status.ToString());
            // A null string is written as an empty element and is read back as an empty string,
            // not null.
            writer.WriteElementString("ApplicationData", ApplicationData);
            writer.WriteElementString("IPAddress", IPAddress);
            // The "u" format appends Z without converting, so FirstDate and LastDate must already
            // hold UTC for the output to be correct.
            writer.WriteElementString("FirstDate", FirstDate.ToString("u"));
            writer.WriteElementString("LastDate", LastDate.ToString("u"));
            writer.WriteElementString("AuthenticationCount", AuthenticationCount.ToString());
            writer.WriteElementString("RevokedCount", RevokedCount.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Insert this authentication and update the ID with the new value
        /// </summary>
        public void Insert()
        {
            // ID is left out of GetFieldValues. The database generates it and it is copied back
            // here.
            ID = _database.InsertAndGetID("Authentication", GetFieldValues());
        }

        /// <summary>
        /// Update this authentication in the database
        /// </summary>
        /// <returns>true if the authentication was found and updated in the database</returns>
        public bool Update()
        {
            // ID is the key, so an instance built from XML (ID 0) has to be inserted before an
            // update can find it.
            return _database.Update("Authentication", ID, GetFieldValues());
        }

        /// <summary>
        /// Returns the field values for DB operations
        /// </summary>
        private object[] GetFieldValues()
        {
            // Alternating name/value pairs. Computer and IPAddress are cut to 255 and 30
            // characters, and Status is stored as its numeric value.
            return new object[]
			{
				"LicenseKey_ID", LicenseKey_ID,
				"Computer", Database.Truncate(Computer, 255),
				"Status", (short) Status,
                "ApplicationData", ApplicationData,
                "IPAddress", Database.Truncate(IPAddress, 30),
                "FirstDate", FirstDate,
                "LastDate", LastDate,
                "AuthenticationCount", AuthenticationCount,
                "RevokedCount", RevokedCount
			};
        }
    }
}
