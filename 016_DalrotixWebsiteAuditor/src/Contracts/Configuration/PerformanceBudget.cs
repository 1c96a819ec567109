/*
 * Budget thresholds stored as ints, each read and written through IntConverter and given a
 * starting value by its initializer. Alongside them sit a list and a text form of first-party host
 * names. None of the thresholds is checked in this class.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public class PerformanceBudget
    {
        [JsonConverter(typeof(IntConverter))]
        public int FirstContentfulPaint { get; set; } = 2000;

        [JsonConverter(typeof(IntConverter))]
        public int TimeToInteractive { get; set; } = 3785;

        [JsonConverter(typeof(IntConverter))]
        public int TotalBlockingTime { get; set; } = 300;

        [JsonConverter(typeof(IntConverter))]
        public int LargestContentfulPaint { get; set; } = 2500;

        [JsonConverter(typeof(IntConverter))]
        public int CumulativeLayoutShift { get; set; } = 10;

        [JsonConverter(typeof(IntConverter))]
        public int MaxPotentialFirstInputDelay { get; set; } = 130;

        [JsonConverter(typeof(IntConverter))]
        public int Document { get; set; } = 30;

        [JsonConverter(typeof(IntConverter))]
        public int Font { get; set; } = 120;

        [JsonConverter(typeof(IntConverter))]
        public int Image { get; set; } = 1000;

        [JsonConverter(typeof(IntConverter))]
        public int Media { get; set; } = 2000;

        [JsonConverter(typeof(IntConverter))]
        public int Other { get; set; } = 1;

        [JsonConverter(typeof(IntConverter))]
        public int Script { get; set; } = 400;

        [JsonConverter(typeof(IntConverter))]
        public int Stylesheet { get; set; } = 70;

        [JsonConverter(typeof(IntConverter))]
        public int ThirdParty { get; set; } = 100;

        [JsonConverter(typeof(IntConverter))]
        public int Total { get; set; } = 1800;

        /// <summary>
        /// The constructor starts this as an empty list, so callers can add to it without creating
        /// one first.
        /// </summary>
        public List<string> FirstPartyHostNames { get; set; }

        /// <summary>
        /// No initializer, so it is null until set; nothing in this class fills it from the list or
        /// the list from it.
        /// </summary>
        public string FirstPartyHostNamesText { get; set; }

        public PerformanceBudget()
        {
            FirstPartyHostNames = [];
        }

        public static void SetUpDesktop()
        {
        }

        public static void SetUpMobile()
        {
        }
    }
}
