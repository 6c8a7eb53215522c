/*
 * Holds one sale line: unit price, quantity, an optional discount, name, note and its chosen
 * options.
 */
using System.Collections.Generic;

namespace PrintServerV2.CL
{
    public class ClassSaleDetail
    {
        public int price { get; set; }

        public int quantity { get; set; }

        public int? discount { get; set; }

        public string name { get; set; }

        public string note { get; set; }

        public List<ClassOptionProduct> options { get; set; }
    }
}
