using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Podium_AutoCAD.Utils.lib;



namespace Podium_AutoCAD.Services
{
    public class ModelService
    {
        /// <summary>
        /// This is an empty service with no state or behaviour.
        /// </summary>
        public ModelService() { }
    }
}
