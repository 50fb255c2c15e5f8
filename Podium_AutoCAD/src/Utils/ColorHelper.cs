using Autodesk.AutoCAD.Colors;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Podium_AutoCAD.Utils
{
    public static class ColorHelper
    {
        /// <summary>
        /// Converts a six-digit hex string, with or without a leading '#', to an RGB colour. Input
        /// with fewer than six digits after the '#' falls back to ByLayer (index 256); only the
        /// first three byte pairs are read, so "FF000080" gives red.
        /// </summary>
        public static Autodesk.AutoCAD.Colors.Color HexToAcadColor(string hexString)
        {
            // The length check leaves out a leading '#', so "#FFFFF" falls back too.
            if (string.IsNullOrEmpty(hexString) || hexString.TrimStart('#').Length < 6)
            {
                return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByLayer, 256); // Default
            }

            string hex = hexString.TrimStart('#');

            try
            {
                byte r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                byte g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                byte b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                return Autodesk.AutoCAD.Colors.Color.FromRgb(r, g, b);
            }
            catch (FormatException)
            {
                return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByLayer, 256); // Default on parse error
            }
        }

        /// <summary>
        /// Accepts whatever ColorTranslator.FromHtml accepts, including "#RRGGBB" and named
        /// colours. Empty input or anything it rejects gives white, not ByLayer.
        /// </summary>
        public static Autodesk.AutoCAD.Colors.Color FromHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return Autodesk.AutoCAD.Colors.Color.FromRgb(255, 255, 255);

            try
            {
                var converted = System.Drawing.ColorTranslator.FromHtml(hex);
                return Autodesk.AutoCAD.Colors.Color.FromRgb(converted.R, converted.G, converted.B);
            }
            catch
            {
                return Autodesk.AutoCAD.Colors.Color.FromRgb(255, 255, 255);
            }
        }

        /// <summary>
        /// Turns an array of 0..1 channel values into "RRGGBB" with no '#'. Example: [1, 0.5, 0]
        /// gives 255, 128, 0, which is "FF8000".
        /// </summary>
        public static string? JTokenToHexString(JToken? colorToken)
        {
            if (colorToken != null && colorToken.Type == JTokenType.Array)
            {
                JArray colorArray = (JArray)colorToken;
                if (colorArray.Count >= 3)
                {
                    double r = colorArray[0].Value<double>();
                    double g = colorArray[1].Value<double>();
                    double b = colorArray[2].Value<double>();

                    int red = (int)Math.Round(r * 255);
                    int green = (int)Math.Round(g * 255);
                    int blue = (int)Math.Round(b * 255);

                    // Clamping keeps channels outside 0..1 from producing more than two hex
                    // digits; 1.2 would be 306 and is cut to 255.
                    red = Math.Max(0, Math.Min(255, red));
                    green = Math.Max(0, Math.Min(255, green));
                    blue = Math.Max(0, Math.Min(255, blue));

                    return $"{red:X2}{green:X2}{blue:X2}";
                }
            }
            // Null, non-array and short-array tokens all give black, so callers never get null
            // here and their "?? \"#FFFFFF\"" fallback is never used.
            return "000000"; // Default
        }
    }
}
