using System;
using System.Data.Common;
using System.Xml;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Database encapsulation of the licensing IPN server configuration
    /// </summary>
    public class IpnServer
    {
        // type properties
        private Database _database;

        /// <summary>
        /// The URL on which the server is running
        /// </summary>
        public string URL { get; private set; }
        
        /// <summary>
        /// The distributor (if any) associated with this server
        /// </summary>
        public int Distributor_ID { get; private set; }

        /// <summary>
        /// Whether we allow test post/verify?
        /// </summary>
        public bool AllowTestPost { get; private set; }

        /// <summary>
        /// Whether we verify posts with PayPal?
        /// </summary>
        public bool VerifyPost { get; private set; }

        /// <summary>
        /// Server for sending notification emails
        /// </summary>
        public string MailServer { get; private set; }

        /// <summary>
        /// Server user name - leave blank for no authentication
        /// </summary>
        public string SmtpUserName { get; private set; }

        /// <summary>
        /// Server password - leave blank for no authentication
        /// </summary>
        public string SmtpPassword { get; private set; }

        /// <summary>
        /// Server Port - default for normal SMTP is 25 and SSL is 465
        /// </summary>
        public int SmtpPort { get; private set; }

        /// <summary>
        /// Use SSL for secure communication with server
        /// </summary>
        public bool SmtpUseSSL { get; private set; }

        /// <summary>
        /// Email used for PayPal transactions
        /// </summary>
        public string PayPalEmail { get; private set; }

        /// <summary>
        /// Email notifications related to purchases will use this as the sender address
        /// </summary>
        public string PurchaseFromEmail { get; private set; }

        /// <summary>
        /// Error/Alert notifications will use this as the sender address
        /// </summary>
        public string NotificationFromEmail { get; private set; }

        /// <summary>
        /// Error/Alert notifications will use this as the recipient address
        /// </summary>
        public string NotificationToEmail { get; private set; }

        /// <summary>
        /// Default currency must be 3-character currency code specified by ISO 4217.
        /// </summary>
        public string DefaultCurrency { get; private set; }

        /// <summary>
        /// Credential information for calling PayPal API
        /// Serialized from PayPalCredentials - must be able to deserialize
        /// </summary>
        public string APICredentials { get; private set; }

        /// <summary>
        /// Create IpnServer from database reader
        /// </summary>
        /// <param name="database">the database this is for</param>
        /// <param name="reader">the DB reader</param>
        public IpnServer(Database database, DbDataReader reader) : this(database)
        {
            // String columns give null for DBNull. The int and bool casts throw
            // InvalidCastException if their columns are null.
            URL = reader["URL"] as string;
            Distributor_ID = (int)reader["Distributor_ID"];
            AllowTestPost = (bool)reader["AllowTestPost"];
            VerifyPost = (bool)reader["VerifyPost"];
            MailServer = reader["MailServer"] as string;
            SmtpUserName = reader["SmtpUserName"] as string;
            SmtpPassword = reader["SmtpPassword"] as string;
            SmtpPort = (int)reader["SmtpPort"];
            SmtpUseSSL = (bool)reader["SmtpUseSSL"];
            PayPalEmail = reader["PayPalEmail"] as string;
            PurchaseFromEmail = reader["PurchaseFromEmail"] as string;
            NotificationFromEmail = reader["NotificationFromEmail"] as string;
            NotificationToEmail = reader["NotificationToEmail"] as string;
            DefaultCurrency = reader["DefaultCurrency"] as string;
            APICredentials = reader["APICredentials"] as string;
        }

        /// <summary>
        /// Create IpnServer from XML reader
        /// </summary>
        /// <param name="database">the database this is for</param>
        /// <param name="xmlReader">the XML reader</param>
        public IpnServer(Database database, XmlReader xmlReader) : this(database)
        {
            // Child elements may appear in any order and unknown ones are skipped. A missing
            // element leaves its default: false for the flags, 0 for SmtpPort and Distributor_ID,
            // and null for the strings.
            xmlReader.ReadStartElement("IpnServer");
            while (xmlReader.IsStartElement())
            {
                switch (xmlReader.Name)
                {
                    case "URL" :
                        URL = xmlReader.ReadElementString();
                        break;
                    case "Distributor_ID":
                        // ReadElementContentAsInt throws if the content is not a valid integer,
                        // including when the element is empty.
                        Distributor_ID = xmlReader.ReadElementContentAsInt();
                        break;
                    case "AllowTestPost":
                        // Boolean.Parse accepts "True" or "False" in any case, with surrounding
                        // whitespace. It throws FormatException on anything else, including an
                        // empty element.
                        AllowTestPost = Boolean.Parse(xmlReader.ReadElementString());
                        break;
                    case "VerifyPost":
                        VerifyPost = Boolean.Parse(xmlReader.ReadElementString());
                        break;
                    case "MailServer":
                        MailServer = xmlReader.ReadElementString();
                        break;
                    case "SmtpUserName":
                        SmtpUserName = xmlReader.ReadElementString();
                        break;
                    case "SmtpPassword":
                        SmtpPassword = xmlReader.ReadElementString();
                        break;
                    case "SmtpPort":
                        SmtpPort = xmlReader.ReadElementContentAsInt();
                        break;
                    case "SmtpUseSSL":
                        SmtpUseSSL = Boolean.Parse(xmlReader.ReadElementString());
                        break;
                    case "PayPalEmail":
                        PayPalEmail = xmlReader.ReadElementString();
                        break;
                    case "PurchaseFromEmail":
                        PurchaseFromEmail = xmlReader.ReadElementString();
                        break;
                    case "NotificationFromEmail":
                        NotificationFromEmail = xmlReader.ReadElementString();
                        break;
                    case "NotificationToEmail":
                        NotificationToEmail = xmlReader.ReadElementString();
                        break;
                    case "DefaultCurrency":
                        DefaultCurrency = xmlReader.ReadElementString();
                        break;
                    case "APICredentials":
                        APICredentials = xmlReader.ReadElementString();
                        break;
                    default:
                        xmlReader.Skip();
                        break;
                }
            }
            // Consumes the closing IpnServer tag so the caller's reader continues past this
            // record.
            xmlReader.ReadEndElement();
        }

        /// <summary>
        /// Save this server configuration
        /// </summary>
        public void UpdateOrInsert()
        {
            // The values are built once and reused by both calls. Update takes no ID here, and
            // when it reports nothing was updated, the same values are inserted as a new row.
            object[] fieldValues = GetFieldValues();
            if (!_database.Update("IpnServer",  fieldValues))
            {
                _database.Insert("IpnServer", fieldValues);
            }
        }

        /// <summary>
        /// Construct a new instance for the given database
        /// </summary>
        /// <param name="database">The database this is for</param>
        private IpnServer(Database database)
        {
            // All public constructors chain here, so _database is never null.
            if (database == null) throw new ArgumentNullException("database");
            _database = database;
        }

        /// <summary>
        /// Returns the field values for DB operations
        /// </summary>
        private object[] GetFieldValues()
        {
            // Alternating name/value pairs, with the text fields cut to 255 characters.
            // DefaultCurrency and APICredentials are passed whole, and neither the 3-letter
            // currency code nor the credential format is checked here.
            return new object[] 
			{
                "URL", Database.Truncate(URL, 255),
				"Distributor_ID", Distributor_ID, 
                "AllowTestPost", AllowTestPost, 
                "VerifyPost", VerifyPost, 
                "MailServer", Database.Truncate(MailServer, 255), 
                "SmtpUserName", Database.Truncate(SmtpUserName, 255), 
                "SmtpPassword", Database.Truncate(SmtpPassword, 255), 
                "SmtpPort", SmtpPort, 
                "SmtpUseSSL", SmtpUseSSL,
                "PayPalEmail", Database.Truncate(PayPalEmail, 255),
                "PurchaseFromEmail", Database.Truncate(PurchaseFromEmail, 255),
                "NotificationFromEmail", Database.Truncate(NotificationFromEmail, 255),
                "NotificationToEmail", Database.Truncate(NotificationToEmail, 255),
                "DefaultCurrency", DefaultCurrency,
                "APICredentials", APICredentials
			};
        }
    }

}
