/*
 * Holds a product option's name and a price that may be null.
 */
namespace PrintServerV2.CL
{
    public class ClassOptionProduct
    {
        public int? price { get; set; }

        public string name { get; set; }
    }
}
