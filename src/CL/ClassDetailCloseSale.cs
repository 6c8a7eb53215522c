/*
 * Holds one sale listed in a closing: BigInteger id, integer discount, tip, subtotal and total,
 * its sale type and creation time.
 */
using System;
using System.Numerics;

namespace PrintServerV2.CL
{
    public class ClassDetailCloseSale
    {
        public BigInteger id { get; set; }

        public int discount { get; set; }

        public int tip { get; set; }

        public int subtotal { get; set; }

        public int total { get; set; }

        public string type_sale { get; set; }

        public DateTime created_at { get; set; }
    }
}
