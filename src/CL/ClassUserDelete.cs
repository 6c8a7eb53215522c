/*
 * Holds only a user's name; ClassSale uses it for userCancellation.
 */
using System;

namespace PrintServerV2.CL
{
    public class ClassUserDelete
    {
        public String name { get; set; }
    }
}
