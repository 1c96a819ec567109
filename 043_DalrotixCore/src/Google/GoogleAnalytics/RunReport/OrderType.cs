/*
 * Four order kinds, 0 to 3; unlike its neighbours, it has no converter attribute.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

public enum OrderType : int
{
    ORDER_TYPE_UNSPECIFIED,
    ALPHANUMERIC,
    CASE_INSENSITIVE_ALPHANUMERIC,
    NUMERIC
}
