/*
 * Holds only a delivery person's name, with no logic.
 */
using System;

namespace PrintServerV2.CL

{
    public class ClassDeliveryMan
    {
        public String name { get; set; }
    }
}
