/*
 * Tests the licensing data layer directly against a database. It covers schema installation and
 * version checks, loading product configuration from XML, exchanging RSA configuration keys, and
 * creating license keys from a serial series. It also covers authentication records with their
 * revocation and expiry, and sales with their key links and cascading deletes. Databases come from
 * Services: either configured from the shared configuration XML or from the AuthenticationProducts
 * snippet, or opened by connection string. Raw SQL through Scalar inspects rows or alters the
 * schema where a test needs state the library's API does not produce, such as an older schema
 * version.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Infralution.Licensing.ASP;
using Infralution.Licensing.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The licensing data library, run against the SQL Server stand-in
    /// </summary>
    public class LicensingDataTests
    {
        /// <summary>
        /// Minimal configuration for the Authentication schema: one distributor and product 7 with
        /// an authenticated license, default authentication data and a 30-day expiry.
        /// </summary>
        const string AuthenticationProducts = @"<Configure>
            <Distributor><ID>1</ID><Name>Direct</Name></Distributor>
            <Product><ID>7</ID><Name>Service</Name><LicenseType>AuthenticatedLicense</LicenseType>
              <AuthenticatedLicenseParameters><ProductPassword>s</ProductPassword>
              <AuthenticationServerURL>http://127.0.0.1:1</AuthenticationServerURL></AuthenticatedLicenseParameters>
              <DefaultAuthenticationData>site=1</DefaultAuthenticationData><ExpiryDays>30</ExpiryDays></Product>
            </Configure>";

        /// <summary>
        /// Runs one statement on the database's own connection and returns the first column of the
        /// first row, or null when there is no row; statements with no result set also go through
        /// here and their result is ignored.
        /// </summary>
        static object Scalar(Database database, string sql)
        {
            using (DbCommand cmd = database.Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void InstallSchemaMakesEachServerKindAtTheCurrentVersion()
        {
            // Each schema kind gets its own database; installing the same kind again on a database
            // already at the current version must not throw.
            foreach (SchemaKind kind in new[] { SchemaKind.IPN, SchemaKind.Authentication })
            {
                using (Database database = Services.NewDatabase(kind))
                {
                    Assert.Equal(kind, database.SchemaKind);
                    // The System table holds the schema version string that the checked open
                    // compares against.
                    Assert.Equal("6.2.0", Scalar(database, "SELECT [Schema] FROM [System]"));
                    database.InstallSchema(kind);
                }
            }
        }

        [Fact]
        public void SchemaCheckRefusesForeignKindOrVersionAndInstallUpgrades()
        {
            // A random new database name gives an empty database, which the checked open rejects
            // as not an ILS database.
            string connectionString = Services.ConnectionString("t" + Guid.NewGuid().ToString("N"));
            Exception e = Assert.Throws<InvalidDataException>(() => new Database(connectionString, true));
            Assert.Contains("not an ILS database", e.Message);

            // The extra false argument opens the database without the schema check, so the schema
            // can be installed or altered.
            using (Database database = new Database(connectionString, true, false))
            {
                database.InstallSchema(SchemaKind.IPN);
                // Once the IPN schema is in place, installing the other kind over it is refused.
                Assert.Throws<InvalidDataException>(() => database.InstallSchema(SchemaKind.Authentication));
                // Dropping a column and writing 6.0.0 makes the database look older, so the next
                // checked open must report both versions.
                Scalar(database, "ALTER TABLE IpnServer DROP COLUMN APICredentials");
                Scalar(database, "UPDATE [System] SET [Schema]='6.0.0'");
            }
            e = Assert.Throws<InvalidDataException>(() => new Database(connectionString, true));
            Assert.Contains("Expected (6.2.0) got (6.0.0)", e.Message);

            using (Database database = new Database(connectionString, true, false))
            {
                // Installing again upgrades the old database: the checked open succeeds, and
                // APICredentials is back, null after configuration.
                database.InstallSchema(SchemaKind.IPN);
            }
            using (Database database = new Database(connectionString, true))
            {
                Services.Configure(database, File.ReadAllText(Services.ConfigureXml));
                Assert.Null(database.GetIpnServer().APICredentials);
            }

            // an Authentication database upgraded from 5.1.0 takes each key's earliest authentication date
            using (Database database = Services.NewDatabase(SchemaKind.Authentication))
            {
                Services.Configure(database, AuthenticationProducts);
                LicenseKey key = database.GetProduct(7).CreateLicenseKey(1);
                // PC1's first date is moved well back so it is the earliest of the key's two
                // authentications.
                Authentication first = Authenticate(database, key, "PC1");
                first.FirstDate = new DateTime(2020, 1, 1);
                first.Update();
                Authenticate(database, key, "PC2");
                foreach (string column in new[] { "LicenseKey FirstAuthenticationDate", "LicenseKey ChangedDate", "LicenseKey MaxDeauthentications",
                    "LicenseKey ExpiryDate", "LicenseKey ExpiryDays", "LicenseKey NumFloatingLicenses", "LicenseKey BlockTerminalServices",
                    "LicenseKey DetectClonedComputers", "Authentication Status", "Authentication RevokedCount", "Product KeyMaxDeauthentications",
                    "Product ExpiryDays", "Product SetExpiryDateOnAuthentication", "Product KeyNumFloatingLicenses",
                    "Product KeyBlockTerminalServices", "Product KeyDetectClonedComputers" })
                {
                    // Each entry is "Table Column", so replacing the space yields, for example,
                    // "ALTER TABLE Product DROP COLUMN ExpiryDays".
                    Scalar(database, "ALTER TABLE " + column.Replace(" ", " DROP COLUMN "));
                }
                Scalar(database, "UPDATE [System] SET [Schema]='5.1.0'");
                // The upgrade must recreate the dropped columns and fill FirstAuthenticationDate
                // from the earliest authentication, PC1's back-dated one rather than PC2's.
                database.InstallSchema(SchemaKind.Authentication);
                Assert.Equal(new DateTime(2020, 1, 1), Scalar(database, "SELECT FirstAuthenticationDate FROM LicenseKey"));
            }
        }

        [Fact]
        public void ConfigureLoadsLicenseTrackerXmlAndRemovesUnusedProducts()
        {
            // The values checked here, such as distributor, SMTP port, currency, pack quantity and
            // maximum serial number, are those set by the shared configuration XML.
            using (Database database = Services.NewConfiguredDatabase())
            {
                Infralution.Licensing.Data.IpnServer server = database.GetIpnServer();
                Assert.Equal(1, server.Distributor_ID);
                Assert.Equal(2525, server.SmtpPort);
                Assert.Equal("USD", server.DefaultCurrency);
                Assert.Equal("PayPal", database.GetDistributor(1).Name);
                Product pack = database.GetProductByIpnItemNumber("WIDGET5");
                Assert.Equal("Widget 5 Pack", pack.Name);
                Assert.Equal(5, pack.IpnPackageQuantity);
                Assert.Equal(99999, pack.LicenseParameters.MaxSerialNo);
                Assert.NotNull(database.GetProduct(6).AuthenticatedLicenseParameters);

                // The same XML is edited in memory and loaded again: product 5 removed, product 1
                // repriced and product 4 flagged as an upgrade, so Configure must update existing
                // products and delete the unlisted one.
                XmlDocument xml = new XmlDocument();
                xml.Load(Services.ConfigureXml);
                XmlNode addon = xml.SelectSingleNode("/Configure/Product[ID=5]");
                addon.ParentNode.RemoveChild(addon);
                xml.SelectSingleNode("/Configure/Product[ID=1]/IpnCostPerUnit").InnerText = "59.95";
                xml.SelectSingleNode("/Configure/Product[ID=4]").AppendChild(xml.CreateElement("ImportAsUpgrade")).InnerText = "true";
                Services.Configure(database, xml.OuterXml);
                Assert.True(database.GetProduct(4).ImportAsUpgrade);
                Assert.Null(database.GetProduct(5));
                Assert.Equal(59.95m, database.GetProduct(1).IpnCostPerUnit);
                // Only one product carries 59.95, so the price lookup sees the updated row.
                Assert.Single(database.GetProductsByPrice(59.95m));
            }
        }

        [Fact]
        public void ConfigurationKeysAreExchangedOnceUntilReset()
        {
            using (Database database = Services.NewDatabase(SchemaKind.IPN))
            {
                // Two independent key pairs act as two different clients; the first to call
                // ExchangeConfigurationKeys is bound to the database.
                string trackerKey = LicenseUtilities.WriteConfigurationKey(LicenseUtilities.CreateRSACryptoServiceProvider(), false);
                string otherKey = LicenseUtilities.WriteConfigurationKey(LicenseUtilities.CreateRSACryptoServiceProvider(), false);
                string serverKey = database.ExchangeConfigurationKeys(trackerKey);
                // Repeating the exchange with the same key returns the same server key, while a
                // different key is refused until ResetConfigurationKeys.
                Assert.Equal(serverKey, database.ExchangeConfigurationKeys(trackerKey));
                Assert.Throws<InvalidOperationException>(() => database.ExchangeConfigurationKeys(otherKey));

                // the server decrypts what License Tracker encrypts with the key it was given back
                RSACryptoServiceProvider trackerSide = LicenseUtilities.ReadConfigurationKey(serverKey);
                // Encrypt with false uses PKCS#1 v1.5 padding, matching the Decrypt call on the
                // server's key.
                byte[] secret = trackerSide.Encrypt(Encoding.UTF8.GetBytes("activation"), false);
                Assert.Equal("activation", Encoding.UTF8.GetString(database.ServerRsa.Decrypt(secret, false)));
                // The stored client key serialises back to exactly the string that was passed in.
                Assert.Equal(trackerKey, LicenseUtilities.WriteConfigurationKey(database.LicenseTrackerRsa, false));

                database.ResetConfigurationKeys();
                // After the reset, the other key is accepted and yields a new server key.
                Assert.NotEqual(serverKey, database.ExchangeConfigurationKeys(otherKey));
            }
        }

        [Fact]
        public void LicenseKeysShareTheBaseProductSeriesWithInheritedDefaults()
        {
            using (Database database = Services.NewConfiguredDatabase())
            {
                Product widget = database.GetProduct(1);
                // Product 2 draws from product 1's series: its two keys take 10001 and 10002, and
                // the next widget key takes 10003.
                LicenseKey[] packKeys = database.GetProduct(2).CreateLicenseKeys(1, 2);
                LicenseKey widgetKey = widget.CreateLicenseKey(1);
                Assert.Equal(new[] { 10001, 10002, 10003 }, new[] { packKeys[0].SerialNo, packKeys[1].SerialNo, widgetKey.SerialNo });
                // ProductInfo defaults to Standard, and passing Pro yields a different key for the
                // same product.
                Assert.Equal("Standard", packKeys[0].ProductInfo);
                Assert.NotEqual(packKeys[0].Key, packKeys[1].Key);
                Assert.NotEqual(widgetKey.Key, widget.CreateLicenseKey(1, "Pro", null).Key);
                // Serial 10002, looked up through product 1, still reports product 2 as its owner.
                Assert.Equal(2, widget.GetLicenseKey(10002).Product_ID);
                Assert.Null(widgetKey.ExpiryDate);

                // the series wraps at MaxSerialNo
                widget.SetLastSerialNo(99998);
                LicenseKey[] wrapped = widget.CreateLicenseKeys(1, 3);
                Assert.Equal(new[] { 99999, 1, 2 }, new[] { wrapped[0].SerialNo, wrapped[1].SerialNo, wrapped[2].SerialNo });
                Assert.Equal(3, widget.GetNextSerialNo(1));
            }
        }

        [Fact]
        public void AuthenticatedKeysOnTheAuthenticationServerCarryExpiryAndData()
        {
            using (Database database = Services.NewDatabase(SchemaKind.Authentication))
            {
                Services.Configure(database, AuthenticationProducts);
                // The key takes the product's default authentication data and an expiry ExpiryDays
                // (30) ahead in UTC, checked within a tenth of a day either way.
                LicenseKey key = database.GetProduct(7).CreateLicenseKey(1);
                Assert.Equal("site=1", key.AuthenticationData);
                Assert.InRange(key.ExpiryDate.Value, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30.1));
                LicenseKey stored = database.GetLicenseKey(7, key.SerialNo);
                Assert.Equal(key.Key, stored.Key);
                // The stored expiry may differ by up to a second after the database round trip.
                Assert.InRange(stored.ExpiryDate.Value, key.ExpiryDate.Value.AddSeconds(-1), key.ExpiryDate.Value.AddSeconds(1));
            }
        }

        /// <summary>
        /// Inserts an authentication row for one computer with no status set, both dates now and a
        /// count of one; callers change fields and call Update when they need other values.
        /// </summary>
        static Authentication Authenticate(Database database, LicenseKey key, string computer)
        {
            Authentication authentication = new Authentication(database);
            authentication.LicenseKey_ID = key.ID;
            authentication.Computer = computer;
            authentication.IPAddress = "127.0.0.1";
            authentication.FirstDate = authentication.LastDate = DateTime.UtcNow;
            authentication.AuthenticationCount = 1;
            authentication.Insert();
            return authentication;
        }

        [Fact]
        public void AuthenticationRecordsAreKeptWrittenAndDeleted()
        {
            using (Database database = Services.NewDatabase(SchemaKind.Authentication))
            {
                Services.Configure(database, AuthenticationProducts);
                LicenseKey key = database.GetProduct(7).CreateLicenseKey(1);
                Authentication first = Authenticate(database, key, "PC1");
                Authenticate(database, key, "PC2");
                first.AuthenticationCount = 3;
                first.ApplicationData = "v6";
                // Count and application data are saved with Update and then checked through the
                // XML round trip below.
                Assert.True(first.Update());

                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml))
                {
                    key.GetAuthentication("PC1").WriteXml(writer);
                }
                // The authentication written to XML and read into a new object keeps its key link,
                // computer, data, count and Active status.
                Authentication read = new Authentication(database, XmlReader.Create(new StringReader(xml.ToString())));
                Assert.Equal(new object[] { key.ID, "PC1", "v6", 3, AuthenticationStatus.Active },
                             new object[] { read.LicenseKey_ID, read.Computer, read.ApplicationData, read.AuthenticationCount, read.Status });

                // Two authentications are active; after PC2 is deleted, deleting the key also
                // leaves the Authentication table empty.
                Assert.Equal(2, key.ActiveAuthenticationCount());
                key.DeleteAuthentication("PC2");
                Assert.Null(key.GetAuthentication("PC2"));
                key.Delete();
                Assert.Equal(0, Scalar(database, "SELECT COUNT(*) FROM Authentication"));
            }
        }

        [Fact]
        public void CheckAuthenticatedRevokesAndExpiresAndDeactivateBlocksKey()
        {
            using (Database database = Services.NewDatabase(SchemaKind.Authentication))
            {
                Services.Configure(database, AuthenticationProducts);
                LicenseKey key = database.GetProduct(7).CreateLicenseKey(1);
                // start lies a minute in the past, so the rows written during the test fall after
                // it.
                DateTime start = DateTime.UtcNow.AddMinutes(-1);
                Authentication first = Authenticate(database, key, "PC1");
                first.LastDate = DateTime.UtcNow.AddHours(-1);
                first.Update();
                Authentication second = Authenticate(database, key, "PC2");
                // The count is zero before any check fails and two after the PC2 and PC3 refusals
                // below.
                Assert.Equal(0, database.GetLicenseKeyAuthenticationReaderCount(start));
                Assert.True(key.CheckAuthenticated("PC1", true));

                // a deauthenticated computer is revoked and counted
                second.Status = AuthenticationStatus.Deauthenticated;
                second.Update();
                // PC2 is refused as deauthenticated and PC3 for having no row. Each refusal adds
                // one to the key's revoked count, giving 2, while only PC2's own row gets
                // RevokedCount 1.
                Assert.False(key.CheckAuthenticated("PC2", true));
                Assert.False(key.CheckAuthenticated("PC3", true));
                Assert.Equal(1, key.GetAuthentication("PC2").RevokedCount);
                Assert.Equal(2, database.GetLicenseKey(7, key.SerialNo).RevokedAuthenticationCount);
                Assert.Equal(2, database.GetLicenseKeyAuthenticationReaderCount(start));

                // an expired key authenticates only when the expiry is not checked
                key.ExpiryDate = DateTime.UtcNow.AddDays(-1);
                key.Update();
                // With the expiry in the past, the check fails when expiry is checked and passes
                // when it is not.
                Assert.False(key.CheckAuthenticated("PC1", true));
                Assert.True(key.CheckAuthenticated("PC1", false));

                // Deactivate leaves no active authentications, counts both as deactivated (one of
                // them since start) and sets MaxAuthentications to zero.
                key.Deactivate();
                Assert.Equal(0, key.ActiveAuthenticationCount());
                Assert.Equal(2, key.DeactivatedAuthenticationCount());
                Assert.Equal(1, key.DeactivatedAuthenticationCount(start));
                Assert.Equal(0, database.GetLicenseKey(7, key.SerialNo).MaxAuthentications);
            }
        }

        [Fact]
        public void SalesKeepTheirKeysAndAreReadAndExportedSinceADate()
        {
            using (Database database = Services.NewConfiguredDatabase())
            {
                DateTime start = DateTime.UtcNow.AddMinutes(-1);
                Customer customer = new Customer(database);
                customer.LastName = "Buyer";
                customer.Email = "buyer@example.com";
                customer.Insert();
                Assert.Equal(customer.ID, database.GetCustomerByEmail("buyer@example.com").ID);

                // Two sales share reference R1 ten seconds apart; the latest by reference is the
                // second.
                Sale first = NewSale(database, customer, "R1", DateTime.UtcNow.AddSeconds(-10));
                Sale latest = NewSale(database, customer, "R1", DateTime.UtcNow);
                LicenseKey[] keys = database.GetProduct(1).CreateLicenseKeys(1, 2);
                first.AddLicenseKeys(keys);
                // Two keys are linked and the first removed, leaving only the second on the sale.
                first.RemoveLicenseKey(keys[0]);
                Assert.Equal(keys[1].Key, Assert.Single(first.GetLicenseKeys()).Key);
                Assert.Equal(latest.ID, database.GetLatestSaleByReference("R1").ID);
                Assert.True(database.SaleWithReferenceExists("R1"));
                Assert.False(database.SaleWithReferenceExists("R2"));

                // Both sales fall after start and none after a minute from now.
                Assert.Equal(2, database.GetSaleReaderCount(start));
                Assert.Equal(0, database.GetSaleReaderCount(DateTime.UtcNow.AddMinutes(1)));
                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml))
                {
                    // The sales read since start and one key are written under a single Export
                    // element; the key is then found by ReadToFollowing and parsed back.
                    writer.WriteStartElement("Export");
                    using (DbDataReader reader = database.OpenSaleReader(start))
                    {
                        while (reader.Read()) new Sale(database, reader).WriteXml(writer);
                    }
                    keys[1].WriteXml(writer);
                    writer.WriteEndElement();
                }
                XmlReader xmlReader = XmlReader.Create(new StringReader(xml.ToString()));
                xmlReader.ReadToFollowing("LicenseKey");
                LicenseKey read = new LicenseKey(database, xmlReader);
                Assert.Equal(new object[] { keys[1].Key, keys[1].SerialNo, "Standard" }, new object[] { read.Key, read.SerialNo, read.ProductInfo });
                // Each exported sale writes its Reference, so R1 appears twice.
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(xml.ToString(), "<Reference>R1</Reference>").Count);

                first.RemoveAllLicenseKeys();
                Assert.Empty(first.GetLicenseKeys());
            }
        }

        static Sale NewSale(Database database, Customer customer, string reference, DateTime date)
        {
            Sale sale = new Sale(database);
            sale.Product_ID = 1;
            sale.Distributor_ID = 1;
            sale.Customer_ID = customer.ID;
            sale.Reference = reference;
            sale.Quantity = 1;
            sale.Price = 49.95m;
            sale.Date = date;
            sale.Insert();
            return sale;
        }

        [Fact]
        public void DeletesCascadeToSalesKeysAndTheirLinks()
        {
            using (Database database = Services.NewConfiguredDatabase())
            {
                Customer customer = new Customer(database);
                customer.LastName = "Buyer";
                customer.Insert();
                Sale sale = NewSale(database, customer, "R1", DateTime.UtcNow);
                sale.AddLicenseKeys(database.GetProduct(1).CreateLicenseKeys(1, 2));
                // Deleting the sale with raw SQL also clears its LicenseKeySale rows, so the links
                // go with the sale.
                Scalar(database, "DELETE FROM Sale WHERE ID=" + sale.ID);
                Assert.Equal(0, Scalar(database, "SELECT COUNT(*) FROM LicenseKeySale"));

                // A second sale holds a product 2 key. Removing product 1 and every product whose
                // parent is 1 from the configuration must also remove that sale, its key and their
                // link.
                NewSale(database, customer, "R2", DateTime.UtcNow).AddLicenseKeys(database.GetProduct(2).CreateLicenseKeys(1, 1));
                XmlDocument xml = new XmlDocument();
                xml.Load(Services.ConfigureXml);
                foreach (XmlNode product in xml.SelectNodes("/Configure/Product[ID=1 or Parent_ID=1]"))
                {
                    product.ParentNode.RemoveChild(product);
                }
                Services.Configure(database, xml.OuterXml);
                Assert.Equal(0, Scalar(database, "SELECT COUNT(*) FROM Sale"));
                Assert.Equal(0, Scalar(database, "SELECT COUNT(*) FROM LicenseKey"));
                Assert.Equal(0, Scalar(database, "SELECT COUNT(*) FROM LicenseKeySale"));
            }
        }
    }
}
