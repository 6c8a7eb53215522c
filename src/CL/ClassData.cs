/*
 * Holds three strings, data, domain and type, with no logic.
 */
using System;

namespace PrintServerV2.CL
{
    public class ClassData
    {
        public String data { get; set; }
        public String domain { get; set; }
        public String type { get; set; }
    }
}
