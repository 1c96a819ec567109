/*
 * Request body that wraps one complete Settings object.
 */
using Dalrotix.Core.Configuration;

namespace Dalrotix.Core.Nancy.Models
{
    class SettingsRequest
    {
        public Settings Settings { get; set; }
    }
}
