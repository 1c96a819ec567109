using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalrotix.Core.Configuration
{
    /// <summary>
    /// The languages a browser can ask for in its Accept-Language header, offered in the settings
    /// (e.g. the default Accept-Language of new audits).
    /// </summary>
    public static class BrowserLanguages
    {
        public class BrowserLanguage
        {
            public string Code { get; set; }
            public string Name { get; set; }
        }

        public static List<BrowserLanguage> Fetch()
        {
            return CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures)
                .Where(c => !string.IsNullOrEmpty(c.Name))
                .Select(c => new BrowserLanguage { Code = c.Name, Name = c.EnglishName })
                .OrderBy(l => l.Name)
                .ToList();
        }
    }
}
