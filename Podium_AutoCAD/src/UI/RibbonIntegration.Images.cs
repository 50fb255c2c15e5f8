using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Podium_AutoCAD.UI
{
    public static partial class RibbonIntegration
    {
        /// <summary>
        /// Loads a button image from the PNGs compiled into this assembly as WPF resources
        /// (Resources folder).
        /// </summary>
        private static ImageSource LoadImageSource(string name)
        {
            return new BitmapImage(new Uri($"pack://application:,,,/Podium_AutoCAD;component/Resources/{name}", UriKind.Absolute));
        }
    }
}
