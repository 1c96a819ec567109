/*
 * Describes one flag by key, with an enabled switch, rollout percentage, optional license lists,
 * version bounds and release and kill dates; a new flag defaults to enabled at 100 with an empty
 * key.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.FeatureManagement
{
    public sealed class FeatureFlag
    {
        public string Key { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public int RolloutPercentage { get; set; } = 100;

        public string? Description { get; set; }

        public IList<string>? LicenseTypes { get; set; }
        public IList<string>? CloudLicenseUuids { get; set; }

        public string? MinVersion { get; set; }
        public string? MaxVersion { get; set; }

        public DateTime? ReleaseDate { get; set; }
        public DateTime? KillDate { get; set; }
    }
}
