/*
 * Exercises the hosted payment-notification page end to end. Each test builds a form with
 * Ipn.Cart, posts it with Ipn.Post, and then checks what the server left behind. That means sales,
 * customers and license keys read back through Database, mails gathered per address with
 * Ipn.Mails, and whether a log was kept for the transaction. The transaction id from Ipn.NewId
 * also appears in the buyer's last name and email address. That lets each test find its own
 * records among those left by other tests in the same database and mail store.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using Infralution.Licensing.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The IPN Server: IPN forms posted over HTTP to the hosted page
    /// </summary>
    public class IpnServerTests
    {
        /// <summary>
        /// Marker text that the tests expect in each mail while the server runs as an evaluation
        /// copy; it is checked in the admin notification and in all four mails of the last test.
        /// </summary>
        const string Evaluation = "Generated using an evaluation version of Infralution IPN Server";

        [Fact]
        public void PostsThatAreNotCompletedPaymentsAreIgnored()
        {
            // Each of the three forms starts as a valid one-widget cart and is spoiled in one way:
            // no transaction id, a payment status other than completed, or a subscription signup
            // transaction type.
            string id = Ipn.NewId();
            NameValueCollection noTransaction = Ipn.Cart(id, "WIDGET", 1, "49.95");
            noTransaction.Remove("txn_id");
            NameValueCollection pending = Ipn.Cart(id, "WIDGET", 1, "49.95");
            pending["payment_status"] = "Pending";
            NameValueCollection signup = Ipn.Cart(id, "WIDGET", 1, "49.95");
            signup["txn_type"] = "subscr_signup";
            foreach (NameValueCollection form in new[] { noTransaction, pending, signup })
            {
                // Even an ignored post gets a reply carrying the evaluation marker; the assertions
                // after the loop confirm that no sale, customer, mail or log resulted.
                Assert.Contains("evaluation version", Ipn.Post(form));
            }
            using (Database database = Ipn.OpenDatabase())
            {
                Assert.False(database.SaleWithReferenceExists(id));
                Assert.Null(database.GetCustomerByEmail(id + "@example.org"));
            }
            Assert.Empty(Ipn.Mails(id + "@example.org"));
            // LogKept is false here and after successful posts; in this file it is true only after
            // posts that end in a payment error.
            Assert.False(Ipn.LogKept(id));
        }

        [Fact]
        public void CartPurchaseRecordsSalesMakesKeysAndSendsEmails()
        {
            string id = Ipn.NewId();
            // Two cart lines: two WIDGET units at 99.90 in all and one WIDGET5 pack at 199.00; the
            // recorded sale prices equal these posted line amounts, not a unit price.
            Ipn.Post(Ipn.Cart(id, "WIDGET", 2, "99.90", "WIDGET5", 1, "199.00"));
            using (Database database = Ipn.OpenDatabase())
            {
                Customer customer = database.GetCustomerByEmail(id + "@example.org");
                Assert.Equal("Buyer" + id, customer.LastName);
                List<Sale> sales = Ipn.Sales(database, id);
                Assert.Equal(2, sales.Count);
                // Both lines resolve to product 1 and distributor 1 and belong to the single
                // customer created from the payer details.
                Assert.All(sales, s => Assert.Equal(new object[] { 1, 1, customer.ID }, new object[] { s.Product_ID, s.Distributor_ID, s.Customer_ID }));
                // Quantity is a short and Price a decimal, so the expected array uses the same
                // types for Assert.Equal to match; two widget units give two keys.
                Assert.Equal(new object[] { (short)2, 99.90m, 2 }, new object[] { sales[0].Quantity, sales[0].Price, sales[0].GetLicenseKeys().Length });
                // the pack is recorded as its parent product, with a key for each unit of the package
                Assert.Equal(new object[] { (short)5, 199m, 5 }, new object[] { sales[1].Quantity, sales[1].Price, sales[1].GetLicenseKeys().Length });
                Assert.Equal(new DateTime(2026, 7, 1, 17, 0, 0), sales[0].Date);

                // The buyer gets one purchase mail per cart line, each picked out by its exact
                // subject; the trailing newline keeps the plain Widget subject from also matching
                // the 5 Pack one.
                List<string> mails = Ipn.Mails(id + "@example.org");
                Assert.Equal(2, mails.Count);
                string widgetMail = mails.Single(m => m.StartsWith("Subject: Purchase - Widget\n"));
                Assert.Contains("2 x Widget", widgetMail);
                Assert.All(sales[0].GetLicenseKeys(), k => Assert.Contains(k.Key, widgetMail));
                // Index 4 is the fifth and last key of the pack, so the pack mail must list every
                // unit's key, not only the first.
                Assert.Contains(sales[1].GetLicenseKeys()[4].Key, mails.Single(m => m.StartsWith("Subject: Purchase - Widget 5 Pack\n")));
            }
            // The administrator gets one notification for the payment, with the posted data
            // attached as a file named after the transaction id.
            string notification = Ipn.Mails("admin@example.com").Single(m => m.StartsWith("Subject: Payment Notification - Jo Buyer" + id + "\n"));
            Assert.Contains("filename=" + id + ".xml", notification);
            Assert.Contains(Evaluation, notification);
            Assert.False(Ipn.LogKept(id));

            // the same customer buying again is updated, not made anew
            NameValueCollection again = Ipn.Cart(Ipn.NewId(), "WIDGET", 1, "49.95");
            // A new transaction id but the first buyer's email, so the server must find the
            // customer by email; the changed city shows the existing record was updated rather
            // than a second one inserted.
            again["payer_email"] = id + "@example.org";
            again["address_city"] = "Melbourne";
            Ipn.Post(again);
            using (Database database = Ipn.OpenDatabase())
            {
                Customer customer = database.GetCustomerByEmail(id + "@example.org");
                Assert.Equal("Melbourne", customer.City);
                // The second sale is looked up by its own transaction id and must point at the
                // same customer ID.
                Assert.Equal(customer.ID, Ipn.Sales(database, again["txn_id"]).Single().Customer_ID);
            }
        }

        [Fact]
        public void SinglePurchaseTakesGrossLessTaxAndQuantityZeroAsOne()
        {
            string id = Ipn.NewId();
            // Ipn.Cart with only an id gives the base form; web_accept turns it into a single-item
            // purchase described by item_number, item_name, mc_gross and tax, with no quantity set
            // here.
            NameValueCollection form = Ipn.Cart(id);
            form["txn_type"] = "web_accept";
            form["item_number"] = "WIDGET";
            form["item_name"] = "Widget";
            form["mc_gross"] = "59.95";
            form["tax"] = "10.00";
            Ipn.Post(form);
            using (Database database = Ipn.OpenDatabase())
            {
                Sale sale = Ipn.Sales(database, id).Single();
                // The price is gross less tax, 59.95 - 10.00 = 49.95, and the missing quantity is
                // recorded as one unit with one key.
                Assert.Equal(new object[] { 1, (short)1, 49.95m, 1 }, new object[] { sale.Product_ID, sale.Quantity, sale.Price, sale.GetLicenseKeys().Length });
            }
            Assert.Contains("1 x Widget", Ipn.Mails(id + "@example.org").Single());
        }

        [Fact]
        public void UpgradesMissingPrerequisitesAndBlockedEmailsAreReferredToTheAdministrator()
        {
            // Each case posts one item the server must not fulfil directly: an upgrade, an add-on
            // without its prerequisite, and a payer at a blocked mail domain. The Email and Notice
            // templates are filled by String.Format, first with the id and then with the payer
            // email.
            var cases = new[] {
                new { Item = "WIDGETUP", Price = "19.95", Email = "{0}@example.org", Notice = "Verify Upgrade [Widget Upgrade - {0}", Text = "qualify for the upgrade" },
                new { Item = "ADDON", Price = "9.95", Email = "{0}@example.org", Notice = "Purchase Missing Prerequisite[Widget Addon - {0}", Text = "requires another of our products" },
                new { Item = "WIDGET", Price = "49.95", Email = "{0}@Mailinator.com", Notice = "Purchase Blocked Email [Widget - {0}", Text = "We do not send license keys" } };
            foreach (var check in cases)
            {
                string id = Ipn.NewId();
                string email = String.Format(check.Email, id);
                NameValueCollection form = Ipn.Cart(id, check.Item, 1, check.Price);
                form["payer_email"] = email;
                Ipn.Post(form);
                // The admin subject embeds the payer email, so the address is formatted first. The
                // keys appear only in the admin notice, never in the buyer's mail, which instead
                // explains the refusal.
                string notice = Ipn.Mails("admin@example.com").Single(m => m.StartsWith("Subject: " + String.Format(check.Notice, email)));
                string mail = Ipn.Mails(email).Single();
                Assert.Contains(check.Text, mail);
                Assert.DoesNotContain("Your license keys", mail);
                Assert.Contains("Your license keys", notice);
            }

            // a prerequisite bought in the same cart is enough
            string both = Ipn.NewId();
            // The add-on comes before the pack that satisfies it, so the prerequisite check must
            // look at the whole cart and not only at earlier lines.
            Ipn.Post(Ipn.Cart(both, "ADDON", 1, "9.95", "WIDGET5", 1, "199.00"));
            Assert.Contains("Your license keys", Ipn.Mails(both + "@example.org").Single(m => m.StartsWith("Subject: Purchase - Widget Addon")));

            // another item that matches no product is an error of its own, not a failed prerequisite check
            string unknown = Ipn.NewId();
            // The second line matches no product. The add-on therefore still fails its
            // prerequisite check, and the unknown item also raises a separate payment error for
            // the administrator.
            Ipn.Post(Ipn.Cart(unknown, "ADDON", 1, "9.95", "NOTHING", 1, "9.95"));
            Assert.Contains("requires another of our products", Ipn.Mails(unknown + "@example.org").Single(m => m.StartsWith("Subject: Purchase - Widget Addon")));
            Assert.Contains("No product matches Item Number: NOTHING", Ipn.Mails("admin@example.com").Single(m => m.StartsWith("Subject: Payment Error - Jo Buyer" + unknown)));
        }

        [Fact]
        public void CustomGeneratorChangesOrCancelsTheKey()
        {
            // Registers product 20 as a child of product 1 whose keys come from a generator named
            // by assembly-qualified type; UpdateOrInsert lets this run even where product 20 is
            // already stored.
            using (Database database = Ipn.OpenDatabase())
            {
                new Product(database, XmlReader.Create(new System.IO.StringReader(
                    "<Product><ID>20</ID><Name>Widget Custom</Name><Parent_ID>1</Parent_ID><IpnItemNumber>CUSTOM</IpnItemNumber>" +
                    "<IpnCostPerUnit>5</IpnCostPerUnit><IpnCustomGenerator>Tests.CompanyGenerator, Tests</IpnCustomGenerator></Product>"))).UpdateOrInsert();
            }
            string id = Ipn.NewId();
            NameValueCollection form = Ipn.Cart(id, "CUSTOM", 2, "10.00");
            // The business name is expected in each key's ProductInfo; the second post has none,
            // and its sale is recorded with no keys at all.
            form["payer_business_name"] = "Acme";
            Ipn.Post(form);
            string cancelled = Ipn.NewId();
            Ipn.Post(Ipn.Cart(cancelled, "CUSTOM", 1, "5.00"));
            using (Database database = Ipn.OpenDatabase())
            {
                Sale sale = Ipn.Sales(database, id).Single();
                LicenseKey[] keys = sale.GetLicenseKeys();
                Assert.Equal(2, keys.Length);
                // Comments carry the saved sale's ID, so the generator sees the sale after it has
                // been inserted.
                Assert.All(keys, k => Assert.Equal(new[] { "Acme", "sale " + sale.ID }, new[] { k.ProductInfo, k.Comments }));
                Assert.Empty(Ipn.Sales(database, cancelled).Single().GetLicenseKeys());
            }
            // A sale whose keys were withheld is not a payment error, so no log is kept for it.
            Assert.False(Ipn.LogKept(cancelled));
        }

        [Fact]
        public void PaymentErrorsAreReportedAndTheirLogKept()
        {
            // The first post of this id succeeds; posting the same form again is the duplicate
            // case.
            string duplicate = Ipn.NewId();
            Ipn.Post(Ipn.Cart(duplicate, "WIDGET", 1, "49.95"));
            var cases = new List<Tuple<NameValueCollection, string>>();
            cases.Add(Tuple.Create(Ipn.Cart(duplicate, "WIDGET", 1, "49.95"), "Duplicate Transaction: " + duplicate));
            NameValueCollection receiver = Ipn.Cart(Ipn.NewId(), "WIDGET", 1, "49.95");
            receiver["receiver_email"] = "someone@example.com";
            cases.Add(Tuple.Create(receiver, "Invalid PayPal Account: someone@example.com"));
            // WIDGET exists but not at 40.00 in USD, so price and currency take part in matching,
            // and the error text names all three.
            cases.Add(Tuple.Create(Ipn.Cart(Ipn.NewId(), "WIDGET", 1, "40.00"), "No product matches Item Number: WIDGET Currency: USD Price: 40.00"));
            cases.Add(Tuple.Create(Ipn.Cart(Ipn.NewId(), "NOTHING", 1, "49.95"), "No product matches Item Number: NOTHING"));
            foreach (var check in cases)
            {
                // Each case's admin mail is found by its own error text, which differs from case
                // to case.
                string id = check.Item1["txn_id"];
                Ipn.Post(check.Item1);
                string error = Ipn.Mails("admin@example.com").Single(m => m.Contains(check.Item2));
                Assert.StartsWith("Subject: Payment Error - Jo Buyer" + id + "\n", error);
                Assert.Contains("filename=" + id + ".xml", error);
                // The buyer is also told, by a mail whose subject carries the transaction id.
                Assert.Contains(Ipn.Mails(check.Item1["payer_email"]), m => m.StartsWith("Subject: Error Processing Payment (" + id + ")"));
                Assert.True(Ipn.LogKept(id));
            }
            using (Database database = Ipn.OpenDatabase())
            {
                // The duplicate post added no second sale under that reference.
                Assert.Single(Ipn.Sales(database, duplicate));
            }
        }

        [Fact]
        public void TestPostIsRefusedWhenTheServerDoesNotAllowIt()
        {
            string id = Ipn.NewId();
            NameValueCollection form = Ipn.Cart(id, "WIDGET", 1, "49.95");
            // test_ipn flags the post as a test, which the server must refuse while AllowTestPost
            // is cleared.
            form["test_ipn"] = "1";
            using (Database database = Ipn.OpenDatabase())
            {
                using (var cmd = database.Connection.CreateCommand())
                {
                    // The setting is changed directly in the IpnServer table and restored in
                    // finally, so a failing post cannot leave later tests with test posts refused.
                    cmd.CommandText = "UPDATE IpnServer SET AllowTestPost=0";
                    cmd.ExecuteNonQuery();
                    try
                    {
                        Ipn.Post(form);
                    }
                    finally
                    {
                        cmd.CommandText = "UPDATE IpnServer SET AllowTestPost=1";
                        cmd.ExecuteNonQuery();
                    }
                }
                Assert.False(database.SaleWithReferenceExists(id));
            }
            Assert.Contains("IPN Test post received by live IPN", Ipn.Mails("admin@example.com").Single(m => m.Contains("Buyer" + id)));
        }

        [Fact]
        public void PriceAndCurrencySelectTheProductUnlessPriceCheckingIsDisabled()
        {
            string euro = Ipn.NewId();
            // Two units for 90.00 in EUR do not match the USD widget price, and the sale lands on
            // product 3 instead.
            NameValueCollection form = Ipn.Cart(euro, "WIDGET", 2, "90.00");
            form["mc_currency"] = "EUR";
            Ipn.Post(form);
            string wrongPrice = Ipn.NewId();
            using (Database database = Ipn.OpenDatabase())
            {
                Assert.Equal(3, Ipn.Sales(database, euro).Single().Product_ID);
                // With DisablePriceChecking on, a pack line at 1.00 still matches WIDGET5 by item
                // number; the sale is recorded as parent product 1 at 199 rather than the posted
                // 1.00.
                Ipn.WithSetting("DisablePriceChecking", "true", () => Ipn.Post(Ipn.Cart(wrongPrice, "WIDGET5", 1, "1.00")));
                Sale sale = Ipn.Sales(database, wrongPrice).Single();
                Assert.Equal(new object[] { 1, 199m }, new object[] { sale.Product_ID, sale.Price });
            }
        }

        [Fact]
        public void SuppressedNotificationIsStillSentOnError()
        {
            string success = Ipn.NewId();
            string failure = Ipn.NewId();
            // With notifications suppressed, the good post leaves no admin mail, the 1.00 post
            // still produces its error mail, and the good buyer still gets exactly one mail.
            Ipn.WithSetting("SuppressPaymentNotificationEmails", "true", () =>
            {
                Ipn.Post(Ipn.Cart(success, "WIDGET", 1, "49.95"));
                Ipn.Post(Ipn.Cart(failure, "WIDGET", 1, "1.00"));
            });
            List<string> notices = Ipn.Mails("admin@example.com");
            Assert.DoesNotContain(notices, m => m.Contains("Buyer" + success));
            Assert.Contains(notices, m => m.StartsWith("Subject: Payment Error - Jo Buyer" + failure));
            Assert.Single(Ipn.Mails(success + "@example.org"));
        }

        [Fact]
        public void EvaluationVersionShowsItsLabelAndMarksEveryEmail()
        {
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                // A plain GET of the page shows the evaluation label.
                Assert.Contains("<span id=\"lblEvaluation\">This is an evaluation version", client.DownloadString(Ipn.Page));
            }
            string id = Ipn.NewId();
            // Posting the same id twice gives a purchase and a duplicate error. The buyer gets a
            // purchase mail and an error mail, and the administrator a notification and an error
            // report: four mails, each with the marker.
            Ipn.Post(Ipn.Cart(id, "WIDGET", 1, "49.95"));
            Ipn.Post(Ipn.Cart(id, "WIDGET", 1, "49.95"));
            List<string> mails = Ipn.Mails(id + "@example.org").Concat(Ipn.Mails("admin@example.com").Where(m => m.Contains("Buyer" + id))).ToList();
            Assert.Equal(4, mails.Count);
            Assert.All(mails, m => Assert.Contains(Evaluation, m));
        }
    }
}
