/*
 * Mutable settings bag for page accessibility checks. Every bool property is read and written
 * through BooleanConverter, and FrameWaitTime goes through IntConverter. Property initializers
 * supply the values a new instance starts with.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public class AxeSettings
    {
        [JsonConverter(typeof(BooleanConverter))]
        public bool NewRuleSet { get; set; }

        public AccessibilityEngine Engine { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool Selectors { get; set; } = true;

        public string ContextCssSelector { get; set; }

        public string IncludeCssSelector { get; set; }

        public string ExcludeCssSelector { get; set; }

        /// <summary>
        /// Each instance builds its own list holding just AxeResultType.violations, so editing one
        /// instance's list leaves the others untouched.
        /// </summary>
        public List<AxeResultType> ResultTypes { get; set; } = [AxeResultType.violations];

        /// <summary>
        /// Nullable, so it can be cleared to null; it starts as wcag21aa.
        /// </summary>
        public AxeTag? Standard { get; set; } = AxeTag.wcag21aa;

        [JsonConverter(typeof(BooleanConverter))] 
        public bool ColorContrast { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool Xpath { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool Ancestry { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool AbsolutePaths { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool ElementRef { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool BestPractices { get; set; }

        /// <summary>
        /// No initializer, so it stays null until assigned, unlike ResultTypes.
        /// </summary>
        public List<string> Standards { get; set; }

        [JsonConverter(typeof(IntConverter))]
        public int FrameWaitTime { get; set; } = 10000;

        [JsonConverter(typeof(BooleanConverter))] 
        public bool ReturnAllData { get; set; }

        [JsonConverter(typeof(BooleanConverter))] 
        public bool Iframes { get; set; } = true;
    }
}
