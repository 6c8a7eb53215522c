/*
 * Holds only a user's name, with no logic.
 */
using System;

namespace PrintServerV2.CL
{
    public class ClassUser
    {
        public String name { get; set; }
    }
}
