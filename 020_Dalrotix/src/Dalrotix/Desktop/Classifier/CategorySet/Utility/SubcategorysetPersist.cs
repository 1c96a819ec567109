/*
 * Holds one static flag, Enabled, shared by all callers and false unless set.
 */
namespace Dalrotix.Desktop.Classifier.CategorySet.Utility
{
    internal class SubcategorysetPersist
    {
        internal static bool Enabled;
    }
}
