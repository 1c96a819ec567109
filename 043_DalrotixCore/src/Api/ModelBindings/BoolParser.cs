namespace Dalrotix.Core.Api.ModelBindings;

public class BoolParser : IParsable<bool>
{
    // Note - we always parse bool to true - this is in order to cater for old URLs from pre v6.
    // These were used for toggling certain sidebar sections open/closed
    // There was no way (from user perspective) to close a section once it was open, they were only open in those areas (e.g. depth) for users who'd manually entered the URLs with the param
    // therefore to send users to an open section on the new UI, we need this to always parse to true
    // as the UI only supports the sidebar for project > audit > task > report pages
    public static bool Parse(string value, IFormatProvider provider)
    {
        // TryParse always returns true, so this exception is never thrown.
        if (!TryParse(value, provider, out bool result))
        {
            throw new ArgumentException("Could not parse supplied value.", nameof(value));
        }

        return result;
    }

    public static bool TryParse(string value, IFormatProvider provider, out bool result)
    {
        // The value and provider are ignored. Null, empty and "false" all produce true.
        result = true;
        return true;
    }
}
