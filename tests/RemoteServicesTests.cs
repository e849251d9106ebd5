/*
 * Drives the IPN Server end to end by posting notification forms, then checking the licensing
 * database, the mails each address received and what the Authentication Server kept for a key.
 * Each test takes a fresh id from Ipn.NewId, so its sales, mails and keys stay apart from those of
 * other tests. The tests cover a notification that PayPal rejects, a subscription renewal
 * delivered twice, the limits and data sent for authenticated keys, and a product whose
 * Authentication Server cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;
using Infralution.Licensing.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The IPN Server's work that reaches PayPal and the Authentication Server, through their stand-ins
    /// </summary>
    public class RemoteServicesTests
    {
        [Fact]
        public void NotificationsAreVerifiedWithPayPal()
        {
            string id = Ipn.NewId();
            NameValueCollection form = Ipn.Cart(id, "WIDGET", 1, "49.95");
            Ipn.Post(form);
            // The form is sent again with a changed amount and a new transaction id, straight to
            // the page with WebClient. PayPal answers INVALID, so no sale should be stored under
            // the changed reference.
            form["mc_gross_1"] = "4.95";
            form["txn_id"] = id + "X";
            using (WebClient client = new WebClient())
            {
                client.UploadValues(Ipn.Page, form);
            }
            using (Database database = Ipn.OpenDatabase())
            {
                // Only the first, verified notification made a sale under this id.
                Assert.Single(Ipn.Sales(database, id));
                Assert.False(database.SaleWithReferenceExists(id + "X"));
            }
            Assert.Contains("Payment not verified by PayPal.  PayPal response: INVALID",
                Ipn.Mails("admin@example.com").Single(m => m.StartsWith("Subject: Payment Error - Jo Buyer" + id)));
            // The buyer at the id-based address gets an error mail that quotes the rejected
            // transaction id.
            Assert.Contains(Ipn.Mails(id + "@example.org"), m => m.StartsWith("Subject: Error Processing Payment (" + id + "X)"));
        }

        /// <summary>
        /// Turns a fresh cart form into a subscription payment of 10.00 for SERVICE. The payer
        /// address is built from the subscription id, so its mails can be looked up by that id.
        /// </summary>
        static NameValueCollection Subscription(string subscription)
        {
            NameValueCollection form = Ipn.Cart(Ipn.NewId());
            // Without num_cart_items, the item comes from item_name and mc_gross rather than from
            // the numbered cart fields.
            form.Remove("num_cart_items");
            form["txn_type"] = "subscr_payment";
            form["subscr_id"] = subscription;
            form["payer_email"] = subscription + "@example.org";
            form["item_name"] = "SERVICE";
            form["mc_gross"] = "10.00";
            return form;
        }

        [Fact]
        public void SubscriptionRenewalMovesTheKeyAndExtendsItsExpiry()
        {
            string subscription = Ipn.NewId();
            Ipn.Post(Subscription(subscription));
            NameValueCollection renewal = Subscription(subscription);
            renewal["payment_date"] = "10:00:00 Aug 01, 2026 PDT";
            Ipn.Post(renewal);
            // PayPal delivers a notification again when it is not sure that it arrived
            Ipn.Post(renewal);
            using (Database database = Ipn.OpenDatabase())
            {
                List<Sale> sales = Ipn.Sales(database, subscription);
                // The repeated delivery adds no third sale. The renewal's sale holds the key, and
                // the first sale is left with none.
                Assert.Equal(2, sales.Count);
                Assert.Empty(sales[0].GetLicenseKeys());
                LicenseKey key = Assert.Single(sales[1].GetLicenseKeys());
                Assert.Equal(6, key.Product_ID);
                // The expiry text is parsed in the invariant culture and moved to UTC, so it can
                // be compared with UtcNow. The 29.9 to 30.1 day window leaves room for the time
                // the test takes.
                DateTime expiry = DateTime.Parse(Ipn.AuthenticationServer(key.Key)["SetExpiryDate.expiryDate"], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal);
                Assert.InRange(expiry, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30.1));
            }
            List<string> mails = Ipn.Mails(subscription + "@example.org");
            // The two purchase mails belong to the two sales, and the error mail is for the
            // repeated renewal's transaction id.
            Assert.Equal(3, mails.Count);
            Assert.Equal(2, mails.Count(m => m.StartsWith("Subject: Purchase - Widget Service")));
            Assert.Contains(mails, m => m.StartsWith("Subject: Error Processing Payment (" + renewal["txn_id"] + ")"));

            string suppressed = Ipn.NewId();
            Ipn.Post(Subscription(suppressed));
            // With the setting on, the renewal sends no mail, so the buyer has only the first one.
            Ipn.WithSetting("SuppressSubscriptionRenewalEmails", "true", () => Ipn.Post(Subscription(suppressed)));
            Assert.Single(Ipn.Mails(suppressed + "@example.org"));
        }

        [Fact]
        public void AuthenticatedKeysSendTheirLimitsAndDataToTheAuthenticationServer()
        {
            string id = Ipn.NewId();
            Ipn.Post(Ipn.Cart(id, "SERVICE", 1, "10.00"));
            using (Database database = Ipn.OpenDatabase())
            {
                LicenseKey key = Ipn.Sales(database, id).Single().GetLicenseKeys().Single();
                Dictionary<string, string> kept = Ipn.AuthenticationServer(key.Key);
                Assert.Equal("2", kept["SetAuthenticationLimits.maxAuthentications"]);
                // The empty value is what the server kept for maxDeauthentications.
                Assert.Equal("", kept["SetAuthenticationLimits.maxDeauthentications"]);
                // Only the day is compared, after both sides are in UTC.
                Assert.Equal(key.ExpiryDate.Value.Date, DateTime.Parse(kept["SetAuthenticationLimits.expiryDate"], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal).Date);
                Assert.Equal("site=1", kept["SetAuthenticationData.authenticationData"]);
            }
        }

        [Fact]
        public void UnreachableAuthenticationServerIsAPaymentError()
        {
            using (Database database = Ipn.OpenDatabase())
            {
                new Product(database, XmlReader.Create(new System.IO.StringReader(
                    "<Product><ID>21</ID><Name>Widget Offline</Name><LicenseType>AuthenticatedLicense</LicenseType>" +
                    "<AuthenticatedLicenseParameters><ProductPassword>o</ProductPassword><AuthenticationServerURL>http://127.0.0.1:9</AuthenticationServerURL>" +
                    "</AuthenticatedLicenseParameters><IpnItemNumber>OFFLINE</IpnItemNumber><IpnCostPerUnit>7</IpnCostPerUnit>" +
                    "<KeyMaxAuthentications>1</KeyMaxAuthentications></Product>"))).UpdateOrInsert();
            }
            string id = Ipn.NewId();
            Ipn.Post(Ipn.Cart(id, "OFFLINE", 1, "7.00"));
            Assert.Contains("Unable to contact Authentication Server",
                Ipn.Mails("admin@example.com").Single(m => m.StartsWith("Subject: Payment Error - Jo Buyer" + id)));
            Assert.Contains(Ipn.Mails(id + "@example.org"), m => m.StartsWith("Subject: Error Processing Payment (" + id + ")"));
            Assert.True(Ipn.LogKept(id));
        }
    }
}
