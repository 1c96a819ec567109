/*
 * Builds Uri objects from raw URL strings, optionally resolved against a base Uri, and returns
 * null instead of throwing on bad input. Both Create overloads drop any fragment and can strip a
 * :443 or :80 suffix; a separate helper edits a private flag field of an existing Uri through
 * reflection.
 */
using System;
using System.Reflection;
using Dalrotix.Common.Extensions;  

namespace Dalrotix.Core.Utilities
{
    internal static class UriUtilities
    {
        /// <summary>
        /// Looked up once; stays null when the runtime's Uri has no field of that name, and then
        /// ForceCanonicalPathAndQuery changes nothing.
        /// </summary>
        static readonly FieldInfo _flagsFieldInfo = typeof(Uri).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);

        public static Uri GetAbsoluteUri(this string rawUrl, Uri rootUri)
        {
            // Whitespace-only input returns null here, before Create runs.
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return null;
            }

            return Create(rawUrl, rootUri);
        }

        public static Uri Create(string url)
        {
            if (url.IsNullOrEmpty())
            {
                return null;
            }

            try
            {
                // Everything from the first '#' on is dropped, so "a#b#c" becomes "a".
                if (url.IndexOf('#') > -1)
                {
                    url = url.Split('#')[0];
                }

                // Ports are removed only when the text between the first and second colon is
                // exactly 443 or 80, so "host:443" becomes "host"; Replace removes every
                // occurrence.
                if (url.IndexOf(":", StringComparison.Ordinal) > -1)
                {
                    var split = url.Split(':')[1];

                    if (split == "443")
                    {
                        return new Uri(url.Replace(":443", string.Empty));
                    }

                    if (split == "80")
                    {
                        return new Uri(url.Replace(":80", string.Empty));
                    }
                }

                return new Uri(url);
            }
            catch
            {
                // ignored
            }

            // Any exception while parsing comes back as null.
            return null;
        }

        public static void ForceCanonicalPathAndQuery(Uri uri)
        {
            // This call will ensure the Uri data is parsed, so the private fields are available
            string paq = uri.PathAndQuery;

            if (_flagsFieldInfo == null)
            {
                return;
            }

            ulong flags = (ulong)_flagsFieldInfo.GetValue(uri);

            // Clears only the bits with value 0x30 and keeps every other bit.
            flags &= 0xFFFFFFFFFFFFFFCFuL;

            _flagsFieldInfo.SetValue(uri, flags);
        }

        public static Uri Create(string url, Uri baseUri)
        {
            if (url.IsNullOrEmpty())
            {
                return null;
            }

            try
            {
                if (url.IndexOf('#') > -1)
                {
                    url = url.Split('#')[0];
                }

                if (url.StartsWith("//"))
                {
                    url = baseUri.Scheme + ":" + url;
                }

                if (url.IndexOf(":", StringComparison.Ordinal) > -1)
                {
                    var split = url.Split(':')[1];

                    if (split == "443")
                    {
                        return new Uri(baseUri, url.Replace(":443", string.Empty));
                    }

                    if (split == "80")
                    {
                        return new Uri(baseUri, url.Replace(":80", string.Empty));
                    }
                }

                // An absolute url keeps its own host; a relative one resolves against baseUri.
                return new Uri(baseUri, url);
            }
            catch
            {
                // ignored
            }

            return null;
        }
    }
}
