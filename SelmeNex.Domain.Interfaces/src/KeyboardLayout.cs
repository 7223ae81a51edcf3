/*
 * Immutable description of a keyboard layout, sent as a replay and service message. It holds the
 * layout id, code and names, plus language codes and names and the culture code and names. The
 * names come in English, localized and native forms.
 */
namespace SelmeNex.Domain.Interfaces
{
    using SelmeNexService.Contracts;

    public class KeyboardLayout : IValidReplayMessage, IValidServiceMessage
    {
        /// <summary>
        /// Arguments are positional and all thirteen are strings, so a swapped pair still compiles.
        /// The order is id, code, the two layout names, the two language codes, the three language
        /// names, then the culture code and its three names.
        /// </summary>
        public KeyboardLayout(
            string id,
            string code,
            string englishName,
            string localizedName,
            string languageCode2,
            string languageCode3,
            string languageEnglishName,
            string languageLocalizedName,
            string languageNativeName,
            string cultureCode,
            string cultureEnglishName,
            string cultureLocalizedName,
            string cultureNativeName)
        {
            Id = id;
            Code = code;
            EnglishName = englishName;
            LocalizedName = localizedName;
            LanguageCode2 = languageCode2;
            LanguageCode3 = languageCode3;
            CultureCode = cultureCode;
            CultureEnglishName = cultureEnglishName;
            CultureLocalizedName = cultureLocalizedName;
            CultureNativeName = cultureNativeName;
            LanguageEnglishName = languageEnglishName;
            LanguageLocalizedName = languageLocalizedName;
            LanguageNativeName = languageNativeName;
        }

        public string Id { get; }

        public string Code { get; }

        public string EnglishName { get; }

        public string LocalizedName { get; }

        public string LanguageCode2 { get; }

        public string LanguageCode3 { get; }

        public string LanguageEnglishName { get; }

        public string LanguageLocalizedName { get; }

        public string LanguageNativeName { get; }

        public string CultureCode { get; }

        public string CultureEnglishName { get; }

        public string CultureLocalizedName { get; }

        public string CultureNativeName { get; }
    }
}
