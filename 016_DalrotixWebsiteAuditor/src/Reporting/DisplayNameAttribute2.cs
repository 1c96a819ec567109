/*
 * Carries a property's display name, its main group, an optional sub group and an order number.
 * The order defaults to zero, and all values are fixed at construction.
 */
namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class DisplayNameAttribute2 : Attribute
{
    public int DisplayOrder { get; }
    public string Name { get; }
    public string MainGroupName { get; }
    public string SubGroupName { get; }

    public DisplayNameAttribute2(string name, string mainGroupName, string subGroupName = null, int displayOrder = 0)
    {
        this.DisplayOrder = displayOrder;
        this.Name = name;
        this.MainGroupName = mainGroupName;
        this.SubGroupName = subGroupName;
    }
}
