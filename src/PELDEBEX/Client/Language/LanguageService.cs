/*
 * Looks up user-facing texts by key in a fixed in-memory table and formats them for the current
 * culture, with GetString as the only way in; the product name is a constant.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PELDEBEX.Client.Language;

public static class LanguageService
{
    /// <summary>
    /// Keys match case-sensitively, because this dictionary uses the default string comparer.
    /// </summary>
    private static readonly IDictionary<string, string> ls_Texts = new Dictionary<string, string>
    {
        ["SEARCH_FOR_ENTITIES_DISABLED_FAMILIAR"] =
            "The {0} \"{1}\" is disabled. Turn on showing disabled records of this type to select it.",
        ["GENERAL_INTERNET_DOWN"] = "The records could not be loaded. Check the connection and try again.",
        ["TITLE_WARNING"] = "Warning"
    };

    public static string ProductName => "PELDEBEX";

    /// <summary>
    ///     The text of the key formatted with args; an unknown key gives the key itself.
    /// </summary>
    public static string GetString(string key, params object[] args)
    {
        var text = ls_Texts.TryGetValue(key, out var value) ? value : key;
        // Placeholders such as {0} and {1} are filled from args in order; a text with more
        // placeholders than args makes string.Format throw a FormatException.
        return string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
