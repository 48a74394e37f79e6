/*
 * Vendor origins starting at 1. Built_In is an alias of Builder and shares the value 2.
 */
namespace MitaVel
{
    public enum VendorTypeEnum
    {
        Imported = 1,
   
        Builder,
        Built_In = Builder
    }
}
