using System;

namespace PrintServerV2.CL
{
    /// <summary>
    /// Company shown in the header of bills and register reports.
    /// </summary>
    public class ClassCompany
    {
        public String nickname { get; set; }

        public String address { get; set; }

        public String commune { get; set; }

        public String phone { get; set; }
    }
}
