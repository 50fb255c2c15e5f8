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

            string normalized = new string(value.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            return Version.TryParse(normalized, out version);
        }

        public static int Compare(string left, string right)
        {
            bool hasLeft = TryParse(left, out Version leftVersion);
            bool hasRight = TryParse(right, out Version rightVersion);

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
