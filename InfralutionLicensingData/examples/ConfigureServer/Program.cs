/*
 * Installs the chosen schema kind on the database named by the connection string, optionally
 * applies a License Tracker Configure XML file, then prints one tab-separated line per product.
 * Installation uses its own Database instance, which is disposed before a second one is opened on
 * the same connection string for configuration and listing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;
using Infralution.Licensing.Data;

namespace ConfigureServer
{
    /// <summary>
    /// Example of the library's use by License Tracker: installs (or upgrades) the schema of a server
    /// database, configures it from a License Tracker Configure XML file and lists its products.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ConfigureServer.exe CONNECTION_STRING IPN|Authentication [CONFIGURE_XML]");
                return 2;
            }
            // Enum.Parse is case-sensitive here, so a kind that is not exactly a SchemaKind name
            // throws instead of printing the usage and returning 2.
            SchemaKind kind = (SchemaKind)Enum.Parse(typeof(SchemaKind), args[1]);
            using (Database database = new Database(args[0], true, false))
            {
                database.InstallSchema(kind);
            }
            using (Database database = new Database(args[0], true))
            {
                if (args.Length > 2)
                {
                    using (XmlReader reader = XmlReader.Create(args[2]))
                    {
                        database.Configure(reader);
                    }
                    // Runs only when a Configure XML path was given, and only after that file's
                    // reader has been disposed.
                    database.ResetConfigurationKeys();
                }
                // The IDs are collected and the data reader is disposed before any GetProduct
                // call, so no reader is still open on the connection while products are loaded.
                List<int> productIDs = new List<int>();
                using (DbCommand cmd = database.Connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT ID FROM Product ORDER BY ID";
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) productIDs.Add(reader.GetInt32(0));
                    }
                }
                foreach (int productID in productIDs)
                {
                    Product product = database.GetProduct(productID);
                    Console.WriteLine("{0}\t{1}\t{2}\t{3} {4}", product.ID, product.Name, product.GetIpnItemNumber(),
                        product.IpnCostPerUnit, product.GetIpnCurrency());
                }
            }
            return 0;
        }
    }
}
