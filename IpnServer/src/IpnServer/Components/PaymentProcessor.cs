using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Mail;
using System.Web;
using Infralution.Licensing.Data;
using Infralution.Licensing.CustomGenerator;
using System.Text.RegularExpressions;
using Infralution.Licensing.ASP;

namespace IpnServer
{
    /// <summary>
    /// This class actually processes PayPal payments
    /// </summary>
    public class PaymentProcessor : IDisposable
    {

        private HttpRequest _request;
        private TraceContext _trace;
        private Payment _payment;
        private Database _database;
        private Infralution.Licensing.Data.IpnServer _ipnServer;
        private Customer _customer;
        private string _logPath;
        private XmlTextWriter _log;
        private List<string> _blockedEmailDomains;

        // private methods
        /// <summary>
        /// Send an email message
        /// </summary>
        /// <param name="message">the message to send</param>
        private void SendEmail(MailMessage message)
        {
            _trace.Write("SendEmail");
            if (!Settings.IsLicensed)
            {
                if (message.IsBodyHtml)
                {
                    // The banner is added before the retry loop, so a retry does not add it again.
                    message.Body = String.Format("<p><b>{0}</b></p>{1}", "Generated using an evaluation version of Infralution IPN Server", message.Body);
                }
                else
                {
                    message.Body = String.Format("{0}\n\n{1}", "Generated using an evaluation version of Infralution IPN Server", message.Body);
                }
            }

            // work around transient issues for intermittent email generation failures.  Try resending the email up to 
            // three times on send failure before giving up
            bool sent = false;
            int count = 0;
            while (!sent)
            {
                try
                {
                    // A new SmtpClient is created for each attempt and disposed after it.
                    using (SmtpClient server = new SmtpClient(_ipnServer.MailServer, _ipnServer.SmtpPort))
                    {
                        server.EnableSsl = _ipnServer.SmtpUseSSL;
                        if (String.IsNullOrEmpty(_ipnServer.SmtpUserName))
                        {
                            // With no user name configured, empty credentials are supplied.
                            server.Credentials = new NetworkCredential();
                        }
                        else
                        {
                            server.Credentials = new NetworkCredential(_ipnServer.SmtpUserName, _ipnServer.SmtpPassword);
                        }
                        server.DeliveryMethod = SmtpDeliveryMethod.Network; 

                        // Send the message  
                        server.Send(message);
                        sent = true;
                    }
                }
                catch (Exception e)
                {
                    // count is 0, 1, 2 on successive failures, so the third failure is rethrown:
                    // at most three attempts, one second apart.
                    if (count >= 2) throw;
                    _trace.Warn(String.Format("SendEmail Exception ({0}) - Retry {1}", e.Message, count));
                    count++;
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Send an email to the customer
        /// </summary>
        /// <param name="subject">the subject</param>
        /// <param name="emailText">the email text</param>
        private void SendCustomerEmail(string subject, string emailText)
        {
            _trace.Write("SendCustomerEmail");
            using (MailMessage message = new MailMessage(_ipnServer.PurchaseFromEmail, _payment.customer.email))
            {
                message.Subject = subject;
                message.IsBodyHtml = true;
                message.Body = emailText;
                SendEmail(message);
            }
        }

        /// <summary>
        /// Send an error email to the customer
        /// </summary>
        private void SendCustomerErrorEmail()
        {
            _trace.Write("SendCustomerErrorEmail");
            string emailBody = GetEmailText("CustomerError.htm", null, null, 0);
            SendCustomerEmail("Error Processing Payment (" + _payment.transaction_id + ")", emailBody);
        }

        /// <summary>
        /// Send a notification email to the administrator that a blocked email has been received
        /// </summary>
        private void SendBlockedEmailNotification(Product product, string emailText)
        {
            _trace.Write("SendBlockedEmailNotification");
            using (MailMessage message = new MailMessage(_ipnServer.NotificationFromEmail, _ipnServer.NotificationToEmail))
            {
                message.Subject = String.Format("Purchase Blocked Email [{0} - {1}]", product.IpnItemName, _payment.customer.email);
                message.IsBodyHtml = true;
                message.Body = emailText;
                SendEmail(message);
            }
        }

        /// <summary>
        /// Send a notification email to the administrator that a product purchased is missing a required prerequisite
        /// </summary>
        private void SendMissingPrerequisiteNotification(Product product, string emailText)
        {
            _trace.Write("SendMissingPrerequisiteNotification");
            using (MailMessage message = new MailMessage(_ipnServer.NotificationFromEmail, _ipnServer.NotificationToEmail))
            {
                message.Subject = String.Format("Purchase Missing Prerequisite[{0} - {1}]", product.GetIpnItemName(), _payment.customer.email);
                message.IsBodyHtml = true;
                message.Body = emailText;
                SendEmail(message);
            }
        }

        /// <summary>
        /// Send a notification email to the administrator that qualification for an upgrade must be verified
        /// </summary>
        private void SendUpgradeNotification(Product product, string emailText)
        {
            _trace.Write("SendMissingPrerequisiteNotification");
            using (MailMessage message = new MailMessage(_ipnServer.NotificationFromEmail, _ipnServer.NotificationToEmail))
            {
                message.Subject = String.Format("Verify Upgrade [{0} - {1}]", product.GetIpnItemName(), _payment.customer.email);
                message.IsBodyHtml = true;
                message.Body = emailText;
                SendEmail(message);
            }
        }

        /// <summary>
        /// Send a notification email to the administrator
        /// </summary>
        private void SendNotificationEmail()
        {
            _trace.Write("SendNotificationEmail");
            using (MailMessage message = new MailMessage(_ipnServer.NotificationFromEmail, _ipnServer.NotificationToEmail))
            {
                Payment.Customer customer = _payment.customer;
                if (_payment.error == null)
                {
                    message.Subject = String.Format("Payment Notification - {0} {1}", customer.first_name, customer.last_name);
                    message.Body = "Transaction Details attached";
                }
                else
                {
                    message.Subject = String.Format("Payment Error - {0} {1}", customer.first_name, customer.last_name);
                    message.Body = _payment.error;
                }
                if (_logPath != null)
                {
                    message.Attachments.Add(new Attachment(_logPath));
                }
                SendEmail(message);
            }
        }

        /// <summary>
        /// Replace any form related placeholders we have in the message 
        /// - the form to generate email is [xxx], where xxx is the posted value corresponding to the key xxx
        /// - in the case of multiple items these are differentiated by the item index, so for e.g. "item_name1" is
        /// the item name for the first item and "item_name2" is the item name for the second.  The item index
        /// is stripped from the key so the value for the current item appears in the email as "[item_name]"
        /// </summary>
        /// <param name="sb">the output string</param>
        private void ReplaceFormVariablePlaceholders(StringBuilder sb, int itemIndex)
        {
            // Posted cart keys are 1-based while items are 0-based: for itemIndex 0 the suffix is
            // "1", so "item_name1" fills [item_name]. Only the string ending is matched, so for
            // the first item "quantity11" becomes [quantity1] and "mc_gross_1" becomes
            // [mc_gross_]. Keys without the suffix fill placeholders under their own name.
            itemIndex++;
            string suffix = itemIndex.ToString();
            foreach (string key in _request.Form)
            {
                string value = _request.Form[key];
                string altKey = key;
                // A NameValueCollection can hold a null key; it is used unchanged and gives the
                // placeholder "[]".
                if (altKey != null && altKey.EndsWith(suffix)) 
                {
                    altKey = altKey.Substring(0, altKey.Length - suffix.Length);
                }
                string placeHolder = string.Format("[{0}]",altKey);
                sb.Replace(placeHolder, value);
            }
        }       

        /// <summary>
        /// Replace any payment related placeholders we have in the message
        /// </summary>
        /// <param name="sb">the string builder containing the email text</param>
        private void ReplacePaymentPlaceholders(StringBuilder sb, int itemIndex)
        {
            // payment 
            sb.Replace("[date]", _payment.date.ToLongDateString());
            sb.Replace("[transaction_id]", _payment.transaction_id);
            sb.Replace("[subscription_id]", _payment.subscription_id);
            sb.Replace("[currency]", _payment.currency);

            // items
            if (_payment.items != null)
            {
                // itemIndex must be a valid index into items; subscription items always pass 0.
                // Quantity and price are formatted with the server's current culture.
                sb.Replace("[item.name]", _payment.items[itemIndex].name);
                sb.Replace("[item.ipn_number]", _payment.items[itemIndex].ipn_number);
                sb.Replace("[item.quantity]", _payment.items[itemIndex].quantity.ToString());
                sb.Replace("[item.gross_price]", _payment.items[itemIndex].gross_price.ToString());
                sb.Replace("[item.authentication_data]", _payment.items[itemIndex].authentication_data);
                sb.Replace("[item.product_info]", _payment.items[itemIndex].product_info);
            }

            // customer
            if (_payment.customer != null)
            {
                sb.Replace("[customer.email]", _payment.customer.email);
                sb.Replace("[customer.last_name]", _payment.customer.last_name);
                sb.Replace("[customer.first_name]", _payment.customer.first_name);
                sb.Replace("[customer.salutation]", _payment.customer.salutation);
                sb.Replace("[customer.company]", _payment.customer.company);
                sb.Replace("[customer.street]", _payment.customer.street);
                sb.Replace("[customer.city]", _payment.customer.city);
                sb.Replace("[customer.state]", _payment.customer.state);
                sb.Replace("[customer.country]", _payment.customer.country);
                sb.Replace("[customer.zip]", _payment.customer.zip);
                sb.Replace("[customer.fax]", _payment.customer.fax);
                sb.Replace("[customer.phone]", _payment.customer.phone);
                sb.Replace("[customer.comments]", _payment.customer.comments);
            }
        }

        /// <summary>
        /// Return the text of the email to be sent to the user
        /// - this is the template text with placeholders replaced with the actual product details
        /// </summary>
        /// <param name="templateName">the name of the template to use</param>
        /// <param name="product">the product the email is for</param>
        /// <param name="licenseKeyText">the license key text to add to the email</param>
        private string GetEmailText(string templateName, Product product, string licenseKeyText, int itemIndex)
        {
            _trace.Write("GetEmailText");
            if (String.IsNullOrEmpty(templateName))
            {
                throw new ApplicationException(String.Format("No Email Template set for Product ({0})", product.Name));
            }
            // Templates are read from App_Data of the web application; a missing file throws
            // FileNotFoundException.
            string filePath = Path.Combine(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data"), templateName);

            // string replacements
            StringBuilder sb = new StringBuilder();
            using (StreamReader sr = new StreamReader(filePath))
            {
                sb.Append(sr.ReadToEnd());
            }

            // product
            if (product != null)
            {
                // StringBuilder.Replace deletes the placeholder when the new value is null, so a
                // null product value or null key text leaves nothing in the email.
                sb.Replace("[product_name]", product.Name);
                sb.Replace("[download_password]", product.GetIpnDownloadPassword());
                sb.Replace("[download_location]", product.GetIpnDownloadLocation());
            }

            // license keys
            sb.Replace("[keys]", licenseKeyText);
            // Form values are substituted before the payment placeholders, so a posted key with
            // the same name as one of them (such as "date") takes precedence.
            ReplaceFormVariablePlaceholders(sb, itemIndex);
            ReplacePaymentPlaceholders(sb, itemIndex);
            return sb.ToString();
        }

        /// <summary>
        /// Load the list of email domains that are explicitly blocked
        /// </summary>
        private void LoadBlockedEmailDomains()
        {
            string filePath = Path.Combine(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data"), "BlockedEmailDomains.txt");
            _blockedEmailDomains = new List<string>();
            StreamReader sr = new StreamReader(filePath);
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                // The file must exist in App_Data, otherwise the first check throws
                // FileNotFoundException.
                _blockedEmailDomains.Add(line.Trim().ToUpper());
            }
            sr.Close();
        }

        /// <summary>
        /// Check if a given email address should be blocked - we block invalid email addresses and any
        /// domains explicitly specified in the blocked emails list
        /// </summary>
        private bool BlockCustomerEmail()
        {
            // Upper-cased and trimmed to match the form stored by LoadBlockedEmailDomains. The
            // email is non-null here because CreateCustomer rejects a null email before any item
            // is processed.
            string email = _payment.customer.email.ToUpper().Trim();
            int pos = email.IndexOf('@');
            // -1 (no '@') or 0 (nothing before it) counts as invalid and is blocked.
            if (pos < 1)
            {
                // invalid email address
                return true;
            }
            // The text after the first '@' must equal a listed entry exactly; a subdomain of a
            // listed domain is not matched.
            string domain = email.Substring(pos + 1);
            // get the list of blocked emails from the blocked email domain list file
            if (_blockedEmailDomains == null) 
            {
                // Loaded on the first check and reused for the remaining items of this processor.
                LoadBlockedEmailDomains();
            }
            return _blockedEmailDomains.Contains(domain);
        }

        /// <summary>
        /// Open the log file
        /// </summary>
        private void OpenLog()
        {
            // ensure the transaction ID is valid - may be null if PayPal is not functioning correctly
            string transactionId = _payment.transaction_id;
            if (transactionId == null || transactionId.Trim().Length == 0)
            {
                // Null or blank IDs all share the file name "NullId.xml".
                transactionId = "NullId";
            } 
            // Runs of characters invalid in a file name become "_", and a trailing run of dots
            // (with any invalid characters before it) becomes one "_". Example: "AB/C." gives
            // "AB_C_.xml".
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            string fileName = Regex.Replace(transactionId, invalidReStr, "_") + ".xml";
            _logPath = Path.Combine(Path.Combine(HttpRuntime.AppDomainAppPath, "logs"), fileName);

            // open the xml log
            _trace.Write("Log File: " + _logPath);
            // Written as UTF-16 XML; an existing log with the same name is overwritten.
            _log = new XmlTextWriter(_logPath, Encoding.Unicode);
            _log.Formatting = Formatting.Indented;
            _log.WriteStartDocument();
            _log.WriteStartElement("Payment");
        }
       
        /// <summary>
        /// Finish up the log at the end of processing (write close elements, close log stream)
        /// </summary>
        private void CloseLog()
        {
            _log.WriteEndElement();
            _log.WriteEndDocument();
            _log.Close();
        }

        /// <summary>
        /// Delete the log file - this is called at the end of processing if it was successful
        /// </summary>
        private void DeleteLog()
        {
            File.Delete(_logPath);
        }

        /// <summary>
        /// Log all the data POSTed from Paypal
        /// </summary>
        private void LogPostData()
        {
            _trace.Write("LogPostData");
            _log.WriteStartElement("PostData");
            foreach (string key in _request.Form)
            {
                if (key != null)
                {
                    _log.WriteElementString(key, _request.Form[key]);
                }
            }
            _log.WriteEndElement();
        }

        /// <summary>
        /// Set the error string and log it
        /// </summary>
        /// <param name="message">the error message</param>
        private void SetError(string message)
        {
            // Only the latest message stays in error, but every message is written to the log,
            // which must be open.
            _payment.error = message;
            _trace.Warn(message);
            _log.WriteElementString("Error", message);
        }

        /// <summary>
        /// Check all product prerequisites
        /// </summary>
        private bool HasPrerequisites(Product product)
        {
            // A null prerequisite means the product has none.
            string prerequisite = product.GetIpnPrerequisiteItemNumber();
            if (prerequisite == null)
            {
                return true;
            }
            string itemNumber = product.GetIpnItemNumber();
            foreach (Payment.Item paymentItem in _payment.items)
            {
                // check for a prerequisite purchased in the same payment
                if (paymentItem.ipn_number != itemNumber)
                {
                    // Items with the product's own item number are skipped, so a product cannot
                    // satisfy its own prerequisite. Only items in this payment are considered.
                    Product prerequisiteProduct = _database.GetProductByIpnItemNumber(paymentItem.ipn_number);
                    if (prerequisiteProduct != null && prerequisiteProduct.MatchesIpnPrerequisite(prerequisite))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Get the custom generator instance for this product
        /// </summary>
        private ICustomGenerator GetCustomGenerator(Product product)
        {
            if (String.IsNullOrEmpty(product.IpnCustomGenerator))
            {
                return null;
            }
            Type generatorType = Type.GetType(product.IpnCustomGenerator);
            if (generatorType == null)
            {
                throw new TypeLoadException(String.Format("Cannot load CustomGenerator type ({0})", product.IpnCustomGenerator));
            }
            ICustomGenerator generator = generatorType.Assembly.CreateInstance(generatorType.FullName) as ICustomGenerator;
            if (generator == null)
            {
                throw new InvalidCastException(String.Format("CustomGenerator type ({0}) does not implement ICustomGenerator interface", product.IpnCustomGenerator));
            }
            return generator;
        }

        /// <summary>
        /// Get the license key data for this item purchased
        /// </summary>
        /// <param name="product">product purchased</param>
        /// <param name="customer">customer doing purchase</param>
        /// <param name="sale">sale for license key</param>
        /// <param name="paymentItem">payment item used</param>
        private CustomGeneratorData GetCustomGeneratorData(Product product, Customer customer, Sale sale, 
            Payment.Item paymentItem)
        {
            CustomGeneratorData data = new CustomGeneratorData(product.Name);
            data.AuthenticationData = paymentItem.authentication_data;
            data.ProductInfo = paymentItem.product_info;
            // Values posted with the item take priority; product defaults fill only nulls.
            if (data.AuthenticationData == null)
            {
                data.AuthenticationData = product.GetDefaultAuthenticationData();
            }
            if (data.ProductInfo == null)
            {
                data.ProductInfo = product.GetDefaultProductInfo();
            }

            // these settings may be overridden by the custom generator, hence we set them here
            data.MaxAuthentications = product.GetKeyMaxAuthentications();
            data.MaxDeauthentications = product.GetKeyMaxDeauthentications();
            data.NumFloatingLicenses = product.GetKeyNumFloatingLicenses();
            data.BlockTerminalServices = product.GetKeyBlockTerminalServices();
            data.DetectClonedComputers = product.GetKeyDetectClonedComputers();

            // set any expiry date if set by policy
            if (product.ExpiryDays != null)
            {
                // With SetExpiryDateOnAuthentication, ExpiryDays is passed only for a product with
                // a parent, and no expiry is set otherwise. Without it, the expiry is fixed now as
                // UTC now plus ExpiryDays, not from the payment date.
                if (product.SetExpiryDateOnAuthentication)
                {
                    // for an offering override we set the expiry date upon any number of license keys generated
                    // for the same subscription
                    if (product.HasParent)
                    {
                        data.ExpiryDays = product.ExpiryDays;
                    }
                }
                else
                {
                    data.ExpiryDate = DateTime.UtcNow.AddDays(product.ExpiryDays.Value);
                }
            }

            // if we have a custom generator then get any details set by it
            ICustomGenerator customGenerator = product.GetIpnCustomGenerator();
            if (customGenerator != null)
            {
                customGenerator.GetLicenseKeyData(data, customer, sale);
                // A generator can cancel. Null is then returned and the caller issues no key,
                // although the sale is already inserted.
                if (data.Cancel)
                {
                    data = null;
                }
            }
            return data;
        }

        /// <summary>
        /// Get the license text for the array of license keys
        /// </summary>
        /// <param name="licenseKeys">the license keys to get the license text for</param>
        /// <returns>a string containing each license key separated by ";"</returns>
        private string GetLicenseKeyText(LicenseKey[] licenseKeys)
        {
            StringBuilder text = new StringBuilder();
            // Keys are joined with ";"; an empty array gives "".
            foreach (LicenseKey licenseKey in licenseKeys)
            {
                string key = licenseKey.Key;
                if (text.Length == 0)
                {
                    text.Append(key);
                }
                else
                {
                    text.Append(";" + key);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Get the actual quantity to record against the sale for an offering purchase
        /// </summary>
        private int GetSaleQuantity(Product product, int quantity)
        {
            // Each level where ImportAsParentProduct and HasParent hold multiplies by that
            // product's IpnPackageQuantity. Example: 3 bought, package 5, parent not imported
            // further, gives 15. The caller casts to short, so the result must stay within 32767.
            int saleQuantity = quantity;
            if (product.ImportAsParentProduct && product.HasParent) 
            {
                saleQuantity = product.IpnPackageQuantity * GetSaleQuantity(product.ParentProduct, quantity);
            }
            return saleQuantity;
        }

        /// <summary>
        /// Send the email we need to send when a purchase is made - (i.e. Download & Password or License & Key email)
        /// this also sends notifications for situations when we need verification such as upgrades, missing
        /// prerequisites or blocked email addresses
        /// </summary>
        /// <param name="product">the product purchased</param>
        /// <param name="licenseKeyText">the license keys purchased</param>
        /// <param name="itemIndex">the index into the posted data of the item we are processing</param>
        private void SendPurchaseEmails(Product product, string licenseKeyText, int itemIndex)
        {
            _trace.Write(String.Format("SendEmails({0})", product.Name)); 
            string emailText = GetEmailText(product.GetIpnEmailTemplate(), product, licenseKeyText, itemIndex);
            // Only one of these three cases applies, checked in this order. The administrator gets
            // the full template text including any keys, and the customer then gets a holding
            // template with no keys. A customer email is sent in every case.
            if (product.IpnIsUpgrade)
            {
                // if this is qualification for an upgrade verify that the prerequisite was purchased
                // using a different PayPal ID - we would like to do this automatically at some stage
                // by quering the PayPal logs
                SendUpgradeNotification(product, emailText);
                emailText = GetEmailText("Upgrade.htm", product, null, itemIndex);
            }
            else if (!HasPrerequisites(product))
            {
                // if a prerequisite is missing send a notification to have it verified
                SendMissingPrerequisiteNotification(product, emailText);
                emailText = GetEmailText("MissingPrerequisite.htm", product, null, itemIndex);
            }
            else if(BlockCustomerEmail()) 
            {
                // don't blindly allow purchases from cheap and nasty disposible email sites
                SendBlockedEmailNotification(product, emailText);               
                emailText = GetEmailText("BlockedEmail.htm", product, null, itemIndex);
            }
            SendCustomerEmail(String.Format("Purchase - {0}", product.GetIpnItemName()), emailText);
        }

        /// <summary>
        /// Get an IPN Product by item number, price and optional currency
        /// </summary>
        /// <param name="itemNumber">the product item number</param>
        /// <param name="currency">the currency required or null to return the FIRST item number +
        /// price match</param>
        /// <param name="unitPrice">the unit price</param>
        /// <returns>the product matching item number, currency and price</returns>
        private Product GetProductByItemNumberAndPrice(string itemNumber, string currency, decimal unitPrice)
        {
            // get products by item price match first, then we check item number and currency
            // we do this as getting the currency requires operating on string attributes which we
            // cannot do in SQL and consequently have to retrieve all products for the item number
            // and then filter
            if (unitPrice > 0)
            {
                foreach (Product product in _database.GetProductsByPrice(unitPrice))
                {
                    if (product.GetIpnItemNumber() == itemNumber)
                    {
                        // if the product does not have a currency set then use the default
                        string productCurrency = product.GetIpnCurrency();
                        if (productCurrency == null)
                        {
                            productCurrency = _ipnServer.DefaultCurrency;
                        }
                        if (productCurrency == currency) 
                        {
                            return product;
                        }
                    }
                }
            }
            return null;
        }

            
        /// <summary>
        /// Get the product for this payment item
        /// </summary>
        /// <param name="item">the payment item containing the details of the product being purchased</param>
        /// <returns>the product being purchased</returns>
        private Product GetProduct(Payment.Item item)
        {
            Product product;
            // Computed before the branch, so quantity 0 throws DivideByZeroException even with
            // price checking disabled. Example: gross 59.85 for quantity 3 gives 19.95, which must
            // match the stored price.
            decimal itemUnitPrice = item.gross_price / item.quantity;

            // if PriceChecking disabled then just look for the product by Item number 
            if (Settings.DisablePriceChecking)
            {
                product = _database.GetProductByIpnItemNumber(item.ipn_number);
                if (product == null)
                {
                    SetError(String.Format("No product matches Item Number: {0}", item.ipn_number));
                }
            }
            else
            {
                // look for the product matching item number, currency and price 
                product = GetProductByItemNumberAndPrice(item.ipn_number, _payment.currency, itemUnitPrice);
                // report an error and quit if we could not match the item to a product
                if (product == null)
                {
                    SetError(String.Format("No product matches Item Number: {0} Currency: {1} Price: {2:0.00}",
                        item.ipn_number, _payment.currency, itemUnitPrice));
                }
            }
            return product;
        }

        /// <summary>
        /// Process a purchase item from the payment
        /// </summary>
        /// <param name="itemIndex">the index of the item that we are up to</param>
        private void ProcessPurchaseItem(int itemIndex)
        {
            Payment.Item item = _payment.items[itemIndex];
            int quantity = item.quantity;
            _trace.Write(String.Format("ProcessPurchaseItem({0}, {1})", item.ipn_number, quantity));
            Product product = GetProduct(item);
            // GetProduct has already set the error. Returning lets later items continue, but the
            // payment is still reported as failed.
            if (product == null)
            {
                return;
            }

            // record the sale for the product
            Product saleProduct = product.GetSaleProduct();
            Sale sale = new Sale(_database);
            sale.Product_ID = saleProduct.ID;
            sale.Distributor_ID = _ipnServer.Distributor_ID;
            sale.Customer_ID = _customer.ID;
            sale.Reference = _payment.transaction_id;
            // Quantity counts units after package expansion, while Price uses the quantity bought
            // and the product's cost rather than PayPal's gross: 2 bought at IpnCostPerUnit 10
            // gives Price 20.
            sale.Quantity = (short)GetSaleQuantity(product, quantity);
            sale.Price = quantity * product.IpnCostPerUnit;
            sale.IsUpgrade = product.IpnIsUpgrade;
            sale.Date = _payment.date;
            // Inserted before key generation, so the generator receives the sale and the keys
            // attach to it.
            sale.Insert();

            // log some details about the product
            _log.WriteStartElement("Item");
            _log.WriteElementString("Name", product.Name);
            _log.WriteElementString("ItemNumber", product.IpnItemNumber);
            _log.WriteElementString("Quantity", quantity.ToString(CultureInfo.InvariantCulture));
            _log.WriteElementString("TotalPrice", sale.Price.ToString(CultureInfo.InvariantCulture));
            _log.WriteElementString("Upgrade", product.IpnIsUpgrade.ToString(CultureInfo.InvariantCulture));
            string licenseKeyText = null;

            // (possibly)generate the license keys (no license keys associated with this purchase, hence just
            // offer an upgrade, or a purchased prerequisite required for the next step in our product portfolio)
            if (product.LicenseParameters != null)
            {
                // Example: 2 packages of 5 give 10 keys.
                int numKeys = quantity * product.IpnPackageQuantity;

                // get the data for generating the license keys
                CustomGeneratorData generatorData = GetCustomGeneratorData(product,_customer, sale, item);
                if (generatorData != null)
                {
                    LicenseKey[] licenseKeys = null;
                    try
                    {
                        licenseKeys = saleProduct.CreateLicenseKeys(_ipnServer.Distributor_ID, generatorData, numKeys);
                    }
                    catch (WebException e)
                    {
                        // Any web failure is rewrapped with a fixed message; the original is the
                        // inner exception.
                        throw new WebException("Unable to contact Authentication Server", e);
                    }
                    sale.AddLicenseKeys(licenseKeys);
                    licenseKeyText = GetLicenseKeyText(licenseKeys);

                    // log and remember the keys to send these in the emails (if any)
                    _log.WriteElementString("LicenseKeys", licenseKeyText);
                    if (_payment.return_licenses)
                    {
                        // Stored with ";" separators before the HTML conversion below; the log
                        // also keeps ";".
                        item.license_keys = licenseKeyText;
                    }

                    // convert to Html line break to use with Html email
                    licenseKeyText = licenseKeyText.Replace(";", "<br/>");
                }               
            }
            _log.WriteEndElement();

            // send any purchase emails
            if (_payment.send_customer_emails)
            {
                SendPurchaseEmails(product, licenseKeyText, itemIndex);
            }
        }

        /// <summary>
        /// Process a subscription item from the payment
        /// </summary>
        /// <param name="itemIndex">the index of the item that we are up to</param>
        private void ProcessSubscriptionItem(int itemIndex)
        {
            Payment.Item item = _payment.items[itemIndex];
            _trace.Write(String.Format("ProcessSubscriptionItem({0})", item.ipn_number));
            Product product = GetProduct(item);
            if (product == null)
            {
                return;
            }

            // determine if this is a new subscription or a renewal
            Product saleProduct = product.GetSaleProduct();
            // Looked up before the new sale below is inserted. After the insert, the latest sale
            // for this subscription ID would be the new one, and every payment would look like a
            // first signup.
            Sale currentSale = _database.GetLatestSaleByReference(_payment.subscription_id);

            // create a sale against the current reference for the new period - putting the subscription ID
            // in the sale.Reference provides an audit trail for payments against each reference
            Sale sale = new Sale(_database);
            sale.Product_ID = saleProduct.ID;
            sale.Distributor_ID = _ipnServer.Distributor_ID;
            sale.Customer_ID = _customer.ID;
            // Subscription sales use the subscription ID as Reference and keep the transaction ID
            // in Comments. ProcessPayment relies on this pair to detect a repeated notification.
            sale.Reference = _payment.subscription_id;
            sale.Comments = _payment.transaction_id;
            sale.Quantity = 1;
            sale.Price = product.IpnCostPerUnit;
            sale.IsUpgrade = product.IpnIsUpgrade;
            sale.Date = _payment.date;
            sale.Insert();

            // log some details about the product
            _log.WriteStartElement("PurchaseItem");
            _log.WriteElementString("Name", product.Name);
            _log.WriteElementString("ItemNumber", product.IpnItemNumber);
            _log.WriteElementString("TotalPrice", sale.Price.ToString(CultureInfo.InvariantCulture));
            _log.WriteElementString("Upgrade", product.IpnIsUpgrade.ToString(CultureInfo.InvariantCulture));

            // generate/(activate) the license key
            LicenseKey licenseKey = null;

            // check for renewing a key - this is done by retrieving the existing key for the previous subscription
            // and updating the expiry date on the authentication server - we do this if a subscription period is
            // specified in the policy 
            if (product.AuthenticatedLicenseParameters != null)
            {
                // A renewal reuses a key only when the sale product has ExpiryDays and an earlier
                // sale exists for the subscription. Only the first key of that sale is moved.
                if (saleProduct.ExpiryDays != null && (currentSale != null))
                {
                    // remove the license key from the old reference so it does not appear as part
                    // of the product history
                    LicenseKey[] licenseKeys = currentSale.GetLicenseKeys();
                    if (licenseKeys.Length > 0)
                    {
                        licenseKey = licenseKeys[0];
                        currentSale.RemoveLicenseKey(licenseKey);
                        
                        // update the expiry date on the server
                        AuthenticationService server = new AuthenticationService();
                        // The new expiry counts from now, not from the previous expiry.
                        DateTime expiryDate = DateTime.UtcNow.AddDays(saleProduct.ExpiryDays.Value);
                        try
                        {
                            server.SetExpiryDate(product.AuthenticatedLicenseParameters, licenseKey.Key, 
                                expiryDate);
                        }
                        catch (WebException e)
                        {
                            throw new WebException("Unable to contact Authentication Server", e);
                        }
                    }
                }
            }
            
            // handle first time subscriptions or renewals when no authentication policy is set
            if (licenseKey == null && product.LicenseParameters != null)
            {
                // Reached for first signups, when the earlier sale had no keys, or when there are
                // no authentication parameters.
                CustomGeneratorData generatorData = GetCustomGeneratorData(product, _customer, sale, item);
                if (generatorData != null)
                {
                    try
                    {
                        licenseKey = saleProduct.CreateLicenseKey(_ipnServer.Distributor_ID, generatorData);
                    }
                    catch (WebException e)
                    {
                        throw new WebException("Unable to contact Authentication Server", e);
                    }
                }
            }
            
            // process the license key - this could be a new key for this transaction, or (in the case of
            // a subscription renewal) an existing key transferred from an  old subscription period
            string keyText = null;
            if (licenseKey != null)
            {
                sale.AddLicenseKey(licenseKey);
                keyText = licenseKey.Key;
                if (_payment.return_licenses)
                {
                    item.license_keys = keyText;
                }
                _log.WriteElementString("LicenseKeys", keyText);
            }
            _log.WriteEndElement();

            // send any purchase emails
            if (_payment.send_customer_emails)
            {
                // A renewal is any payment with an earlier sale for the subscription.
                if (!Settings.SuppressSubscriptionRenewalEmails || (currentSale == null))
                {
                    // Subscription payments always use item index 0 for placeholders.
                    SendPurchaseEmails(product, keyText, 0);
                }
            }
        }

        /// <summary>
        /// Process any items from the payment - also create any license keys required 
        /// </summary>
        private void ProcessPaymentItems()
        {
            _trace.Write("ProcessPaymentItems");
            // handle each payment item - note that this loop is (unfortunately) 0 relative because 
            // the ipnTransaction indexes are 1 relative 
            for (int i = 0; i < _payment.items.Length; i++)
            {
                // first check for an actual item purchase.   Purchase items have their data in "item_number<x>"
                // where 'x' is the item number
                if (String.IsNullOrEmpty(_payment.subscription_id))
                {
                    // Any non-empty subscription_id sends every item through
                    // ProcessSubscriptionItem instead.
                    ProcessPurchaseItem(i);
                }
                // next check for a subscription signup.   Subscription signups have data in "item_number"
                else
                {
                    ProcessSubscriptionItem(i);
                }
            }
        }

        /// <summary>
        /// Create a customer record which corresponds to the posted payment details
        /// </summary>
        private void CreateCustomer()
        {
            _trace.Write("CreateCustomer");
            Payment.Customer postedCustomer = _payment.customer;           
            // Only null is rejected; empty strings pass.
            if (postedCustomer.email == null)
            {
                throw new ApplicationException("Customer email cannot be null");
            }
            if (postedCustomer.last_name == null)
            {
                throw new ApplicationException("Customer last name cannot be null");
            }

            // Customers are matched by email. An existing record is overwritten with the posted
            // values, including nulls, while its comments are kept unless new ones are posted.
            _customer = _database.GetCustomerByEmail(postedCustomer.email);
            bool insert = false;
            if (_customer == null)
            {
                _customer = new Customer(_database);
                _customer.Email = postedCustomer.email;
                insert = true;
            }
            _customer.LastName = postedCustomer.last_name;
            _customer.FirstName = postedCustomer.first_name;
            _customer.Salutation = postedCustomer.salutation;
            _customer.Company = postedCustomer.company;
            _customer.Street = postedCustomer.street;
            _customer.City = postedCustomer.city;
            _customer.State = postedCustomer.state;
            _customer.Country = postedCustomer.country;
            _customer.ZIP = postedCustomer.zip;
            _customer.Fax = postedCustomer.fax;
            _customer.Phone = postedCustomer.phone;
            if (postedCustomer.comments != null)
            {
                _customer.Comments = postedCustomer.comments;
            }
            if (insert)
            {
                _customer.Insert();
            }
            else
            {
                _customer.Update();
            }
        }

        // public interface

        /// <summary>
        /// Create an instance of the PaymentProcessor
        /// </summary>
        public PaymentProcessor(HttpRequest request, TraceContext trace)
        {
            // input
            _request = request;
            _trace = trace;

            // create the database context
            _database = new Database(Settings.ConnectionString, Settings.DatabaseType == "MSSQL");
            _ipnServer = _database.GetIpnServer();
            // Every sale and email depends on this record, so processing cannot start without it.
            if (_ipnServer == null)
            {
                throw new InvalidOperationException("IpnServer not configured");
            }
        }

        /// <summary>
        /// Dispose of the payment processor
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing.
            if (_database != null)
            {
                _database.Dispose();
                _database = null;
                _ipnServer = null;
            }
        }
        
        /// <summary>
        /// The database to use
        /// </summary>
        public Database Database
        {
            get { return _database; }
        }

        /// <summary>
        /// The IPN Server we are using to process payments
        /// </summary>
        public Infralution.Licensing.Data.IpnServer IpnServer
        {
            get { return _ipnServer; }
        }

        /// <summary>
        /// Process a payment from PayPal - this is the main entry point
        /// </summary>
        /// <param name="payment">the payment data from PayPal</param>
        public void ProcessPayment(Payment payment)
        {
            _payment = payment;
            _trace.Write("ProcessPayment");
            // Called outside the try. If the log cannot be created (for example the logs folder is
            // missing), the exception propagates and no notification or customer email is sent.
            OpenLog();
            try
            {
                LogPostData();

                // check for error conditions
                if (String.IsNullOrEmpty(_payment.transaction_id))
                {
                    SetError("transaction_id cannot be null");
                }
                else
                {
                    // check for duplicate transactions 
                    string transactionId = _payment.transaction_id;
                    // One-off purchases store the transaction ID as the sale Reference, so an
                    // existing sale with it means this notification was posted before.
                    if (_database.SaleWithReferenceExists(transactionId))
                    {
                        SetError("Duplicate Transaction: " + transactionId);
                    }
                    else if (!String.IsNullOrEmpty(_payment.subscription_id))
                    {
                        // subscription sales are recorded against the subscription id with the transaction
                        // id in their comments
                        Sale latestSale = _database.GetLatestSaleByReference(_payment.subscription_id);
                        // Only the most recent sale for the subscription is compared against the
                        // transaction ID.
                        if (latestSale != null && latestSale.Comments == transactionId)
                        {
                            SetError("Duplicate Transaction: " + transactionId);
                        }
                    }
                }

                // record the customer and process the items if there are no errors so far
                if (_payment.error == null)
                {
                    // The customer is recorded before the items because every sale needs
                    // _customer.ID.
                    CreateCustomer();
                    ProcessPaymentItems();
                }
            }
            catch (Exception e)
            {
                // Any exception becomes the payment error, so the emails below still go out. Sales
                // inserted for earlier items remain.
                SetError(
                    String.Format("Unhandled Exception: {0}\n\rMessage: {1}\n\rStack Trace:\n\r{2}",
                    e.GetType().Name, 
                    e.Message, 
                    e.StackTrace));
            }
            finally
            {
                // The log must be closed before SendNotificationEmail attaches it and before
                // DeleteLog removes it.
                CloseLog();
            }

            // send the notification emails if this is required
            if (_payment.send_notification_emails)
            {
                // Error notifications are sent even when routine payment notifications are
                // suppressed.
                if (!Settings.SuppressPaymentNotificationEmails || (_payment.error != null))
                {
                    SendNotificationEmail();
                }
            }

            // send customer error email if this is required
            if (_payment.send_customer_emails) 
            {
                if ((_payment.error != null) && (_payment.customer != null) && (_payment.customer.email != null))
                {
                    SendCustomerErrorEmail();
                }
            }

            // cleanup.   Note exceptions are allowed to just propagate up from this as they do not require sending
            // an email - they will be caught by the Paypal asp code 
            if (_payment.error == null)
            {
                // The log is kept whenever an error was recorded. It is deleted only after the
                // emails, since the notification attaches it; if sending throws, this line is not
                // reached and the log stays.
                DeleteLog();
            }
        }
    }
}
