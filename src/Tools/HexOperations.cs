using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace YoutubeContentLinksExtractor.Tools
{
    public static class HexOperations
    {
        /// <summary>
        /// Returns false and leaves str as it was when the input is null or unescaping throws. The
        /// '+' replacement runs before unescaping, so "a%2Bb+c" becomes "a+b c".
        /// </summary>
        public static bool fromUTF8toString(string hexCode, ref string str)
        {
            if (hexCode == null)
            {
                return false;
            }
            try
            {
                str = Uri.UnescapeDataString(hexCode.Replace('+', ' '));
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static string FromFacebookString(string str)
        {
            return Uri.UnescapeDataString(Uri.UnescapeDataString(str.Replace("\\u00", "%")));
        }

        public static string JSONDecode(string str)
        {
            return Regex.Replace(str, @"\\[Uu]([0-9A-Fa-f]{4})", m => char.ToString((char)ushort.Parse(m.Groups[1].Value, NumberStyles.AllowHexSpecifier))).Replace(@"\/", "/");
        }
    }
}
