/*
 * Holds one sale with its amounts, status fields, line items, payments, client, users, delivery
 * person and table, and has no logic. Amounts are ints, so no fractional values can be stored, and
 * the nullable ones (cash, change, discount, tip, price_delivery) can tell a missing value from
 * zero. The id is a BigInteger, so values beyond the range of long still fit.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PrintServerV2.CL
{
    public class ClassSale
    {
        public BigInteger id { get; set; }

        public int? cash { get; set; }

        public int? change { get; set; }

        public int? discount { get; set; }

        public int items { get; set; }

        public string note { get; set; }

        public int? price_delivery { get; set; }

        public string status { get; set; }

        public string integrator { get; set; }

        public string source { get; set; }

        public string delivery_provider { get; set; }

        public string status_before_cancellation { get; set; }

        public int subtotal { get; set; }

        public int? tip { get; set; }

        public int total { get; set; }

        public string type_sale { get; set; }

        public DateTime created_at { get; set; }

        /// <summary>
        /// The lists and related objects are not initialized here, so each stays null until
        /// something assigns it.
        /// </summary>
        public List<ClassSaleDetail> details { get; set; }

        public List<ClassPayment> payments { get; set; }

        public ClassClient client { get; set; }

        public ClassUser user { get; set; }

        public ClassDeliveryMan deliveryMan { get; set; }

        public ClassUserDelete userCancellation { get; set; }

        public ClassTable table { get; set; }
    }
}
