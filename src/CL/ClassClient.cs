/*
 * Data holders for a client's name and phone, plus a nested address with state, flat and a
 * free-text note; neither class has logic.
 */
using System;

namespace PrintServerV2.CL
{
    public class ClassClient
    {
        public String name { get; set; }
        public String lastname { get; set; }
        public String phone { get; set; }
        public ClassClientAddress address { get; set; }
    }

    public class ClassClientAddress
    {
        public String address { get; set; }

        public String state { get; set; }

        public String flat { get; set; }

        public String note { get; set; }
    }
}
