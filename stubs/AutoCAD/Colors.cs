// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Colors): a colour given by RGB or by AutoCAD
// colour index (ACI), with value equality.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195
    }

    public sealed class Color : IEquatable<Color>
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorMethod ColorMethod { get; }

        /// <summary>
        /// The ACI number: 256 for ByLayer, 0 for ByBlock, the nearest index for an RGB colour.
        /// </summary>
        public short ColorIndex { get; }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, NearestIndex(red, green, blue), red, green, blue);

        /// <summary>
        /// An index colour; index 256 means ByLayer and 0 ByBlock whatever the method given.
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 257)
            {
                throw new ArgumentOutOfRangeException(nameof(colorIndex), "eInvalidInput");
            }
            var method = colorIndex == 256 ? ColorMethod.ByLayer : colorIndex == 0 ? ColorMethod.ByBlock : colorMethod == ColorMethod.ByColor ? ColorMethod.ByAci : colorMethod;
            var (r, g, b) = AciToRgb(colorIndex);
            return new Color(method, colorIndex, r, g, b);
        }

        /// <summary>
        /// The RGB of an ACI number: 1-9 the named colours, 10-249 hue rows of ten (two
        /// saturations at five brightnesses), 250-255 greys.
        /// </summary>
        private static (byte, byte, byte) AciToRgb(int i)
        {
            switch (i)
            {
                case 1: return (255, 0, 0);
                case 2: return (255, 255, 0);
                case 3: return (0, 255, 0);
                case 4: return (0, 255, 255);
                case 5: return (0, 0, 255);
                case 6: return (255, 0, 255);
                case 8: return (128, 128, 128);
                case 9: return (192, 192, 192);
            }
            if (i >= 10 && i <= 249)
            {
                double hue = (i / 10 - 1) * 15.0;
                int shade = i % 10;
                double value = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[shade / 2];
                double sat = shade % 2 == 0 ? 1.0 : 0.5;
                return Hsv(hue, sat, value);
            }
            if (i >= 250 && i <= 255)
            {
                byte grey = (byte)new[] { 51, 91, 132, 173, 214, 255 }[i - 250];
                return (grey, grey, grey);
            }
            return (255, 255, 255);
        }

        private static (byte, byte, byte) Hsv(double hue, double sat, double value)
        {
            double c = value * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
            var (r, g, b) = hue < 60 ? (c, x, 0.0) : hue < 120 ? (x, c, 0.0) : hue < 180 ? (0.0, c, x) : hue < 240 ? (0.0, x, c) : hue < 300 ? (x, 0.0, c) : (c, 0.0, x);
            return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
        }

        private static short NearestIndex(byte red, byte green, byte blue)
        {
            short best = 7;
            int bestDistance = int.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                var (r, g, b) = AciToRgb(i);
                int d = (r - red) * (r - red) + (g - green) * (g - green) + (b - blue) * (b - blue);
                if (d < bestDistance)
                {
                    best = i;
                    bestDistance = d;
                }
            }
            return best;
        }

        public bool Equals(Color other) =>
            other is not null && other.ColorMethod == ColorMethod && (ColorMethod == ColorMethod.ByColor
                ? other.Red == Red && other.Green == Green && other.Blue == Blue
                : other.ColorIndex == ColorIndex);

        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
    }
}
