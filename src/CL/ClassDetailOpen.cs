/*
 * Holds an opening's BigInteger id, cash total and open time string.
 */
using System.Numerics;

namespace PrintServerV2.CL
{
    public class ClassDetailOpen
    {
        public BigInteger id { get; set; }

        public int totalCash { get; set; }

        public string timestamp_open { get; set; }
    }
}
