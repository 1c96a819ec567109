using System;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// Names the browser a DevTools protocol type is defined for, e.g. [SupportedBy("Chrome")].
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum, AllowMultiple = true)]
    public sealed class SupportedByAttribute : Attribute
    {
        public SupportedByAttribute(string browser)
        {
            Browser = browser;
        }

        public string Browser { get; }
    }
}
