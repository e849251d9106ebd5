using System;

namespace IpnServer
{
    /// <summary>
    /// The details of a payment to be processed by the PaymentProcessor
    /// </summary>
    public class Payment
    {
        /// <summary>
        /// An item purchased in the payment
        /// </summary>
        public class Item
        {
            public string name;
            public string ipn_number;
            public int quantity;
            public decimal gross_price;
            /// <summary>
            /// Null means the product's default authentication data is used when keys are
            /// generated.
            /// </summary>
            public string authentication_data;
            /// <summary>
            /// Null means the product's default product info is used.
            /// </summary>
            public string product_info;
            /// <summary>
            /// Set only when return_licenses is true; several keys are joined with ";".
            /// </summary>
            public string license_keys;
        }

        /// <summary>
        /// The customer making the payment
        /// </summary>
        public class Customer
        {
            public string email;
            public string last_name;
            public string first_name;
            public string salutation;
            public string company;
            public string street;
            public string city;
            public string state;
            public string country;
            public string zip;
            public string fax;
            public string phone;
            public string comments;
        }

        /// <summary>
        /// Also names the log file and is the key for the duplicate check.
        /// </summary>
        public string transaction_id;
        public string subscription_id;
        public DateTime date;
        public string currency;
        public Item[] items;
        /// <summary>
        /// Always non-null on a new payment.
        /// </summary>
        public Customer customer = new Customer();

        /// <summary>
        /// The error processing the payment (null if none)
        /// </summary>
        public string error;

        /// <summary>
        /// True to send the notification emails to the administrator
        /// </summary>
        public bool send_notification_emails = true;

        /// <summary>
        /// True to send the emails to the customer
        /// </summary>
        public bool send_customer_emails = true;

        /// <summary>
        /// True to return the license keys generated in the items
        /// </summary>
        public bool return_licenses = false;

        /// <summary>
        /// Create a payment for the given number of items
        /// </summary>
        /// <param name="itemCount">the number of items purchased</param>
        public Payment(int itemCount)
        {
            // Every slot holds an empty Item so callers can set fields directly. A count of 0
            // gives an empty array; a negative count throws OverflowException.
            items = new Item[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                items[i] = new Item();
            }
        }
    }
}
