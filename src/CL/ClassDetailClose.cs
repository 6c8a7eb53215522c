/*
 * Holds closing totals for a period (tips, sales, system, cashier, cash flow and a difference)
 * plus open and close times as strings, under a BigInteger id.
 */
using System.Numerics;

namespace PrintServerV2.CL
{
    public class ClassDetailClose
    {
        public BigInteger id { get; set; }

        public int totalTip { get; set; }

        public int totalOpen { get; set; }

        public int difference { get; set; }

        public int totalSales { get; set; }

        public int totalSystem { get; set; }

        public int totalCashier { get; set; }

        public int totalCashFlow { get; set; }

        public string timestamp_open { get; set; }

        public string timestamp_closed { get; set; }
    }
}
