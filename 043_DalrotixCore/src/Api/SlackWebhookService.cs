/*
 * Sends one Slack text message per audit lifecycle event. Each public method reads the settings
 * from the static service provider on every call and returns early when the gate fails. Otherwise
 * it passes fixed text to SendMessage, which builds a new client, resolves the channel and sender
 * name, and posts. Crawl-specific messages put the crawl URL in angle brackets, and their warning
 * logs carry the crawl id and URL.
 */
using System;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions;
using Dalrotix.Slack.Webhooks;

namespace Dalrotix.Core.Api;

/// <summary>
/// Posts audit lifecycle messages to Slack. Each method sends only for the Server licence with a
/// webhook URL set, and a failed send is logged as a warning and never thrown to the caller.
/// </summary>
public sealed class SlackWebhookService
{
    /// <summary>
    /// Shared static logger tagged with this class as its source context.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<SlackWebhookService>();

    public static void AuditsSuspended()
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        // Sending needs both conditions: a Server licence and a non-empty webhook URL. Every
        // public method repeats this same gate.
        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"All audits have been suspended. No more audits will run until it is unsuspended.");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audits suspended Slack webhook failed to send");
        }
    }

    /// <summary>
    /// Counterpart of AuditsSuspended with the same gate and error handling; only the text differs.
    /// </summary>
    public static void AuditsUnsuspended()
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"All audits have been unsuspended. Audits will run as expected.");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audits unsuspended Slack webhook failed to send");
        }
    }

    public static void AuditStarted(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"Audit for <{websiteAuditCrawl.Url}> has started.");
        }
        catch (Exception ex)
        {
            // Id and URL are logged as structured properties, so a failed send can be traced to
            // its crawl.
            Logger.Warning(ex, "Audit started Slack webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
        }
    }

    /// <summary>
    /// The stopped, cancelled, paused and finished notifications differ only in wording. They read
    /// nothing from the crawl beyond Url and Id.
    /// </summary>
    public static void AuditStopped(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"Audit for <{websiteAuditCrawl.Url}>  has stopped.");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audit stopped Slack webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
        }
    }

    public static void AuditCancelled(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"Audit for <{websiteAuditCrawl.Url}> has been cancelled.");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audit cancelled Slack webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
        }
    }

    public static void AuditPaused(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"Audit for <{websiteAuditCrawl.Url}> has been paused.");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audit paused Slack webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
        }
    }

    public static void AuditError(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            var error = websiteAuditCrawl.Error;
            // A non-empty StoppedReason replaces Error in the message. Otherwise Error is sent as
            // it is, even when empty.
            if (websiteAuditCrawl.StoppedReason.IsNotNullOrEmpty())
            {
                error = websiteAuditCrawl.StoppedReason;
            }

            SendMessage(settings, $"Audit for <{websiteAuditCrawl.Url}> has errored. Error: {error}");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audit error Slack webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
        }
    }

    public static void AuditFinished(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        if (settings.LicenseType != LicenseType.Server || settings.SlackWebhookUrl.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            SendMessage(settings, $"Audit for <{websiteAuditCrawl.Url}> has finished");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audit finished Slack webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
        }
    }

    /// <summary>
    /// Builds a new SlackClient for each message from the configured webhook URL. Any exception
    /// from building or posting propagates to the public caller, which logs it as a warning.
    /// </summary>
    private static void SendMessage(Dalrotix.Configuration.Settings settings, string message)
    {
        var client = new SlackClient(settings.SlackWebhookUrl, 100);

        var channel = settings.SlackChannel.IsNullOrEmpty() ? "#general" : settings.SlackChannel;

        // The sender name uses ServerName when it is set and MachineName otherwise, giving for
        // example "Dalrotix Server - web01".
        var serverName = settings.ServerName.IsNullOrEmpty() ? settings.MachineName : settings.ServerName;

        // A channel without a leading '#' gets one, so "alerts" becomes "#alerts". An empty
        // setting has already become "#general" above.
        if (!channel.StartsWith('#'))
        {
            channel = $"#{channel}";
        }

        var slackMessage = new SlackMessage
        {
            Channel = channel,
            Text = message,
            IconUrl = new Uri("https://downloads.example/_images/square-logo.png"),
            Username = $"Dalrotix Server - {serverName}"
        };

        client.Post(slackMessage);
    }
}
