/*
 * Converts text to and from Base64, always treating the plain text as UTF-8. The byte-array
 * variants carry the Base64 characters themselves as UTF-8 bytes.
 */
using System;
using System.Text;

namespace Bririfen.SharedLib.Infrastructure
{
    public static class StringConverter
    {
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static byte[] Base64EncodeAsByteArray(string plainText)
        {
            var bytesPlainText = System.Text.Encoding.UTF8.GetBytes(plainText);
            // The result holds the Base64 characters, not the raw text bytes; for example "Hi"
            // gives the bytes of "SGk=".
            return System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(bytesPlainText));
        }

        public static string Base64DecodeFromByteArray(byte[] plainTextBytes)
        {
            // Expects bytes in the form Base64EncodeAsByteArray produces; Convert.FromBase64String
            // throws FormatException if they are not valid Base64 text.
            var bytesPlainText = Convert.FromBase64String(Encoding.UTF8.GetString(plainTextBytes));
            return System.Text.Encoding.UTF8.GetString(bytesPlainText);
        }
    }
}
