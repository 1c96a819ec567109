/*
 * Classifies a user-agent string as mobile or tablet by case-insensitive substring tests; null or
 * empty input is neither.
 */
using Dalrotix.Common.Extensions;
using System;

namespace Dalrotix.Core.UserAgents
{
    public static class UserAgentHelper
    {
        /// <summary>
        /// "phone" also matches iPhone, and a string containing both "pad" and "Mobile" counts as
        /// mobile and as tablet.
        /// </summary>
        public static bool IsMobile(string userAgent)
        {
            if (userAgent.IsNullOrEmpty())
            {
                return false;
            }

            if (userAgent.IndexOf("android", StringComparison.OrdinalIgnoreCase) > -1 ||
                userAgent.IndexOf("phone", StringComparison.OrdinalIgnoreCase) > -1 ||
                userAgent.IndexOf("mobile", StringComparison.OrdinalIgnoreCase) > -1 ||
                userAgent.IndexOf("opera mini", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return true;
            }

            return false;
        }

        public static bool IsTablet(string userAgent)
        {
            if (userAgent.IsNullOrEmpty())
            {
                return false;
            }

            // Any "pad" substring counts, as in iPad.
            if (userAgent.IndexOf("pad", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return true;
            }

            return false;
        }
    }
}
