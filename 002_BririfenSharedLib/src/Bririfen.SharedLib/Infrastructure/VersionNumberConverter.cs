using System;
using System.Linq;

namespace Bririfen.SharedLib.Infrastructure
{
    /// <summary>
    /// Version numbers can follow the x.y.z Format -> y[0-99] z[0-99] , no number to string representation should be
    /// bigger then 999999, WARNING exception: int.MaxVersion is allowed and requiered for short numbers like 1.1!
    /// </summary>
    public static class VersionNumberConverter
    {
        /// <summary>
        /// Converts a version number string (major.minor.patch) into a single integer value.
        /// </summary>
        /// <returns>The integer value that represents the version number, or int.MaxValue in case somthing went really wrong.</returns>
        public static int StringToInt(string versionNumber)
        {
            try
            {
                // Empty entries are dropped, so "1..2.3" reads as 1.2.3.
                var rest = versionNumber.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                // Example: "1.2.3" gives 1*1000000 + 2*1000 + 3 = 1002003. Fewer than three parts,
                // such as "1.1", fail in ElementAt and return int.MaxValue.
                return (int.Parse(rest.ElementAt(0)) * 1000000) + (int.Parse(rest.ElementAt(1)) * 1000) + int.Parse(rest.ElementAt(2));
            }
            catch
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Converts an integer into a version number string (major.minor.patch) seperated by ".".
        /// </summary>
        /// <returns>The version number as string.</returns>
        public static string IntToString(int versionNumber)
        {
            try
            {
                // This reverses StringToInt: 1002003 splits into 1, 2 and 3.
                int first = (versionNumber / 1000000);
                versionNumber -= first * 1000000;
                int second = (versionNumber / 1000);
                versionNumber -= second * 1000;
                int third = (versionNumber);
                return first.ToString() + "." + second.ToString() + "." + third.ToString();
            }
            catch
            {
                return null;
            }
        }

        public static int GetMajor(string versionNumber)
        {
            try
            {
                // Only the first part is parsed. Null or non-numeric input gives int.MaxValue.
                return int.Parse(versionNumber.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList().ElementAt(0));
            }
            catch
            {
                return int.MaxValue;
            }
        }
    }
}
