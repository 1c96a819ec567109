/*
 * A refresh-token response, with all its members inherited from GoogleTokenResponseBase.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google;

public sealed class GoogleRefreshAccessTokenResponse : GoogleTokenResponseBase
{
}
