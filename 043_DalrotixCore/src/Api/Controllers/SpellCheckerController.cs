/*
 * Serves HTTP endpoints for spell-checker dictionaries. Available languages come from a
 * tab-separated resource embedded in the analyser assembly. Custom dictionaries and ignore words
 * are read and written by running command and query objects on MainDatabaseSession, and each write
 * action returns true once its command call returns. GetCustomDirectory chooses a host-specific or
 * a global query depending on whether a host is given, and it never returns null.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Analysers.SpellChecker.Dictionaries;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Internal;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.SpellCheck.Commands;
using Dalrotix.Core.SpellCheck.Queries;

namespace Dalrotix.Core.Api.Controllers;

public class SpellCheckerController : BaseController
{
    [HttpGet]
    public object GetDictionaryLangages()
    {
        // The resource is embedded in the assembly that contains DictionaryHelper, so the lookup
        // has to use that assembly rather than this one.
        var assembly = typeof(DictionaryHelper).Assembly;
        var listContents = "Dalrotix.Analysers.SpellChecker.Dictionaries.LanguageCodes.txt".EmbeddedResourceToString(assembly);

        var languageCodes = new List<Dictionary>();
        foreach (var line in listContents.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var split = line.Split(new[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
            // A line is skipped unless it has exactly two non-empty tab-separated fields, so a
            // line like "en\tEnglish\tUK" is dropped.
            if (split.Length == 2)
            {
                languageCodes.Add(new Dictionary { Code = split[0], Name = split[1] });
            }
        }

        // An ordinal sort compares character codes, so "Zulu" comes before "afrikaans". The result
        // is deferred and is only evaluated when it is serialized.
        return languageCodes.OrderBy(d => d.Name, StringComparer.Ordinal);
    }

    [HttpPost]
    public bool SaveHostDictionaries([FromBody] CustomDictionary[] customDictionaries)
    {
        MainDatabaseSession.ExecuteCommand(new InsertOrReplaceCustomDictionariesCommand(customDictionaries));

        return true;
    }

    /// <summary>
    /// Sets the new global custom dictionaries.
    ///     This will save the CustomDictionaries to the global DB.
    /// </summary>
    [HttpPost]
    public bool SaveGlobalDictionaries([FromBody] CustomDictionary[] customDictionaries)
    {
        MainDatabaseSession.ExecuteCommand(new InsertOrReplaceCustomDictionariesCommand(customDictionaries));

        return true;
    }
    /// <summary>
    /// Adds a word to the global ignore list of the given language.
    /// </summary>
    [HttpPost]
    public bool AddWordToCustomDirectory([FromBody] AddDictionaryWordRequest request)
    {
        MainDatabaseSession.ExecuteCommand(new AddGlobalIgnoreWordCommand(request.LanguageCode, request.Word));

        return true;
    }

    [HttpPost]
    public bool UpdateCustomDirectory([FromBody] CustomDictionary request)
    {
        MainDatabaseSession.ExecuteCommand(new InsertOrReplaceCustomDictionaryCommand(request));
        return true;
    }

    [HttpGet]
    public object GetCustomDirectory()
    {
        // GetModel binds LanguageCode and Host from the request, and a null or empty Host selects
        // the global dictionary.
        var getCustomDictionaryRequest = GetModel<GetCustomDictionaryRequest>();

        CustomDictionary customDictionary = null;

        if (getCustomDictionaryRequest.Host.IsNotNullOrEmpty())
        {
            // get host custom directory
            customDictionary = MainDatabaseSession.Query(
                new GetHostLanguageCustomDictionaryQuery(getCustomDictionaryRequest.LanguageCode, getCustomDictionaryRequest.Host));
        }
        else
        {
            // get global custom directory
            customDictionary = MainDatabaseSession.Query(
                new GetGlobalLanguageCustomDictionaryQuery(getCustomDictionaryRequest.LanguageCode));
        }

        // If nothing is stored, an empty dictionary with the requested host and language is
        // returned, so the client always gets an object it can fill in and send back through
        // UpdateCustomDirectory.
        if (customDictionary == null)
        {
            customDictionary = new CustomDictionary();
            customDictionary.Host = getCustomDictionaryRequest.Host;
            customDictionary.LanguageCode = getCustomDictionaryRequest.LanguageCode;
        }

        return customDictionary;
    }
}
