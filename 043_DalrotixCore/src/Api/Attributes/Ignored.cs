/*
 * Marker attribute for properties; it carries no data of its own.
 */
namespace Dalrotix.Core.Api.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public sealed class Ignored : Attribute
{
}
