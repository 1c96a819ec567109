// Stand-in for the Dalrotix.Slack.Webhooks package, which no registry serves: the members that
// 043 Api/SlackWebhookService calls (SlackClient(url, timeout).Post(SlackMessage)). It posts the
// message as a Slack incoming-webhook JSON body to the webhook address.
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Slack.Webhooks;

public class SlackMessage
{
    [JsonPropertyName("channel")]
    public string Channel { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; }

    [JsonPropertyName("icon_url")]
    public Uri IconUrl { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }
}

public class SlackClient
{
    private readonly Uri _webhookUri;
    private readonly TimeSpan _timeout;

    /// <param name="webhookUrl">The incoming-webhook address.</param>
    /// <param name="timeout">The request timeout in seconds.</param>
    public SlackClient(string webhookUrl, int timeout = 100)
    {
        _webhookUri = new Uri(webhookUrl);
        _timeout = TimeSpan.FromSeconds(timeout);
    }

    /// <summary>
    /// Posts the message; true when Slack accepts it (a success status).
    /// </summary>
    public bool Post(SlackMessage slackMessage)
    {
        var json = JsonSerializer.Serialize(slackMessage, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        using var httpClient = new HttpClient { Timeout = _timeout };
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = httpClient.PostAsync(_webhookUri, content).GetAwaiter().GetResult();
        return response.IsSuccessStatusCode;
    }
}
