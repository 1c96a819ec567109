/*
 * Folds a title hash and a meta description hash into one 64-bit key with xor, unsigned shifts and
 * multiplies. The title is mixed first and the meta description after it, so swapping the
 * arguments generally gives a different key.
 */
namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime
{
    public static class ContentHashCombiner
    {
        public static long CombineTitleAndMetaDescription(long titleHash, long metaDescriptionHash)
        {

            const long prime = unchecked((long)0x9E3779B97F4A7C15);
            const long a = unchecked((long)0xBF58476D1CE4E5B9);
            const long b = unchecked((long)0x94D049BB133111EB);

            var x = titleHash + prime;
            x = (x ^ (x >>> 30)) * a;
            x = (x ^ (x >>> 27)) * b;
            x ^= metaDescriptionHash + prime;
            x = (x ^ (x >>> 30)) * a;
            x = (x ^ (x >>> 27));
            x *= b;
            x ^= (x >>> 31);

            return x;
        }
    }
}
