/*
 * Formats register values as display strings, choosing a fixed number of decimals from a unit
 * string and falling back to plain conversion when the unit is not recognised. GetValueAsString
 * asks GetNumberOfDecimals for the count, and both it and GetObjectAsString turn null and DBNull
 * into "-". GetDistanceFromMeters divides metres by 1000 and formats the result with the "km"
 * rule.
 */
using System;
using Garvobex.Interoperability.Library.Dasap.Protocol;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Class for string formatting methods.
    /// </summary>
    public class FormatUtils
    {
        public static string GetValueAsString(object value, string unit)
        {
            string strValue = "";
            int nbrOfDecimals = GetNumberOfDecimals(unit);

            // The -1 sentinel marks an unrecognised unit; in that branch null and DBNull still
            // become "-" through GetObjectAsString. The unit itself must not be null, because
            // GetNumberOfDecimals calls Equals on it.
            if (nbrOfDecimals == -1)   // This is the default out parameter in the case of "unknown" unit.
            {
                strValue = FormatUtils.GetObjectAsString(value);
            }
            else if (value == null || value.Equals(DBNull.Value))
            {
                strValue = "-";
            }
            else
            {
                // Builds a standard numeric format such as "{0:N1}" in the current culture, so
                // 1234.567 with unit "km/h" gives "1,234.6" where the culture groups with commas.
                strValue = string.Format("{0:N" + nbrOfDecimals.ToString() + "}", value);
            }

            return strValue;
        }

        public static string GetObjectAsString(object obj)
        {
            if (obj == null || obj.Equals(DBNull.Value))
            {
                return "-";
            }
            else
            {
                return Convert.ToString(obj);
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any unit not listed returns -1, while "s" returns
        /// 0, which is a real count and not the sentinel.
        /// </summary>
        public static int GetNumberOfDecimals(string registerUnitString)
        {
            int nbrOfDecimals = -1;

            if (registerUnitString.Equals("°C"))
            {
                nbrOfDecimals = 2;
            }
            else if (registerUnitString.Equals("°"))
            {
                nbrOfDecimals = 5;
            }
            else if (registerUnitString.Equals("h"))
            {
                nbrOfDecimals = 2;
            }
            else if (registerUnitString.Equals("kWh"))
            {
                nbrOfDecimals = 4;
            }
            else if (registerUnitString.Equals("kW"))
            {
                nbrOfDecimals = 4;
            }
            else if (registerUnitString.Equals("km/h"))
            {
                nbrOfDecimals = 1;
            }
            else if (registerUnitString.Equals("m"))
            {
                nbrOfDecimals = 2;
            }
            else if (registerUnitString.Equals("km"))
            {
                nbrOfDecimals = 1;
            }
            else if (registerUnitString.Equals("V"))
            {
                nbrOfDecimals = 3;
            }
            else if (registerUnitString.Equals("s"))
            {
                nbrOfDecimals = 0;
            }

            return nbrOfDecimals;
        }

        /// <summary>
        /// A null or empty unit skips the lookup and an unknown unit falls through as well, so
        /// ("rpm", 1) returns 1 while ("V", 1) returns 3.
        /// </summary>
        public static int GetNumberOfDecimals(string registerUnitString, int defaultDecimals)
        {
            int NoOfDecimal = -1;

            if(!string.IsNullOrEmpty(registerUnitString))
            {
                NoOfDecimal = GetNumberOfDecimals(registerUnitString);
            }

            if (NoOfDecimal == -1)
            {
                NoOfDecimal = defaultDecimals;
            }
            return NoOfDecimal;

        }
        public static string GetDistanceFromMeters(object distanceInMeters)
        {
            string distanceStr = "-";
            // The value goes through ToString and double.Parse in the current culture; for 12345
            // metres this gives 12.345 km, formatted with one decimal as "12.3".
            if (!distanceInMeters.Equals(DBNull.Value))
            {
                distanceStr = distanceInMeters.ToString();

                try
                {
                    distanceStr = GetValueAsString(double.Parse(distanceStr) / 1000, "km");
                }
                catch(Exception exc)
                {
                    // On a parse failure the error is logged and the unconverted metre string from
                    // the line above is returned.
                    ApplicationLog.WriteError(exc);
                }
            }
            return distanceStr; 
        }
    }
}
