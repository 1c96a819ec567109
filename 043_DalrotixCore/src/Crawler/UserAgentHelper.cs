/*
 * Classifies a user-agent string as mobile or tablet by case-insensitive substring search,
 * returning false for null or empty input. The two checks are independent, so a string can count
 * as both.
 */
using System;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Crawler
{
    public static class UserAgentHelper 
    {
        public static bool IsMobile(string userAgent)
        {
            if (userAgent.IsNullOrEmpty())
                return false;

            
            //android = android
            //phone = iphone android windows-phone blackberry
            //mobile = iphone android windows-mobile blackberry
            //opera mini = opera mobile

            if (userAgent.IndexOf("android", StringComparison.InvariantCultureIgnoreCase) > -1)
                return true;

            // Substring containment, so "iPhone" and "Windows Phone" both match here.
            if (userAgent.IndexOf("phone", StringComparison.InvariantCultureIgnoreCase) > -1)
                return true;

            if (userAgent.IndexOf("mobile", StringComparison.InvariantCultureIgnoreCase) > -1)
                return true;

            if (userAgent.IndexOf("opera mini", StringComparison.InvariantCultureIgnoreCase) > -1)
                return true;

            return false;
        }

        public static bool IsTablet(string userAgent)
        {
            if (userAgent.IsNullOrEmpty())
                return false;

            //ipad = pad
            //android = android pad
            if (userAgent.IndexOf("pad", StringComparison.InvariantCultureIgnoreCase) > -1)
                return true;

            return false;
        }
    }
}
