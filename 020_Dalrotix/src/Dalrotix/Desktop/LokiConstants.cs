namespace Dalrotix.Desktop
{
    public sealed class LokiConstants
    {
        internal const string Endpoint = LgtmTokens.LokiEndpointBase64;
        internal const string Username = LgtmTokens.LokiUsernameBase64;
        internal const string Password = LgtmTokens.LokiPasswordBase64;
    }
}
