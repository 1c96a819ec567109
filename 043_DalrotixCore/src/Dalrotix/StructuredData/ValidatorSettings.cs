/*
 * Options passed to each validator; Calculate stamps UrlHash on every property.
 */
using System;

namespace Dalrotix.StructuredData
{
    internal class ValidatorSettings
    {
        public bool? Print { get; set; }

        public long UrlHash { get; set; }

        public Uri Uri { get; set; }

        public bool CollectGoogleRecommnedations { get; set; }
    }
}
