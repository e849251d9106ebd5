using System;
using System.IO;
using System.Xml;
using Infralution.Licensing.Data;

namespace Tests
{
    /// <summary>
    /// The services that scripts/test.sh starts for the tests, and new databases on the SQL Server stand-in
    /// </summary>
    static class Services
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string ConfigureXml = Path.Combine(Root, "InfralutionLicensingData/examples/ConfigureServer/Configure.xml");

        public static string ConnectionString(string database)
        {
            // The port falls back to 14330 when SQLSERVER_PORT is unset. With pooling off, closing
            // a connection really closes it rather than returning it to a pool.
            return String.Format("Server=127.0.0.1,{0};Database={1};User Id=sa;Password=stand-in;Pooling=false",
                Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "14330", database);
        }

        /// <summary>
        /// Install the schema of the given kind on a new database and open it
        /// </summary>
        public static Database NewDatabase(SchemaKind kind)
        {
            // Each call gets its own database, so tests never share data. The "N" format gives 32
            // hex digits without hyphens, and the leading letter makes the name start with a
            // letter.
            string connectionString = ConnectionString("t" + Guid.NewGuid().ToString("N"));
            using (Database database = new Database(connectionString, true, false))
            {
                // This first handle is disposed once the schema is installed, and a second one is
                // opened for the caller.
                database.InstallSchema(kind);
            }
            return new Database(connectionString, true);
        }

        /// <summary>
        /// A new IPN database configured from the example's Configure.xml
        /// </summary>
        public static Database NewConfiguredDatabase()
        {
            Database database = NewDatabase(SchemaKind.IPN);
            Configure(database, File.ReadAllText(ConfigureXml));
            return database;
        }

        public static void Configure(Database database, string xml)
        {
            // The reader is disposed on return, so Configure must finish reading the XML within
            // this call.
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                database.Configure(reader);
            }
        }
    }
}
