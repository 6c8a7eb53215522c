/*
 * Holds a product line for a ticket: name, quantity, note and option texts as plain strings.
 */
using System;
using System.Collections.Generic;

namespace PrintServerV2.CL
{
    public class ClassTicketProduct
    {
        public string name { get; set; }

        public int quantity { get; set; }

        public string note { get; set; }

        public List<String> ticketOptions { get; set; }
    }
}
