using System.Text.RegularExpressions;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// String objects should be validated if they are used directly in queries to avoid SQL injection attacks. 
    /// The String validator class are used for validating the different string objects.
    /// </summary>
    public class StringValidator 
    {
        /// <summary>
        /// Validates if the string can be used as a machine register name on SkySat
        /// </summary>
        /// <param name="machineRegisterName">The machine register name that should be validated</param>
        /// <returns>Returns true if the string can be used as a machine register name on all machines, otherwise false</returns>
        public static bool IsValidMachineRegister(string machineRegisterName)
        {
            var retValue = false;

            if (machineRegisterName != null)
            {
                // The pattern needs at least one character and rejects only apostrophe and
                // semicolon, so "" fails and "M-01" passes. Newlines, quotes and other characters
                // still pass. The null check comes first because Regex.IsMatch throws on null
                // input.
                retValue = (Regex.IsMatch(machineRegisterName, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a machine event name on SkySat
        /// </summary>
        /// <param name="machineEventName">The machine event name that should be validated</param>
        /// <returns>Returns true if the string can be used as a machine event name on all machines, otherwise false</returns>
        public static bool IsValidMachineEvent(string machineEventName)
        {
            var retValue = false;

            if (machineEventName != null)
            {
                // Same rule as machine register names: null or empty gives false.
                retValue = (Regex.IsMatch(machineEventName, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a machine serial number on SkySat
        /// </summary>
        /// <param name="machineSerialNumber">The machine serial number that should be validated</param>
        /// <returns>Returns true if the string can be used as a machine serial number on all machines, otherwise false</returns>
        public static bool IsValidMachineSerialNumber(string machineSerialNumber)
        {
            var retValue = false;

            if (machineSerialNumber != null)
            {
                // Same rule as machine register names: null or empty gives false.
                retValue = (Regex.IsMatch(machineSerialNumber, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a Guid on SkySat
        /// </summary>
        /// <param name="guid">The guid string that should be validated</param>
        /// <returns>Returns true if the string can be used as a guid on SkySat, otherwise false</returns>
        public static bool IsValidGuid(string guid)
        {
            var retValue = false;

            // An empty string would already fail the pattern, so this guard only changes the
            // outcome for null.
            if (!string.IsNullOrEmpty(guid))
            {
                retValue = (Regex.IsMatch(guid, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a communication token on SkySat
        /// </summary>
        /// <param name="comToken">The communication token string that should be validated</param>
        /// <returns>Returns true if the string can be used as a communication token on SkySat, otherwise false</returns>
        public static bool IsValidCommunicationToken(string comToken)
        {
            var retValue = false;

            if (!string.IsNullOrEmpty(comToken))
            {
                retValue = (Regex.IsMatch(comToken, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a company name on SkySat
        /// </summary>
        /// <param name="companyName">The company name string that should be validated</param>
        /// <returns>Returns true if the string can be used as a company name on SkySat, otherwise false</returns>
        public static bool IsValidCompanyName(string companyName)
        {
            var retValue = false;

            if (!string.IsNullOrEmpty(companyName))
            {
                retValue = (Regex.IsMatch(companyName, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a user name on SkySat
        /// </summary>
        /// <param name="userName">The username string that should be validated</param>
        /// <returns>Returns true if the string can be used as a username on SkySat, otherwise false</returns>
        public static bool IsValidUserName(string userName)
        {
            var retValue = false;

            if (!string.IsNullOrEmpty(userName))
            {
                retValue = (Regex.IsMatch(userName, @"^[^';]+$"));
            }

            return retValue;
        }

        /// <summary>
        /// Validates if the string can be used as a SMS formatting string on SkySat
        /// </summary>
        /// <param name="formattingString">The formatting string that should be validated</param>
        /// <returns>Returns true if the string can be used as a SMS formatting string on SkySat, otherwise false</returns>
        public static bool IsValidSmsFormattingString(string formattingString)
        {
            // Shares the single-quote and semicolon rule with the other validators, so null or
            // empty gives false.
            return IsSomeWhatSqlInjectionSafe(formattingString);
        }

	    /// <summary>
	    /// Same acceptance rule as IsSomeWhatSqlInjectionSafe: a non-empty string without ' or ;
	    /// returns true.
	    /// </summary>
	    public static bool IsValidCompanyFieldName(string companyFieldName)
	    {
        	return IsSomeWhatSqlInjectionSafe(companyFieldName);
	    }

        /// <summary>
        /// Checks if the string contains characters that probably can harm a database if used in a SQL statement.
        /// </summary>
        /// <param name="inputString">The string that should be checked</param>
        /// <returns>Returns true if the string does not contain ' or ; character, otherwise false</returns>
        /// <remarks>If this method returns true it does not mean that the string can't harm the database. It only checks if the two most common characters are used in the string</remarks>
        public static bool IsSomeWhatSqlInjectionSafe(string inputString)
        {
            var retValue = false;

            if (!string.IsNullOrEmpty(inputString))
            {
                // "a;b" and "O'Brien" fail, and "abc" passes.
                retValue = (Regex.IsMatch(inputString, @"^[^';]+$"));
            }

            return retValue;
        }
    }
}
