using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Infralution.Licensing.Data;
using System.Net;
using System.Net.Mail;


namespace IpnServer
{
    public partial class _Default : System.Web.UI.Page
    {

        /// <summary>
        /// Replace any characters that Paypal should not see or are not valid for a URL
        /// </summary>
        private string Encode(string oldValue)
        {
            // double quotes are replaced with single quotes, the value is URL encoded and forward
            // slashes are left unencoded
            return HttpUtility.UrlEncode(oldValue.Replace("\"", "'")).Replace("%2f", "/");
        }

        /// <summary>
        /// Validate an PayPal account - the Account may be single or a list delimited
        /// with ';'
        /// </summary>
        /// <param name="payPalEmail">the PayPal email account(s) to check</param>
        /// <param name="receiver_email">the email address to look for</param>
        /// <returns>true if the receiver email was found in the list</returns>
        private bool ValidPayPalAccount(string payPalEmail, string receiver_email)
        {
            // check each account in the list
            foreach (string payPalEmailItem in payPalEmail.Split(';'))
            {
                // Comparison ignores case but not surrounding spaces, so the configured list must
                // not have spaces around the ';' separators.
                if (payPalEmailItem.Equals(receiver_email, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
       
        /// <summary>
        /// Verify the IPN Post by using another HTTP POST to send back to the appropriate URL of the Paypal
        /// Payment gateway (live or sandbox)
        /// </summary>
        /// <param name="payPalData">the data form Paypal</param>
        /// <returns>null if the POST is valid, otherwise returns an error string</returns>
        private string VerifyPost(PayPalData payPalData)
        {
            Trace.Write("VerifyPost");

            // we need to send back exactly what we got - see paypal IPN Integration Guide.   Note that
            // casing of parameters must be preserved
            string postData = "cmd=_notify-validate";
            // Keys go out in the order and casing the form gives them, and only the values are
            // re-encoded.
            foreach (string key in Request.Form)
            {
                string value = Encode(Request.Form[key]);
                postData += String.Format("&{0}={1}", key, value);
            }

            // send back the data to Paypal as a separate HTTP request to check if it is valid
            string url = "https://www.paypal.com/cgi-bin/webscr";
            if (payPalData.test_ipn)
            {
                url = "https://www.sandbox.paypal.com/cgi-bin/webscr";
            }
            // A configured PayPalUrl overrides both the live and the sandbox address, even for
            // test posts.
            if (!String.IsNullOrEmpty(Settings.PayPalUrl))
            {
                url = Settings.PayPalUrl;
            }
            Trace.Write("Postback Address: " + url);
            // This sets the protocol for the whole application domain, not just this client, so
            // later outgoing connections are also limited to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            WebClient client = new System.Net.WebClient();
            client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            byte[] postbackData = System.Text.Encoding.UTF8.GetBytes(postData);

            // work around transient issues for intermittent PayPal VERIFIED generation failures.  Try resending the 
            // post up to ten times on send failure before giving up.   We cannot allow them to just
            // proceed without getting a VERIFIED response because this could result in spurious processing which would
            // result in additional shipping and tax costs. 
            string status = null;
            bool retry = true;
            int count = 0;
            // At most ten attempts, with a five second pause after each failed one, including the
            // last. A request can therefore block for about 50 seconds plus the upload times.
            while (retry && count < 10)
            {
                try
                {
                    Byte[] responseArray = client.UploadData(url, "POST", postbackData);
                    status = System.Text.Encoding.UTF8.GetString(responseArray);

                }
                catch (Exception e)
                {
                   // The exception message becomes the status, so it ends up in the returned error
                   // text if every attempt fails.
                   status = e.Message;
                }
                // Only an exact VERIFIED or INVALID ends the loop. INVALID is a definite answer
                // and is not retried, while any other response or exception is.
                if (status == "VERIFIED" || status == "INVALID")
                {
                    retry = false;
                }
                else
                {
                    System.Threading.Thread.Sleep(5000);
                    count++;
                }
            }

            // if we didn't get a verified response then check the status
            if (status != "VERIFIED")
            {
                Trace.Write("PostBackData: " + postData);
                return "Payment not verified by PayPal.  PayPal response: " + status;
            }
            // Null means verified, and the caller stores the result as the payment error.
            return null;
        }

        /// <summary>
        /// Create a Payment instance from the PayPal transaction details
        /// </summary>
        /// <param name="data">the PayPal transaction details</param>
        /// <returns>the Payment transaction details</returns>
        private Payment CreatePayment(PayPalData data)
        {
            Payment payment;
            switch (data.txn_type)
            {
                case "cart":
                   payment = new Payment(data.num_cart_items);
                    // PayPal numbers cart fields from 1 while items is indexed from 0. Items must
                    // hold num_cart_items entries.
                    for (int i = 1; i <= data.num_cart_items; i++)
                    {
                        Payment.Item item = payment.items[i - 1];
                        item.name = data.cart_item_name(i);
                        item.ipn_number = data.cart_item_number(i);
                        item.quantity = data.cart_quantity(i);
                        item.gross_price = data.cart_mc_gross(i);
                    }
                    break;

                case "web_accept":
                case "subscr_payment":
                   payment = new Payment(1);
                    Payment.Item paymentItem = payment.items[0];
                    paymentItem.name = data.item_name;
                    if (String.IsNullOrEmpty(data.item_number))
                    {
                        // for subscriptions we get the item name rather than the item number
                        paymentItem.ipn_number = data.item_name;
                    }
                    else
                    {
                        paymentItem.ipn_number = data.item_number;
                    }
                    paymentItem.quantity = data.quantity;
                    // A quantity of 0 is counted as a single unit.
                    if (paymentItem.quantity == 0)
                    {
                        paymentItem.quantity = 1;
                    }
                    // The single-item price excludes tax, e.g. mc_gross 110 with tax 10 gives 100.
                    // Cart items above take cart_mc_gross as given.
                    paymentItem.gross_price = data.mc_gross - data.tax;
                    break;

                default:
                    Trace.Write ("Ignored txn_type: " + data.txn_type);
                    // Null tells Page_Load to stop without processing or reporting anything.
                    return null;
            }

            // common fields 
            payment.transaction_id = data.txn_id;
            if (String.IsNullOrEmpty(data.old_subscr_id))
            {
                payment.subscription_id = data.subscr_id;
            }
            else
            {
                // this is a resubscription payment
                payment.subscription_id = data.old_subscr_id;
            }
            payment.date = data.payment_date;
            payment.currency = data.mc_currency;
           
            // customer
            Payment.Customer customer = payment.customer;
            customer.email = data.payer_email;
            customer.last_name = data.last_name;
            customer.first_name = data.first_name;
            customer.company = data.payer_business_name;
            customer.street = data.address_street;
            customer.city = data.address_city;
            customer.state = data.address_state;
            customer.country = data.address_country;
            customer.zip = data.address_zip;
            return payment;  
        }

        /// <summary>
        /// Only completed payment transactions of a handled type reach the processor, which
        /// receives the payment even when a check below has set an error.
        /// </summary>
        private void Page_Load(object sender, EventArgs e)
        {
            Trace.Write("Page_Load");

            // display a warning if this is an evaluation version of IPN server
            lblEvaluation.Visible = !Settings.IsLicensed;
    
            // receive data from PayPal
            PayPalData payPalData = new PayPalData(Request.Form);

            // ignore posts that are not payment transactions
            if (payPalData.txn_id == null)
            {
                Trace.Write("Non Payment Transaction - ignored");
                return;
            }

            // Check that the payment was completed - note we get notified of authorization and pending
            // transactions as well - we must wait until the transaction is completed to do anything
            Trace.Write("Payment Status: " + payPalData.payment_status);
            // Exact, case-sensitive match; every other status is dropped without processing.
            if (payPalData.payment_status != "Completed")
            {
                Trace.Write("Payment Status not Completed");
                return;
            }
            
            // create the payment from PayPal transaction details
            Payment payment = CreatePayment(payPalData);
            if (payment == null) 
            {
                return;
            }

            // process the payment 
            using (PaymentProcessor processor = new PaymentProcessor(Request, Trace))
            {
                // validate settings 
                Trace.Write("Receiver Email: " + payPalData.receiver_email);
                // check for live IPN receiving a test transaction 
                if (payPalData.test_ipn && (!processor.IpnServer.AllowTestPost))
                {
                    // Test posts are rejected unless the IPN server record allows them, and this
                    // error takes precedence over the account check.
                    payment.error = "IPN Test post received by live IPN";
                    Trace.Warn(payment.error);
                }
                // check receiver email is correct
                else if (!ValidPayPalAccount(processor.IpnServer.PayPalEmail, payPalData.receiver_email))
                {
                    payment.error = "Invalid PayPal Account: " + payPalData.receiver_email;
                    Trace.Warn(payment.error);
                }
                // confirm the post with PayPal - note we do this after receiving a completed payment 
                // from PayPal to provide increased security
                else if (processor.IpnServer.VerifyPost)
                {
                    // Reached only when both checks above pass, so PayPal is contacted only for
                    // posts already accepted locally. A null result leaves the payment without an
                    // error.
                    payment.error = VerifyPost(payPalData);
                    Trace.Warn(payment.error);
                }

                // process the payment - any error set above is reported by the processor
                processor.ProcessPayment(payment);
            }
        }
    }
}
