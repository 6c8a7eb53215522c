/*
 * Holds only a table's name, with no logic.
 */
using System;

namespace PrintServerV2.CL
{
    public class ClassTable
    {
        public String name { get; set; }
    }
}
