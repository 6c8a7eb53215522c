/*
 * Groups ticket products under a name; the class is internal to the assembly.
 */
using System.Collections.Generic;

namespace PrintServerV2.CL
{
    class ClassTicket
    {
        public string name { get; set; }

        public List<ClassTicketProduct> ticketProducts { get; set; }
    }
}
