namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Locale string definition
    /// </summary>
    public class MachineLocaleStringType
    {        
        /// <summary>
        /// Language code (ISO639-1)
        /// </summary>
        public string LanguageCode;
        /// <summary>
        /// The string variable
        /// </summary>
        public string LocaleString;

        /// <summary>
        /// Leaves both fields null.
        /// </summary>
        public MachineLocaleStringType()
        {

        }

        /// <summary>
        /// Neither value is checked. languageCode is expected as an ISO 639-1 code.
        /// </summary>
        public MachineLocaleStringType(string languageCode, string localeString)
        {
            LanguageCode = languageCode;
            LocaleString = localeString;
        }
    }
}
