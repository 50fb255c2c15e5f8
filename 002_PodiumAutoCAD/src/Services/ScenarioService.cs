using Podium_AutoCAD.Utils.lib;



namespace Podium_AutoCAD.Services
{
    public class ScenarioService
    {
        /// <summary>
        /// This is an empty service with no state or behaviour.
        /// </summary>
        public ScenarioService() { }
    }
}
