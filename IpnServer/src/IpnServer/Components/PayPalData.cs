/*
 * Gives typed access to the form fields of a PayPal Instant Payment Notification. Every property
 * reads the wrapped collection on each access, without caching. Text fields return null when
 * absent, and numeric fields go through GetInt or GetDecimal. Cart items are read by index through
 * suffixed field names, and payment_date converts PayPal's Pacific timestamp to UTC.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;

namespace IpnServer
{
    /// <summary>
    /// The variables of an Instant Payment Notification posted by PayPal
    /// </summary>
    public class PayPalData
    {
        private NameValueCollection _form;

        /// <summary>
        /// Read the IPN variables from the posted form
        /// </summary>
        public PayPalData(NameValueCollection form)
        {
            _form = form;
        }

        private int GetInt(string name)
        {
            string value = _form[name];
            // A missing or empty field reads as 0. Other text is parsed with the invariant
            // culture, so "3" gives 3 on any server, while "3.0" or "abc" throws FormatException.
            return String.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        private decimal GetDecimal(string name)
        {
            string value = _form[name];
            // Same rule as GetInt: an absent field means 0, and "19.95" parses with a dot decimal
            // separator whatever the server culture.
            return String.IsNullOrEmpty(value) ? 0 : decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        public string txn_id { get { return _form["txn_id"]; } }
        public string txn_type { get { return _form["txn_type"]; } }
        public string payment_status { get { return _form["payment_status"]; } }
        public string receiver_email { get { return _form["receiver_email"]; } }
        /// <summary>
        /// Only the exact text "1" counts as a test notification, so a missing field or "0" gives
        /// false.
        /// </summary>
        public bool test_ipn { get { return _form["test_ipn"] == "1"; } }
        public string subscr_id { get { return _form["subscr_id"]; } }
        public string old_subscr_id { get { return _form["old_subscr_id"]; } }
        public string mc_currency { get { return _form["mc_currency"]; } }
        public decimal mc_gross { get { return GetDecimal("mc_gross"); } }
        public decimal tax { get { return GetDecimal("tax"); } }
        public string item_name { get { return _form["item_name"]; } }
        public string item_number { get { return _form["item_number"]; } }
        public int quantity { get { return GetInt("quantity"); } }
        public int num_cart_items { get { return GetInt("num_cart_items"); } }
        public string payer_email { get { return _form["payer_email"]; } }
        public string first_name { get { return _form["first_name"]; } }
        public string last_name { get { return _form["last_name"]; } }
        public string payer_business_name { get { return _form["payer_business_name"]; } }
        public string address_street { get { return _form["address_street"]; } }
        public string address_city { get { return _form["address_city"]; } }
        public string address_state { get { return _form["address_state"]; } }
        public string address_country { get { return _form["address_country"]; } }
        public string address_zip { get { return _form["address_zip"]; } }

        /// <summary>
        /// The index is appended directly, so cart_item_name(1) reads item_name1, while
        /// cart_mc_gross(1) reads mc_gross_1 with an underscore.
        /// </summary>
        public string cart_item_name(int i) { return _form["item_name" + i]; }
        public string cart_item_number(int i) { return _form["item_number" + i]; }
        public int cart_quantity(int i) { return GetInt("quantity" + i); }
        public decimal cart_mc_gross(int i) { return GetDecimal("mc_gross_" + i); }

        /// <summary>
        /// The payment date, which PayPal gives in Pacific time ("HH:mm:ss MMM dd, yyyy PST" or PDT), in UTC
        /// </summary>
        public DateTime payment_date
        {
            get
            {
                string value = _form["payment_date"];
                if (String.IsNullOrEmpty(value))
                {
                    return DateTime.UtcNow;
                }
                value = value.Trim();
                // Any suffix other than PDT, including PST, is treated as standard time, UTC-8.
                int offset = value.EndsWith("PDT") ? 7 : 8;
                // Substring drops the last four characters, a space and the zone name. For
                // example, "10:00:00 Jul 15, 2026 PDT" parses as 10:00 on Jul 15, and adding 7
                // hours gives 17:00 UTC.
                DateTime date = DateTime.ParseExact(value.Substring(0, value.Length - 4).Trim(), "HH:mm:ss MMM d, yyyy",
                    CultureInfo.InvariantCulture);
                return DateTime.SpecifyKind(date.AddHours(offset), DateTimeKind.Utc);
            }
        }
    }
}
