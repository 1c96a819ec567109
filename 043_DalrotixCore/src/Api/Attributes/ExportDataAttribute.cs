/*
 * Marks a property for data export, optionally naming an enum type through PropertyEnum.
 */
namespace Dalrotix.Core.Api.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ExportDataAttribute : Attribute
{
    public ExportDataAttribute(Type? propertyEnum = null)
    {
        PropertyEnum = propertyEnum;
    }

    public Type? PropertyEnum { get; }
}
