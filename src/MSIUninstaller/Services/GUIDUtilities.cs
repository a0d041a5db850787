/*
 * Turns a braced GUID string into a 32-character form by reversing the characters of each group,
 * with the last eight bytes' hex pairs reversed one pair at a time.
 */
using System;

namespace StubInstaller.MSIUninstaller.Services
{
    public class GUIDUtilities
    {
        public static string ReverseString(string szGUID)
        {
	        var charArray = szGUID.ToCharArray();
	        Array.Reverse(charArray);
	        return new string(charArray);
        }

        /// <summary>
        /// Offsets assume the braced form and skip the brace and hyphens; input shorter than 37
        /// characters throws ArgumentOutOfRangeException. Example:
        /// {12345678-ABCD-EF01-2345-6789ABCDEF01} gives 87654321, DCBA, 10FE, then 32 54 76 98 BA
        /// DC FE 10, joined without spaces.
        /// </summary>
        public static string CompressGUID(string szStandardGUID)
        {
	        return ReverseString(szStandardGUID.Substring(1,8)) + 
	        ReverseString(szStandardGUID.Substring(10, 4)) +
	        ReverseString(szStandardGUID.Substring(15, 4)) +
	        ReverseString(szStandardGUID.Substring(20, 2)) +
	        ReverseString(szStandardGUID.Substring(22, 2)) +
	        ReverseString(szStandardGUID.Substring(25, 2)) +
	        ReverseString(szStandardGUID.Substring(27, 2)) +
	        ReverseString(szStandardGUID.Substring(29, 2)) +
	        ReverseString(szStandardGUID.Substring(31, 2)) +
	        ReverseString(szStandardGUID.Substring(33, 2)) +
	        ReverseString(szStandardGUID.Substring(35, 2));
        }
    }
}
