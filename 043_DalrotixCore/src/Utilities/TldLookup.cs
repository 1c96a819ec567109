/*
 * Finds a host's domain suffix by matching it against three static lists grouped by label count,
 * each entry stored with a leading dot. The lists are shared by every instance, and AddTlds clears
 * and refills all three together. They are filled either from the embedded tlds.txt through
 * LoadStatic, which the parameterless constructor and List call, or from a remote API through
 * LoadTlds, which Lookup calls when the one-label list is empty. Lookup tries three-label
 * suffixes, then two, then one, and falls back to the text from the host's last dot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Common.Extensions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Utilities
{
    internal class TldLookup
    {
        private readonly ILogger _logger;
        private readonly SubscriptionLicense _license;
        private readonly IWebRequesterConfig _webRequesterConfig;

        /// <summary>
        /// Two-dot entries such as "a.b.c" go here as ".a.b.c"; one-dot entries such as "co.uk" go
        /// to _tlds2 as ".co.uk"; entries with no dot go to _tlds1.
        /// </summary>
        private static readonly List<string> _tlds3 = new List<string>();
        private static readonly List<string> _tlds2 = new List<string>();
        private static readonly List<string> _tlds1 = new List<string>();

        /// <summary>
        /// Loads nothing, so the first Lookup on such an instance goes through LoadTlds.
        /// </summary>
        public TldLookup(ILogger logger, SubscriptionLicense license, IWebRequesterConfig webRequesterConfig)
        {
            _logger = logger;
            _license = license;
            _webRequesterConfig = webRequesterConfig;
        }

        public TldLookup()
        {
            LoadStatic();
        }

        /// <summary>
        /// Fills the lists from the bundled file, like the overload without arguments.
        /// </summary>
        public TldLookup(ILogger logger) : this()
        {
            _logger = logger;
        }

        /// <summary>
        /// Every bundled suffix of one to three labels, each with its leading dot as Lookup returns it.
        /// </summary>
        public static List<string> List()
        {
            LoadStatic();
            return _tlds1.Concat(_tlds2).Concat(_tlds3).ToList();
        }

        public string Lookup(Uri url)
        {
            // Hosts without a dot, such as "localhost", yield an empty string rather than a
            // suffix.
            if (url == null || string.IsNullOrEmpty(url.Host) || url.Host.IndexOf('.') == -1)
            {
                return string.Empty;
            }

            string s = url.Host;

            try
            {
                if (_tlds1 == null || _tlds1.Count == 0)
                {
                    LoadTlds();
                }

                if (_tlds1 != null && _tlds1.Count > 0)
                {
                    for (int i = 0; i < _tlds3.Count; i++)
                    {
                        string tld = _tlds3[i];

                        if (s.EndsWith(tld))
                        {
                            return tld;
                        }
                    }
                    for (int i = 0; i < _tlds2.Count; i++)
                    {
                        string tld = _tlds2[i];

                        if (s.EndsWith(tld))
                        {
                            return tld;
                        }
                    }
                    for (int i = 0; i < _tlds1.Count; i++)
                    {
                        string tld = _tlds1[i];

                        if (s.EndsWith(tld))
                        {
                            return tld;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, $"An error occurred whilst adding up TLD for {url}");
            }

            // Reached when no list entry matched or an exception was logged; "shop.unknownzone"
            // gives ".unknownzone", and last is never -1 because the host was checked for a dot.
            int last = s.LastIndexOf('.');
            return s.Substring(last);
        }

        private void LoadTlds()
        {
            try
            {
                var url = UriUtilities.Create("https://api.example/api/Data/Tlds");
                using var client = new System.Net.Http.HttpClient();
                // POST with no body; only a 200 reply is read, as a JSON array of strings, and
                // other statuses leave the lists as they were.
                using var response = client.PostAsync(url, null).GetAwaiter().GetResult();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    AddTlds(JsonConvert.DeserializeObject<List<string>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, $"An error occurred whilst loading TLDs from API");
            }

            // Runs after the API attempt whether it worked or not, so a failed call or a reply
            // lacking any one of the three groups is replaced entirely by the bundled file.
            LoadStatic();
        }

        private static void LoadStatic()
        {
            // Does nothing once all three groups hold entries, so it can be called often.
            if (_tlds1.Count == 0 || _tlds2.Count == 0 || _tlds3.Count == 0)
            {
                // Splitting on both CR and LF with RemoveEmptyEntries handles either line ending
                // without producing blank entries.
                AddTlds("Dalrotix.Core.FileResources.tlds.txt".EmbeddedResourceToString().Split(Environment.NewLine.ToCharArray(),
                        StringSplitOptions.RemoveEmptyEntries).ToList());
            }
        }

        private static void AddTlds(List<string> tlds)
        {
            try
            {
                // Each call replaces the whole set; a null list throws at tlds.Count, the catch
                // swallows it, and the lists stay empty.
                _tlds1.Clear();
                _tlds2.Clear();
                _tlds3.Clear();

                for (int i = 0; i < tlds.Count; i++)
                {
                    string tld = tlds[i];

                    // Dots are counted before Trim, and entries with three or more dots are
                    // dropped.
                    switch (tld.Count(c => c == '.'))
                    {
                        case 0:
                            _tlds1.Add("." + tld.Trim());
                            break;
                        case 1:
                            _tlds2.Add("." + tld.Trim());
                            break;
                        case 2:
                            _tlds3.Add("." + tld.Trim());
                            break;
                        default:
                            break;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
