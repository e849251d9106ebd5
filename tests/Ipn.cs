using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Infralution.Licensing.CustomGenerator;
using Infralution.Licensing.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Posts IPN forms to the hosted page and reads what the server made: sales, emails and logs
    /// </summary>
    static class Ipn
    {
        /// <summary>
        /// Restart requests this page so the application is already running again before the action
        /// posts to it.
        /// </summary>
        public const string Page = "http://127.0.0.1:8080/Default.aspx";
        public static readonly string AppPath = Path.Combine(Services.Root, "IpnServer/src/IpnServer");
        /// <summary>
        /// RUN_DIR is taken relative to Services.Root and defaults to .run/test. The mail and
        /// authserver folders below live under it.
        /// </summary>
        static readonly string RunPath = Path.Combine(Services.Root, Environment.GetEnvironmentVariable("RUN_DIR") ?? ".run/test");
        static readonly string MailPath = Path.Combine(RunPath, "mail/new");

        public static string NewId()
        {
            // The 12 hex characters of a new GUID serve as the txn_id, the email name and the
            // last-name suffix. Tests share one database and one mail folder, so this keeps their
            // records apart.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// A completed cart payment from a new customer (payer_email is id@example.org)
        /// </summary>
        public static NameValueCollection Cart(string id, params object[] items)
        {
            NameValueCollection form = new NameValueCollection();
            form["txn_type"] = "cart";
            form["txn_id"] = id;
            form["payment_status"] = "Completed";
            form["receiver_email"] = "sales@example.com";
            form["mc_currency"] = "USD";
            form["payer_email"] = id + "@example.org";
            form["first_name"] = "Jo";
            form["last_name"] = "Buyer" + id;
            form["payment_date"] = "10:00:00 Jul 01, 2026 PDT";
            // Items come in triples of item number, quantity and gross. A trailing incomplete
            // triple is dropped by the integer division: 7 items give num_cart_items "2". Cart(id)
            // with no items sends "0".
            form["num_cart_items"] = (items.Length / 3).ToString();
            for (int i = 0; i < items.Length / 3; i++)
            {
                // Item number and gross are cast, so they must be passed as strings. The quantity
                // may be any object.
                form["item_number" + (i + 1)] = (string)items[3 * i];
                form["quantity" + (i + 1)] = items[3 * i + 1].ToString();
                form["mc_gross_" + (i + 1)] = (string)items[3 * i + 2];
            }
            return form;
        }

        /// <summary>
        /// Send a notification through the PayPal stand-in, which posts it to the page; returns the page
        /// </summary>
        public static string Post(NameValueCollection form)
        {
            using (WebClient client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues("http://127.0.0.1:8081/send", form));
            }
        }

        public static Database OpenDatabase()
        {
            return new Database(Services.ConnectionString("IpnServer"), true);
        }

        /// <summary>
        /// The sales recorded for a transaction, with their keys
        /// </summary>
        public static List<Sale> Sales(Database database, string reference)
        {
            List<Sale> sales = new List<Sale>();
            // All sales since 2000 are read and then filtered in memory. Ordering by ID is what
            // lets the tests index sales[0] and sales[1].
            using (var reader = database.OpenSaleReader(new DateTime(2000, 1, 1)))
            {
                while (reader.Read()) sales.Add(new Sale(database, reader));
            }
            return sales.Where(s => s.Reference == reference).OrderBy(s => s.ID).ToList();
        }

        /// <summary>
        /// The mails sent to an address: "Subject: ...", then the headers and the body
        /// </summary>
        public static List<string> Mails(string to)
        {
            if (!Directory.Exists(MailPath)) return new List<string>();
            // A mail belongs to an address when it has a line "To: address". Text before the first
            // "Subject: " line is cut, and a mail without one stays whole, because IndexOf gives
            // -1 and the cut starts at 0.
            return Directory.GetFiles(MailPath).Select(File.ReadAllText)
                .Where(m => m.Contains("\nTo: " + to + "\n"))
                .Select(m => m.Substring(m.IndexOf("\nSubject: ") + 1)).ToList();
        }

        /// <summary>
        /// What the Authentication Server stand-in keeps for a key ("Method.name" to value)
        /// </summary>
        public static Dictionary<string, string> AuthenticationServer(string key)
        {
            string path = Path.Combine(RunPath, "authserver", key + ".txt");
            if (!File.Exists(path)) return new Dictionary<string, string>();
            // Each line is split at its first '=' only, so values may contain '='. A line without
            // '=' or a repeated name makes this throw.
            return File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }

        public static bool LogKept(string transactionId)
        {
            return File.Exists(Path.Combine(AppPath, "logs", transactionId + ".xml"));
        }

        /// <summary>
        /// Run an action with an appSettings value of web.config changed (the application restarts)
        /// </summary>
        public static void WithSetting(string key, string value, Action action)
        {
            // The tests share this web.config and the running server, which is why test
            // parallelization is disabled for the assembly.
            string path = Path.Combine(AppPath, "web.config");
            string original = File.ReadAllText(path);
            // The key is used as a regex pattern and the value as a replacement pattern, so their
            // special characters take effect. If no setting matches, the file is rewritten
            // unchanged.
            string changed = System.Text.RegularExpressions.Regex.Replace(original,
                "key=\"" + key + "\" value=\"[^\"]*\"", "key=\"" + key + "\" value=\"" + value + "\"");
            try
            {
                Restart(path, changed);
                action();
            }
            finally
            {
                // The original text is restored even when the action throws, so later tests run
                // with the usual settings.
                Restart(path, original);
            }
        }

        static void Restart(string path, string text)
        {
            File.WriteAllText(path, text);
            // ASP.NET restarts the application when web.config changes. The pause lets it notice
            // the change before the page is requested.
            Thread.Sleep(3000);
            using (WebClient client = new WebClient())
            {
                client.DownloadString(Page);
            }
        }
    }

    /// <summary>
    /// A custom key generator, as a user supplies one: it puts the customer's company into the key's
    /// product info and cancels the key of a customer without one
    /// </summary>
    public class CompanyGenerator : ICustomGenerator
    {
        /// <summary>
        /// The test product names this type as "Tests.CompanyGenerator, Tests", so renaming the
        /// class, its namespace or the assembly breaks that test.
        /// </summary>
        public void GetLicenseKeyData(CustomGeneratorData data, ICustomer customer, ISale sale)
        {
            data.ProductInfo = customer.Company;
            data.Comments = "sale " + sale.ID;
            // A null company still goes into ProductInfo, but the key is then cancelled.
            data.Cancel = customer.Company == null;
        }
    }
}
