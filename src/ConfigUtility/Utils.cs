/*
 * Tells whether any character of a string is a control character.
 */
using System.Linq;

namespace DLC.ConfigUtility.Common
{
    public static class Utils
    {
        public static bool containsNonPrintableChars(string text)
        {
            return text.Any(char.IsControl);
        }
    }
}
