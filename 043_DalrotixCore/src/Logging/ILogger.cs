/*
 * Declares a logger with lifecycle calls (configure, enable, disable, close and flush),
 * level-based writes that take message templates with params arguments, and feature-usage records.
 */
using Dalrotix.License.Abstractions.Subscription;
using System;

namespace Dalrotix.Core.Logging
{
    public interface ILogger
    {
        void Configure();
        void Enable();
        void Disable();
        void Enrice(SubscriptionLicense subscriptionLicense);

        void Write(LogEventLevel level, string messageTemplate,
            params object[] propertyValues);

        void Write(LogEventLevel level, Exception exception, string messageTemplate,
            params object[] propertyValues);

        void Debug(string messageTemplate, params object[] propertyValues);
        void Debug(Exception exception, string messageTemplate, params object[] propertyValues);
        /// <summary>
        /// Error and Fatal take a plain message with no template arguments, unlike Write and Debug.
        /// </summary>
        void Error(Exception exception, string message);
        void Fatal(Exception exception, string message);
        void CloseAndFlush();
        void FeatureUsage(string featureName);
        void FeatureUsage(string featureName, object @object);
    }
}
