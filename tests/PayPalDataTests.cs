/*
 * Checks that PayPalData reads a notification form's indexed cart fields, flags and a Pacific-time
 * payment date, which it returns in UTC.
 */
using System;
using System.Collections.Specialized;
using IpnServer;
using Xunit;

namespace Tests
{
    public class PayPalDataTests
    {
        [Fact]
        public void ReadsCartItemsAndPacificPaymentDatesAsUtc()
        {
            NameValueCollection form = new NameValueCollection();
            form["num_cart_items"] = "2";
            form["item_number2"] = "B";
            form["quantity2"] = "3";
            form["mc_gross_2"] = "12.50";
            form["test_ipn"] = "1";
            form["payment_date"] = "23:30:00 Jan 05, 2026 PST";
            PayPalData data = new PayPalData(form);
            Assert.Equal(2, data.num_cart_items);
            Assert.Equal("B", data.cart_item_number(2));
            Assert.Equal(3, data.cart_quantity(2));
            Assert.Equal(12.50m, data.cart_mc_gross(2));
            // No plain quantity field was set, so the single-item quantity reads as zero.
            Assert.Equal(0, data.quantity);
            Assert.True(data.test_ipn);
            // PST is UTC-8, so 23:30 on 5 January plus eight hours gives 07:30 on 6 January.
            Assert.Equal(new DateTime(2026, 1, 6, 7, 30, 0), data.payment_date);
            // The object is already built, so this passes only if payment_date reads the form when
            // asked. PDT is UTC-7, so 10:00 becomes 17:00.
            form["payment_date"] = "10:00:00 Jul 01, 2026 PDT";
            Assert.Equal(new DateTime(2026, 7, 1, 17, 0, 0), data.payment_date);
        }
    }
}
