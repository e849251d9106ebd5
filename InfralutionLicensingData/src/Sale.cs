using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data.Common;
using System.Xml;

using Infralution.Licensing.CustomGenerator;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Represents a sale of a product by a distributor
    /// </summary>
    public class Sale : ISale
    {
        Database _database;

        /// <summary>
        /// The Sale ID
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// The ID of the product that was sold
        /// </summary>
        public int Product_ID { get; set; }

        /// <summary>
        /// The product that was sold
        /// </summary>
        public string ProductName { get { return _database.GetProduct(this.Product_ID).Name; } }

        /// <summary>
        /// The ID of the distributor who sold the product
        /// </summary>
        public int Distributor_ID { get; set; }

        /// <summary>
        /// The Distributor that sold this product
        /// </summary>
        public string DistributorName { get { return _database.GetDistributor(this.Distributor_ID).Name; } }

        /// <summary>
        /// The ID of the customer who bought the product
        /// </summary>
        public int Customer_ID { get; set; }

        /// <summary>
        /// The date that the sale was made
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// True if the sale was an evaluation
        /// </summary>
        public bool Evaluation { get; set; }

        /// <summary>
        /// The accounting reference for this sale
        /// </summary>
        public string Reference { get; set; }

        /// <summary>
        /// True if this sale was an upgrade
        /// </summary>
        public bool IsUpgrade { get; set; }

        /// <summary>
        /// The selling price of the product (at the time of purchase)
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// The number of product units that were sold
        /// </summary>
        public short Quantity { get; set; }

        /// <summary>
        /// Any comments about this sale
        /// </summary>
        public string Comments { get; set; }

        #region Public methods
        
        /// <summary>
        /// Construct a Sale from the given database
        /// </summary>
        public Sale(Database database)
        {
            // Failing here avoids a later NullReferenceException on the first database access.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            _database = database;
        }

        /// <summary>
        /// Construct a sale from a database reader
        /// </summary>
        public Sale(Database database, DbDataReader reader) :this(database)
        {
            // Direct casts throw InvalidCastException on DBNull or on a different column type. For
            // example, Quantity must come back as a 16-bit value to unbox as short.
            this.ID = (int)reader["ID"];
            this.Distributor_ID = (int)reader["Distributor_ID"];
            this.Customer_ID = (int)reader["Customer_ID"];
            this.Product_ID = (int)reader["Product_ID"];
            this.Date = (DateTime)reader["Date"];
            this.Evaluation = (bool)reader["Evaluation"];
            // The "as" cast turns a DBNull column into null instead of throwing.
            this.Reference = reader["Reference"] as string;
            this.IsUpgrade = (bool)reader["IsUpgrade"];
            this.Price = (decimal)reader["Price"];
            this.Quantity = (short)reader["Quantity"];
            this.Comments = reader["Comments"] as string;
        }
        
        /// <summary>
        /// Writes the sale to the given XmlWriter
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Sale");
            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("Distributor_ID", Distributor_ID.ToString());
            writer.WriteElementString("Customer_ID", Customer_ID.ToString());
            writer.WriteElementString("Product_ID", Product_ID.ToString());
            // The "u" pattern gives a culture-independent sortable text. The value is written as
            // stored, with no time-zone conversion.
            writer.WriteElementString("Date", Date.ToString("u"));
            writer.WriteElementString("Evaluation", Evaluation.ToString());
            // A null Reference or Comments produces an empty element rather than an omitted one.
            writer.WriteElementString("Reference", Reference);
            writer.WriteElementString("IsUpgrade", IsUpgrade.ToString());
            // Invariant culture keeps the decimal separator as '.' whatever the current culture
            // is.
            writer.WriteElementString("Price", Price.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("Quantity", Quantity.ToString());
            writer.WriteElementString("Comments", Comments);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Insert a new sale into the database
        /// </summary>
        public void Insert()
        {
            // ID is assigned only here, from the database. AddLicenseKey, RemoveLicenseKey and
            // GetLicenseKeys all use this.ID, so call Insert before linking keys. Otherwise the
            // links are written against the default ID of 0.
            this.ID = _database.InsertAndGetID("Sale", GetFieldValues());
        }

        /// <summary>
        /// Update this sale in the database
        /// </summary>
        /// <returns></returns>
        public bool Update()
        {
            return _database.Update("Sale", this.ID, GetFieldValues());
        }

        /// <summary>
        /// Add a license key to this sale
        /// </summary>
        /// <param name="licenseKey">The license key to be added to the sale</param>
        public void AddLicenseKey(LicenseKey licenseKey)
        {
            // No duplicate check is made here, so adding the same key twice inserts a second link
            // row unless the database rejects it.
            LicenseKeySale saleLink = new LicenseKeySale(_database);
            saleLink.Sale_ID = this.ID;
            saleLink.LicenseKey_ID = licenseKey.ID;
            saleLink.Insert();
        }

        /// <summary>
        /// Add license keys to this sale
        /// </summary>
        /// <param name="licenseKeys">The license keys to be added to the sale</param>
        public void AddLicenseKeys(LicenseKey[] licenseKeys)
        {
            // A null array throws and an empty one does nothing. Each link is inserted separately,
            // so a failure partway leaves the earlier links in place.
            foreach (LicenseKey key in licenseKeys)
            {
                this.AddLicenseKey(key);
            }
        }

        /// <summary>
        /// Get the license keys associated with this sale
        /// </summary>
        /// <returns>An array of license keys.</returns>
        public LicenseKey[] GetLicenseKeys()
        {
            List<LicenseKey> keys = new List<LicenseKey>();
            // Every key is built while the reader is open, and the reader is disposed before the
            // array is returned.
            using (DbDataReader reader = _database.OpenSaleLicenseKeyReader(this.ID))
            {
                while (reader.Read())
                {
                    keys.Add(new LicenseKey(_database, reader));
                }
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Remove a license key from a sale
        /// </summary>
        /// <param name="licenseKey">The license key to remove from the sale</param>
        public void RemoveLicenseKey(LicenseKey licenseKey)
        {
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM LicenseKeySale WHERE Sale_ID=@pSale_ID AND LicenseKey_ID=@pLicenseKey_ID";
                Database.AddInputParameter(command, "@pSale_ID", this.ID);
                Database.AddInputParameter(command, "@pLicenseKey_ID", licenseKey.ID);
                // If the key was not linked, no rows are deleted and no error is raised.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Remove all license keys from a sale
        /// </summary>
        public void RemoveAllLicenseKeys()
        {
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM LicenseKeySale WHERE Sale_ID=@pSale_ID";
                Database.AddInputParameter(command, "@pSale_ID", this.ID);
                command.ExecuteNonQuery();
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Get the field values used for inserting or updating this record
        /// </summary>
        /// <returns>An array of name-value pairs</returns>
        object[] GetFieldValues()
        {
            // Names and values alternate, so pairs must stay adjacent. ID is left out because
            // Insert gets it back and Update passes it separately. Reference is cut to 50
            // characters only in the stored copy; this object and WriteXml keep the full text.
            return new object[] {"Product_ID", Product_ID,
                                 "Distributor_ID", Distributor_ID,
                                 "Customer_ID", Customer_ID,
                                 "Date", Date,
                                 "Evaluation", Evaluation,
                                 "Reference", Database.Truncate(Reference, 50),
                                 "IsUpgrade", IsUpgrade,
                                 "Price", Price,
                                 "Quantity", Quantity,
                                 "Comments", Comments
            };
        }

        #endregion
    }
}
