/*
 * Holds one payment's integer amount and its name, with no logic.
 */
namespace PrintServerV2.CL
{
    public class ClassPayment
    {
        public int amount { get; set; }

        public string name { get; set; }
    }
}
