/*
 * Parses and compares loose version strings for update decisions. TryParse keeps only the leading
 * run of digits and dots, so "1.2.3-beta" parses as 1.2.3.0. Compare ranks unparseable values
 * below every parseable one.
 */
using System;
using System.Linq;

namespace Podium_AutoCAD.Loader.Services
{
    internal static class VersionUtil
    {
        public static bool TryParse(string value, out Version version)
        {
            version = new Version(0, 0, 0, 0);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // A string that does not start with a digit, such as "v1.2" or "bootstrap", normalizes
            // to empty and fails. A single number like "7" also fails, because Version needs at
            // least two parts.
            string normalized = new string(value.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            if (!Version.TryParse(normalized, out version))
            {
                return false;
            }

            // Missing parts count as zero, so "1.0" and "1.0.0.0" are the same version.
            version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
            return true;
        }

        public static int Compare(string left, string right)
        {
            bool hasLeft = TryParse(left, out Version leftVersion);
            bool hasRight = TryParse(right, out Version rightVersion);

            // Two unparseable values compare as equal.
            if (!hasLeft && !hasRight)
            {
                return 0;
            }

            if (!hasLeft)
            {
                return -1;
            }

            if (!hasRight)
            {
                return 1;
            }

            return leftVersion.CompareTo(rightVersion);
        }
    }
}
