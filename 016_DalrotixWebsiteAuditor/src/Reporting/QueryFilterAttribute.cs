/*
 * Describes a property's query filter input: placeholder text plus an optional minimum and
 * maximum. The constructor chosen decides which bounds are set; bounds left unset stay null.
 */
namespace Dalrotix.WebsiteAuditor.Reporting;

[AttributeUsage(AttributeTargets.Property)]
public sealed class QueryFilterAttribute : Attribute
{
    public string PlaceHolderText { get; }

    public int? Min { get; }

    public int? Max { get; }

    public QueryFilterAttribute(string placeHolderText)
    {
        PlaceHolderText = placeHolderText;
    }

    public QueryFilterAttribute(string placeHolderText, int min)
    {
        PlaceHolderText = placeHolderText;
        Min = min;
    }

    public QueryFilterAttribute(string placeHolderText, int min, int max)
    {
        PlaceHolderText = placeHolderText;
        Min = min;
        Max = max;
    }
}
