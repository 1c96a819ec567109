/*
 * Turns a nullable IndexableStatus into display text, in two forms. ToString gives one label per
 * listed status, while ToStringSimplified folds several statuses into broader groups and can
 * relabel external statuses as subdomains. Both methods are static, keep no state and can be
 * called in any order. A null status gives "Unknown" in both, and any value the switch does not
 * list falls to "Indexable".
 */
namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    public class IndexableStatusString
    {
        /// <summary>
        /// Returns a friendly description of the IndexableStatus
        /// </summary>
        public static string ToString(IndexableStatus? status)
        {
            // Null is checked before the switch so that a missing status reads "Unknown" and is
            // never mistaken for the default "Indexable".
            if (!status.HasValue)
            {
                return "Unknown";
            }

            switch (status)
            {
                case IndexableStatus.Disallowed:
                    return "Disallowed";
                case IndexableStatus.Noindex:
                    return "Noindex";
                case IndexableStatus.NoindexNofollow:
                    return "Noindex Nofollow";
                case IndexableStatus.Nofollow:
                    return "Nofollow";
                case IndexableStatus.Canonicalized:
                    return "Canonicalized";
                case IndexableStatus.CanonicalizedNoindex:
                    return "Canonicalized Noindex";
                case IndexableStatus.CanonicalizedNofollow:
                    return "Canonicalized Nofollow";
                case IndexableStatus.CanonicalizedNoindexNofollow:
                    return "Canonicalized Noindex Nofollow";
                case IndexableStatus.Redirects:
                    return "Redirects";
                case IndexableStatus.External:
                    return "External";
                case IndexableStatus.ExternalHreflang:
                    return "External Hreflang";
                case IndexableStatus.ExternalAmp:
                    // This label adds "canonical" to the member's meaning, so it differs from the
                    // plain member name, unlike most cases here.
                    return "External AMP canonical";
                case IndexableStatus.NotFound:
                    return "Not Found";
                case IndexableStatus.Error:
                    return "Error";
                // Any status not named above, including any enum value added later, is shown as
                // "Indexable".
                default:
                    return "Indexable";
            }
        }

        /// <summary>
        /// Returns a simplified description of the IndexableStatus
        /// </summary>
        public static string ToStringSimplified(IndexableStatus? status, bool isSubdomain)
        {
            // As in ToString, null gives "Unknown" whatever isSubdomain is.
            if (!status.HasValue)
            {
                return "Unknown";
            }

            switch (status)
            {
                case IndexableStatus.Disallowed:
                    return "Disallowed";
                case IndexableStatus.Noindex:
                // NotFound shares the "Not Indexable" group with every noindex variant,
                // canonicalized or not.
                case IndexableStatus.NoindexNofollow:
                case IndexableStatus.CanonicalizedNoindex:
                case IndexableStatus.CanonicalizedNoindexNofollow:
                case IndexableStatus.NotFound:
                    return "Not Indexable";
                case IndexableStatus.Error:
                    return "Error";
                case IndexableStatus.External:
                case IndexableStatus.ExternalHreflang:
                case IndexableStatus.ExternalAmp:
                    // isSubdomain only matters for the three external statuses; for example
                    // ExternalHreflang with isSubdomain true gives "Subdomain", and with false
                    // gives "External".
                    return isSubdomain ? "Subdomain" : "External";
                case IndexableStatus.Nofollow:
                    return "Nofollow";
                case IndexableStatus.Redirects:
                    // Unlike ToString, which returns "Redirects", this form uses the singular
                    // "Redirect".
                    return "Redirect";
                case IndexableStatus.Canonicalized:
                // CanonicalizedNofollow folds into "Canonicalized", while the canonicalized
                // noindex variants fall under "Not Indexable" above.
                case IndexableStatus.CanonicalizedNofollow:
                    return "Canonicalized";
                default:
                    return "Indexable";
            }

        }
    }
}
