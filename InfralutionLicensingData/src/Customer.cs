using System;
using System.Data.Common;
using System.Xml;
using Infralution.Licensing.CustomGenerator;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Class encapsulating a customer detail from the database
    /// </summary>
    public class Customer : ICustomer
    {
        // type properties
        private Database _database;

        /// <summary>
        /// The customer record id
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// The customer's last name
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// The customer's first name
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// The customer's salutation
        /// </summary>
        public string Salutation { get; set; }

        /// <summary>
        /// The customer's preferred email contact
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// The customer's company name
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// The customer's street address
        /// </summary>
        public string Street { get; set; }

        /// <summary>
        /// The customer's city
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// The customer's state
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// The customer's ZIP/postal code
        /// </summary>
        public string ZIP { get; set; }

        /// <summary>
        /// The customer's country
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// The customer's fax number
        /// </summary>
        public string Fax { get; set; }

        /// <summary>
        /// The customer's phone number
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Any comments on the customer
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Construct new customer for the given database
        /// </summary>
        /// <param name="database">the database this is for</param>
        public Customer(Database database)
        {
            // Every database operation goes through _database, so null is rejected here rather
            // than at the first Insert or Update.
            if (database == null) throw new ArgumentNullException("database");
            _database = database;
        }

        /// <summary>
        /// Construct a customer from a database reader
        /// </summary>
        /// <param name="database">the database this is for</param>
        /// <param name="reader">the database reader</param>
        public Customer(Database database, DbDataReader reader) : this(database)
        {
            // The direct cast throws if ID is DBNull or not an int. The string columns use "as",
            // so DBNull becomes null.
            ID = (int)reader["ID"];
            LastName = reader["LastName"] as string;
            FirstName = reader["FirstName"] as string;
            Salutation = reader["Salutation"] as string;
            Email = reader["Email"] as string;
            Company = reader["Company"] as string;
            Street = reader["Street"] as string;
            City = reader["City"] as string;
            State = reader["State"] as string;
            Country = reader["Country"] as string;
            ZIP = reader["ZIP"] as string;
            Fax = reader["Fax"] as string;
            Phone = reader["Phone"] as string;
            Comments = reader["Comments"] as string;
        }

        /// <summary>
        /// Insert this customer and update the ID with the new value
        /// </summary>
        public void Insert()
        {
            // The ID is not among the field values because the Customer ID column is IDENTITY.
            // Calling this twice inserts a second row with a new ID.
            ID = _database.InsertAndGetID("Customer", GetFieldValues());
        }

        /// <summary>
        /// Update this customer in the database
        /// </summary>
        /// <returns>true if the customer was found and updated in the database</returns>
        public bool Update()
        {
            // Matches on ID only. It returns false when no row has that ID, e.g. a customer that
            // was never inserted and still has ID 0.
            return _database.Update("Customer", ID, GetFieldValues());
        }

        /// <summary>
        /// Write the customer in XML
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            // Each property is written as a child element named after it. The ID is included here,
            // although GetFieldValues leaves it out.
            writer.WriteStartElement("Customer");
            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("LastName", LastName);
            writer.WriteElementString("FirstName", FirstName);
            writer.WriteElementString("Salutation", Salutation);
            writer.WriteElementString("Email", Email);
            writer.WriteElementString("Company", Company);
            writer.WriteElementString("Street", Street);
            writer.WriteElementString("City", City);
            writer.WriteElementString("State", State);
            writer.WriteElementString("Country", Country);
            writer.WriteElementString("ZIP", ZIP);
            writer.WriteElementString("Fax", Fax);
            writer.WriteElementString("Phone", Phone);
            writer.WriteElementString("Comments", Comments);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the field values for DB operations
        /// </summary>
        private object[] GetFieldValues()
        {
            // Pairs alternate between field name and value, as FormatInsertCmd and FormatUpdateCmd
            // require. The lengths match the NVARCHAR sizes of the Customer table, so a
            // 60-character email is stored as its first 50 characters. Comments is NTEXT and is
            // not cut. LastName is NOT NULL in the schema, so a null LastName is refused by the
            // database.
            return new object[] 
			{
				"LastName", Database.Truncate(LastName, 50), 
                "FirstName", Database.Truncate(FirstName, 50), 
                "Salutation", Database.Truncate(Salutation, 10), 
                "Email", Database.Truncate(Email, 50), 
                "Company", Database.Truncate(Company, 50), 
                "Street", Database.Truncate(Street, 50), 
                "City", Database.Truncate(City, 50),  
                "State", Database.Truncate(State, 50), 
                "ZIP", Database.Truncate(ZIP, 20), 
                "Country", Database.Truncate(Country, 50),
                "Fax", Database.Truncate(Fax, 50), 
                "Phone", Database.Truncate(Phone,50), 
                "Comments", Comments,
			};
        }
    }
}
