/*
 * Hashes a password to an uppercase hex SHA-1 string and converts text to and from Base64 through
 * UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class Security
    {
        public static String GetHashedPasswordInHex(String clearTextPassword)
        {
            // A null password throws here on Length. "é" alone hashes as the single byte 0xE9,
            // while "é€" hashes its UTF-8 form, in which é takes two bytes.
            Byte[] passwordBytes = new Byte[clearTextPassword.Length];
            for (Int32 charIx = 0; charIx < clearTextPassword.Length; charIx++)
            {
                if (clearTextPassword[charIx] > 255)
                {
                    passwordBytes = Encoding.UTF8.GetBytes(clearTextPassword); // one byte a character only up to 255; beyond, the UTF-8 bytes
                    break;
                }
                passwordBytes[charIx] = Convert.ToByte(clearTextPassword[charIx]);
            }
            SHA1Managed sha = new SHA1Managed();
            Byte[] hash; 
            hash = sha.ComputeHash(passwordBytes);


            String hashString = "";
            for (Int32 i = 0; i < hash.Length; i++)
            {
                // Each of the 20 hash bytes becomes two uppercase hex digits, 40 characters in
                // all; PadLeft keeps 0x0A as "0A".
                hashString += Convert.ToString(hash[i], 16).PadLeft(2, '0').ToUpper();
            }
            return hashString;
        }

        public static String EncodeToBase64(String stringToConvert)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(stringToConvert));
        }

        public static String DecodeFromBase64(String base64EncodedString)
        {
            // Throws FormatException when the input is not valid Base64.
            Byte[] byteArray = Convert.FromBase64String(base64EncodedString);
            return Encoding.UTF8.GetString(byteArray);
        }
    }
}
