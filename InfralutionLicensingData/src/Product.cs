using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Xml;

using Infralution.Licensing.ASP;
using Infralution.Licensing.CustomGenerator;

namespace Infralution.Licensing.Data
{
    /// <summary>
    /// Represents the different types of license
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// Uses the Infralution encrypted license product
        /// </summary>
        EncryptedLicense,

        /// <summary>
        /// Uses the Infralution authenticated license product
        /// </summary>
        AuthenticatedLicense,

        /// <summary>
        /// Uses a third party license (no key is generated)
        /// </summary>
        None = 3
    }

    /// <summary>
    /// Represents a product that can be licensed using the Infralution .NET License Tracker system
    /// </summary>
    public class Product
    {
        #region private members
        /// <summary>
        /// Database used for all reads and writes. The private constructor guarantees it is never
        /// null.
        /// </summary>
        Database _database;
        /// <summary>
        /// Parent loaded on first use and cached. Changing Parent_ID afterwards does not refresh
        /// it.
        /// </summary>
        Product _parentProduct;
        /// <summary>
        /// Parsed lazily from _parametersText. Only the base product's copy is ever used.
        /// </summary>
        EncryptedLicenseParameters _parameters;
        /// <summary>
        /// Raw parameter text as stored in the LicenseParameters column.
        /// </summary>
        string _parametersText;
        AuthenticationService _authenticationService;
        #endregion

        #region public properties

        /// <summary>
        /// The ID of this product
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// The display name of this product
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The ID of the Parent product (null for a base product)
        /// </summary>
        public int? Parent_ID { get; set; }

        /// <summary>
        /// The type of license the product uses
        /// </summary>
        public LicenseType LicenseType { get; set; }

        /// <summary>
        /// The name of the item as displayed in the IPN sales table
        /// </summary>
        public string IpnItemName { get; set; }

        /// <summary>
        /// The Item Number in the IPN sales table to use for this item
        /// </summary>
        public string IpnItemNumber { get; set; }

        /// <summary>
        /// The currency to display in the IPN sales page
        /// </summary>
        public string IpnCurrency { get; set; }

        /// <summary>
        /// The cost per additional node to display in IPN
        /// </summary>
        public decimal IpnCostPerUnit { get; set; }

        /// <summary>
        /// The default product Info to use for product keys
        /// </summary>
        public string DefaultProductInfo { get; set; }

        /// <summary>
        /// The default authentication data to use for product keys
        /// </summary>
        public string DefaultAuthenticationData { get; set; }

        /// <summary>
        /// The (optional) custom generator to use to create keys for this product.
        /// </summary>
        public string IpnCustomGenerator { get; set; }

        /// <summary>
        /// The (optional) URL of an email template for this product
        /// </summary>
        public string IpnEmailTemplate { get; set; }

        /// <summary>
        /// The (optional) URL of a download location for this product
        /// </summary>
        public string IpnDownloadLocation { get; set; }

        /// <summary>
        /// The (optional) password required to access the download
        /// </summary>
        public string IpnDownloadPassword { get; set; }

        /// <summary>
        /// True if this is an upgrade product
        /// </summary>
        public bool IpnIsUpgrade { get; set; }

        /// <summary>
        /// The number of units in a package of this product (when
        /// licenses are purchased).
        /// </summary>
        public int IpnPackageQuantity { get; set; }

        /// <summary>
        /// The (optional) ItemNumber for the product which is acceptable as a pre-requisite for this product.
        /// </summary>
        public string IpnPrerequisiteItemNumber { get; set; }

        /// <summary>
        /// True if this variant is to be imported as an upgrade
        /// </summary>
        public bool ImportAsUpgrade { get; set; }

        /// <summary>
        /// True if this variant is to be imported by the parent product.
        /// </summary>
        public bool ImportAsParentProduct { get; set; }

        /// <summary>
        /// The (optional) maximum number of authentications for keys.
        /// </summary>
        public int? KeyMaxAuthentications { get; set; }

        /// <summary>
        /// The (optional) maximum number of de-authentications for keys.
        /// </summary>
        public int? KeyMaxDeauthentications { get; set; }

        /// <summary>
        /// The (optional) number of floating licenses available for keys.
        /// </summary>
        public int? KeyNumFloatingLicenses { get; set; }
        
        /// <summary>
        /// The (optional) number of days after authentication that the
        /// key expires.
        /// </summary>
        public int? ExpiryDays { get; set; }

        /// <summary>
        /// If true, then the key uses expiry days rather than expiry date.
        /// </summary>
        public bool SetExpiryDateOnAuthentication { get; set; }

        /// <summary>
        /// Set to true to block terminal services clients for this product
        /// </summary>
        public bool? KeyBlockTerminalServices { get; set; }

        /// <summary>
        /// Set to true to detect cloned computers for keys of this product
        /// </summary>
        public bool? KeyDetectClonedComputers { get; set; }

        /// <summary>
        /// Any comments about this product
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// True if this product has a parent product
        /// </summary>
        public bool HasParent { get { return Parent_ID.HasValue; } }

        /// <summary>
        /// True if this product is a base product
        /// </summary>
        public bool IsBaseProduct { get { return !Parent_ID.HasValue; } }

        /// <summary>
        /// The parent product for this product (or null if this is a base product)
        /// </summary>
        public Product ParentProduct
        {
            get
            {
                // If GetProduct returns null, nothing is cached and the lookup repeats on the next
                // access.
                if ((_parentProduct == null) && (this.HasParent))
                {
                    _parentProduct = _database.GetProduct(Parent_ID.Value);
                }
                return _parentProduct;
            }
        }

        /// <summary>
        /// The base product for this product, either this product or the last parent product.
        /// </summary>
        public Product BaseProduct
        {
            get {
                // Parent_ID chains must end at a base product. A cycle would recurse until the
                // stack overflows.
                Product parent = this.ParentProduct;
                if (parent == null)
                {
                    return this;
                }
                else
                {
                    return parent.BaseProduct;
                }
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Get the variants of this product
        /// </summary>
        /// <returns>List of product variants</returns>
        public List<Product> GetVariants()
        {
            // Builds new Product objects on every call. The reader is disposed before the list is
            // returned.
            List<Product> variants = new List<Product>();
            using (DbDataReader reader = _database.OpenProductVariantReader(this.ID))
            {
                while (reader.Read())
                {
                    variants.Add(new Product(_database, reader));
                }
            }
            return variants;
        }

        /// <summary>
        /// Get the key with the specified serial number 
        /// </summary>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        public LicenseKey GetLicenseKey(int serialNo)
        {
            // Searches this product first, then each variant depth-first. The first match wins,
            // and null means no product in the tree has that serial number.
            LicenseKey key = _database.GetLicenseKey(this.ID, serialNo);
            if (key == null)
            {
                // search variants
                foreach (Product variant in this.GetVariants())
                {
                    key = variant.GetLicenseKey(serialNo);
                    if (key != null)
                    {
                        break;
                    }
                }
            } 
            return key;
        }

        /// <summary>
        /// The encrypted license parameters to use for this product
        /// </summary>
        public EncryptedLicenseParameters LicenseParameters
        {
            get
            {
                // Variants always use the base product's parameters, since they share its serial
                // number series. Their own _parametersText is ignored here.
                if (this.HasParent)
                {
                    return this.ParentProduct.LicenseParameters;
                }
                else
                {
                    // Parsed once and cached. Null when no parameter text was loaded.
                    if (_parameters == null && _parametersText != null)
                    {
                        _parameters = LicenseUtilities.ReadLicenseParameters(_parametersText);
                    }
                    return _parameters;
                }
            }
        }


        /// <summary>
        /// Get the authenticated license parameters to use for this product
        /// </summary>
        public AuthenticatedLicenseParameters AuthenticatedLicenseParameters
        {
            // Null when the parameters are absent or are not authenticated-license parameters.
            get { return this.LicenseParameters as AuthenticatedLicenseParameters; }
        }

        /// <summary>
        /// Constructs a product from the given database table row
        /// </summary>
        /// <param name="database"></param>
        /// <param name="reader"></param>
        public Product(Database database, DbDataReader reader) :
            this(database)
        {
            // Columns read with a direct cast must be non-null. The parameter text is kept raw and
            // parsed on first use.
            this.ID = (int)reader["ID"];
            this.Name = reader["Name"] as string;
            // The column is unboxed straight to the enum, so it must hold a boxed int. Stored
            // numbers must keep matching the enum values, and XML uses the names, so neither may
            // be renumbered or renamed.
            this.LicenseType = (LicenseType)reader["LicenseType"];
            _parametersText = reader["LicenseParameters"] as string;
            this.Parent_ID = Database.ReadNullableInt32(reader, "Parent_ID");
            this.IpnItemName = reader["IpnItemName"] as string;
            this.IpnItemNumber = reader["IpnItemNumber"] as string;
            this.IpnCurrency = reader["IpnCurrency"] as string;
            this.IpnCostPerUnit = (decimal)reader["IpnCostPerUnit"];
            this.DefaultProductInfo = reader["DefaultProductInfo"] as string;
            this.DefaultAuthenticationData = reader["DefaultAuthenticationData"] as string;
            this.IpnCustomGenerator = reader["IpnCustomGenerator"] as string;
            this.IpnIsUpgrade = (bool)reader["IpnIsUpgrade"];
            this.IpnPackageQuantity = (int)reader["IpnPackageQuantity"];
            this.IpnEmailTemplate = reader["IpnEmailTemplate"] as string;
            this.IpnDownloadLocation = reader["IpnDownloadLocation"] as string;
            this.IpnDownloadPassword = reader["IpnDownloadPassword"] as string;
            this.IpnPrerequisiteItemNumber = reader["IpnPrerequisiteItemNumber"] as string;
            this.ImportAsUpgrade = (bool)reader["ImportAsUpgrade"];
            this.ImportAsParentProduct = (bool)reader["ImportAsParentProduct"];
            this.KeyMaxAuthentications = Database.ReadNullableInt32(reader, "KeyMaxAuthentications");
            this.KeyMaxDeauthentications = Database.ReadNullableInt32(reader, "KeyMaxDeauthentications");
            this.KeyNumFloatingLicenses = Database.ReadNullableInt32(reader, "KeyNumFloatingLicenses");
            this.KeyBlockTerminalServices = Database.ReadNullableBool(reader, "KeyBlockTerminalServices");
            this.KeyDetectClonedComputers = Database.ReadNullableBool(reader, "KeyDetectClonedComputers");
            this.ExpiryDays = Database.ReadNullableInt32(reader, "ExpiryDays");
            this.SetExpiryDateOnAuthentication = (bool)reader["SetExpiryDateOnAuthentication"];
            this.Comments = reader["Comments"] as string;
        }

        /// <summary>
        /// Constructs a product by reading  from an XML file
        /// </summary>
        /// <param name="database"></param>
        /// <param name="xmlReader"></param>
        public Product(Database database, XmlReader xmlReader) :
            this(database)
        {
            // Unlike LicenseKey, the ID is read from XML. A non-LicenseTracker Insert keeps it.
            xmlReader.ReadStartElement("Product");
            while (xmlReader.IsStartElement())
            {
                switch (xmlReader.Name)
                {
                    case "ID": this.ID = xmlReader.ReadElementContentAsInt(); break;
                    case "Name": this.Name = xmlReader.ReadElementString(); break;
                    // Enum.Parse is case-sensitive here and also accepts a numeric string.
                    case "LicenseType": this.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), xmlReader.ReadElementString()); break;
                    case "AuthenticatedLicenseParameters":
                        // The parameter element is turned back into text, so the product is stored
                        // the same way as one loaded from the database. _parameters stays null
                        // until first use.
                        AuthenticatedLicenseParameters authParams = new AuthenticatedLicenseParameters();
                        authParams.Read(xmlReader);
                        _parametersText = authParams.WriteToString(true, true);
                        break;
                    case "EncryptedLicenseParameters":
                        EncryptedLicenseParameters encryptedParams = new EncryptedLicenseParameters();
                        encryptedParams.Read(xmlReader);
                        _parametersText = encryptedParams.WriteToString(true);
                        break;
                    case "Parent_ID": this.Parent_ID = xmlReader.ReadElementContentAsInt(); break;
                    case "IpnItemName": this.IpnItemName = xmlReader.ReadElementString(); break;
                    case "IpnItemNumber": this.IpnItemNumber = xmlReader.ReadElementString(); break;
                    case "IpnCurrency": this.IpnCurrency = xmlReader.ReadElementString(); break;
                    // The invariant culture makes '.' the decimal separator whatever the server's
                    // locale.
                    case "IpnCostPerUnit": this.IpnCostPerUnit = decimal.Parse(xmlReader.ReadElementString(), CultureInfo.InvariantCulture); break;
                    case "DefaultProductInfo": this.DefaultProductInfo = xmlReader.ReadElementString(); break;
                    case "DefaultAuthenticationData": this.DefaultAuthenticationData = xmlReader.ReadElementString(); break;
                    case "IpnCustomGenerator": this.IpnCustomGenerator = xmlReader.ReadElementString(); break;
                    case "IpnIsUpgrade": this.IpnIsUpgrade = bool.Parse(xmlReader.ReadElementString()); break;
                    case "IpnPackageQuantity": this.IpnPackageQuantity = xmlReader.ReadElementContentAsInt(); break;
                    case "IpnEmailTemplate": this.IpnEmailTemplate = xmlReader.ReadElementString(); break;
                    case "IpnDownloadLocation": this.IpnDownloadLocation = xmlReader.ReadElementString(); break;
                    case "IpnDownloadPassword": this.IpnDownloadPassword = xmlReader.ReadElementString(); break;
                    case "IpnPrerequisiteItemNumber": this.IpnPrerequisiteItemNumber = xmlReader.ReadElementString(); break;
                    case "ImportAsUpgrade": this.ImportAsUpgrade = bool.Parse(xmlReader.ReadElementString()); break;
                    case "ImportAsParentProduct": this.ImportAsParentProduct = bool.Parse(xmlReader.ReadElementString()); break;
                    case "KeyMaxAuthentications": this.KeyMaxAuthentications = xmlReader.ReadElementContentAsInt(); break;
                    case "KeyMaxDeauthentications": this.KeyMaxDeauthentications = xmlReader.ReadElementContentAsInt(); break;
                    case "KeyNumFloatingLicenses": this.KeyNumFloatingLicenses = xmlReader.ReadElementContentAsInt(); break;
                    case "KeyBlockTerminalServices": this.KeyBlockTerminalServices = bool.Parse(xmlReader.ReadElementString()); break;
                    case "KeyDetectClonedComputers": this.KeyDetectClonedComputers = bool.Parse(xmlReader.ReadElementString()); break;
                    case "ExpiryDays": this.ExpiryDays = xmlReader.ReadElementContentAsInt(); break;
                    case "SetExpiryDateOnAuthentication": this.SetExpiryDateOnAuthentication = bool.Parse(xmlReader.ReadElementString()); break;
                    case "Comments": this.Comments = xmlReader.ReadElementString(); break;
                    default: xmlReader.Skip(); break;
                }
            }
            xmlReader.ReadEndElement();
        }

        /// <summary>
        /// Update this product to the database 
        /// </summary>
        public bool Update()
        {
            // ID and LastSerialNo are not in the field list, so an update never overwrites the
            // serial number counter.
            return _database.Update("Product", this.ID, GetFieldValues());
        }

        /// <summary>
        /// Insert a new product to the database
        /// </summary>
        public void Insert()
        {
            // Under the LicenseTracker schema the database assigns the ID. Otherwise the existing
            // ID, for example one read from XML, is inserted explicitly.
            if (_database.SchemaKind == SchemaKind.LicenseTracker)
            {
                this.ID = _database.InsertAndGetID("Product", GetFieldValues());
            }
            else
            {
                _database.Insert("Product", this.ID, GetFieldValues());
            }
        }

        /// <summary>
        /// Update this product in the database or, if it does not exist, insert it.
        /// </summary>
        public void UpdateOrInsert()
        {
            // A false result from Update is taken to mean no row exists yet.
            if (!this.Update())
            {
                this.Insert();
            }
        }

        /// <summary>
        /// Get the next available serial number for this product and increment the last serial number allocated.
        /// </summary>
        /// <param name="increment">The number to increment the last Serial No used by</param>
        public int GetNextSerialNo(int increment)
        {
            // Serial numbers run from 1 to MaxSerialNo and wrap. With MaxSerialNo 1000,
            // LastSerialNo 998 and increment 5: the first number is 999, the block ends at
            // 999+4=1003-1000=3, 999 is returned, and LastSerialNo becomes 3.
            int nextSerialNo;
            if (this.HasParent)
            {
                // each product uses the serialNo series of its parent
                nextSerialNo = ParentProduct.GetNextSerialNo(increment);
            }
            else
            {
                // The check only runs on the base product, but variants delegate to it, so every
                // path is covered.
                if (increment < 1)
                {
                    throw new ArgumentOutOfRangeException("increment", "Increment must be one or greater");
                }

                // use transactions to make sure we don't get concurrency issues 
                long firstSerialNo = 0;
                // The base product must have license parameters, or this throws
                // NullReferenceException.
                long maxSerialNo = LicenseParameters.MaxSerialNo;
                using (DbCommand command = _database.Connection.CreateCommand())
                {
                    // Optimistic concurrency: if another process moved LastSerialNo between the
                    // read and the update, the conditional UPDATE changes no rows and the loop
                    // reads again.
                    do
                    {
                        // get the last serial no issued for this base product
                        command.CommandText = "SELECT LastSerialNo FROM Product WHERE ID=@pID";
                        // The same command runs both statements, so its parameters are reset each
                        // time.
                        command.Parameters.Clear();
                        Database.AddInputParameter(command, "pID", ID);
                        // The product row must exist with a non-null LastSerialNo. Otherwise the
                        // scalar is null or DBNull and the cast throws.
                        int lastSerialNo = (int)command.ExecuteScalar();

                        // increment this to get the next serial number
                        firstSerialNo = lastSerialNo + 1;
                        // A LastSerialNo at MaxSerialNo wraps the series back to 1.
                        if (firstSerialNo > maxSerialNo)
                        {
                            firstSerialNo = 1;
                        }
                        // Worked in long so the addition cannot overflow. A single subtraction
                        // handles blocks of up to MaxSerialNo numbers.
                        long lastSerialNoForProduct = firstSerialNo + (increment - 1);
                        if (lastSerialNoForProduct > maxSerialNo)
                        {
                            lastSerialNoForProduct -= maxSerialNo;
                        }

                        // update the last serial number.  This is conditional on the value remaining
                        // unchanged between the query and the update.  If it has changed another process
                        // has modified the license key and we need to repeat this query which simulates a transaction
                        command.CommandText = "UPDATE Product SET LastSerialNo=@pNewSerialNo WHERE ID=@pID AND LastSerialNo=@pLastSerialNo";
                        command.Parameters.Clear();
                        Database.AddInputParameter(command, "pNewSerialNo", lastSerialNoForProduct);
                        Database.AddInputParameter(command, "pID", ID);
                        Database.AddInputParameter(command, "pLastSerialNo", lastSerialNo);
                    }
                    while (command.ExecuteNonQuery() == 0);
                }
                // Always within 1..MaxSerialNo here, so the cast cannot lose data.
                nextSerialNo = (int)firstSerialNo;
            }
            return nextSerialNo;
        }

        /// <summary>
        /// set the last serial no
        /// </summary>
        public void SetLastSerialNo(int lastSerialNo)
        {
            // Unconditional write that bypasses the compare-and-set in GetNextSerialNo. The next
            // allocation starts at lastSerialNo + 1, and only this product's own row is changed.
            using (DbCommand command = _database.Connection.CreateCommand())
            {
                command.CommandText = "UPDATE Product SET LastSerialNo=@pLastSerialNo WHERE ID=@pID";
                Database.AddInputParameter(command, "pLastSerialNo", lastSerialNo);
                Database.AddInputParameter(command, "pID", ID);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Create a license key for this product
        /// </summary>
        /// <param name="distributorID">The distributor to which the key is to be issued</param>
        /// <param name="data">The information masked into the license key - i.e. the license data</param>
        public LicenseKey CreateLicenseKey(int distributorID, CustomGeneratorData data)
        {
            // The serial number is consumed in the database even if key creation throws
            // afterwards.
            int serialNo = GetNextSerialNo(1);
            return CreateLicenseKey(distributorID, data, serialNo);
        }

        /// <summary>
        /// Create a license key with the given product info and authentication data
        /// </summary>
        /// <param name="distributorID">The distributor to which the key is to be issued</param>
        /// <param name="productInfo">The product info</param>
        /// <param name="authenticationData">The authentication data</param>
        public LicenseKey CreateLicenseKey(int distributorID, string productInfo, string authenticationData)
        {
            // Only the expiry settings come from the product here. The Key* limit getters are not
            // consulted.
            CustomGeneratorData data = new CustomGeneratorData(Name);
            data.ProductInfo = productInfo;
            data.AuthenticationData = authenticationData;
            data.ExpiryDate = this.GetKeyExpiryDate();
            data.ExpiryDays = this.GetKeyExpiryDays();
            return CreateLicenseKey(distributorID, data);
        }

        /// <summary>
        /// Create a license key with the default product info and authentication setup for this product
        /// </summary>
        /// <param name="distributorID">The distributor to which the key is to be issued</param>
        public LicenseKey CreateLicenseKey(int distributorID)
        {
            string productInfo = GetDefaultProductInfo();
            string authenticationData = GetDefaultAuthenticationData();
            return CreateLicenseKey(distributorID, productInfo, authenticationData);
        }

        /// <summary>
        /// Create a set of license keys for this product
        /// </summary>
        /// <param name="distributorID">The distributor to which the keys are to be issued</param>
        /// <param name="data">The license data masked into the license keys</param>
        /// <param name="count">The number of keys to create</param>
        public LicenseKey[] CreateLicenseKeys(int distributorID, CustomGeneratorData data, int count)
        {
            // count must be at least 1. Zero fails in GetNextSerialNo, and a negative count throws
            // when the array is allocated.
            LicenseKey[] keys = new LicenseKey[count];

            // allocate a block of serial nos, this method prevents threading problems
            // when keys are being created on different threads (or by another process)
            int nextSerialNo = GetNextSerialNo(count);

            for (int i = 0; i < count; i++)
            {
                keys[i] = CreateLicenseKey(distributorID, data, nextSerialNo);
                // Wraps the same way as GetNextSerialNo, so the keys use exactly the reserved
                // block. With MaxSerialNo 1000 and a first number of 999, five keys get 999, 1000,
                // 1, 2, 3.
                if (nextSerialNo >= LicenseParameters.MaxSerialNo)
                {
                    nextSerialNo = 1;
                }
                else
                {
                    nextSerialNo++;
                }
            }
            return keys;
        }

        /// <summary>
        /// Create a set of license keys for this product with a given product info and authentication data
        /// </summary>
        /// <param name="distributorID">The distributor to which the keys are to be issued</param>
        /// <param name="productInfo">The product info</param>
        /// <param name="authenticationData">The authentication data</param>
        /// <param name="count">The number of keys to create</param>
        public LicenseKey[] CreateLicenseKeys(int distributorID, string productInfo, string authenticationData, int count)
        {
            CustomGeneratorData data = new CustomGeneratorData(Name);
            data.ProductInfo = productInfo;
            data.AuthenticationData = authenticationData;
            data.ExpiryDate = this.GetKeyExpiryDate();
            data.ExpiryDays = this.GetKeyExpiryDays();
            return CreateLicenseKeys(distributorID, data, count);
        }

        /// <summary>
        /// Create a set of license keys for this product with default product info and authentication settings
        /// </summary>
        /// <param name="distributorID">The distributor to which the keys are to be issued</param>
        /// <param name="count">The number of keys to create</param>
        public LicenseKey[] CreateLicenseKeys(int distributorID, int count)
        {
            string productInfo = GetDefaultProductInfo();
            string authenticationData = GetDefaultAuthenticationData();
            return CreateLicenseKeys(distributorID, productInfo, authenticationData, count);
        }

        /// <summary>
        /// Get the product to pass on to the ISale handler
        /// </summary>
        /// <returns></returns>
        public Product GetSaleProduct()
        {
            // check that the variant is to be imported as the parent product
            if (this.ImportAsParentProduct && this.HasParent)
            {
                // Climbs until it reaches an ancestor that is not imported as its parent.
                return ParentProduct.GetSaleProduct();
            }
            else
            {
                return this;
            }
        }
        #endregion

        #region IPN Properties

        /// <summary>
        /// The custom generator to use to create keys for this product.  This
        /// looks at the parent product custom generator if none is specified
        /// on this product.
        /// </summary>
        public ICustomGenerator GetIpnCustomGenerator()
        {
            ICustomGenerator generator = null;
            // An empty string counts as unset, so the parent's generator is used. The result is
            // null if no product in the chain names one.
            if (string.IsNullOrEmpty(this.IpnCustomGenerator))
            {
                if (ParentProduct != null)
                {
                    generator = ParentProduct.GetIpnCustomGenerator();
                }
            }
            else
            {
                // Type.GetType needs an assembly-qualified name unless the type is in the calling
                // assembly or the core library.
                Type customGeneratorType = Type.GetType(IpnCustomGenerator);
                if (customGeneratorType == null)
                {
                    throw new TypeLoadException(string.Format("Cannot load CustomGenerator type ({0})", IpnCustomGenerator));
                }
                // A new instance is created on every call. The type needs a public parameterless
                // constructor.
                generator = customGeneratorType.Assembly.CreateInstance(customGeneratorType.FullName) as ICustomGenerator;
                if (generator == null)
                {
                    throw new InvalidCastException(string.Format("CustomGenerator type ({0}) does not implement ICustomGenerator interface", IpnCustomGenerator));
                }
            }
            return generator;
        }

        /// <summary>
        /// The default product info to use when creating a key for this products
        /// </summary>
        public string GetDefaultProductInfo()
        {
            // Only null inherits from the parent. An empty string is kept and stops the lookup,
            // unlike the Ipn getters.
            string productInfo = DefaultProductInfo;
            if (productInfo == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    productInfo = parent.GetDefaultProductInfo();
                }
            }
            return productInfo;
        }

        /// <summary>
        /// The default authentication data to use when creating a key for this products
        /// </summary>
        public string GetDefaultAuthenticationData()
        {
            string authenticationData = DefaultAuthenticationData;
            if (authenticationData == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    authenticationData = parent.GetDefaultAuthenticationData();
                }
            }
            return authenticationData;
        }

        /// <summary>
        /// Get the maximum number of authentications for a key for this product
        /// </summary>
        public int? GetKeyMaxAuthentications()
        {
            // Null means inherit, while 0 is a real value and is kept. The same rule holds for the
            // other Key* getters below.
            int? max = KeyMaxAuthentications;
            if (max == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    max = parent.GetKeyMaxAuthentications();
                }
            }
            return max;
        }

        /// <summary>
        /// Get the maximum number of deauthentications for a key for this product
        /// </summary>
        public int? GetKeyMaxDeauthentications()
        {
            int? max = KeyMaxDeauthentications;
            if (max == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    max = parent.GetKeyMaxDeauthentications();
                }
            }
            return max;
        }

        /// <summary>
        /// Get the number of floating license for a key for this product
        /// </summary>
        public int? GetKeyNumFloatingLicenses()
        {
            int? num = KeyNumFloatingLicenses;
            if (num == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    num = parent.GetKeyNumFloatingLicenses();
                }
            }
            return num;
        }

        /// <summary>
        /// Get the setting for blocking terminal servcies for this product
        /// </summary>
        public bool? GetKeyBlockTerminalServices()
        {
            bool? blockTerminalServices = KeyBlockTerminalServices;
            if (blockTerminalServices == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    blockTerminalServices = parent.GetKeyBlockTerminalServices();
                }
            }
            return blockTerminalServices;
        }

        /// <summary>
        /// Get the setting for detecting cloned computers
        /// </summary>
        /// <returns></returns>
        public bool? GetKeyDetectClonedComputers()
        {
            bool? detectClonedComputers = KeyDetectClonedComputers;
            if (detectClonedComputers == null)
            {
                Product parent = ParentProduct;
                if (parent != null)
                {
                    detectClonedComputers = parent.GetKeyDetectClonedComputers();
                }
            }
            return detectClonedComputers;
        }

        /// <summary>
        /// The item number on IPN to use for this product - uses the parent product item number
        /// if not specified.
        /// </summary>
        public string GetIpnItemNumber()
        {
            // Empty and null both count as unset here. The result is null when no product in the
            // chain has a value.
            if(!string.IsNullOrEmpty(this.IpnItemNumber))
            {
                return this.IpnItemNumber;
            }
            else if(this.HasParent)
            {
                return this.ParentProduct.GetIpnItemNumber();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The item name for this product - uses the parent product item name
        /// if not specified.
        /// </summary>
        public string GetIpnItemName()
        {
            if(!string.IsNullOrEmpty(this.IpnItemName))
            {
                return this.IpnItemName;
            }
            else if(this.HasParent)
            {
                return this.ParentProduct.GetIpnItemName();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The currency for this product - uses the parent product currency
        /// if not specified.
        /// </summary>
        public string GetIpnCurrency()
        {
            if(!string.IsNullOrEmpty(this.IpnCurrency))
            {
                return this.IpnCurrency;
            }
            else if(this.HasParent)
            {
                return this.ParentProduct.GetIpnCurrency();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The email template URL for this product - uses the parent product 
        /// email template URL if not specified.
        /// </summary>
        public string GetIpnEmailTemplate()
        {
            if(!string.IsNullOrEmpty(this.IpnEmailTemplate))
            {
                return this.IpnEmailTemplate;
            }
            else if(this.HasParent)
            {
                return this.ParentProduct.GetIpnEmailTemplate();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The download location URL for this product - uses the parent product 
        /// download location if not specified.
        /// </summary>
        public string GetIpnDownloadLocation()
        {
            if(!string.IsNullOrEmpty(this.IpnDownloadLocation))
            {
                return this.IpnDownloadLocation;
            }
            else if(this.HasParent)
            {
                return this.ParentProduct.GetIpnDownloadLocation();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The download location URL password for this product - uses the parent product 
        /// download password if not specified.
        /// </summary>
        public string GetIpnDownloadPassword()
        {
            if(!string.IsNullOrEmpty(this.IpnDownloadPassword))
            {
                return this.IpnDownloadPassword;
            }
            else if(this.HasParent)
            {
                return this.ParentProduct.GetIpnDownloadPassword();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The prerequisite item number for this product - uses the parent product 
        /// prerequisite item number if not specified.
        /// </summary>
        public string GetIpnPrerequisiteItemNumber()
        {
            if (!string.IsNullOrEmpty(this.IpnPrerequisiteItemNumber))
            {
                return this.IpnPrerequisiteItemNumber;
            }
            else if (this.HasParent)
            {
                return this.ParentProduct.GetIpnPrerequisiteItemNumber();
            }
            else
            {
                return null;
            }
        }

         /// <summary>
         /// Check whether this product matches the given prerequisite item number
         /// </summary>
        public bool MatchesIpnPrerequisite(string prerequisiteItemNumber)
        {
            bool match = false;
            // An upgrade product never matches, and it also stops the search up the chain.
            if (!this.IpnIsUpgrade)
            {
                // Compares this product's own item number, not the inherited one. A null
                // prerequisite therefore matches a product whose IpnItemNumber is null.
                if (this.IpnItemNumber == prerequisiteItemNumber)
                {
                    match = true;
                }
                else if (this.HasParent)
                {
                    match = this.ParentProduct.MatchesIpnPrerequisite(prerequisiteItemNumber);
                }
            }
            return match;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Private constructor to prevent construction without a database
        /// </summary>
        private Product(Database database)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            _database = database;
            // Defaults to 1 so XML without IpnPackageQuantity still gives one unit per package.
            // The reader constructor overwrites it.
            this.IpnPackageQuantity = 1;
        }

        /// <summary>
        /// Get the authentication service
        /// </summary>
        AuthenticationService AuthenticationService
        {
            get
            {
                // Created only when a remote authentication server is first contacted.
                if (_authenticationService == null)
                {
                    _authenticationService = new AuthenticationService();
                }
                return _authenticationService;
            }
        }
        
        /// <summary>
        /// The expiry date to put in the key - if SetExpiryDateOnAuthentication is
        /// set then this will be null, otherwise it will be based on the current date
        /// and the number of ExpiryDays for this product.
        /// </summary>
        DateTime? GetKeyExpiryDate()
        {
            // Uses this product's ExpiryDays only, never the parent's. With ExpiryDays 30, a key
            // issued now expires 30 days after issue in UTC.
            DateTime? expiryDate = null;
            int? expiryDays = this.ExpiryDays;
            if (expiryDays != null)
            {
                // if setting the expiry date on activation leave the expiry date blank
                // so we can set it on activation
                if (!this.SetExpiryDateOnAuthentication)
                {
                    expiryDate = DateTime.UtcNow.AddDays(expiryDays.Value);
                }
            }
            return expiryDate;
        }

        /// <summary>
        /// The expiry days to put in the key - if SetExpiryDateOnAuthentication is
        /// set then this will be full number of expiry days
        /// </summary>
        int? GetKeyExpiryDays()
        {
            int? expiryDays = null;
            // A base product gets null here even with the flag set, so its keys carry neither an
            // expiry date nor expiry days.
            if (this.SetExpiryDateOnAuthentication && !this.IsBaseProduct)
            {
                expiryDays = this.ExpiryDays;
            }
            return expiryDays;
        } 


        /// <summary>
        /// Create a license key for this product with an override serial no (for bulk generation)
        /// </summary>
        /// <param name="distributorID">The distributor to which this key is to be issued</param>
        /// <param name="data">The license data masked into the license key</param>
        /// <param name="serialNo">The serialNo to use</param>
        /// <returns>The new key</returns>
        LicenseKey CreateLicenseKey(int distributorID, CustomGeneratorData data, int serialNo)
        {
            // create the key
            string key = null;
            // The authenticated check must come first, since such parameters also make
            // LicenseParameters non-null. With neither, the key stays null and the record is still
            // inserted.
            if (this.AuthenticatedLicenseParameters != null)
            {
                key = new AuthenticatedLicenseProvider(this.AuthenticatedLicenseParameters, null).GenerateKey(data.ProductInfo, serialNo);
            }
            else if (this.LicenseParameters != null)
            {
                key = new EncryptedLicenseProvider(this.LicenseParameters, null).GenerateKey(data.ProductInfo, serialNo);
            }

            // store the keys in the database
            LicenseKey licenseKey = new LicenseKey(_database);
            // SetLicenseData below overwrites ProductInfo again with the same value and also
            // copies the limits.
            licenseKey.Product_ID = ID;
            licenseKey.Distributor_ID = distributorID;
            licenseKey.ProductInfo = data.ProductInfo;
            licenseKey.SerialNo = serialNo;
            licenseKey.Key = key;
            licenseKey.DateIssued = DateTime.UtcNow;
            licenseKey.SetLicenseData(data);
            // The row is inserted before the remote server calls, so it stays in the database if
            // one of them throws.
            licenseKey.Insert();

            // trigger the server to pre-generate the key if we are using a remote authentication server
            if ((this.AuthenticatedLicenseParameters != null) && (_database.IsAuthenticationServerRemote()))
            {
                // set limits on the server
                if (data.AuthenticationLimitsSet)
                {
                    // Limits are sent only when data marks them as set, so server defaults
                    // otherwise stay in force.
                    AuthenticationService.SetAuthenticationLimits(this.AuthenticatedLicenseParameters, key,
                        data.MaxAuthentications, data.MaxDeauthentications, 
                        data.ExpiryDate, data.ExpiryDays, data.NumFloatingLicenses,
                        data.BlockTerminalServices, data.DetectClonedComputers);

                }
                // set authentication data on the server
                if (data.AuthenticationData != null)
                {
                    // A null value is not sent, leaving any existing server-side data unchanged.
                    AuthenticationService.SetAuthenticationData(this.AuthenticatedLicenseParameters, key, 
                        data.AuthenticationData);
                }
            }
            return licenseKey;
        }

        /// <summary>
        /// Get the field values for inserting or updating this record
        /// </summary>
        /// <returns></returns>
        object[] GetFieldValues()
        {
            // Names and values alternate in pairs. "Unused" is always written as false, and
            // neither ID nor LastSerialNo is included.
            return new object[] {"Name", Database.Truncate(this.Name, 100),
                                 "Parent_ID", this.Parent_ID,
                                 "LicenseType", this.LicenseType,
                                 "LicenseParameters", _parametersText,
                                 "IpnItemName", Database.Truncate(this.IpnItemName, 100),
                                 "IpnItemNumber", Database.Truncate(this.IpnItemNumber, 50),
                                 "IpnCurrency", Database.Truncate(this.IpnCurrency, 20),
                                 "IpnCostPerUnit", this.IpnCostPerUnit,
                                 "DefaultProductInfo",  Database.Truncate(this.DefaultProductInfo, 255),
                                 "DefaultAuthenticationData", this.DefaultAuthenticationData,
                                 "IpnCustomGenerator", Database.Truncate(this.IpnCustomGenerator, 255),
                                 "IpnEmailTemplate", Database.Truncate(this.IpnEmailTemplate, 255),
                                 "IpnDownloadLocation", Database.Truncate(this.IpnDownloadLocation, 255),
                                 "IpnDownloadPassword", Database.Truncate(this.IpnDownloadPassword, 255),
                                 "IpnIsUpgrade", this.IpnIsUpgrade,
                                 "IpnPackageQuantity", this.IpnPackageQuantity,
                                 "IpnPrerequisiteItemNumber", Database.Truncate(this.IpnPrerequisiteItemNumber, 50),
                                 "ImportAsUpgrade", this.ImportAsUpgrade,
                                 "ImportAsParentProduct", this.ImportAsParentProduct,
                                 "KeyMaxAuthentications", this.KeyMaxAuthentications,
                                 "KeyMaxDeauthentications", this.KeyMaxDeauthentications,
                                 "KeyNumFloatingLicenses", this.KeyNumFloatingLicenses,
                                 "KeyBlockTerminalServices", this.KeyBlockTerminalServices,
                                 "KeyDetectClonedComputers", this.KeyDetectClonedComputers,
                                 "ExpiryDays", this.ExpiryDays,
                                 "SetExpiryDateOnAuthentication", this.SetExpiryDateOnAuthentication,
                                 "Comments", this.Comments,
                                 "Unused", false
                                 };
        }
        #endregion
    }
}
