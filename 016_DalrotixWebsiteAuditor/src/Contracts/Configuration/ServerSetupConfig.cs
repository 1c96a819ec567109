/*
 * Server setup values held as plain properties: identity and contact details, network host, port
 * and public URL, capacity limits, and storage credentials. Only the three bool flags go through
 * BooleanConverter. The ints have no converter attribute, unlike most settings classes in this
 * namespace, and DontAutoUpdate is a string rather than a bool.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public class ServerSetupConfig
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int SubscriptionId { get; set; }
        public int Port { get; set; }
        public string Host { get; set; }
        public string PublicUrl { get; set; }
        public int ReservedThreads { get; set; }
        public int MaximumUrlsPerCrawl { get; set; }
        public int MaximumUsers { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool ConcurrentCrawling { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool EnableArchiving { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool EnableAutoArchiving { get; set; }

        public string AwsBucketName { get; set; }
        public string AwsAccessKey { get; set; }
        public string AwsSecretKey { get; set; }
        public string DontAutoUpdate { get; set; }
    }
}
