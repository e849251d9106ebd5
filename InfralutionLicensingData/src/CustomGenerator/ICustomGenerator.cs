using System;

namespace Infralution.Licensing.CustomGenerator
{
    /// <summary>
    /// Implemented by a custom generator to set (or cancel) the data of the license keys of a product
    /// </summary>
    public interface ICustomGenerator
    {
        /// <summary>
        /// Set the data used to generate a license key
        /// </summary>
        /// <param name="data">the key data, which the generator may change or cancel</param>
        /// <param name="customer">the customer buying the key</param>
        /// <param name="sale">the sale the key is for</param>
        void GetLicenseKeyData(CustomGeneratorData data, ICustomer customer, ISale sale);
    }

    /// <summary>
    /// The customer that a custom generator makes a key for
    /// </summary>
    public interface ICustomer
    {
        /// <summary>
        /// Read-only view for custom generators. Customer implements it with public setters.
        /// </summary>
        int ID { get; }
        string LastName { get; }
        string FirstName { get; }
        string Salutation { get; }
        string Email { get; }
        string Company { get; }
        string Street { get; }
        string City { get; }
        string State { get; }
        string ZIP { get; }
        string Country { get; }
        string Fax { get; }
        string Phone { get; }
        string Comments { get; }
    }

    /// <summary>
    /// The sale that a custom generator makes a key for
    /// </summary>
    public interface ISale
    {
        int ID { get; }
        /// <summary>
        /// Going by their names, the _ID members hold the IDs of the related Product, Distributor
        /// and Customer rows.
        /// </summary>
        int Product_ID { get; }
        string ProductName { get; }
        int Distributor_ID { get; }
        string DistributorName { get; }
        int Customer_ID { get; }
        DateTime Date { get; }
        bool Evaluation { get; }
        string Reference { get; }
        bool IsUpgrade { get; }
        /// <summary>
        /// Decimal and short match the MONEY and SMALLINT columns Price and Quantity of the Sale
        /// table.
        /// </summary>
        decimal Price { get; }
        short Quantity { get; }
        string Comments { get; }
    }
}
