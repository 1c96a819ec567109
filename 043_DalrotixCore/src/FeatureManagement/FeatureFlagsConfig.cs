/*
 * Holds the list of feature flags, which starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.FeatureManagement
{
    public sealed class FeatureFlagsConfig
    {
        public List<FeatureFlag> Flags { get; set; } = new();
    }
}
