using System;
using System.Data.Common;
using System.Xml;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Class encapsulating a distributor from the database
    /// </summary>
    public class Distributor
    {
        // type properties
        private Database _database;

        /// <summary>
        /// The distributor id
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// The distributors name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Any comments
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Construct a distributor from a database reader
        /// </summary>
        /// <param name="database">the database this is for</param>
        /// <param name="reader">the database reader</param>
        public Distributor(Database database, DbDataReader reader) : this (database)
        {
            // The "as string" reads give null for DBNull, while the ID cast throws if the column
            // is null.
            ID = (int)reader["ID"];
            Name = reader["Name"] as string;
            Comments = reader["Comments"] as string;
        }

        /// <summary>
        /// Construct a distributor from an XML reader
        /// </summary>
        /// <param name="database">the database this is for</param>
        /// <param name="xmlReader">the XML reader</param>
        public Distributor(Database database, XmlReader xmlReader) : this (database)
        {
            xmlReader.ReadStartElement("Distributor");
            while (xmlReader.IsStartElement())
            {
                switch (xmlReader.Name)
                {
                    case "ID":
                        // Unlike Authentication, the ID is read from XML because Insert can reuse
                        // it.
                        ID = xmlReader.ReadElementContentAsInt();
                        break;
                    case "Name":
                        Name = xmlReader.ReadElementString();
                        break;
                    case "Comments":
                        Comments = xmlReader.ReadElementString();
                        break;
                    default:
                        xmlReader.Skip();
                        break;
                }
            }
            xmlReader.ReadEndElement();
        }

        /// <summary>
        /// Update this distributor in the database
        /// </summary>
        /// <returns>true if the distributor was found and updated in the database</returns>
        public bool Update()
        {
            return _database.Update("Distributor", ID, GetFieldValues());
        }

        /// <summary>
        /// Insert this distributor in the database
        /// </summary>
        public void Insert()
        {
            // license tracker generates the id in this case
            if (_database.SchemaKind == SchemaKind.LicenseTracker)
            {
                // The generated ID replaces any ID read from XML.
                ID = _database.InsertAndGetID("Distributor", GetFieldValues());
            }
            // otherwise license server generates the UUID to use for ID
            else
            {
                // The current ID is inserted as is, so it must already be set before calling.
                _database.Insert("Distributor", ID, GetFieldValues());
            }
        }

        /// <summary>
        /// Update or insert this distributor in the database
        /// </summary>
        public void UpdateOrInsert()
        {
            // An update keyed by ID runs first. Insert follows only when no row matched, so
            // Insert's rules on the ID apply.
            if (!Update())
            {
                Insert();
            }
        }

        //---------------------------------------------------------------------
        #region Implementation
        
        /// <summary>
        /// Construct a new instance for the given database
        /// </summary>
        /// <param name="database">the database this is for</param>
        private Distributor(Database database)
        {
            // All public constructors chain here, so every instance has a database.
            if (database == null) throw new ArgumentNullException("database");
            _database = database;
        }

        /// <summary>
        /// Returns the field values for DB operations
        /// </summary>
        private object[] GetFieldValues()
        {
            // Alternating name/value pairs, with Name cut to 50 characters. ID is not included
            // because it is passed to Update and Insert separately.
            return new object[] 
			{
				"Name", Database.Truncate(Name, 50), 
                "Comments", Comments
			};
        }

        #endregion
    }
}
